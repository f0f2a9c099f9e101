/*
 * Declares an empty MonoBehaviour; it holds no state and runs no code.
 */
using UnityEngine;
using AlienGame.Core;
using AlienGame.Weapons;
using AlienGame.Player;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions
{
    public class UpgradesApplied : MonoBehaviour { }
}
