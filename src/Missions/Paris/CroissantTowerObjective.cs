/*
 * Runs a guard check every frame on each peer. The chef blocks beaming of the prop while he is
 * active, not hypnotized and within guardRadius of it on the ground plane. The same guard state
 * drives the prop's beamable flag, the body's kinematic lock and the sign. Completion is decided
 * only on the server, once every entry in targets is abducted.
 */
using AlienGame.AI;
using AlienGame.Weapons;
using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Paris
{
    /// <summary>"THE CROISSANT TOWER": the chef guards the tower while he stands near it and isn't
    /// hypnotized — while guarded the prop can't be beamed. Completes once every target is abducted.</summary>
    public class CroissantTowerObjective : AbductObjective
    {
        public NPCBrain chef;
        public BeamableProp prop;
        public Rigidbody body;
        public GameObject guardedSign;
        public float guardRadius = 3.2f;
        public bool Guarded { get; private set; } = true;

        /// <summary>
        /// Latched true the first time the body's gravity is off and never cleared, so the guard
        /// cannot come back afterwards.
        /// </summary>
        private bool beamedOnce;

        private void Update()
        {
            if (!prop) return;
            if (body && !body.useGravity) beamedOnce = true; // it's been beamed once — stays unguarded
            bool newGuarded = !beamedOnce && chef && chef.isActiveAndEnabled && !chef.IsHypnotized &&
                              Vector3.Distance(Flat(chef.transform.position), Flat(prop.transform.position)) < guardRadius;
            if (newGuarded != Guarded)
            {
                Guarded = newGuarded;
                if (!newGuarded && Net.Net.IsServer && !Completed) chef.Say("Mon dieu, the ovens!", 2f);
            }
            prop.beamable = !Guarded;
            if (body && !Net.Net.IsRemoteClient) body.isKinematic = Guarded;
            if (guardedSign && guardedSign.activeSelf != Guarded) guardedSign.SetActive(Guarded && !Completed);

            if (Completed || !Net.Net.IsServer) return;
            foreach (var t in targets)
                if (!t || !t.IsAbducted) return;
            // An empty targets list never completes.
            if (targets.Count > 0) Complete();
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        public override string DisplayText
            => Completed ? description
                : description + (Guarded ? " (the chef is guarding it)" : " (unguarded: beam it up!)");
    }
}
