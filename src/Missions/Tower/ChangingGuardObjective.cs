using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Tower
{
    /// <summary>
    /// The Changing of the Guard: hypnotize a Yeoman Warder and bring it onto the drill's spot on the
    /// parade ground - that arrival starts the deliberately silly Changing of the Guard, plays the march
    /// and completes the objective.
    /// </summary>
    public class ChangingGuardObjective : Objective
    {
        [Tooltip("The Yeoman Warders who can perform it")]
        public List<NPCBrain> warders = new List<NPCBrain>();
        public HypnoTask drill;
        public float radius = 2.4f;
        public float marchSeconds = 45f;
        public Transform paradeGround;     // where the march music plays from
        AudioSource music; float musicUntil;

        float scan, nagCooldown;
        bool played;

        void Update()
        {
            // the march plays once the objective is completed, on every peer
            if (Completed && !played)
            {
                played = true;
                Vector3 at = paradeGround ? paradeGround.position : transform.position;
                music = TowerSynth.PlayAt(TowerSynth.March(), at + Vector3.up * 2f, 0.7f, 70f, true, transform);
                musicUntil = Time.time + marchSeconds;       // parade music ends after marchSeconds
            }
            // The march source is removed marchSeconds after it starts.
            if (music && Time.time > musicUntil) { Destroy(music.gameObject); music = null; }
            // Detection and completion run only on the server.
            if (Completed || !Net.Net.IsServer || !drill) return;
            scan -= Time.deltaTime; nagCooldown -= Time.deltaTime;
            if (scan > 0f) return;
            // Scans run every 0.2s. nagCooldown still counts down between scans.
            scan = 0.2f;
            Vector3 ground = drill.StandPoint;
            foreach (var w in warders)
            {
                // Only listed, active, hypnotized warders count. Distance is measured flat, within
                // radius of the drill's stand point.
                if (!w || !w.isActiveAndEnabled || !w.IsHypnotized) continue;
                Vector3 d = w.transform.position - ground; d.y = 0;
                if (d.magnitude > radius) continue;
                Begin(w);
                // The first warder found starts the parade and ends this scan.
                return;
            }
            // nag: someone else hypnotized is on the spot - teach, don't punish
            if (nagCooldown > 0f) return;
            foreach (var n in FindObjectsByType<NPCBrain>(FindObjectsSortMode.None))
            {
                // The hint goes only to hypnotized Beefeater-kind NPCs not in the warders list.
                if (!n || !n.isActiveAndEnabled || !n.IsHypnotized || warders.Contains(n) || n.kind != NPCKind.Human) continue;
                Vector3 d = n.transform.position - ground; d.y = 0;
                if (d.magnitude > radius) continue;
                n.Say("Left... right... which one's left?! I'm not a Beefeater!", 2.5f);
                Toasts.All("Only a Beefeater knows the drill! Hypnotize a Yeoman Warder.");
                // An 8s cooldown keeps the hint from repeating every scan.
                nagCooldown = 8f;
                return;
            }
        }

        void Begin(NPCBrain w)
        {
            // Hypnosis is extended by 60s before the command is given.
            w.ExtendHypnosis(60f);
            w.Command(drill.StandPoint, drill);            // 'silly walk' down onto the drill's tile
            w.Say("ATTEN-SHUN! Quick... SILLY... march!", 3f);
            // The drill is completed before the objective.
            drill.ForceComplete(w.displayName + " begins the silliest Changing of the Guard in 900 years!");
            Complete();
        }
    }
}
