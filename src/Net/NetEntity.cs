/*
 * Holds the replicated state of one world object under an integer id, with a static registry to
 * look entities up by id. On the server, CaptureFromSimulation copies animation, perception, scale
 * and removal into plain fields for sending. On a remote client, EnterClientMode turns off local
 * AI, navigation and physics. ApplySnapshot then sets a new target pose, which Update interpolates
 * toward each frame, and ApplyState pushes the received fields into the animator, perception,
 * scale and active state.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>
    /// Replicates one part of the simulated world (an NPC, hypno'd minion, floating prop,
    /// collectible or minigame station). The server simulates; each remote client's copy of
    /// this component interpolates toward server snapshots and replicates the visual state
    /// to the local Animator / Perception / localScale components.
    /// </summary>
    [DisallowMultipleComponent]
    public class NetEntity : MonoBehaviour
    {
        /// <summary>
        /// Filled on enable and emptied on disable; an entry is removed only if it still points at
        /// this instance, so a newer entity with the same id stays registered.
        /// </summary>
        public static readonly Dictionary<int, NetEntity> All = new Dictionary<int, NetEntity>();

        public int id;                 // runtime network id
        public NetEntityKind kind;
        public CharPose pose;
        public float speed;
        public float suspicion;
        public AwarenessState awareness;
        public byte glyph;             // NPCPerception.DisabledGlyph as an index
        /// <summary>
        /// Bits are set with the Flag constants below; CaptureFromSimulation only ever sets
        /// FlagGone and never clears it.
        /// </summary>
        public byte flags;             // bit0 = removed, bit1 = mission solved, bit2 = station in use

        public const byte FlagGone = 1;
        public const byte FlagSolved = 2;
        public const byte FlagInUse = 4;

        public NPCBrain Brain { get; private set; }
        public NPCPerception Perception { get; private set; }
        public CharacterAnimator Anim { get; private set; }
        public Rigidbody Body { get; private set; }

        Vector3 fromPos, toPos;
        Quaternion fromRot, toRot;
        /// <summary>
        /// A value of 1 means the target has been reached, so Update moves nothing until the first
        /// snapshot arrives.
        /// </summary>
        float lerpT = 1;
        const float DefaultLead = 0.07f;
        float lerpDur = DefaultLead;
        bool clientMode;
        Vector3 baseScale;
        /// <summary>
        /// The ratio of the current x scale to the scale captured in Awake.
        /// </summary>
        public float scale = 1;

        void Awake()
        {
            Brain = GetComponent<NPCBrain>();
            Perception = GetComponent<NPCPerception>();
            Anim = GetComponentInChildren<CharacterAnimator>();
            Body = GetComponent<Rigidbody>();
            baseScale = transform.localScale;
            fromPos = toPos = transform.position;
            fromRot = toRot = transform.rotation;
        }

        void OnEnable() { All[id] = this; }
        void OnDisable() { if (All.TryGetValue(id, out var e) && e == this) All.Remove(id); }

        public static NetEntity Get(int id)
        {
            // Unity's truth test also drops entries whose object has been destroyed.
            return All.TryGetValue(id, out var e) && e ? e : null;
        }

        public static int IdOf(Component c)
        {
            if (!c) return -1;
            // Searching parents lets a child collider or sub-component resolve to its owning
            // entity; -1 means there is none.
            var e = c.GetComponentInParent<NetEntity>();
            return e ? e.id : -1;
        }

        /// <summary>Switches this copy from local simulation to following server snapshots.</summary>
        public void EnterClientMode()
        {
            // Runs only once; later calls return straight away.
            if (clientMode) return;
            clientMode = true;
            if (Brain) Brain.enabled = false;
            if (Perception) Perception.ClientMode = true;
            var agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent) agent.enabled = false;
            // A kinematic body without interpolation lets snapshots set the transform without
            // physics moving it.
            if (Body) { Body.isKinematic = true; Body.interpolation = RigidbodyInterpolation.None; }
            foreach (var p in GetComponents<BeamableProp>()) p.enabled = false;
        }

        public void CaptureFromSimulation()
        {
            if (Brain)
            {
                speed = Anim ? Anim.Speed : 0;
                pose = Anim ? Anim.Pose : CharPose.Idle;
            }
            if (Perception)
            {
                suspicion = Perception.Suspicion;
                awareness = Perception.State;
                // 0 means not disabled, 1 is "zZ", 2 is "@", and 3 is any other glyph.
                glyph = (byte)(!Perception.IsDisabled ? 0 : Perception.DisabledGlyph == "zZ" ? 1 : Perception.DisabledGlyph == "@" ? 2 : 3);
            }
            // For example, a base x of 2 and a current x of 1 give 0.5; a base near zero gives 1,
            // which avoids dividing by zero.
            scale = baseScale.x > 0.0001f ? transform.localScale.x / baseScale.x : 1f;
            if (!gameObject.activeSelf) flags |= FlagGone;
        }

        public void ApplySnapshot(Vector3 pos, Quaternion rot, float interval)
        {
            fromPos = transform.position;
            fromRot = transform.rotation;
            toPos = pos;
            toRot = rot;
            lerpT = 0;
            // The interval is clamped: 0.5 s becomes 0.25 and 0.01 becomes 0.03.
            lerpDur = Mathf.Clamp(interval, 0.03f, 0.25f);
            // A jump of more than 5 units (squared distance 25) snaps to the new pose instead of
            // sliding.
            if ((toPos - fromPos).sqrMagnitude > 25f) { fromPos = toPos; fromRot = toRot; }
        }

        public void ApplyState()
        {
            if (Anim) { Anim.Pose = pose; Anim.Speed = speed; }
            if (Perception) Perception.ApplyRemote(suspicion, awareness, glyph);
            transform.localScale = baseScale * scale;
            // An Abductable object stays visible while its abduction plays; anything else is
            // hidden as soon as FlagGone arrives.
            if ((flags & FlagGone) != 0 && gameObject.activeSelf)
            {
                var ab = GetComponent<Abductable>();
                // objects being abducted keep their visuals
                if (ab && !ab.IsAbducting) gameObject.SetActive(false);
                else if (!ab) gameObject.SetActive(false);
            }
        }

        void Update()
        {
            if (!clientMode) return;
            if (lerpT < 1f)
            {
                // With lerpDur 0.1 and 0.016 s frames, the target is reached in about seven
                // frames.
                lerpT = Mathf.Min(1f, lerpT + Time.deltaTime / lerpDur);
                transform.SetPositionAndRotation(Vector3.Lerp(fromPos, toPos, lerpT), Quaternion.Slerp(fromRot, toRot, lerpT));
            }
        }
    }
}
