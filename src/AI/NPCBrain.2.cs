/*
 * Runs each NPC as a state machine over BrainState. Awake tunes the NavMeshAgent and subscribes to
 * NPCPerception events, and those events move the brain from Routine into Investigate or Alerted.
 * Update calls one Tick method per state; each returns a CharPose that is passed to
 * CharacterAnimator along with the agent's speed. Public entry points such as Stun, EmpKnockdown,
 * TakeBullet, Hypnotize, Command, Shrink and the beam callbacks set timers and switch state from
 * outside, and the matching Tick methods count those timers down and lead back to the routine.
 * Every change of State goes through SetState, which resets stateTimer, so each Tick's timeouts
 * measure time spent in the current state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.AI;

namespace AlienGame.AI
{
    /// <summary>
    /// Read by Update's switch. Carried, Falling and Abducted are exempt from the freeze and
    /// knockout overrides in Update, because in those states the beam or the fall moves the
    /// transform directly.
    /// </summary>
    public enum BrainState
    {
        Routine,       // doing the daily routine (pathfind between points, stop and react)
        Investigate,   // walking to a suspicious point
        Alerted,       // Spotted: either fleeing (then returns to routine) or calling the police
        CallingPolice, // standing at the phone
        Cower,         // hiding after being spotted
        Stunned,       // knocked out by blaster
        Hypnotized,    // standing still, drooling
        Commanded,     // IHypnotizable: being walked to a point to do the task
        Carried,       // in the beam
        Falling,       // released, falling
        Abducted       // through the UFO floor
    }

    /// <summary>
    /// The brain of every NPC. Drives the daily routine, investigation, the "spotted" behaviours of
    /// each NPC type (kids run to an adult, adults phone the police or flee, dogs bark), and implements the
    /// stunned / hypnotized / carried / abducted states. Animation is driven through CharacterAnimator.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(NPCPerception))]
    public class NPCBrain : MonoBehaviour, IStunnable, IHypnotizable, IBeamable, IAbductionListener
    {
        /// <summary>
        /// Dog gets sharper hearing and sight in Awake, barks through TickDogAlert and has its own
        /// lines. Only Human babbles aloud, and only Human takes the scream and phone branches of
        /// BeginAlert.
        /// </summary>
        public NPCKind kind;
        public string displayName = "Human";
        /// <summary>
        /// Used for fleeing, chasing, running to a phone or to an adult, and scaled by 0.7 for a
        /// dog investigating.
        /// </summary>
        public float walkSpeed = 1.5f;
        public float runSpeed = 4.2f;
        /// <summary>
        /// Visited in order and wrapping after the last step. With an empty list the NPC idles in
        /// Routine.
        /// </summary>
        public List<RoutineStep> routine = new List<RoutineStep>();

        [Tooltip("Carries a cell phone: calls the police on the spot instead of running to a landline")]
        public bool cellPhone;
        [Tooltip("Kids don't call anyone: they scream and run to the nearest grown-up, who panics")]
        public bool isKid;
        /// <summary>
        /// The adult that an alerted kid is heading for. It is cleared when the kid gets within 1.8
        /// units or when a new alert starts.
        /// </summary>
        NPCBrain runningTo;
        /// <summary>
        /// Seconds spent in CallingPolice before the call completes. It is also how long the call
        /// line stays on screen.
        /// </summary>
        public float callDuration = 4f;
        [Tooltip("Pitch of this character's gibberish voice")]
        public float voicePitch = 1f;

        /// <summary>
        /// Assigned only through SetState.
        /// </summary>
        public BrainState State { get; private set; } = BrainState.Routine;

        /// <summary>Is this NPC under hypnosis? On a remote client this follows the host's glyph line (hypnotize is host-authoritative).</summary>
        public bool IsHypnotized => Net.Net.IsRemoteClient ? IsHypnotizedRemote
            : State == BrainState.Hypnotized || State == BrainState.Commanded;
        /// <summary>
        /// True only when a NetEntity is present and its glyph equals 2.
        /// </summary>
        bool IsHypnotizedRemote
        {
            get { var ne = GetComponent<NetEntity>(); return ne != null && ne.glyph == 2; }
        }
        /// <summary>
        /// Set when a call completes in TickCalling. Knockout and WipeMemory cancel the police and
        /// clear it. While it is set, a cowering NPC never drifts back to its routine.
        /// </summary>
        public bool HasCalledPolice { get; private set; }
        string speechText;
        float speechUntil;
        /// <summary>
        /// Returns the last line until its expiry time. Stun zeroes speechUntil to hide the bubble
        /// at once.
        /// </summary>
        public string Speech => Time.time < speechUntil ? speechText : null;

        NavMeshAgent agent;
        NPCPerception perception;
        CharacterAnimator anim;
        Weapons.Abductable abductable;

        /// <summary>
        /// Index of the current routine step. ReturnToRoutine resumes from here rather than from
        /// step 0.
        /// </summary>
        int routineIndex;
        /// <summary>
        /// Seconds in the current state. It is reset by SetState, and TickInvestigate also resets
        /// it on arrival.
        /// </summary>
        float stateTimer;
        float waitTimer;
        /// <summary>
        /// Cleared by MoveTo and set by the Tick methods once ReachedDestination reports arrival,
        /// so each arrival is handled once.
        /// </summary>
        bool arrived;
        Vector3 investigatePoint;
        PhoneSpot phone;
        /// <summary>
        /// Seconds of stun left. It is also kept while carried or falling, so the landing can apply
        /// it.
        /// </summary>
        float stunTimer;
        float hypnoTimer;
        HypnoTask commandedTask;
        bool taskStarted;
        Vector3 fallVelocity;
        float barkTimer;
        float screamTimer;
        /// <summary>
        /// Seconds a dog has gone without seeing the player while alerted; after 6 seconds it gives
        /// up.
        /// </summary>
        float lostSightTimer;
        BrainState stateBeforeHypno;
        /// <summary>
        /// Countdown to the next nervous action while cowering, re-rolled between 2.5 and 5.5
        /// seconds.
        /// </summary>
        float cowerActionTimer = 2f;
        /// <summary>
        /// Time.time when the current ragdoll ends. TickStunned shows GetUp for GetUpSeconds after
        /// it.
        /// </summary>
        float ragdollEnd = -100f;
        /// <summary>
        /// Reduced by TakeBullet; reaching zero or below knocks the NPC out for good.
        /// </summary>
        float health = 100f;
        public bool KnockedOut { get; private set; }
        /// <summary>
        /// Length of the get-up window. It is also reused as a seat-sinking speed, a throw height
        /// and a speech duration.
        /// </summary>
        const float GetUpSeconds = 1.5f;
        /// <summary>
        /// Seconds left shrunk, counted down in LateUpdate.
        /// </summary>
        float shrinkTimer;
        /// <summary>
        /// Scale restored when the shrink ends.
        /// </summary>
        Vector3 normalScale;

        /// <summary>
        /// Pick chooses uniformly from these pools; every pool must be non-empty.
        /// </summary>
        static readonly string[] SuspiciousLines = { "Huh?", "Who's there?", "Hello...?", "Did you hear that?", "Is that you, Biscuit?" };
        static readonly string[] CalmLines = { "Must've been the wind.", "Probably the cat.", "I need more sleep.", "Weird...", "Eh, nothing." };
        static readonly string[] AlertLines = { "ALIEN!!!", "AAAAH! A MARTIAN!", "IT'S REAL! IT'S REAL!", "HONEY! THE PHONE!" };
        static readonly string[] WakeLines = { "Ugh... my head...", "What hit me?", "Was I... napping?", "Five more minutes..." };
        static readonly string[] HypnoEndLines = { "Why am I out here?", "What was I doing?", "Huh? Where am I?" };
        static readonly string[] CarriedLines = { "PUT ME DOWN!", "HELP! I'M FLOATING!", "WAAAH!" };

        /// <summary>
        /// The animator is looked up in children and may be missing, which is why every use of anim
        /// is null-checked.
        /// </summary>
        void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            perception = GetComponent<NPCPerception>();
            anim = GetComponentInChildren<CharacterAnimator>();
            abductable = GetComponent<Weapons.Abductable>();
            agent.speed = walkSpeed;
            // Out of the box a NavMeshAgent turns at ~120 deg/s with big acceleration, which makes the
            // characters look like they're sliding on ice when they change direction.
            agent.angularSpeed = 540f;
            agent.acceleration = 12f;
            // ReachedDestination adds 0.1 to this, so arrival counts within 0.25 units.
            agent.stoppingDistance = 0.15f;
            agent.autoBraking = true;
            // Perception drives alerts and investigations only through these two callbacks.
            perception.OnStateChanged += OnAwarenessChanged;
            perception.OnHeard += OnHeard;
            // Dogs hear 1.6 times as well and see out to 9 units.
            if (kind == NPCKind.Dog)
            {
                perception.hearingMultiplier = 1.6f;
                perception.viewDistance = 9f;
            }
        }

        /// <summary>
        /// Makes sure the agent sits on the mesh before sending the NPC to routine step 0; a
        /// routine-less NPC just stands in Routine.
        /// </summary>
        void Start()
        {
            agent.enabled = true;
            EnsureOnNavMesh();
            if (routine.Count > 0) GoToRoutineStep(0);
        }

        /// <summary>Recover an agent that was disabled or that got displaced off the mesh.</summary>
        void EnsureOnNavMesh()
        {
            // A disabled agent is re-enabled only when nothing else owns the transform. Carried,
            // falling, abducted, knocked-out and remote-client NPCs keep it off.
            if (!agent.enabled)
            {
                if (State == BrainState.Carried || State == BrainState.Falling || State == BrainState.Abducted || KnockedOut || Net.Net.IsRemoteClient) return;
                // Snaps to the nearest mesh point within 3 units before enabling; if there is
                // none, the NPC is enabled where it stands.
                if (NavMesh.SamplePosition(transform.position, out var h, 3f, NavMesh.AllAreas)) transform.position = h.position;
                agent.enabled = true;
            }
            // An enabled agent that has drifted off the mesh is warped back, under the same 3-unit
            // limit.
            if (!agent.isOnNavMesh && NavMesh.SamplePosition(transform.position, out var hit, 3f, NavMesh.AllAreas))
                agent.Warp(hit.position);
        }

        /// <summary>
        /// The movement helpers check this first, so they do nothing while the agent is disabled
        /// (seated, carried, ragdolled) or off the mesh.
        /// </summary>
        bool AgentReady => agent.enabled && agent.isOnNavMesh;

        /// <summary>Is this routine pose the character sitting (and holds still)?</summary>
        static bool IsSeatedPose(CharPose p) => p == CharPose.Sit || p == CharPose.Watch || p == CharPose.Nap;
        /// <summary>
        /// True while the agent is switched off for a seated routine pose.
        /// </summary>
        bool seated;
        /// <summary>
        /// Re-enables the agent that a seated pose switched off and warps it onto the mesh within
        /// 2.5 units. While carried, falling or abducted, only the flag is cleared and the agent
        /// stays off.
        /// </summary>
        void Unseat()
        {
            if (!seated) return;
            seated = false;
            if (State == BrainState.Carried || State == BrainState.Falling || State == BrainState.Abducted) return;
            agent.enabled = true;
            if (NavMesh.SamplePosition(transform.position, out var hit, 2.5f, NavMesh.AllAreas)) agent.Warp(hit.position);
        }

        /// <summary>
        /// All path requests come here, so starting to walk first stands a seated NPC up. If the
        /// agent is not ready, the request is dropped and arrived stays as it was.
        /// </summary>
        void MoveTo(Vector3 p, float speed)
        {
            Unseat();
            if (!AgentReady) return;
            agent.isStopped = false;
            agent.speed = speed;
            agent.SetDestination(p);
            arrived = false;
        }

        void Stop()
        {
            if (!AgentReady) return;
            agent.isStopped = true;
            agent.ResetPath();
        }

        /// <summary>
        /// Reports arrival when the agent is not ready, so states waiting to arrive move on instead
        /// of stalling. It waits while a path is still being computed.
        /// </summary>
        bool ReachedDestination()
        {
            if (!AgentReady) return true;
            if (agent.pathPending) return false;
            return agent.remainingDistance <= agent.stoppingDistance + 0.1f;
        }

        /// <summary>
        /// Turns about the vertical axis only. The slerp factor is dt times speed: at 60 fps with
        /// speed 6, each frame closes a tenth of the remaining angle. TickCower passes dt 1 and
        /// speed 999 so the clamped factor of 1 snaps the turn instantly.
        /// </summary>
        void FaceTowards(Vector3 p, float dt, float speed = 6f)
        {
            var dir = p - transform.position; dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), dt * speed);
        }

        /// <summary>
        /// Shows the line here and sends it to other peers; NetNpc replays it through SayLocal.
        /// </summary>
        public void Say(string line, float duration = 2.5f)
        {
            SayLocal(line, duration);
            NetGame.BroadcastSay(this, line, duration);
        }

        /// <summary>Show a line as bubble text + gibberish (no network echo) — used by NetNpc on clients.</summary>
        public void SayLocal(string line, float duration)
        {
            speechText = line;
            speechUntil = Time.time + duration;
            if (kind == NPCKind.Human && !string.IsNullOrEmpty(line) && isActiveAndEnabled)
            { StopCoroutine(nameof(Babble)); StartCoroutine(Babble(line)); }
        }

        // Short "blah" voice bursts with pitch jitter; exclamations get an extra-tense burst.
        IEnumerator Babble(string line)
        {
            // Counts as shouted when the line contains '!' and has no lowercase letters:
            // "ALIEN!!!" is shouted, "Take THAT, alien!" is not.
            bool shout = line.Contains("!") && line.ToUpper() == line;
            // One burst per four characters, clamped to 2..9. "They're on their way!!" has 22
            // characters, which gives 5 bursts, and "Huh?" is raised from 1 to 2.
            int syllables = Mathf.Clamp(line.Length / 4, 2, 9);
            for (int i = 0; i < syllables; i++)
            {
                var src = AudioManager.Play("voice_babble", transform.position + Vector3.up * 1.6f, shout ? 0.9f : 0.6f, 0f, 18f);
                // AudioManager.Play may return null, hence the check. Pitch is voicePitch times a
                // 0.92–1.12 jitter, times 1.15 more when shouting.
                if (src) src.pitch = voicePitch * UnityEngine.Random.Range(0.92f, 1.12f) * (shout ? 1.15f : 1f);
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.08f, 0.14f));
            }
        }

        /// <summary>
        /// Random.Range with int bounds excludes the upper bound, so every index is reachable and
        /// none falls outside the array.
        /// </summary>
        string Pick(string[] lines) => lines[UnityEngine.Random.Range(0, lines.Length)];

        /// <summary>
        /// A seated NPC stays seated only when entering Stunned or Routine; any other state stands
        /// it up. stateTimer restarts even when re-entering the same state.
        /// </summary>
        void SetState(BrainState s)
        {
            State = s;
            if (s != BrainState.Stunned && s != BrainState.Routine) Unseat();
            stateTimer = 0f;
            UpdatePerceptionFlags();
        }

        /// <summary>
        /// Stun and hypnosis disable perception and show a glyph and colour. Beam states disable it
        /// with no glyph. Every other state turns perception back on.
        /// </summary>
        void UpdatePerceptionFlags()
        {
            switch (State)
            {
                case BrainState.Stunned:
                    perception.IsDisabled = true; perception.DisabledGlyph = "zZ"; perception.DisabledColor = new Color(0.6f, 0.85f, 1f); break;
                case BrainState.Hypnotized:
                case BrainState.Commanded:
                    perception.IsDisabled = true; perception.DisabledGlyph = "@"; perception.DisabledColor = new Color(1f, 0.5f, 1f); break;
                case BrainState.Carried:
                case BrainState.Falling:
                case BrainState.Abducted:
                    perception.IsDisabled = true; perception.DisabledGlyph = null; break;
                default:
                    perception.IsDisabled = false; perception.DisabledGlyph = null; break;
            }
        }

        /// <summary>
        /// Ignored while perception is disabled. Alerted always tries BeginAlert, which filters by
        /// state itself; Suspicious starts an investigation only from Routine.
        /// </summary>
        void OnAwarenessChanged(AwarenessState s)
        {
            if (perception.IsDisabled) return;
            if (s == AwarenessState.Alerted) BeginAlert();
            else if (s == AwarenessState.Suspicious && (State == BrainState.Routine))
            {
                BeginInvestigate(perception.LastKnownPlayerPos);
            }
        }

        /// <summary>
        /// An unaware NPC ignores noises made by the player and investigates only other noises.
        /// Once it is no longer Unaware, any noise heard while in Routine or Investigate retargets
        /// it.
        /// </summary>
        void OnHeard(NoiseEvent n)
        {
            if (perception.IsDisabled) return;
            if (State == BrainState.Routine || State == BrainState.Investigate)
            {
                if (perception.State != AwarenessState.Unaware || !n.fromPlayer)
                    BeginInvestigate(n.position);
            }
        }

        /// <summary>
        /// Wraps the index with modulo, so with 3 steps index 3 becomes step 0. waitTimer is set
        /// here and set again on arrival in TickRoutine.
        /// </summary>
        private void GoToRoutineStep(int i)
        {
            if (routine.Count == 0) return;
            routineIndex = i % routine.Count;
            MoveTo(routine[routineIndex].position, walkSpeed);
            waitTimer = routine[routineIndex].wait;
        }

        /// <summary>
        /// Works only from Routine or Investigate. A repeat call while investigating retargets and
        /// restarts the 15-second cap without another suspicious line. With default speeds a dog
        /// moves at 2.94 and other kinds at 1.8.
        /// </summary>
        void BeginInvestigate(Vector3 point)
        {
            if (State != BrainState.Routine && State != BrainState.Investigate) return;
            bool first = State == BrainState.Routine;
            SetState(BrainState.Investigate);
            investigatePoint = point;
            if (first) Say(Pick(SuspiciousLines));
            perception.SetState(AwarenessState.Searching);
            MoveTo(point, kind == NPCKind.Dog ? runSpeed * 0.7f : walkSpeed * 1.2f);
            if (kind == NPCKind.Dog) AudioManager.Play("dog_growl", transform.position, 0.6f, 0.06f, 30f);
        }

        /// <summary>
        /// Ignores repeat alerts while already alerted, calling or cowering, and alerts while
        /// stunned, hypnotized, carried or abducted. Humans then pick one response: a kid runs to
        /// an adult; a phone owner calls on the spot; everyone else runs to the nearest phone. They
        /// flee instead when the police were already called, the NPC is shrunk, no phone is found
        /// or NoFlee is set.
        /// </summary>
        void BeginAlert()
        {
            if (State == BrainState.Alerted || State == BrainState.CallingPolice || State == BrainState.Cower) return;
            if (State == BrainState.Stunned || IsHypnotized || State == BrainState.Carried || State == BrainState.Abducted) return;
            SetState(BrainState.Alerted);
            AlertManager.Instance?.ReportSpotted(this);

            if (kind == NPCKind.Human)
            {
                Say(Pick(AlertLines), 3f);
                AudioManager.Play("scream", transform.position, 0.9f, 0.1f, 40f);
                // The scream also goes into the noise system, from which NPCPerception raises
                // OnHeard.
                NoiseSystem.Emit(transform.position, 14f, NoiseKind.Voice, gameObject, true);
                // Once the police have been called, nobody else makes a call: they flee instead.
                bool callOnThisDay = AlertManager.Instance != null && AlertManager.Instance.PoliceCalled;
                // Cleared first so a stale target from an earlier alert is not reused.
                runningTo = null;
                if (isKid)
                {
                    // Replaces the alert line just set, because Say overwrites the bubble text.
                    Say("MOMMY!! THERE'S AN ALIEN!!", 3f);
                    runningTo = DevSettings.NoFlee ? null : NearestAdult();
                    if (runningTo) MoveTo(runningTo.transform.position, runSpeed);
                    else Flee();
                }
                else if (cellPhone && !callOnThisDay && !IsShrunk)         // a resident with a mobile calls
                {
                    // phone stays null, so TickCalling has nothing to face. The call begins at
                    // once and completes after callDuration.
                    phone = null;
                    Stop();
                    SetState(BrainState.CallingPolice);
                    Say("Hello, 911?! There's an ALIEN at the block party!", callDuration);
                    AudioManager.Play("phone_dial", transform.position, 0.6f, 0.06f, 30f);
                }
                else
                {
                    // A phone is only sought when no call has been made, the NPC is not shrunk and
                    // NoFlee is off.
                    phone = callOnThisDay || IsShrunk || DevSettings.NoFlee ? null : PhoneSpot.Nearest(transform.position);
                    if (phone) MoveTo(phone.StandPoint, runSpeed);
                    else Flee();
                }
            }
            else
            {
                // A zero barkTimer makes the dog bark on its first alert tick.
                barkTimer = 0f;
                lostSightTimer = 0f;
            }
        }

        /// <summary>
        /// Enters Cower even when there is nowhere to hide. It runs to the hide spot
        /// HideSpot.FarthestFrom picks against the player's last known position, and TickCower
        /// holds Panic until it gets there.
        /// </summary>
        private void Flee()
        {
            SetState(BrainState.Cower);
            if (DevSettings.NoFlee) { Stop(); return; }
            HideSpot hide = HideSpot.FarthestFrom(perception.LastKnownPlayerPos, transform.position);
            if (hide) MoveTo(hide.transform.position, runSpeed);
            else Stop();
        }

        /// <summary>
        /// Resumes at the current routineIndex. The mesh check runs before GoToRoutineStep so
        /// MoveTo has an agent that can path.
        /// </summary>
        void ReturnToRoutine(string line = null)
        {
            SetState(BrainState.Routine);
            perception.ResetAwareness();
            if (line != null) Say(line);
            EnsureOnNavMesh();
            GoToRoutineStep(routineIndex);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Frozen NPCs stop and show zero speed. Beam states keep running so a frozen body can
            // still be carried and dropped.
            if (DevSettings.FreezeNPCs && State != BrainState.Carried && State != BrainState.Falling && State != BrainState.Abducted)
            {
                Stop();
                if (anim) anim.Speed = 0f;
                return;
            }
            // Advanced before any Tick so comparisons against stateTimer include this frame.
            stateTimer += dt;

            // stunTimer is held at 1 or more so that if the body is beamed, TickCarried (which
            // does not count it down while knocked out) and the landing in TickFalling still treat
            // it as stunned.
            if (KnockedOut && State != BrainState.Carried && State != BrainState.Falling && State != BrainState.Abducted)
            {   // shot down: stays stunned for good
                stunTimer = Mathf.Max(stunTimer, 1f);
                if (State != BrainState.Stunned) SetState(BrainState.Stunned);
                perception.IsDisabled = true;
                return;
            }

            CharPose pose = CharPose.Idle;
            // A chase target overrides the routine / investigate / alert / cower behaviours.
            if (ChaseTarget != null && (State == BrainState.Routine || State == BrainState.Investigate || State == BrainState.Alerted || State == BrainState.Cower))
            {
                pose = TickChase(dt);
                if (anim) { anim.Pose = pose; anim.Speed = AgentReady && !agent.isStopped ? agent.velocity.magnitude : 0f; }
                return;
            }
            switch (State)
            {
                case BrainState.Routine: pose = TickRoutine(dt); break;
                case BrainState.Investigate: pose = TickInvestigate(dt); break;
                case BrainState.Alerted: pose = kind == NPCKind.Dog ? TickDogAlert(dt) : TickHumanAlert(dt); break;
                case BrainState.CallingPolice: pose = TickCalling(dt); break;
                case BrainState.Cower: pose = TickCower(dt); break;
                case BrainState.Stunned: pose = TickStunned(dt); break;
                case BrainState.Hypnotized: pose = TickHypnotized(dt); break;
                case BrainState.Commanded: pose = TickCommanded(dt); break;
                case BrainState.Carried: pose = TickCarried(dt); break;
                case BrainState.Falling: pose = TickFalling(dt); break;
                // Returns before touching the animator, so the pose set in OnAbductionStart stays.
                case BrainState.Abducted: return;
            }
            if (anim)
            {
                anim.Pose = pose;
                anim.Speed = AgentReady && !agent.isStopped ? agent.velocity.magnitude : 0f;
            }
        }

        /// <summary>
        /// Arrival at a step is handled once: the wait restarts and the step's optional line is
        /// spoken.
        /// </summary>
        CharPose TickRoutine(float dt)
        {
            if (routine.Count == 0) return CharPose.Idle;
            var step = routine[routineIndex];
            if (!arrived && ReachedDestination())
            {
                arrived = true;
                waitTimer = step.wait;
                if (!string.IsNullOrEmpty(step.say)) Say(step.say);
            }
            if (arrived)
            {
                // Seated poses switch the agent off so the body can slide onto the exact seat
                // position instead of stopping on the mesh edge.
                if (IsSeatedPose(step.pose))
                {   // sit/nap in place — no agent sliding over the seat
                    if (!seated && agent.enabled)
                    {
                        agent.enabled = false;
                        seated = true;
                    }
                    if (seated)
                    {   // while seating down, sink from the stand into the seat rather than snap
                        // Moves at 1.5 units per second towards the step's stored position.
                        transform.position = Vector3.MoveTowards(transform.position, step.position, dt * GetUpSeconds);
                    }
                }
                // Turns toward the step's yaw in degrees while waiting.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, step.yaw, 0f), dt * 5f);
                waitTimer -= dt;
                // A step with wait 0 or less advances on the same frame the NPC arrives.
                if (waitTimer <= 0f) GoToRoutineStep(routineIndex + 1);
                return step.pose;
            }
            // While walking the pose is Idle; animator speed comes from the agent's velocity in
            // Update.
            return CharPose.Idle;
        }

        /// <summary>
        /// Walking to the point is capped at 15 seconds from entering the state. On arrival
        /// stateTimer restarts, and after 5 seconds without sight of the player the NPC calms down.
        /// </summary>
        CharPose TickInvestigate(float dt)
        {
            if (!arrived && ReachedDestination()) { arrived = true; stateTimer = 0f; }
            if (arrived)
            {
                if (stateTimer > 5f && !perception.CanSeePlayer)
                {
                    ReturnToRoutine(Pick(CalmLines));
                }
                return CharPose.LookAround;
            }
            if (stateTimer > 15f) ReturnToRoutine(Pick(CalmLines));
            return CharPose.Idle;
        }

        /// <summary>The nearest available adult who isn't me, preferring phone owners — kids run to them.</summary>
        NPCBrain NearestAdult()
        {
            NPCBrain best = null;
            float bestD = float.MaxValue;
            // Scans every NPCBrain in the scene on each call.
            foreach (var other in UnityEngine.Object.FindObjectsByType<NPCBrain>(FindObjectsSortMode.None))
            {
                if (other == this || other.kind != NPCKind.Human || other.isKid) continue;
                if (!other.isActiveAndEnabled || other.State == BrainState.Stunned || other.IsHypnotized || other.State == BrainState.Abducted
                    || other.State == BrainState.Carried) continue;
                float d = (other.transform.position - transform.position).sqrMagnitude;
                if (!other.cellPhone) d += 900f;           // only a phone-owner will actually dial: prefer them
                if (d < bestD) { bestD = d; best = other; }
            }
            return best;
        }

        /// <summary>
        /// A kid retargets when its adult is gone, stunned or hypnotized, and flees if none is
        /// left. On reaching the adult it hands over the alert and flees.
        /// </summary>
        CharPose TickHumanAlert(float dt)
        {
            if (isKid)
            {
                // A kid can't dial: it screams for help and runs to an adult, who then goes and calls.
                if (!runningTo || runningTo.State == BrainState.Stunned || runningTo.IsHypnotized)
                { runningTo = NearestAdult(); if (!runningTo) { Flee(); return CharPose.Panic; } }
                // True on the first frame of each half-second window, so the kid re-paths toward
                // the moving adult about twice a second.
                if (stateTimer % 0.5f < dt) MoveTo(runningTo.transform.position, runSpeed);
                if (Vector3.Distance(transform.position, runningTo.transform.position) < 1.8f)
                {
                    // Passes the kid's last known player position to the adult's perception, whose
                    // own events then decide what the adult does.
                    runningTo.perception.AddSuspicion(1f, perception.LastKnownPlayerPos);   // the adult goes to call / investigate
                    runningTo.Say("WHAT?! An alien?!", 2f);
                    runningTo = null;
                    Flee();
                }
                return CharPose.Panic;
            }
            // Only NPCs heading for a landline reach this point, since cell-phone owners jump
            // straight to CallingPolice. A missing or disabled phone makes them flee.
            if (phone == null || phone.Disabled) { Flee(); return CharPose.Panic; }
            // Arrival counts when the path ends or the NPC is within 0.6 units of the stand point,
            // whichever happens first.
            if (ReachedDestination() || Vector3.Distance(transform.position, phone.StandPoint) < 0.6f)
            {
                SetState(BrainState.CallingPolice);
                Stop();
                Say("Hello, police?! There's an ALIEN in my house!", callDuration);
                AudioManager.Play("phone_dial", transform.position, 0.8f, 0.06f, 30f);
                return CharPose.Phone;
            }
            return CharPose.Panic;
        }

        /// <summary>
        /// Faces the landline while talking. After callDuration (4 seconds by default) the police
        /// are called and the NPC flees; HasCalledPolice then keeps it cowering.
        /// </summary>
        CharPose TickCalling(float dt)
        {
            if (phone) FaceTowards(phone.transform.position, dt);
            if (stateTimer >= callDuration)
            {
                HasCalledPolice = true;
                AlertManager.Instance?.CallPolice(this);
                Say("They're on their way!!");
                Flee();
            }
            return CharPose.Phone;
        }

        /// <summary>When set, returns the point the NPC runs at; a null result makes it stop and look around.</summary>
        public Func<Vector3?> ChaseTarget;

        CharPose TickChase(float dt)
        {
            var target = ChaseTarget();
            if (target == null) { Stop(); return CharPose.LookAround; }
            // Re-aim every ~0.35s instead of every frame.
            if (stateTimer % 0.35f < dt || !AgentReady || agent.isStopped) MoveTo(target.Value, runSpeed);
            return CharPose.Idle;
        }

        /// <summary>
        /// Holds Panic until the hide spot is reached. After 40 seconds in Cower, unseen and with
        /// no call made, the NPC calms down. Every 2.5–5.5 seconds it acts: an adult human who sees
        /// a threat within 16 units throws with 55% chance; otherwise it shuffles to a random
        /// nearby mesh point and sometimes speaks.
        /// </summary>
        CharPose TickCower(float dt)
        {
            if (!ReachedDestination()) return CharPose.Panic;
            if (!perception.CanSeePlayer && stateTimer > 40f && !HasCalledPolice) ReturnToRoutine("Phew... I must be going crazy.");
            cowerActionTimer -= dt;
            if (cowerActionTimer > 0f) return CharPose.Cower;
            cowerActionTimer = UnityEngine.Random.Range(2.5f, 5.5f);
            // Sometimes throw something at the alien, otherwise shuffle around nervously
            var threat = StealthTarget.Nearest(transform.position);
            // With no threat the distance is 999, which fails the 16-unit test.
            float threatD = threat ? Vector3.Distance(transform.position, threat.transform.position) : 999f;
            if (kind == NPCKind.Human && !isKid && threat != null && perception.CanSeePlayer && threatD < 16f
                && UnityEngine.Random.value < 0.55f)
            {
                FaceTowards(threat.transform.position, 1f, 999f);
                Say(Pick(ThrowLines), 1.4f);
                // Throws from 1.5 units up and 0.4 ahead of the NPC toward 1.2 units above the
                // target.
                Net.GameActions.NpcThrow(transform.position + Vector3.up * GetUpSeconds + transform.forward * 0.4f,
                    threat.transform.position + Vector3.up * 1.2f);
                return CharPose.Phone;
            }
            // Picks a point within 3.5 units, then snaps it to the mesh within 2 units; if that
            // fails, the NPC stays put.
            Vector2 c = UnityEngine.Random.insideUnitCircle * 3.5f;
            if (NavMesh.SamplePosition(transform.position + new Vector3(c.x, 0, c.y), out var h, 2f, NavMesh.AllAreas))
                MoveTo(h.position, walkSpeed * 1.2f);
            if (UnityEngine.Random.value < 0.4f) Say(Pick(CowerLines), GetUpSeconds);
            return CharPose.Panic;
        }

        static readonly string[] ThrowLines = { "GET AWAY FROM ME!", "Take THAT, alien!", "Eat shoe, space freak!", "HYAAA!", "Go back to Mars!" };
        static readonly string[] CowerLines = { "Is it gone?", "Oh no oh no oh no...", "Somebody help!", "I don't want to be probed!", "Stay calm... stay calm..." };
        static readonly string[] OuchLines = { "OW!", "HEY! OUCH!", "Was that a GUN?!", "Yowch!", "Somebody call 911!" };

        /// <summary>
        /// Chases the last known player position until within 2.5 units and faces the nearest
        /// StealthTarget. It barks every 0.9 seconds as a noise others can hear, and gives up after
        /// 6 seconds without seeing the player.
        /// </summary>
        CharPose TickDogAlert(float dt)
        {
            var sig = StealthTarget.Nearest(transform.position);
            if (perception.CanSeePlayer) lostSightTimer = 0f; else lostSightTimer += dt;
            Vector3 goal = perception.LastKnownPlayerPos;
            float d = Vector3.Distance(transform.position, goal);
            if (d > 2.5f) MoveTo(goal, runSpeed); else Stop();
            if (sig) FaceTowards(sig.transform.position, dt, 8f);
            barkTimer -= dt;
            if (barkTimer <= 0f)
            {
                barkTimer = 0.9f;
                AudioManager.Play("dog_bark", transform.position, 1f, 0.12f, 35f);
                NoiseSystem.Emit(transform.position, 14f, NoiseKind.Bark, gameObject, true);
                Say("WOOF! WOOF!", 0.8f);
            }
            if (lostSightTimer > 6f) { perception.ResetAwareness(); ReturnToRoutine(null); return CharPose.Idle; }
            // Shows Bark unless the dog is still far off and moving at 0.3 or more.
            return (d > 2.5f && AgentReady && agent.velocity.magnitude >= 0.3f) ? CharPose.Idle : CharPose.Bark;
        }

        /// <summary>
        /// EmpKnockdown with a 1-second ragdoll sets stunTimer to 2.5 and ragdollEnd one second
        /// ahead. The next 1.5 seconds show GetUp, then the stun runs out and the NPC wakes.
        /// Knocked-out NPCs never get here with a running timer, because Update returns first.
        /// </summary>
        CharPose TickStunned(float dt)
        {
            stunTimer -= dt;
            if (!KnockedOut && Time.time >= ragdollEnd && Time.time < ragdollEnd + GetUpSeconds && stunTimer > 0f) return CharPose.GetUp;
            if (stunTimer <= 0f)
            {
                EnsureOnNavMesh();
                ReturnToRoutine(Pick(WakeLines));
                // Waking leaves the NPC slightly suspicious at its own position.
                perception.AddSuspicion(0.4f, transform.position);
            }
            return CharPose.Stunned;
        }

        CharPose TickHypnotized(float dt)
        {
            hypnoTimer -= dt;
            if (hypnoTimer <= 0f) { EndHypnosis(); return CharPose.Idle; }
            return CharPose.Hypnotized;
        }

        /// <summary>
        /// While walking to the task, hypnosis counts down. Once the task starts, hypnoTimer is
        /// held at 2 seconds or more so it cannot expire mid-task. When Tick reports done, the NPC
        /// drops back to Hypnotized with the time it has left; without a task, reaching the point
        /// does the same.
        /// </summary>
        CharPose TickCommanded(float dt)
        {
            hypnoTimer -= dt;
            if (commandedTask != null)
            {
                if (!taskStarted && ReachedDestination()) { taskStarted = true; commandedTask.Begin(this); }
                if (taskStarted)
                {
                    hypnoTimer = Mathf.Max(hypnoTimer, 2f);
                    if (commandedTask.Tick(this, dt)) { commandedTask = null; taskStarted = false; SetState(BrainState.Hypnotized); }
                    return commandedTask != null ? commandedTask.pose : CharPose.Hypnotized;
                }
            }
            else if (ReachedDestination()) { SetState(BrainState.Hypnotized); }
            if (hypnoTimer <= 0f) EndHypnosis();
            return CharPose.Hypnotized;
        }

        /// <summary>
        /// An unfinished task is aborted before returning to routine. Only humans say a line on
        /// waking.
        /// </summary>
        void EndHypnosis()
        {
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; taskStarted = false; }
            AudioManager.Play("hypno_end", transform.position, 0.5f, 0.06f, 30f);
            ReturnToRoutine(kind == NPCKind.Human ? Pick(HypnoEndLines) : null);
        }

        CharPose TickCarried(float dt)
        {
            // Both timers keep counting down while carried, except a knocked-out body's stun, so a
            // stun or hypnosis can end mid-beam and the NPC starts screaming.
            bool loose = stunTimer > 0f || hypnoTimer > 0f;   // knocked out / hypnotized: limp in the carry pose
            if (!loose)
            {
                screamTimer -= dt;
                if (screamTimer <= 0f)
                {
                    screamTimer = 1.4f;
                    if (kind == NPCKind.Human) { Say(Pick(CarriedLines), 1.2f); AudioManager.Play("scream", transform.position, 0.7f, 0.15f, 35f); }
                    else AudioManager.Play("dog_whine", transform.position, 0.8f, 0.1f, 30f);
                    NoiseSystem.Emit(transform.position, 11f, NoiseKind.Voice, gameObject, true);
                }
            }
            if (!KnockedOut) stunTimer -= dt;
            hypnoTimer -= dt;
            if (!loose) return kind != NPCKind.Dog ? CharPose.Carried : CharPose.Panic;
            return stunTimer > 0f ? CharPose.Stunned : CharPose.Hypnotized;
        }

        /// <summary>
        /// Integrates gravity into fallVelocity each frame. The ray starts 0.3 units up and reaches
        /// at least this frame's fall distance, so a fast fall cannot step through the ground.
        /// </summary>
        CharPose TickFalling(float dt)
        {
            fallVelocity += Physics.gravity * dt;
            Vector3 next = transform.position + fallVelocity * dt;
            if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out var rh, 0.3f + Mathf.Max(0.05f, -fallVelocity.y * dt), Layers.SightBlockers, QueryTriggerInteraction.Ignore))
            {
                transform.position = rh.point;
                float drop = -fallVelocity.y;
                agent.enabled = true;
                EnsureOnNavMesh();
                // Volume scales with downward landing speed: 4 units per second gives 0.5, and 8
                // or more gives full volume.
                AudioManager.Play("land_body", transform.position, Mathf.Clamp01(drop / 8f), 0.06f, 30f);
                // A stored stun wins, then stored hypnosis, then a landing faster than 6 units per
                // second stuns for 5 seconds. Otherwise the NPC is back in Routine and suspicious.
                if (stunTimer > 0f) { SetState(BrainState.Stunned); return CharPose.Stunned; }
                if (hypnoTimer > 0f) { SetState(BrainState.Hypnotized); return CharPose.Hypnotized; }
                if (drop > 6f) { stunTimer = 5f; SetState(BrainState.Stunned); return CharPose.Stunned; }
                SetState(BrainState.Routine);
                perception.AddSuspicion(1f, transform.position);
                return CharPose.Panic;
            }
            transform.position = next;
            // A body that falls below -50 is treated as abducted and deactivated.
            if (transform.position.y < -50f) { SetState(BrainState.Abducted); gameObject.SetActive(false); }
            return kind != NPCKind.Dog ? CharPose.Carried : CharPose.Panic;
        }

        // --------------------------------------------------------------- external API

        public void Stun(float seconds, Vector3 hitPoint, Vector3 direction)
        {
            if (State == BrainState.Abducted) return;
            AudioManager.Play(kind == NPCKind.Dog ? "dog_yelp" : "stun_voice", transform.position, 0.7f, 0.06f, 30f);
            stunTimer = seconds;
            // A carried or falling NPC only stores the stun; TickCarried and the landing in
            // TickFalling apply it.
            if (State == BrainState.Carried || State == BrainState.Falling) return;
            // Cuts off the call line.
            if (State == BrainState.CallingPolice) Say("...", 1f);
            // A stun clears hypnosis, any task and the phone target before entering Stunned.
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            hypnoTimer = 0f;
            phone = null;
            Stop();
            SetState(BrainState.Stunned);
            perception.ResetAwareness();
            perception.IsDisabled = true;
            // Hides the current bubble at once.
            speechUntil = 0f;
        }

        /// <summary>EMP/shock knockdown: ragdoll for a moment, then get up after the stun runs out.</summary>
        public void EmpKnockdown(Vector3 blastCenter, float ragdollSeconds = 1f, bool permanent = false)
        {
            if (State == BrainState.Abducted || State == BrainState.Carried || State == BrainState.Falling || !isActiveAndEnabled) return;
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            hypnoTimer = 0f; phone = null; Stop();
            stunTimer = ragdollSeconds + GetUpSeconds; ragdollEnd = Time.time + ragdollSeconds;
            SetState(BrainState.Stunned); perception.ResetAwareness(); perception.IsDisabled = true;
            if (agent.enabled) agent.enabled = false;              // let the ragdoll / standup own the bones
            Say(kind == NPCKind.Dog ? "YIPE!" : "WHOA-", 1f);
            Ragdoll.Play(transform, blastCenter, ragdollSeconds, permanent: permanent);
        }

        /// <summary>A bullet hit: lose health; at zero the NPC is knocked out for good, otherwise it
        /// flinches away from the shooter and gets alerted.</summary>
        public void TakeBullet(float damage, Vector3 shooterPos)
        {
            if (State == BrainState.Abducted || !isActiveAndEnabled) return;
            health -= damage;
            AudioManager.Play(kind == NPCKind.Dog ? "dog_yelp" : "stun_voice", transform.position, 0.8f, 0.06f, 30f);
            if (health <= 0f)
            {
                if (KnockedOut) return;     // already down for good
                // A 2.2-second permanent ragdoll. KnockedOut then keeps the agent off and holds
                // Update in Stunned.
                EmpKnockdown(shooterPos, 2.2f, permanent: true);
                KnockedOut = true;
                if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
                if (HasCalledPolice) { AlertManager.Instance?.CancelPolice(this); HasCalledPolice = false; }
                Say(kind == NPCKind.Dog ? "...whimper..." : "Ugh... seeing... stars...");
                return;
            }
            if (State == BrainState.Carried || State == BrainState.Falling) return;
            Say(kind == NPCKind.Dog ? "YELP!" : Pick(OuchLines), GetUpSeconds);
            // A large suspicion boost at the shooter's position.
            if (!perception.IsDisabled) perception.AddSuspicion(5f, shooterPos);   // they're alerted now
            Vector3 away = transform.position - shooterPos; away.y = 0f;            // jump back a step
            // Steps 0.35 units directly away from the shooter on the horizontal plane.
            if (AgentReady && away.sqrMagnitude > 0.01f) agent.Move(away.normalized * 0.35f);
        }

        /// <summary>
        /// On a remote client only the synced hypnosis status is checked. Locally, beam states and
        /// an existing hypnosis block it.
        /// </summary>
        public bool CanHypnotize => Net.Net.IsRemoteClient ? !IsHypnotizedRemote
            : (State != BrainState.Abducted && State != BrainState.Carried && State != BrainState.Falling && !IsHypnotized);

        /// <summary>
        /// Hypnosis replaces any stun and drops the phone target.
        /// </summary>
        public void Hypnotize(float seconds)
        {
            if (!CanHypnotize) return;
            stunTimer = 0f; hypnoTimer = seconds; phone = null; Stop();
            perception.ResetAwareness();
            SetState(BrainState.Hypnotized);
            Say(kind == NPCKind.Human ? "Yes... master..." : "...woof...", 2f);
        }

        /// <summary>
        /// Works only on a hypnotized NPC. Switching tasks aborts the old one. Hypnosis is raised
        /// to at least 8 seconds, and the target snaps to the mesh within 2.5 units or is used as
        /// given.
        /// </summary>
        public void Command(Vector3 point, HypnoTask task)
        {
            if (!IsHypnotized) return;
            if (commandedTask != null && commandedTask != task) commandedTask.Abort(this);
            commandedTask = task; taskStarted = false;
            hypnoTimer = Mathf.Max(hypnoTimer, 8f);
            SetState(BrainState.Commanded);
            Vector3 dest = point;
            if (NavMesh.SamplePosition(point, out var h, 2.5f, NavMesh.AllAreas)) dest = h.position;
            MoveTo(dest, walkSpeed);
            Say(task != null ? "Must... " + task.taskVerb + "..." : "Must... obey...", 2f);
        }

        /// <summary>
        /// Cancels a completed call, clears hypnosis and any task, and returns to routine. The
        /// spoken line reflects whether a call was cancelled.
        /// </summary>
        public void WipeMemory()
        {
            bool cancelPolice = HasCalledPolice;
            if (cancelPolice) { AlertManager.Instance?.CancelPolice(this); HasCalledPolice = false; }
            hypnoTimer = 0f;
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            ReturnToRoutine(cancelPolice ? "Sorry officer, I was sleepwalking!" : "What a lovely quiet night.");
        }

        // Shrunk state; on remote clients it is read from the synced NetEntity scale.
        public bool IsShrunk
        {
            get
            {
                if (!Net.Net.IsRemoteClient) return shrinkTimer > 0f;
                var ne = GetComponent<NetEntity>();
                return ne != null && ne.scale < 0.8f;
            }
        }

        /// <summary>
        /// normalScale is captured only when not already shrunk, so a second shrink keeps the
        /// original size. An alerted or calling NPC drops the phone and flees; BeginAlert also
        /// keeps a shrunk NPC from phoning.
        /// </summary>
        public void Shrink(float seconds)
        {
            if (State == BrainState.Abducted) return;
            if (!IsShrunk) normalScale = transform.localScale;
            shrinkTimer = seconds;
            StopCoroutine(nameof(ScaleTo));
            StartCoroutine(ScaleTo(normalScale * 0.3f));
            Say(kind == NPCKind.Human ? "Wh-what's happening?! (squeak)" : "yip!", 2f);
            if (State == BrainState.Alerted || State == BrainState.CallingPolice) { phone = null; Flee(); }
        }

        /// <summary>
        /// Lerps over 0.4 seconds with a wobble of two full oscillations that fades out. At k =
        /// 0.125 the factor is 1 + 0.15 × 0.875 ≈ 1.13. The scale snaps to the target at the end.
        /// </summary>
        IEnumerator ScaleTo(Vector3 target)
        {
            Vector3 from = transform.localScale;
            float t = 0f;
            while (t < 0.4f)
            {
                t += Time.deltaTime;
                float k = t / 0.4f;
                float wobble = 1f + Mathf.Sin(k * Mathf.PI * 4f) * 0.15f * (1f - k);   // a little squeal-wobble
                transform.localScale = Vector3.Lerp(from, target, k) * wobble;
                yield return null;
            }
            transform.localScale = target;
        }

        /// <summary>
        /// Runs after Update, so it caps whatever speed MoveTo set this frame: walkSpeed 1.5 gives
        /// 0.675. At expiry the scale returns to normal with a sound.
        /// </summary>
        void LateUpdate()
        {
            if (shrinkTimer > 0f)
            {
                shrinkTimer -= Time.deltaTime;
                if (agent.enabled) agent.speed = Mathf.Min(agent.speed, walkSpeed * 0.45f);
                if (shrinkTimer <= 0f) { StartCoroutine(ScaleTo(normalScale)); AudioManager.Play("unshrink", transform.position, 0.7f, 0.06f, 30f); }
            }
        }

        /// <summary>Adjust an active hypnosis: a negative value ends it, zero caps it at 10 seconds,
        /// a positive value extends it.</summary>
        public void ExtendHypnosis(float seconds)
        {
            if (!IsHypnotized) return;
            // A tiny remainder lets TickHypnotized end it on the next tick through EndHypnosis.
            if (seconds < 0f) hypnoTimer = 0.01f;
            else if (seconds == 0f) hypnoTimer = Mathf.Min(hypnoTimer, 10f);
            else hypnoTimer += seconds;
        }

        /// <summary>Navigation for hypnosis tasks: walk to a point and check whether it has been reached.</summary>
        public void TaskMoveTo(Vector3 p, float speed) => MoveTo(p, speed);
        /// <summary>
        /// Reports true when the agent is not ready, as ReachedDestination does.
        /// </summary>
        public bool TaskReached() => ReachedDestination();

        // ----- IBeamable
        public bool CanBeam => Net.Net.IsRemoteClient ? gameObject.activeInHierarchy : (State != BrainState.Abducted && isActiveAndEnabled);
        /// <summary>
        /// 0.5 when shrunk, 1.5 for dogs, 4 for other kinds.
        /// </summary>
        public float BeamMass => IsShrunk ? 0.5f : (kind != NPCKind.Dog ? 4f : 1.5f);

        /// <summary>
        /// The agent is switched off because BeamTick moves the transform directly. Only an NPC
        /// awake and not hypnotized reports the beam as a sighting.
        /// </summary>
        public void BeginBeam()
        {
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            phone = null;
            agent.enabled = false;
            SetState(BrainState.Carried);
            screamTimer = 0.2f;
            // Being beamed up while awake counts as being spotted
            if (stunTimer <= 0f && hypnoTimer <= 0f) AlertManager.Instance?.ReportSpotted(this);
        }

        /// <summary>
        /// Hangs the body 0.9 units below the hold point, or 0.3 for dogs. It closes on the point
        /// at a rate of dt times 6 and spins 30 degrees per second.
        /// </summary>
        public void BeamTick(Vector3 holdPoint, float dt)
        {
            Vector3 tp = holdPoint - Vector3.up * (kind == NPCKind.Dog ? 0.3f : 0.9f);
            transform.position = Vector3.Lerp(transform.position, tp, dt * 6f);
            transform.Rotate(0f, 30f * dt, 0f);
        }

        /// <summary>
        /// The release velocity becomes the starting speed for TickFalling.
        /// </summary>
        public void EndBeam(Vector3 releaseVelocity)
        {
            if (State == BrainState.Abducted) return;
            fallVelocity = releaseVelocity;
            SetState(BrainState.Falling);
        }

        /// <summary>
        /// The pose is set once here; Update returns early for Abducted and never overwrites it.
        /// </summary>
        public void OnAbductionStart()
        {
            SetState(BrainState.Abducted);
            agent.enabled = false;
            Say(kind == NPCKind.Human ? "NOOOOO—" : "AWOOOO—", 1.5f);
            if (anim) anim.Pose = kind == NPCKind.Dog ? CharPose.Falling : CharPose.Cow;
        }
    }

    /// <summary>
    /// One routine stop: a world position to walk to, a yaw in degrees to face, a pose to hold,
    /// seconds to wait after arriving, and an optional line spoken on arrival.
    /// </summary>
    public struct RoutineStep
    {
        public Vector3 position;
        public float yaw;
        public CharPose pose;
        public float wait;
        public string say;
    }
}
