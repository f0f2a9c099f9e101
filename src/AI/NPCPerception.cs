/*
 * Tracks how aware an NPC is as a suspicion value from 0 to 1, raised by sight of stealth targets
 * and by noise events and lowered again once stimuli stop. Each Update scores every active
 * StealthTarget with VisionGain and adds the strongest gain scaled by frame time, then applies
 * decay and EvaluateState. HandleNoise is subscribed only while the component is enabled and adds
 * suspicion from NoiseSystem events. Both sight and noise refresh lastStimulus, which holds off
 * decay. EvaluateState steps Unaware to Suspicious to Alerted by thresholds but never leaves
 * Alerted; in ClientMode, ApplyRemote supplies the values instead.
 */
using System;
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Stealth;
using UnityEngine;

namespace AlienGame.AI
{
    /// <summary>
    /// How aware this NPC is of the player.
    /// </summary>
    public class NPCPerception : MonoBehaviour
    {
        [Header("Vision")]
        public float viewDistance = 13f;
        /// <summary>
        /// Full cone angle in degrees; VisionGain compares against half of it.
        /// </summary>
        public float fov = 110f;
        [Tooltip("Within this range the player is noticed much faster, even in the dark")]
        public float closeRange = 2.5f;
        public float seeRate = 0.85f;
        [Tooltip("Hard cap on suspicion gained per second from sight, so the player always has a moment to react")]
        public float maxGainPerSecond = 1.25f;

        [Header("Hearing")]
        public float hearingMultiplier = 1f;

        [Header("Decay")]
        public float decayRate = 0.12f;
        public float decayDelay = 2f;

        public Transform eye;
        /// <summary>
        /// Holds every enabled instance, added in OnEnable and removed in OnDisable.
        /// </summary>
        public static readonly List<NPCPerception> All = new List<NPCPerception>();
        public event Action<AwarenessState> OnStateChanged;

        public event Action<NoiseEvent> OnHeard;

        public float Suspicion { get; private set; }
        public AwarenessState State { get; private set; }
        public bool CanSeePlayer { get; private set; }
        public Vector3 LastKnownPlayerPos { get; private set; }
        public float LastSeenTime { get; private set; } = -100f;

        /// <summary>True while something has this NPC subdued.</summary>
        public bool IsDisabled { get; set; }
        public string DisabledGlyph { get; set; }
        public Color DisabledColor { get; set; } = Color.white;
        /// <summary>
        /// Starts far in the past so decay is not held back at startup.
        /// </summary>
        private float lastStimulus = -100f;

        public Vector3 HeadPosition => eye ? eye.position : transform.position + Vector3.up * 1.6f;

        /// <summary>When true this NPC runs off synced network state instead of its own senses.</summary>
        public bool ClientMode { get; set; }

        /// <summary>Applies synced awareness received over the network.</summary>
        public void ApplyRemote(float suspicion, AwarenessState state, byte glyph)
        {
            // Assigns State directly rather than through SetState, so OnStateChanged is not raised
            // for remote changes.
            Suspicion = suspicion;
            State = state;
            IsDisabled = glyph != 0;
            // Glyph 0 clears the disabled flag; 1 and 2 pick a marker, and any other nonzero value
            // disables with a null marker. Every glyph except 1, including 0, gets the second
            // colour.
            DisabledGlyph = glyph == 1 ? "zZ" : glyph == 2 ? "@" : null;
            DisabledColor = glyph == 1 ? new Color(0.6f, 0.85f, 1f) : new Color(1f, 0.5f, 1f);
        }

        private void OnEnable()
        {
            All.Add(this);
            NoiseSystem.OnNoise += HandleNoise;
        }

        private void OnDisable()
        {
            All.Remove(this);
            NoiseSystem.OnNoise -= HandleNoise;
        }

        public void SetState(AwarenessState s)
        {
            // Listeners are notified only on an actual change.
            if (State == s) return;
            State = s;
            OnStateChanged?.Invoke(s);
        }

        public void AddSuspicion(float amount, Vector3 at)
        {
            // A disabled NPC ignores the call entirely, keeping its last known position and
            // stimulus time.
            if (IsDisabled) return;
            Suspicion = Mathf.Clamp01(Suspicion + amount);
            LastKnownPlayerPos = at;
            lastStimulus = Time.time;
            EvaluateState();
        }

        public void ResetAwareness()
        {
            Suspicion = 0f;
            CanSeePlayer = false;
            // LastKnownPlayerPos and lastStimulus are left as they were.
            SetState(AwarenessState.Unaware);
        }

        private void Update()
        {
            if (ClientMode) return; // receives awareness over the network instead

            // Re-derived every frame.
            CanSeePlayer = false;

            if (IsDisabled || DevSettings.FreezeNPCs) return;

            // Pick the stealth target this NPC sees most strongly.
            float best = 0f;
            StealthTarget target = null;
            foreach (StealthTarget t in StealthTarget.All)
            {
                if (!t || !t.isActiveAndEnabled) continue;
                float g = VisionGain(t);
                // The strict comparison means a gain of 0 never selects a target, and a tie keeps
                // the earlier one.
                if (g > best)
                {
                    best = g;
                    target = t;
                }
            }

            if (target)
            {
                CanSeePlayer = true;
                LastKnownPlayerPos = target.transform.position;
                LastSeenTime = Time.time;
                lastStimulus = Time.time;
                // At the 1.25 cap and 60 fps this adds about 0.021 per frame, so going from 0 to
                // Alerted takes at least 0.8 seconds.
                Suspicion = Mathf.Clamp01(Suspicion + best * Time.deltaTime);
            }

            // Searching still decays; only Alerted holds its value. With defaults, suspicion of
            // 0.35 needs the 2 s delay plus about 2.9 s to reach 0.
            if (!CanSeePlayer && State != AwarenessState.Alerted && Time.time - lastStimulus > decayDelay)
                Suspicion = Mathf.Max(0f, Suspicion - decayRate * Time.deltaTime);

            EvaluateState();
        }

