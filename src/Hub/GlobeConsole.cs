/*
 * Opens the assigned invasion map on the interacting player's camera, and is offered only while a
 * map is set and not already open.
 */
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Hub
{
    /// <summary>
    /// Hub console that opens the invasion map.
    /// </summary>
    public class GlobeConsole : MonoBehaviour, IInteractable
    {
        public GlobeMap map;

        public string GetPrompt(PlayerInteractor who) => "Open Invasion Map";
        public bool CanInteract(PlayerInteractor who) => map && !map.IsOpen;
        public void Interact(PlayerInteractor who)
        {
            // Any opening of the map counts as having seen the tutorial.
            GameManager.Instance.Save.seenTutorial = true;
            map.Open(who.cam);
        }
    }
}
