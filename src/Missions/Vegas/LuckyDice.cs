/*
 * Keeps a pair of dice attached to their owner's hand and drops them once the owner is shrunk,
 * inactive, abducted or carried. While they are held, LateUpdate places them below the hand bone
 * and spins them. Drop enables the collider and drop markers, and later frames animate a short arc
 * to dropPoint. LuckyDiceObjective completes when the linked Collectible raises Collected.
 */
using AlienGame.AI;
using AlienGame.Audio;
using UnityEngine;

// Lou's lucky dice ride along in his hand. Once he is shrunk, abducted, carried or
// gone, they tumble to the drop point and can be picked up as a collectible.

namespace AlienGame.Missions.Vegas
{
    [RequireComponent(typeof(Collectible))]
    public class LuckyDice : MonoBehaviour
    {
        public NPCBrain owner;
        [Tooltip("Where the dice sit while held (found by name on the owner if empty)")]
        public Transform hand;
        [Tooltip("Where they land when he lets go")]
        public Vector3 dropPoint;
        [Tooltip("Enabled once dropped (glow marker etc.)")]
        public GameObject[] showOnDrop;

        public bool Dropped { get; private set; }
        Collider col;

        void Awake()
        {
            // The collider stays off while the dice are held and is enabled only in Drop.
            col = GetComponent<Collider>();
            if (col) col.enabled = false;
            if (showOnDrop != null) foreach (var g in showOnDrop) if (g) g.SetActive(false);
        }

        void Start()
        {
            if (!hand && owner) hand = FindDeep(owner.transform, "ArmLower_R");
        }

        static Transform FindDeep(Transform t, string n)
        {
            // Depth-first search matching the exact name or the name plus a dotted suffix, so
            // "ArmLower_R.001" also matches.
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t) { var f = FindDeep(c, n); if (f) return f; }
            return null;
        }

        public Vector3 handOffset = new Vector3(0f, -0.12f, 0.06f);

        void LateUpdate()
        {
            if (!Dropped)
            {
                if (owner && owner.gameObject.activeInHierarchy && hand)
                {
                    // The offset is in the hand's local space, so it follows the bone's rotation
                    // and scale.
                    transform.position = hand.TransformPoint(handOffset + Vector3.down * 0.32f);
                    transform.rotation = Quaternion.Euler(0, Time.time * 90f, 0);
                }
                bool carried = !owner || !owner.gameObject.activeInHierarchy
                    || owner.State == BrainState.Abducted || owner.State == BrainState.Carried;
                // A drop needs a live owner reference, and Dropped keeps it from running twice.
                if (owner && (owner.IsShrunk || carried)) Drop();
                return;
            }
            if (fall >= 0 && fall < 1f)
            {
                // At 1.8 per second the fall lasts about 0.56 s. It rises 0.5 at its midpoint and
                // flips twice about X.
                fall = Mathf.Min(1f, fall + Time.deltaTime * 1.8f);
                transform.position = Vector3.Lerp(fallFrom, dropPoint, fall) + Vector3.up * Mathf.Sin(fall * Mathf.PI) * 0.5f;
                transform.rotation = Quaternion.Euler(fall * 720f, fall * 300f, 0);
                if (fall >= 1f) transform.rotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// -1 means no fall has started.
        /// </summary>
        float fall = -1f;
        Vector3 fallFrom;

        void Drop()
        {
            Dropped = true;
            fall = 0;
            fallFrom = transform.position;
            if (col) col.enabled = true;
            if (showOnDrop != null) foreach (var g in showOnDrop) if (g) g.SetActive(true);
            AudioManager.PlayLocal("impact_ceramic", dropPoint, 0.8f, 20f);
            // Only the server makes the owner speak, and not while he is being abducted.
            if (Net.Net.IsServer && owner && owner.isActiveAndEnabled && owner.State != BrainState.Abducted)
                owner.Say("My LUCKY DICE! (squeak!) Somebody grab 'em for me!", 3.5f);
        }
    }

    /// <summary>Completes when the dice are collected.</summary>
    public class LuckyDiceObjective : Objective
    {
        public Collectible item;
        public LuckyDice dice;

        void Start() { if (item) item.Collected += Complete; }

        public override string DisplayText =>
            Completed || !dice || !dice.Dropped ? description : description + " (dropped! grab them)";
    }
}
