/*
 * Keeps the dice attached to the owner's hand. They drop when the owner is shrunk, inactive,
 * abducted or carried, then arc to dropPoint. The collider and the showOnDrop objects stay off
 * until the drop. LateUpdate does the following and the fall animation after Update moves the
 * hand. Dropped is one-way: once set, hand tracking stops.
 */
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Vegas
{
    // Lou's lucky dice ride in his hand until he's shrunk by the beam (or lost), then tumble to
    // the drop point where they can be grabbed. Owns movement while held/dropping.
    [RequireComponent(typeof(Collectible))]
    public class LuckyDice : MonoBehaviour
    {
        public NPCBrain owner;
        [Tooltip("Where the dice sit while held (found by name on the owner if empty)")]
        public Transform hand;
        public Vector3 handOffset = new Vector3(0, -0.12f, 0.06f);
        [Tooltip("Where they land when he lets go")]
        public Vector3 dropPoint;
        [Tooltip("Enabled once dropped (glow marker etc.)")]
        public GameObject[] showOnDrop;
        public bool Dropped { get; private set; }
        float fall = -1f;
        Vector3 fallFrom;
        Collider col;

        void Awake()
        {
            col = GetComponent<Collider>();
            // With the collider off, the dice cannot be grabbed while held.
            if (col) col.enabled = false; // no beam steal until dropped
            if (showOnDrop != null) foreach (var g in showOnDrop) if (g) g.SetActive(false);
        }

        void Start()
        {
            // Falls back to a depth-first search of the owner's hierarchy for the right forearm.
            if (!hand && owner) hand = FindDeep(owner.transform, "ArmLower_R");
        }

        static Transform FindDeep(Transform t, string n)
        {
            // Matches the exact name or the name plus a dotted suffix, for example
            // "ArmLower_R.001".
            if (t.name == n || t.name.StartsWith(n + ".")) return t; // Blender export suffixes (.001)
            foreach (Transform c in t) { var r = FindDeep(c, n); if (r) return r; }
            return null;
        }

        void LateUpdate()
        {
            if (!Dropped)
            {
                if (owner && owner.gameObject.activeInHierarchy && hand)
                {
                    // The offset is in the hand's local space, so the hand's rotation and scale
                    // also move the dice.
                    transform.position = hand.TransformPoint(handOffset + Vector3.down * 0.32f);
                    transform.rotation = Quaternion.Euler(0, Time.time * 90f, 0);
                }
                // Being abducted or carried counts as losing the dice, as does deactivation.
                bool lost = !owner || !owner.gameObject.activeInHierarchy
                    || owner.State == BrainState.Abducted || owner.State == BrainState.Carried;
                if (owner && (owner.IsShrunk || lost)) Drop();
                return;
            }
            // fall starts at -1 and is set to 0 by Drop, so nothing animates before the drop or
            // after landing at 1.
            if (fall >= 0f && fall < 1f)
            {
                // At 1.8 per second the fall takes about 0.56 s.
                fall = Mathf.Min(1f, fall + Time.deltaTime * 1.8f);
                // Adds a sine arc on top of the straight path, peaking 0.5 units up halfway.
                transform.position = Vector3.Lerp(fallFrom, dropPoint, fall) + Vector3.up * Mathf.Sin(fall * Mathf.PI) * 0.5f;
                // Spins two full turns on X and 300° on Y during the fall.
                transform.rotation = Quaternion.Euler(fall * 720f, fall * 300f, 0);
                if (fall >= 1f) transform.rotation = Quaternion.identity;
            }
        }

        void Drop()
        {
            Dropped = true;
            fall = 0f;
            // The arc starts from where the dice were last held.
            fallFrom = transform.position;
            if (col) col.enabled = true;
            if (showOnDrop != null) foreach (var g in showOnDrop) if (g) g.SetActive(true);
            AudioManager.PlayLocal("impact_ceramic", dropPoint, 0.8f, 20f);
            // The line is spoken only on the server, and not by an owner already abducted.
            if (Net.Net.IsServer && owner && owner.isActiveAndEnabled && owner.State != BrainState.Abducted)
                owner.Say("My LUCKY DICE! (squeak!) Somebody grab 'em for me!", 3.5f);
        }
    }
}
