using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Europa
{
    /// <summary>
    /// Completes when a geyser launches the ICE-B0T high enough above its launch point.
    /// </summary>
    public class GeyserLaunchObjective : Objective
    {
        public System.Collections.Generic.List<EuropaGeyserLaunch> geysers = new System.Collections.Generic.List<EuropaGeyserLaunch>();
        public Rigidbody bot;
        public float heightNeeded = 8f;

        private bool launched;
        private float launchY;

        /// <summary>True once the ICE-B0T has actually left the ice</summary>
        public bool WasLaunched => launched;

        private void Start()
        {
            foreach (var g in geysers)
                if (g) g.Launched += OnLaunched;
        }

        private void OnLaunched(Rigidbody rb)
        {
            // Launches of any other body, and launches after completion, are ignored.
            if (rb != bot || Completed) return;
            // The shout plays once per launch attempt. After the bot lands short, launched is
            // false again and the next launch shouts again.
            if (!launched) Toasts.All("ICE-B0T: \"WHEEEEEEEE-\"");
            launched = true;
            // Each launch resets the baseline to where the bot is now. For example, launchY 2 with
            // heightNeeded 8 needs y above 10.
            launchY = rb.position.y;
        }

        public override string DisplayText => Completed ? description : description + " (beam it onto a geyser)";

        private void Update()
        {
            // Only the server judges completion. OnLaunched still records launches on every
            // machine.
            if (Completed || !Net.Net.IsServer || !bot || !launched) return;
            if (bot.position.y > launchY + heightNeeded)
            {
                Toasts.All("ICE-B0T has achieved orbit! (Well, briefly.)");
                Complete();
            }
            else if (bot.linearVelocity.y < -0.5f && bot.position.y < launchY + 0.5f)
                launched = false; // landed short: next launch counts again
        }
    }

    /// <summary>
    /// Completes when the ice core is collected; until the vault's thermal regulator
    /// is solved, the objective text asks for that first.
    /// </summary>
    public class IceCoreObjective : Objective
    {
        public Minigames.MinigameStation vault;
        public Collectible core;
        /// <summary>
        /// A missing vault counts as solved, so no hint is added.
        /// </summary>
        public override string DisplayText => Completed ? description
            : (!vault || vault.IsSolved) ? description : description + " (balance the vault's thermal regulator first)";

        private void Update()
        {
            if (Completed || !Net.Net.IsServer || !core) return;
            if (core.IsCollected)
            {
                Toasts.All("Ice core secured: two million years of Europa in a tube. Very collectible.");
                Complete();
            }
        }
    }

    /// <summary>
    /// Abducting the pet fish; once done, its owner sobs a few lines, one every few seconds.
    /// </summary>
    public class PetFishObjective : AbductObjective
    {
        public AI.NPCBrain owner;
        private static readonly string[] Lines =
        {
            "BUBBLES?! Where's Bubbles?!",
            "She was the only one who listened to me...",
            "Someone check the vents! BUBBLES!",
        };

        private int line;
        private float sobAt = -1f;

        private void Update()
        {
            // Sobbing stops after the last line and waits while the owner is inactive. Only the
            // server makes the owner speak.
            if (!Completed || !Net.Net.IsServer || !owner || !owner.isActiveAndEnabled || line >= Lines.Length) return;
            if (sobAt < 0f)
                sobAt = Time.time + 2f; // a beat after the abduction
            if (Time.time < sobAt) return;
            owner.Say(Lines[line++], 3f);
            sobAt = Time.time + 6f;
        }
    }

    /// <summary>
    /// Skate through the ice gates in order within the time limit; the next gate lights up.
    /// Times out and starts over if too slow. Works for both the host and the co-op guest:
    /// progress is per-player, keyed by their avatar object.
    /// </summary>
    public class SkateLapObjective : Objective
    {
        public System.Collections.Generic.List<Transform> gates = new System.Collections.Generic.List<Transform>();
        public float gateRadius = 2.6f;
        public float timeLimit = 60f;
        /// <summary>Glowing ring per gate, lit when it is the local player's next gate</summary>
        [Tooltip("Glowing ring per gate, lit when it is the local player's next gate")]
        public System.Collections.Generic.List<Renderer> gateRings = new System.Collections.Generic.List<Renderer>();
        public Material litMaterial, dimMaterial;
        public TextMesh board;

        private class Lap { public int next; public float started; }
        /// <summary>
        /// Per-player laps exist only on the server, keyed by the objects EuropaPlayers returns.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, Lap> laps = new System.Collections.Generic.Dictionary<object, Lap>();
        private readonly System.Collections.Generic.List<(object key, Vector3 pos)> players = new System.Collections.Generic.List<(object, Vector3)>();

        /// <summary>The local player's next gate in their lap</summary>
        public int LocalNext => local.next;

        /// <summary>
        /// Each machine tracks this local lap only for the rings, board and text. It never
        /// announces or completes.
        /// </summary>
        private readonly Lap local = new Lap();
        /// <summary>
        /// -2 matches neither -1 (completed) nor any gate index, so the first Update always
        /// refreshes the rings.
        /// </summary>
        private int litIndex = -2;

        public override string DisplayText => Completed ? description
            : (local.next <= 0 ? description
                : string.Format("{0} (gate {1}/{2}, {3:0}s)", description, local.next + 1, gates.Count,
                    Mathf.Max(0f, timeLimit - (Time.time - local.started))));

        private bool Through(Vector3 p, int i)
        {
            var g = gates[i];
            var d = p - g.position;
            float h = d.y; d.y = 0f;
            return d.magnitude <= gateRadius && h > -1.5f && h < 3.5f;
        }

        private void Step(Lap lap, Vector3 p, bool announce)
        {
            // The time limit only applies once gate 1 has been passed.
            if (lap.next > 0 && Time.time - lap.started > timeLimit)
            {
                lap.next = 0;
                if (announce) Toasts.All("Too slow on the ice! Skate lap reset: start again at gate 1.");
            }
            if (lap.next < gates.Count && Through(p, lap.next))
            {
                // The lap clock starts at gate 1, not on entering the lake.
                if (lap.next == 0) lap.started = Time.time;
                lap.next++;
                // The final gate gets no gate toast because the completion toast covers it.
                if (announce && lap.next < gates.Count)
                    Toasts.All(string.Format("Gate {0}/{1}! Keep gliding!", lap.next, gates.Count));
            }
        }

        private void Update()
        {
            if (gates.Count == 0) return;
            var pc = Player.PlayerController.Instance;
            if (pc && !Completed && local.next < gates.Count)
                Step(local, pc.transform.position, false);

            // Light the local player's next gate; the rest go dim.
            int lit = Completed ? -1 : Mathf.Min(local.next, gates.Count - 1);
            if (lit != litIndex)
            {
                litIndex = lit;
                for (int i = 0; i < gateRings.Count; i++)
                    if (gateRings[i]) gateRings[i].sharedMaterial = i == lit ? litMaterial : dimMaterial;
                // The floating board shows the next gate on the local lap, or the score when done.
                if (board)
                    board.text = Completed ? "PERFECT LAP!\n10 / 10"
                        : local.next == 0 ? "SKATE LAP\nGATE 1 TO START"
                        : string.Format("GATE {0} / {1}", local.next + 1, gates.Count);
            }

            if (Completed || !Net.Net.IsServer) return;
            EuropaPlayers.Positions(players);
            foreach (var (key, p) in players)
            {
                if (!laps.TryGetValue(key, out var lap)) laps[key] = lap = new Lap();
                Step(lap, p, true);
                if (lap.next >= gates.Count)
                {
                    Toasts.All("A perfect lap of the frozen lake! The judges give it 10 out of 10 tentacles.");
                    Complete();
                    // The loop stops after the first finisher, so Complete runs only once.
                    break;
                }
            }
        }
    }
}
