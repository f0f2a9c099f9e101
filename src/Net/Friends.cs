/*
 * Friend, invite and gift records kept as public fields, with no behaviour of their own.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace AlienGame.Net
{
    // Plain Serializable classes that map straight onto their JSON.

    [Serializable] public class FriendInfo  { public string username; public bool online; public string status, joinCode; }
    /// <summary>
    /// An invite carries the sender's name and the join code it offers.
    /// </summary>
    [Serializable] public class InviteInfo  { public int id; public string from, joinCode; public int secondsLeft; }
    [Serializable] public class GiftInfo    { public int id; public string from; public int amount; }
}