        private void EvaluateState()
        {
            // Alerted is sticky here. From Searching, only reaching 1 changes state.
            if (State == AwarenessState.Alerted) return;
            if (Suspicion >= 1f)
                SetState(AwarenessState.Alerted);
            else if (Suspicion > 0.35f && State == AwarenessState.Unaware)
                SetState(AwarenessState.Suspicious);
            else if (Suspicion <= 0.001f && State == AwarenessState.Suspicious)
                SetState(AwarenessState.Unaware);
        }

        /// <summary>Returns how strongly this NPC can see a target this frame (0 = none).</summary>
        public float VisionGain(StealthTarget target)
        {
            Vector3 eyePos = HeadPosition;
            Vector3 toTarget = target.HeadPoint - eyePos;
            float dist = toTarget.magnitude;
            // Alerted or Searching stretches the default 13 to 16.9.
            float liveRange = viewDistance * (State == AwarenessState.Alerted || State == AwarenessState.Searching ? 1.3f : 1f);
            if (dist > liveRange) return 0f;

            float angle = Vector3.Angle(eye ? eye.forward : transform.forward, toTarget);
            bool isVeryClose = dist < closeRange;
            float halfFov = fov * 0.5f;

            // Outside the cone, we can only SENSE (not see) someone extremely close behind us.
            if (angle > halfFov && ! (isVeryClose && angle < 150f)) return 0f;

            int mask = Layers.SightBlockers;
            // Vision is blocked only if both the head and the chest lines hit a blocker.
            if (Physics.Linecast(eyePos, target.HeadPoint, mask, QueryTriggerInteraction.Ignore) && Physics.Linecast(eyePos, target.ChestPoint, mask, QueryTriggerInteraction.Ignore))
                return 0f;

            float vis = target.Visibility;
            // Detection falls off with distance and towards the edge of the cone.
            float distanceFactor = isVeryClose ? 2.2f : Mathf.Lerp(1.6f, 0.25f, dist / liveRange);
            // For the close behind-the-cone case the ratio exceeds 1, and Lerp clamps the factor
            // to 0.5.
            float angleFactor = Mathf.Lerp(1.3f, 0.5f, angle / halfFov);
            float stateBonus = State == AwarenessState.Unaware ? 1f : 1.6f;

            float gain = seeRate * vis * distanceFactor * angleFactor * stateBonus;

            // Further away and in the dark, detection mostly fails.
            if (vis < 0.12f && dist > closeRange * 1.5f) return 0f;

            // Capped rate of build-up per second, so there is always a window to react to being seen.
            return Mathf.Min(gain, maxGainPerSecond);
        }

        private void HandleNoise(NoiseEvent n)
        {
            if (ClientMode || IsDisabled || DevSettings.FreezeNPCs || n.source == gameObject) return;

            // An occluded source shrinks this radius rather than the distance.
            float audible = n.radius * hearingMultiplier;
            float dist = Vector3.Distance(transform.position, n.position);

            // The line runs from the head to 0.3 above the noise, and any blocker cuts the range
            // to 55%.
            if (Physics.Linecast(HeadPosition, n.position + Vector3.up * 0.3f, Layers.SightBlockers, QueryTriggerInteraction.Ignore))
                audible *= 0.55f;

            if (dist > audible) return;

            // The value is 1 at the source and falls to 0 at the edge of the audible range.
            float heard = 1f - (dist / audible);
            if (n.fromPlayer)
            {
                // Player noises add between 0.15 and 0.5; halfway out, this adds 0.325.
                Suspicion = Mathf.Clamp01(Suspicion + 0.15f + heard * 0.35f);
                LastKnownPlayerPos = n.position;
            }
            else
            {
                // Other noises only raise suspicion, to between 0.4 and 0.6, which is enough to
                // pass the 0.35 Suspicious threshold.
                Suspicion = Mathf.Max(Suspicion, Mathf.Min(0.6f, 0.4f + heard * 0.2f));
            }

            lastStimulus = Time.time;
            EvaluateState();
            // Fires after state evaluation, so listeners see the updated State.
            OnHeard?.Invoke(n);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 1f, 0f, 0.3f);
            Vector3 o = HeadPosition;
            Vector3 f = eye ? eye.forward : transform.forward;
            // These rays show the unextended viewDistance, rotated only about the vertical axis.
            Gizmos.DrawRay(o, Quaternion.Euler(0f, fov / 2f, 0f) * f * viewDistance);
            Gizmos.DrawRay(o, Quaternion.Euler(0f, -fov / 2f, 0f) * f * viewDistance);
        }
    }
}
