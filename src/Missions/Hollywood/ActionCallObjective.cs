using System.Collections.Generic;
using UnityEngine;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>Get the hypnotized Director onto the light-rig cue: once he's standing on it he shouts ACTION and the
    /// task is done. Finishing the cue without him there only earns the crew a hint.</summary>
    public class ActionCallObjective : Objective
    {
        public NPCBrain director;
        public HypnoTask cue;
        public float radius = 2.6f; // he has to be essentially standing ON the cue tile
        private float hintCooldown;

        private void Start()
        {
            // while THIS objective is the crew's task, the light-rig cue mustn't auto-complete itself
            if (cue) { cue.proximityComplete = -1f; cue.Finished += OnTaskFinished; }
        }

        private void OnDestroy() { if (cue) cue.Finished -= OnTaskFinished; }

        /// <summary>
        /// Height is ignored, so he counts anywhere above or below the tile within the radius. He
        /// must be hypnotized.
        /// </summary>
        private bool DirectorThere => director && director.isActiveAndEnabled && director.IsHypnotized && cue
            && HollywoodSet.FlatDistance(director.transform.position, cue.StandPoint) < radius;

        // the cue was finished while the director isn't on it: tell the crew (at most every few seconds)
        private void OnTaskFinished()
        {
            // A hint goes out at most once every 6 s, and only from the server.
            if (Completed || !Net.Net.IsServer || DirectorThere || hintCooldown > 0f) return;
            hintCooldown = 6f;
            Toasts.All("Nobody listens to a hypnotized crew member yelling ACTION. Get the DIRECTOR up on that crane!");
        }

        private void Update()
        {
            // Counts down every frame, even after completion. Only its sign is checked.
            hintCooldown -= Time.deltaTime;
            if (Completed || !Net.Net.IsServer) return;
            // Polled every frame on the server. Completion needs the director there, not the cue
            // finished.
            if (!DirectorThere) return;
            director.Say("Aaaaand... ACTION!!", 3.5f);
            Complete();
        }
    }

    /// <summary>Little shared helpers for the hollywood missions.</summary>
    public static class HollywoodSet
    {
        /// <summary>
        /// One shared list reused by every call. Callers must not hold it across calls.
        /// </summary>
        private static readonly List<Vector3> buffer = new List<Vector3>();

        /// <summary>Flat-distance helper (ignores height).</summary>
        public static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct, so zeroing y here leaves the caller's values untouched.
            a.y = 0; b.y = 0;
            return Vector3.Distance(a, b);
        }

        public static List<Vector3> PlayerPositions()
        {
            buffer.Clear();
            // Uses networked players when a session is active, otherwise only the local player.
            // The list may come back empty.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var p in Net.Net.Players) if (p) buffer.Add(p.transform.position);
            }
            else if (Player.PlayerController.Instance)
                buffer.Add(Player.PlayerController.Instance.transform.position);
            return buffer;
        }
    }
}
