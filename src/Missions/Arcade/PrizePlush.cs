/*
 * Holds a prop frozen and unbeamable until machine reports solved. It then lights up, plays a
 * sound, and (where Net.IsRemoteClient is false) unfreezes the body at dropPoint and pushes it
 * out. Dropped makes the drop one-shot.
 */
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // The goofy popkins bear: locked in its prize door until the kendo machine is
    // beaten, then it tumbles out; only then can it be tractor-beamed.
    public class PrizePlush : MonoBehaviour
    {
        public MinigameStation machine;
        [Tooltip("Where he lands, just outside the prize door (forward = the way he tumbles)")]
        public Transform dropPoint;
        public BeamableProp prop;
        public Rigidbody body;
        public Light prizeLight;

        public bool Won => machine && machine.IsSolved;
        public bool Dropped { get; private set; }

        private void Awake()
        {
            if (prop) prop.beamable = false;
            if (body && !AlienGame.Net.Net.IsRemoteClient) body.isKinematic = true;
            if (prizeLight) prizeLight.enabled = false;
        }

        private void Update()
        {
            // Reapplied every frame, so beamable simply mirrors Won.
            if (prop) prop.beamable = Won;
            if (!Won || Dropped) return;

            // Set before the early return below, so a missing body or dropPoint stops the drop
            // from being retried.
            Dropped = true;
            if (prizeLight) prizeLight.enabled = true;
            AudioManager.PlayLocal("beam_arrive", transform.position, 0.8f, 30f);
            if (AlienGame.Net.Net.IsRemoteClient || !body || !dropPoint) return;
            body.isKinematic = false;
            body.position = dropPoint.position;
            transform.SetPositionAndRotation(dropPoint.position, dropPoint.rotation);
            // Pushes it out along dropPoint.forward at 1.6 with a 1.2 upward hop and a fixed spin.
            body.linearVelocity = dropPoint.forward * 1.6f + Vector3.up * 1.2f;
            body.angularVelocity = new Vector3(0.5f, 1.5f, 0f);
        }
    }
}
