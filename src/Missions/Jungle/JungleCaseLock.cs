using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>The bio-display case: it stays locked (not beamable, kinematic) until its bio-lock
    /// is cracked. Cracking the bio-lock releases the case (and its glowing lizard) so it can be
    /// lifted and beamed up.</summary>
    public class JungleCaseLock : MonoBehaviour
    {
        public MinigameStation bioLock;
        public BeamableProp prop;
        public Rigidbody body;
        public Renderer lamp;
        public Material lockedMat, openMat;
        public GameObject[] hideWhenOpen;

        private bool open;
        public bool Locked => !open;

        /// <summary>
        /// Starts locked, so the case can't be beamed or knocked about before the bio-lock is
        /// solved.
        /// </summary>
        private void Awake() { Apply(false); }

        private void Apply(bool o)
        {
            open = o;
            if (prop) prop.beamable = o;
            // Remote clients leave the body's kinematic flag alone.
            if (body && !Net.Net.IsRemoteClient) body.isKinematic = !o;
            if (lamp) lamp.sharedMaterial = o ? openMat : lockedMat;
            if (hideWhenOpen != null)
                foreach (var g in hideWhenOpen) if (g) g.SetActive(!o);
        }

        private void Update()
        {
            // One-way: once open it never relocks. Each peer opens on its own when it sees
            // IsSolved, and plays the sound locally.
            if (!open && bioLock && bioLock.IsSolved)
            {
                Apply(true);
                AudioManager.PlayLocal("power_on", transform.position, 0.7f, 20f);
            }
        }
    }
}
