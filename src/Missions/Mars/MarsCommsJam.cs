using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// The colony's uplink dish: turns slowly until its station is solved; then the screen shows no signal, the beacon blinks red,
    /// and on the host every phone spot is disabled and no NPC can call for help.
    /// </summary>
    public class MarsCommsJam : MonoBehaviour
    {
        public MinigameStation station;
        public Transform dish;
        public Renderer screen;
        public Material noSignal;
        public Light beacon;
        public TextMesh label;

        /// <summary>
        /// Each machine sets this locally from the station state. It never goes back to false.
        /// </summary>
        bool jammed;

        public bool Jammed => jammed;

        void Update()
        {
            if (!jammed)
            {
                // Idle spin of 6 degrees per second, running before the station check.
                if (dish) dish.Rotate(0, 6f * Time.deltaTime, 0, Space.World);
                if (!station || !station.IsSolved) return;
                jammed = true;
                if (screen && noSignal) screen.sharedMaterial = noSignal;
                if (beacon) beacon.color = new Color(1f, 0.15f, 0.1f);
                if (label) label.text = "UPLINK LOST";
                AudioManager.PlayLocal("zap", transform.position + Vector3.up * 3, 1f, 50f);
                // Visuals change on every machine, but only the host disables phones and NPC calls
                // and sends the toast.
                if (Net.Net.IsServer)
                {
                    foreach (var spot in PhoneSpot.All) if (spot) spot.Disabled = true;
                    foreach (var npc in FindObjectsByType<NPCBrain>(FindObjectsSortMode.None)) if (npc) npc.cellPhone = false;
                    Toasts.All("Uplink jammed! The colony's radios are full of static - nobody can call for help now.");
                }
            }
            // This also runs on the trigger frame, so that frame gets both spins.
            if (dish) dish.Rotate(0, 220f * Time.deltaTime, 0, Space.World);
            // The beacon is lit for 0.4 s of every 0.8 s.
            if (beacon) beacon.enabled = Mathf.Repeat(Time.time, 0.8f) < 0.4f;
        }
    }
}
