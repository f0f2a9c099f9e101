/*
 * Runs one NPC's behaviour as a state machine over BrainState. Each frame Update picks the Tick
 * method for the current state; that method steers the NavMeshAgent, returns a CharPose for the
 * animator and may move to another state. Perception events (OnAwarenessChanged, OnHeard) push a
 * walking NPC into investigation or alert, and an alert branches by kind and by flags into phoning
 * the police, a kid running to an adult, fleeing, a dog barking or livestock shying away. Stun,
 * bullet, EMP, hypnosis, commands, shrinking, dancing, beaming and abduction come in through
 * public methods, which set the timers that the Tick methods count down. State changes go through
 * SetState, which resets stateTimer, unseats the body and refreshes the perception flags; on a
 * remote client IsHypnotized, CanHypnotize, IsShrunk and CanBeam read the replicated NetEntity
 * instead of local state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using AlienGame.Core;
using AlienGame.Stealth;
using AlienGame.Weapons;
using AlienGame.Player;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Audio;

namespace AlienGame.AI
{
    /// <summary>
    /// The nervous system of every NPC: WALK the routine → SPOT a noise → INVESTIGATE → ALERTED → flee,
    /// phone a cop, or cower. Also the hurt/stun/hypnosis/beam state machine and the bark of a dog.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(NPCPerception))]
    public class NPCBrain : MonoBehaviour, IStunnable, IHypnotizable, IBeamable, IAbductionListener
    {
        /// <summary>
        /// Selects the branches below: Human speaks, screams and phones; Dog gets keener senses and
        /// barks when alerted; Cow, Bull and Pig count as livestock and only shy away. Every kind
        /// other than Human counts as an animal.
        /// </summary>
        public NPCKind kind = NPCKind.Human;
        public string displayName = "Human";
        [Tooltip("What this NPC mumbles when hypnotized (empty = the default for its kind)")]
        public string hypnoLine = "";
        /// <summary>
        /// Agent speeds in units per second. walkSpeed is also the base for investigating (x1.2),
        /// spooked or dancing walks (x1.3) and the shrunk cap (x0.45).
        /// </summary>
        public float walkSpeed = 1.5f;
        /// <summary>
        /// Used for fleeing, running to a phone or an adult, dog investigation (x0.7 = 2.94 with
        /// the default) and chasing.
        /// </summary>
        public float runSpeed = 4.2f;

        /// <summary>
        /// Steps are visited in order and wrap around; each gives a position, a wait in seconds, a
        /// pose, a yaw and an optional line. With an empty list the NPC stands idle in Routine.
        /// </summary>
        public List<RoutineStep> routine = new List<RoutineStep>();

        [Tooltip("Carries a cell phone: calls the police on the spot instead of running to a landline")]
        public bool cellPhone;
        /// <summary>
        /// Seconds spent in CallingPolice before the call goes through; also how long the call's
        /// speech bubble stays up.
        /// </summary>
        public float callDuration = 4f;
        [Tooltip("Kids don't call anyone: they scream and run to the nearest grown-up, who panics")]
        public bool isKid;
        /// <summary>
        /// The adult a screaming kid is heading for. Cleared when an alert begins and when the kid
        /// reaches that adult.
        /// </summary>
        NPCBrain runningTo;

        NavMeshAgent agent;
        NPCPerception perception;
        CharacterAnimator anim;
        Abductable abductable;

        // ------------------------------------------------------------------ state
        public BrainState State { get; private set; }
        /// <summary>
        /// On the host this is true in both Hypnotized and Commanded, so a commanded NPC still
        /// counts as hypnotized for Command, ExtendHypnosis and CanHypnotize.
        /// </summary>
        public bool IsHypnotized => !Net.Net.IsRemoteClient
            ? State == BrainState.Hypnotized || State == BrainState.Commanded
            : IsHypnotizedRemote;
        bool IsHypnotizedRemote
        {
            get
            {
                // Looked up on every read; with no NetEntity the Unity bool conversion gives
                // false, so a remote copy without one never reads as hypnotized.
                var entity = GetComponent<NetEntity>();
                return entity && entity.glyph == 2;
            }
        }
        public bool HasCalledPolice { get; private set; }
        /// <summary>
        /// Returns null once speechUntil has passed, so callers only need to test for null to hide
        /// the bubble.
        /// </summary>
        public string Speech => Time.time < speechUntil ? speechText : null;

        string speechText;
        float speechUntil;
        /// <summary>
        /// Index into routine, kept in range by the modulo in GoToRoutineStep.
        /// </summary>
        int routineIndex;
        /// <summary>
        /// Seconds since the last SetState, advanced in Update; investigation, calling, cowering
        /// and the kid's re-path cadence all read it.
        /// </summary>
        float stateTimer;
        /// <summary>
        /// Seconds left at the current routine step; reloaded from step.wait on arrival, so the
        /// wait counts from arrival, not from departure.
        /// </summary>
        float waitTimer;
        /// <summary>
        /// Set false by every MoveTo and true once a Tick sees the destination reached, so arrival
        /// work runs once per leg.
        /// </summary>
        bool arrived;
        Vector3 investigatePoint;
        PhoneSpot phone;
        /// <summary>
        /// Seconds of stun left. It is also stored while carried or falling, where TickCarried
        /// counts it down and TickFalling turns it into Stunned on landing.
        /// </summary>
        float stunTimer;
        /// <summary>
        /// Seconds of hypnosis left; TickHypnotized and TickCommanded end the spell when it reaches
        /// zero.
        /// </summary>
        float hypnoTimer;
        HypnoTask commandedTask;
        bool taskStarted;
        /// <summary>
        /// Velocity integrated by hand in TickFalling while the agent is off; EndBeam seeds it with
        /// the release velocity.
        /// </summary>
        Vector3 fallVelocity;
        /// <summary>
        /// Counts down to the next dog bark; zeroed on alert so the first bark comes on the next
        /// frame.
        /// </summary>
        float barkTimer;
        /// <summary>
        /// Counts down to the next scream while carried; BeginBeam sets it to 0.2 so the first
        /// scream comes quickly.
        /// </summary>
        float screamTimer;
        /// <summary>
        /// Seconds the alerted dog has gone without seeing the player; above six it gives up.
        /// </summary>
        float lostSightTimer;
        float ambientTimer = 4f;     // until next idle noise, for livestock

        /// <summary>
        /// After an EMP ragdoll ends, TickStunned shows GetUp for this long; EmpKnockdown adds it
        /// to the stun so the wake-up comes right after.
        /// </summary>
        const float GetUpSeconds = 1.5f;

        /// <summary>
        /// Shows the line here and sends it to the other peers through NetGame.BroadcastSay;
        /// SayLocal alone does not broadcast.
        /// </summary>
        public void Say(string line, float duration = 2.5f)
        {
            SayLocal(line, duration);
            NetGame.BroadcastSay(this, line, duration);
        }

        /// <summary>Shows the speech bubble; only humans babble it aloud, animals stay mute.</summary>
        public void SayLocal(string line, float duration)
        {
            // Both fields are set even for animals, so their bubble shows; only the babble below
            // is limited to humans.
            speechText = line;
            speechUntil = Time.time + duration;
            // StartCoroutine cannot run on an inactive object, hence the isActiveAndEnabled test;
            // empty lines make no sound.
            if (kind == NPCKind.Human && !string.IsNullOrEmpty(line) && isActiveAndEnabled)
            {
                // Stopping by name before starting cuts off the previous line's babble, so each
                // NPC has at most one babble coroutine running.
                StopCoroutine(nameof(Babble));
                StartCoroutine(nameof(Babble), line);
            }
        }

        /// <summary>A burst of gibberish syllables with a jittered pitch, the syllable count following
        ///  the length of the line. One coroutine per NPC, so quick lines don't pile up.</summary>
        System.Collections.IEnumerator Babble(string line)
        {
            // A shout needs a '!' and no lower-case letters: "ALIEN!!!" shouts, "Huh?" does not. A
            // shout raises the volume from 0.6 to 0.9 and the pitch by 15%.
            bool shout = line.Contains("!") && line.ToUpper() == line;
            // One syllable per four characters, clamped to 2..9: "Huh?" (4 chars) gives 1 and is
            // raised to 2, "IT'S REAL! IT'S REAL!" (21) gives 5, a 50-character line stops at 9.
            int syllables = Mathf.Clamp(line.Length / 4, 2, 9);
            for (int i = 0; i < syllables; i++)
            {
                // Played at head height, 1.6 units above the feet, audible to 18 units; the
                // library's pitch jitter is 0 because the pitch is set by hand just below.
                var s = AudioManager.Play("voice_babble", transform.position + Vector3.up * 1.6f,
                    shout ? 0.9f : 0.6f, 0f, 18f);
                // Play may hand back nothing, hence the test. Pitch = voicePitch x a 0.92..1.12
                // jitter x 1.15 for a shout, so every syllable sounds a little different.
                if (s) s.pitch = voicePitch * Random.Range(0.92f, 1.12f) * (shout ? 1.15f : 1f);
                // Gaps of 0.08 to 0.14 s, so even a nine-syllable line is over in about a second.
                yield return new WaitForSeconds(Random.Range(0.08f, 0.14f));
            }
        }

        /// <summary>
        /// Uniform pick: the integer Random.Range excludes its upper bound, so every index
        /// 0..Length-1 can come up. The array must not be empty.
        /// </summary>
        string Pick(string[] lines) => lines[Random.Range(0, lines.Length)];
        /// <summary>
        /// Said only when an NPC first steps from Routine into Investigate, not on each retarget.
        /// </summary>
        static readonly string[] SuspiciousLines = { "Huh?", "Who's there?", "Hello...?", "Did you hear that?", "Is that you, Biscuit?" };
        /// <summary>
        /// Said when an investigation gives up, either after looking around or after 15 s without
        /// arriving.
        /// </summary>
        static readonly string[] CalmLines = { "Must've been the wind.", "Probably the cat.", "I need more sleep.", "Weird...", "Eh, nothing." };
        /// <summary>
        /// A human's first words on an alert, shown for 3 s alongside the scream.
        /// </summary>
        static readonly string[] AlertLines = { "ALIEN!!!", "AAAAH! A MARTIAN!", "IT'S REAL! IT'S REAL!", "HONEY! THE PHONE!" };
        /// <summary>
        /// Said on waking from a stun that ran out.
        /// </summary>
        static readonly string[] WakeLines = { "Ugh... my head...", "What hit me?", "Was I... napping?", "Five more minutes..." };
        /// <summary>
        /// Said only by humans when hypnosis ends.
        /// </summary>
        static readonly string[] HypnoEndLines = { "Why am I out here?", "What was I doing?", "Huh? Where am I?" };
        /// <summary>
        /// Repeated every 1.4 s by a conscious human while beamed.
        /// </summary>
        static readonly string[] CarriedLines = { "PUT ME DOWN!", "HELP! I'M FLOATING!", "WAAAH!" };
        /// <summary>
        /// Said by a cowering adult as it throws something.
        /// </summary>
        static readonly string[] ThrowLines = { "GET AWAY FROM ME!", "Take THAT, alien!", "Eat shoe, space freak!", "HYAAA!", "Go back to Mars!" };
        /// <summary>
        /// Each cower action that ends in a shuffle has a 40% chance of one of these.
        /// </summary>
        static readonly string[] CowerLines = { "Is it gone?", "Oh no oh no oh no...", "Somebody help!", "I don't want to be probed!", "Stay calm... stay calm..." };
        /// <summary>
        /// Said by a human hit by a bullet that leaves health above zero.
        /// </summary>
        static readonly string[] OuchLines = { "OW!", "HEY! OUCH!", "Was that a GUN?!", "Yowch!", "Somebody call 911!" };

        // ---------------------------------------------------------------- livestock
        /// <summary>Optional overrides for an animal's lines and sounds: null / false falls back to the defaults.</summary>
        public System.Func<string, string> VoiceLine;
        /// <summary>
        /// Returns true when it has played the sound itself, which suppresses the default clip in
        /// PlayAnimalSfx and the dog's default bark.
        /// </summary>
        public System.Func<string, bool> VoiceSound;
        /// <summary>
        /// Set once a seated routine pose has switched the agent off; Unseat turns the agent back
        /// on and clears it.
        /// </summary>
        bool seated;                              // agent switched off while sitting
        /// <summary>
        /// Time.time before which Spooked ignores further calls.
        /// </summary>
        float spookCooldown;
        public bool IsAnimal => kind != NPCKind.Human;
        /// <summary>
        /// Dogs are animals but not livestock, so they still investigate and bark at the player.
        /// </summary>
        public bool IsLivestock => kind == NPCKind.Cow || kind == NPCKind.Bull || kind == NPCKind.Pig;

        /// <summary>
        /// The override gets the first chance; only when it is absent or returns false does the
        /// default clip from AnimalSfx play.
        /// </summary>
        void PlayAnimalSfx(string evt, float volume, float pitchJitter = 0.1f, float maxDistance = 30f)
        {
            if (VoiceSound != null && VoiceSound(evt)) return;
            AudioManager.Play(AnimalSfx(evt), transform.position, volume, pitchJitter, maxDistance);
        }
        /// <summary>
        /// "idle" maps to the calm sound and any other event to the distressed one. Kinds not
        /// listed, Dog included, fall through to the dog clips.
        /// </summary>
        string AnimalSfx(string evt) => kind switch
        {
            NPCKind.Cow => evt == "idle" ? "cow_moo" : "cow_moo_distress",
            NPCKind.Bull => evt == "idle" ? "bull_snort" : "bull_bellow",
            NPCKind.Pig => evt == "idle" ? "pig_oink" : "pig_squeal",
            _ => evt == "idle" ? "dog_whine" : "dog_yelp",
        };
        /// <summary>
        /// A non-null VoiceLine answer wins. Otherwise "hurt" and "daze" get their own lines and
        /// any other event, such as "startle", gets the alarmed third line.
        /// </summary>
        string AnimalLine(string evt)
        {
            string custom = VoiceLine?.Invoke(evt);
            if (custom != null) return custom;
            return kind switch
            {
                NPCKind.Cow => evt == "hurt" ? "MOOO!" : evt == "daze" ? "...mooo..." : "MOOO?!",
                NPCKind.Bull => evt == "hurt" ? "HRRMPH!" : evt == "daze" ? "...snort..." : "SNORRRT?!",
                NPCKind.Pig => evt == "hurt" ? "OINK!" : evt == "daze" ? "...oink..." : "SQUEEE!",
                _ => evt == "hurt" ? "YELP!" : evt == "daze" ? "...whimper..." : "YIPE!",
            };
        }

        /// <summary>
        /// Caches components, tunes the agent and subscribes to perception before any Start runs.
        /// </summary>
        void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            perception = GetComponent<NPCPerception>();
            // Searched in children and may be missing; every animator write below checks it first.
            anim = GetComponentInChildren<CharacterAnimator>();
            abductable = GetComponent<Abductable>();

            // 540 degrees/s turning and a 0.15 stopping distance let NPCs pull up close to routine
            // points; ReachedDestination allows 0.1 on top of this.
            agent.speed = walkSpeed;
            agent.angularSpeed = 540f;
            agent.acceleration = 12f;
            agent.stoppingDistance = 0.15f;
            agent.autoBraking = true;

            // The only way perception reaches the brain; both handlers ignore events while
            // perception is disabled.
            perception.OnStateChanged += OnAwarenessChanged;
            perception.OnHeard += OnHeard;
            // Dogs hear 1.6 times as far and see out to 9 units.
            if (kind == NPCKind.Dog) // keener ears, and keener eyes
            {
                perception.hearingMultiplier = 1.6f;
                perception.viewDistance = 9f;
            }
        }

        void Start()
        {
            // Forces the agent on and onto the mesh before heading for step 0; without a routine
            // the NPC stays where it was placed.
            agent.enabled = true;
            EnsureOnNavMesh();
            if (routine.Count > 0) GoToRoutineStep(0);
        }

        /// <summary>Re-enables the agent and drops the NPC onto the navmesh — unless it's carried, falling,
        ///  abducted, knocked out, or a remote client's copy.</summary>
        void EnsureOnNavMesh()
        {
            // Turning the agent back on is refused for bodies moved by hand (carried, falling,
            // abducted), for the knocked out and on remote clients, where the agent stays off.
            if (!agent.enabled)
            {
                if (State == BrainState.Carried || State == BrainState.Falling
                    || State == BrainState.Abducted || KnockedOut || Net.Net.IsRemoteClient) return;
                // Snaps the transform to the nearest mesh point within 3 units before enabling, so
                // the agent starts on the mesh.
                if (NavMesh.SamplePosition(transform.position, out NavMeshHit onMesh, 3f, NavMesh.AllAreas))
                    transform.position = onMesh.position;
                agent.enabled = true;
            }
            // An enabled agent can still be off the mesh, for instance after a fall; it is warped
            // to the nearest point within 3 units, and left alone if none is that close.
            if (!agent.isOnNavMesh && NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                agent.Warp(hit.position);
        }

        /// <summary>The agent is ON and sitting ON the navmesh.</summary>
        bool AgentReady => agent.enabled && agent.isOnNavMesh;

        /// <summary>
        /// Poses that switch the agent off and settle the body onto the step position in
        /// TickRoutine.
        /// </summary>
        static bool IsSeatedPose(CharPose p)
            => p == CharPose.Sit || p == CharPose.Watch || p == CharPose.Nap;

        /// <summary>An NPC getting up from a seat gets its agent back and is put onto the navmesh.</summary>
        void Unseat()
        {
            // A no-op unless seated. The flag is cleared even while carried, falling or abducted,
            // but the agent then stays off because those states move the transform directly.
            if (!seated) return;
            seated = false;
            if (State == BrainState.Carried || State == BrainState.Falling || State == BrainState.Abducted) return;
            agent.enabled = true;
            // Warps back onto the mesh within 2.5 units, since the eased seat position may lie off
            // it.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                agent.Warp(hit.position);
        }

        /// <summary>
        /// Every movement order passes here, so any move first gets the body off a seat.
        /// </summary>
        void MoveTo(Vector3 p, float speed)
        {
            Unseat();
            if (!AgentReady) return;            // no agent on the mesh, nothing to steer
            agent.isStopped = false;
            agent.speed = speed;
            agent.SetDestination(p);
            // Clearing arrived makes TickRoutine, TickInvestigate and the hypno ticks measure
            // arrival at the new destination.
            arrived = false;
        }

        void Stop()
        {
            // ResetPath as well as isStopped, so remainingDistance no longer refers to the old
            // destination.
            if (AgentReady) { agent.isStopped = true; agent.ResetPath(); }
        }

        bool ReachedDestination()
        {
            // Without a usable agent this reports arrival, so routine waits and state changes go
            // on instead of waiting for ever.
            if (!AgentReady) return true;
            if (agent.pathPending) return false;
            // With the 0.15 stopping distance, arrival means within 0.25 units; a path still being
            // computed never counts as arrived.
            return agent.remainingDistance <= agent.stoppingDistance + 0.1f;
        }

        /// <summary>Turn toward a point without walking.</summary>
        void FaceTowards(Vector3 p, float dt, float speed = 6f)
        {
            // Flattened so only the yaw turns; a point almost straight above or below is ignored
            // to avoid a zero look direction.
            Vector3 flat = p - transform.position; flat.y = 0f;
            if (flat.sqrMagnitude < 0.001f) return;
            // Slerp clamps its factor to 1, so TickCower's call with dt 1 and speed 999 snaps the
            // facing at once.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat), dt * speed);
        }

        void SetState(BrainState s)
        {
            // Passing the current state still resets stateTimer and the flags.
            State = s;
            // Routine and Stunned keep a seated body seated, so a sitter can be stunned in its
            // chair; every other state gets up first.
            if (s != BrainState.Routine && s != BrainState.Stunned) Unseat();
            stateTimer = 0f;
            UpdatePerceptionFlags();
        }

        /// <summary>
        /// Perception is disabled in every state named here; any other state, such as Routine,
        /// Investigate, Alerted, CallingPolice or Cower, turns it back on.
        /// </summary>
        void UpdatePerceptionFlags()
        {
            switch (State)
            {
                case BrainState.Stunned:
                    perception.IsDisabled = true;
                    // A knocked-out body shows no glyph; TakeBullet calls this again after setting
                    // KnockedOut to clear the "zZ" shown until then.
                    perception.DisabledGlyph = KnockedOut ? null : "zZ";
                    perception.DisabledColor = new Color(0.6f, 0.85f, 1f);
                    break;
                case BrainState.Hypnotized:
                case BrainState.Commanded:
                    perception.IsDisabled = true;
                    perception.DisabledGlyph = "@";
                    perception.DisabledColor = new Color(1f, 0.5f, 1f);
                    break;
                case BrainState.Carried:
                case BrainState.Falling:
                case BrainState.Abducted:
                    perception.IsDisabled = true;
                    perception.DisabledGlyph = null;
                    break;
                default:
                    perception.IsDisabled = false;
                    perception.DisabledGlyph = null;
                    break;
            }
        }

        // --------------------------------------------------------- routine

        void GoToRoutineStep(int i)
        {
            // With no routine there is nothing to walk to, and the modulo below would divide by
            // zero.
            if (routine.Count == 0) return;
            // Wraps: with three steps, index 3 becomes 0, so passing routineIndex + 1 after the
            // last step loops the routine.
            routineIndex = i % routine.Count;
            MoveTo(routine[routineIndex].position, walkSpeed);
            waitTimer = routine[routineIndex].wait;
        }

        // --------------------------------------------------------- awareness reactions

        void OnAwarenessChanged(AwarenessState s)
        {
            // Alerted goes to BeginAlert from any state, which does its own filtering; Suspicious
            // only starts an investigation from Routine.
            if (perception.IsDisabled) return;
            if (s == AwarenessState.Alerted) BeginAlert();
            else if (s == AwarenessState.Suspicious && State == BrainState.Routine) BeginInvestigate(perception.LastKnownPlayerPos);
        }

        void OnHeard(NoiseEvent n)
        {
            // Disabled perception means stunned, hypnotized, carried, falling or abducted, none of
            // which react to sounds.
            if (perception.IsDisabled) return;
            // Only walking or already-investigating NPCs turn toward a sound; alerted, calling and
            // cowering ones ignore it.
            if (State == BrainState.Routine || State == BrainState.Investigate)
            {
                // the player's own noises only draw a look once the NPC is already aware
                if (perception.State == AwarenessState.Unaware && n.fromPlayer) return;
                // A second noise while investigating retargets the walk to the newer point.
                BeginInvestigate(n.position);
            }
        }

        /// <summary>Livestock shy away from the player with a startled noise, at most every four seconds.</summary>
        void Spooked()
        {
            // The first call in any four-second window wins; later ones do nothing, not even a
            // sound.
            if (Time.time < spookCooldown) return;
            spookCooldown = Time.time + 4f;
            PlayAnimalSfx("idle", 0.8f);
            var player = PlayerController.Instance;
            if (player && AgentReady)
            {
                // Flattened away-from-player vector; a point 3 units out that way is sampled
                // within 2 units. A player standing on the animal (0.01 or less squared) gives no
                // direction and no move.
                Vector3 away = transform.position - player.transform.position; away.y = 0f;
                if (away.sqrMagnitude > 0.01f && NavMesh.SamplePosition(transform.position + away.normalized * 3f,
                    out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    MoveTo(hit.position, walkSpeed * 1.3f);
            }
        }

        /// <summary>
        /// Livestock are diverted to Spooked here, so they never enter Investigate.
        /// </summary>
        void BeginInvestigate(Vector3 point)
        {
            if (State != BrainState.Routine && State != BrainState.Investigate) return;
            if (IsLivestock) { Spooked(); return; }      // livestock just shy away
            // Only the step out of Routine says a line; retargets during an investigation stay
            // quiet.
            bool first = State == BrainState.Routine;
            SetState(BrainState.Investigate);
            investigatePoint = point;
            if (first) Say(Pick(SuspiciousLines));
            // Tells perception the NPC is searching, so its awareness state matches the walk.
            perception.SetState(AwarenessState.Searching);
            // Dogs go at 0.7 of run speed (2.94 with the defaults), others at 1.2 of walk speed
            // (1.8).
            MoveTo(point, kind == NPCKind.Dog ? runSpeed * 0.7f : walkSpeed * 1.2f);
            if (kind == NPCKind.Dog) AudioManager.Play("dog_growl", transform.position, 0.6f, 0.06f, 30f);
        }

        void BeginAlert()
        {
            // An NPC already in an alert state is not alerted again, so the line, scream and
            // report happen once per alert.
            if (State == BrainState.Alerted || State == BrainState.CallingPolice || State == BrainState.Cower) return;
            // a stunned / hypnotized / carried body can't just get up and sound the alert
            if (State == BrainState.Stunned || IsHypnotized || State == BrainState.Carried || State == BrainState.Abducted) return;
            if (IsLivestock) { Spooked(); return; }      // mute panic instead of screaming and phoning
            SetState(BrainState.Alerted);
            // Reported for every NPC that gets this far, dogs included; livestock returned above.
            AlertManager.Instance?.ReportSpotted(this);

            if (kind == NPCKind.Human)
            {
                Say(Pick(AlertLines), 3f);
                AudioManager.Play("scream", transform.position, 0.9f, 0.1f, 40f);
                // A 14-unit voice noise flagged fromPlayer, which makes OnHeard on unaware NPCs
                // skip it.
                AlienGame.Stealth.NoiseSystem.Emit(transform.position, 14f, NoiseKind.Voice, gameObject, fromPlayer: true);

                // Read once; it decides between phoning and fleeing for the whole alert.
                bool policeAlready = AlertManager.Instance != null && AlertManager.Instance.PoliceCalled;
                runningTo = null;

                if (isKid)
                {
                    // Kids don't phone anyone — they scream and run to a grown-up, or flee if there is none.
                    Say("MOMMY!! THERE'S AN ALIEN!!", 3f);
                    // With NoFlee the kid gets no adult, and the Flee below then just stops it in
                    // place.
                    runningTo = DevSettings.NoFlee ? null : NearestAdult();
                    if (runningTo) MoveTo(runningTo.transform.position, runSpeed);
                    else Flee();
                }
                else if (cellPhone && !policeAlready && !IsShrunk)
                {
                    // No landline for a cell-phone caller, so TickCalling has nothing to turn
                    // toward.
                    phone = null;
                    Stop();
                    // Entered straight from Alerted; this second SetState restarts stateTimer, so
                    // the call lasts exactly callDuration.
                    SetState(BrainState.CallingPolice);
                    Say("Hello, 911?! There's an ALIEN at the block party!", callDuration);
                    AudioManager.Play("phone_dial", transform.position, 0.6f, 0.06f, 30f);
                }
                else
                {
                    // run for the nearest landline — unless the police are already coming or they're shrunk
                    phone = policeAlready || IsShrunk || DevSettings.NoFlee ? null : PhoneSpot.Nearest(transform.position);
                    if (phone) MoveTo(phone.StandPoint, runSpeed);
                    else Flee();
                }
            }
            else
            {
                // dog: bark and come for the player
                barkTimer = 0f;
                lostSightTimer = 0f;
            }
        }

        void Flee()
        {
            // Cower is entered even when there is nowhere to hide; TickCower then treats the
            // stopped agent as arrived.
            SetState(BrainState.Cower);
            if (DevSettings.NoFlee) { Stop(); return; }
            // The hiding spot is chosen against the last known player position, not the player's
            // live position.
            HideSpot spot = HideSpot.FarthestFrom(perception.LastKnownPlayerPos, transform.position);
            if (spot) MoveTo(spot.transform.position, runSpeed);
            else Stop();
        }

        void ReturnToRoutine(string line = null)
        {
            // SetState first so perception is re-enabled before ResetAwareness and the routine
            // walk.
            SetState(BrainState.Routine);
            perception.ResetAwareness();
            if (line != null) Say(line);
            // The body may be off the mesh after a stun or a fall; without this the MoveTo below
            // would find no usable agent and return.
            EnsureOnNavMesh();
            // Resumes at the step that was interrupted, not at step 0.
            GoToRoutineStep(routineIndex);
        }

        // --------------------------------------------------------- frame

        void Update()
        {
            // A dev freeze halts awareness, routine and motion; carried, falling and abducted
            // bodies still simulate so a beam or fall in progress completes.
            if (DevSettings.FreezeNPCs)
            {
                // frozen NPCs skip awareness, routine and motion; carried and falling bodies still simulate
                if (State != BrainState.Carried && State != BrainState.Falling
                    && State != BrainState.Abducted)
                {
                    Stop();
                    if (anim) anim.Speed = 0f;
                    return;
                }
            }
            // Counts before any early return below, so timers keyed on stateTimer still advance
            // during dances and chases.
            stateTimer += Time.deltaTime;

            // A knocked-out body is pinned in Stunned every frame and returns before the switch,
            // so TickStunned never wakes it.
            if (KnockedOut && State != BrainState.Carried && State != BrainState.Falling
                && State != BrainState.Abducted)
            {
                // The floor keeps stunTimer above zero, so if the body is later beamed TickCarried
                // shows it as stunned and TickFalling lands it back in Stunned.
                stunTimer = Mathf.Max(stunTimer, 1f);
                if (State != BrainState.Stunned) SetState(BrainState.Stunned);
                perception.IsDisabled = true;
                return;
            }

            // a dance: the body dances in place — and once it's over, back to whatever it was doing.
            // Never cut a carry or a stun short.
            if (danceTimer > 0f)
            {
                // The dance clock runs in every state; when the state is not one that may dance,
                // the dance is dropped further down.
                danceTimer -= Time.deltaTime;
                // Only walking, investigating or hypnotized bodies dance; alerted, calling,
                // cowering, stunned or carried ones cancel it.
                if (State == BrainState.Routine || State == BrainState.Investigate
                    || State == BrainState.Hypnotized || State == BrainState.Commanded)
                {
                    CharPose dpose = TickDance(Time.deltaTime);
                    if (anim) { anim.Pose = dpose; anim.Speed = AgentReady && !agent.isStopped ? agent.velocity.magnitude : 0f; }
                    // A dance that ends during hypnosis leaves the NPC in its hypno state; walkers
                    // and investigators go back to their routine.
                    if (danceTimer <= 0f && (State == BrainState.Routine || State == BrainState.Investigate))
                        ReturnToRoutine();
                    return;
                }
                // Any other state cancels a pending dance for good.
                danceTimer = 0f;
            }

            // a chase target puts the NPC on a leash: the brain runs after the point instead of doing
            // anything of its own
            if (ChaseTarget != null && (State == BrainState.Routine || State == BrainState.Investigate
                || State == BrainState.Alerted || State == BrainState.Cower))
            {
                // The chase overrides the state's own tick but not the state itself, so clearing
                // ChaseTarget resumes the routine, alert or cower where it was.
                CharPose chase = TickChase(Time.deltaTime);
                if (anim) { anim.Pose = chase; anim.Speed = AgentReady && !agent.isStopped ? agent.velocity.magnitude : 0f; }
                return;
            }

            CharPose pose = CharPose.Idle;
            switch (State)
            {
                case BrainState.Routine:
                    pose = TickRoutine(Time.deltaTime);
                    // Livestock make an idle sound every 9 to 22 s while walking, the first after
                    // 4 s.
                    if (IsLivestock && (ambientTimer -= Time.deltaTime) <= 0f)
                    {
                        ambientTimer = Random.Range(9f, 22f);
                        PlayAnimalSfx("idle", 0.55f, 0.12f, 22f);
                    }
                    break;
                case BrainState.Investigate: pose = TickInvestigate(Time.deltaTime); break;
                // Livestock return early from BeginAlert; one that is in Alerted anyway keeps
                // walking its routine.
                case BrainState.Alerted:     pose = kind == NPCKind.Dog ? TickDogAlert(Time.deltaTime) : IsLivestock ? TickRoutine(Time.deltaTime) : TickHumanAlert(Time.deltaTime); break;
                case BrainState.CallingPolice: pose = TickCalling(Time.deltaTime); break;
                case BrainState.Cower:       pose = TickCower(Time.deltaTime); break;
                case BrainState.Stunned:     pose = TickStunned(Time.deltaTime); break;
                case BrainState.Hypnotized:  pose = TickHypnotized(Time.deltaTime); break;
                case BrainState.Commanded:   pose = TickCommanded(Time.deltaTime); break;
                case BrainState.Carried:     pose = TickCarried(Time.deltaTime); break;
                case BrainState.Falling:     pose = TickFalling(Time.deltaTime); break;
                // Returns before the animator write, so the pose set in OnAbductionStart stays.
                case BrainState.Abducted:    return;
            }
            if (anim)
            {
                anim.Pose = pose;
                // The walk or run cycle comes from the agent's speed; a stopped or missing agent
                // gives 0.
                anim.Speed = AgentReady && !agent.isStopped ? agent.velocity.magnitude : 0f;
            }
        }

        // --------------------------------------------------------- state bodies

        CharPose TickRoutine(float dt)
        {
            if (routine.Count == 0) return CharPose.Idle;
            var step = routine[routineIndex];
            // Checked only while not yet arrived, so the step's line is said once per visit.
            if (!arrived && ReachedDestination())
            {
                arrived = true; waitTimer = step.wait;
                if (!string.IsNullOrEmpty(step.say)) Say(step.say);
            }
            if (arrived)
            {
                // seated poses switch the agent off and then EASE the body onto the seat
                if (IsSeatedPose(step.pose))
                {
                    // The agent is switched off on the first arrived frame only; seated records
                    // that so Unseat can undo it.
                    if (!seated && agent.enabled) { agent.enabled = false; seated = true; }
                    if (seated)
                        transform.position = Vector3.MoveTowards(transform.position, step.position, dt * 1.5f);
                }
                // Turns toward the step's yaw while waiting.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, step.yaw, 0f), dt * 5f);
                waitTimer -= dt;
                // Moving on calls MoveTo, which unseats a sitting body before walking.
                if (waitTimer <= 0f) GoToRoutineStep(routineIndex + 1);
                return step.pose;
            }
            // While walking the pose is Idle; the run cycle comes from anim.Speed.
            return CharPose.Idle;
        }

        CharPose TickInvestigate(float dt)
        {
            // stateTimer restarts on arrival, so the five-second look-around counts from the
            // moment the NPC gets there.
            if (!arrived && ReachedDestination()) { arrived = true; stateTimer = 0f; }
            if (arrived)
            {
                // A player in view holds the NPC looking around for as long as it stays visible.
                if (stateTimer > 5f && !perception.CanSeePlayer)
                    ReturnToRoutine(Pick(CalmLines));
                return CharPose.LookAround;
            }
            // If the point is never reached, the search gives up after 15 s.
            if (stateTimer > 15f) ReturnToRoutine(Pick(CalmLines));
            return CharPose.Idle;
        }

        /// <summary>Nearest grown-up who isn't stunned, hypnotized, carried or abducted; those with a
        ///  cell phone are preferred.</summary>
        NPCBrain NearestAdult()
        {
            // Squared distances, and the cell-phone penalty is added squared (900). An adult with
            // no phone at 5 m (25 + 900 = 925) loses to one with a phone at 20 m (400).
            NPCBrain best = null; float bestD = float.MaxValue;
            foreach (var other in FindObjectsByType<NPCBrain>(FindObjectsSortMode.None))
            {
                // Skips itself, animals, other kids and disabled NPCs.
                if (other == this || other.kind != NPCKind.Human || other.isKid || !other.isActiveAndEnabled) continue;
                // Adults out of action cannot take over the alert, so they are skipped.
                if (other.State == BrainState.Stunned || other.IsHypnotized || other.State == BrainState.Abducted
                    || other.State == BrainState.Carried) continue;
                float d = (other.transform.position - transform.position).sqrMagnitude;
                // somebody without a cell phone counts as 30 m further away
                if (!other.cellPhone) d += 30f * 30f;
                if (d < bestD) { bestD = d; best = other; }
            }
            return best;
        }

        CharPose TickHumanAlert(float dt)
        {
            if (isKid)
            {
                // scream AND run to a grown-up
                if (runningTo == null || runningTo.State == BrainState.Stunned || runningTo.IsHypnotized)
                {
                    runningTo = NearestAdult();
                    if (!runningTo) { Flee(); return CharPose.Panic; }      // nobody left to run to
                }
                // Re-paths about every 0.5 s: the remainder test is true on the frame stateTimer
                // crosses a multiple. With dt 0.02 and stateTimer 1.01, 0.01 < 0.02 re-paths.
                if ((stateTimer % 0.5f) < dt) MoveTo(runningTo.transform.position, runSpeed);
                // Within 1.8 units the kid hands the alarm over: the adult gets suspicion toward
                // the last known player position, and its own perception decides what follows.
                if (Vector3.Distance(transform.position, runningTo.transform.position) < 1.8f)
                {
                    // the grown-up HEARS it and takes over
                    runningTo.perception.AddSuspicion(1f, perception.LastKnownPlayerPos);
                    runningTo.Say("WHAT?! An alien?!", 2f);
                    runningTo = null;
                    Flee();
                }
                return CharPose.Panic;
            }
            // adult: run to the landline, then dial
            if (phone == null || phone.Disabled) { Flee(); return CharPose.Panic; }
            // Either the agent reports arrival or the NPC is within 0.6 of the phone's stand
            // point.
            if (ReachedDestination() || Vector3.Distance(transform.position, phone.StandPoint) < 0.6f)
            {
                SetState(BrainState.CallingPolice);
                Stop();
                Say("Hello, police?! There's an ALIEN in my house!", callDuration);
                AudioManager.Play("phone_dial", transform.position, 0.8f, 0.06f, 30f);
                return CharPose.Phone;
            }
            return CharPose.Panic;               // running toward the phone
        }

        /// <summary>
        /// A landline caller keeps facing the phone; a cell-phone caller has none and stands as it
        /// is.
        /// </summary>
        CharPose TickCalling(float dt)
        {
            if (phone) FaceTowards(phone.transform.position, dt);
            // The call completes only after callDuration seconds in this state; a stun or shrink
            // before that changes state and the call never goes through.
            if (stateTimer >= callDuration)
            {
                // Marks the caller so TakeBullet and WipeMemory can cancel the police later.
                HasCalledPolice = true;
                AlertManager.Instance?.CallPolice(this);
                Say("They're on their way!!", 2.5f);
                Flee();
            }
            return CharPose.Phone;
        }

        /// <summary>Health ran out: down for good.</summary>
        public bool KnockedOut { get; private set; }

        /// <summary>When set, the NPC runs after this point instead of doing anything of its own.</summary>
        public System.Func<Vector3?> ChaseTarget;

        /// <summary>
        /// A null target stops the NPC and it looks around, though the delegate stays set and the
        /// NPC stays on the leash.
        /// </summary>
        CharPose TickChase(float dt)
        {
            var target = ChaseTarget();
            if (target == null) { Stop(); return CharPose.LookAround; }
            // Re-paths about every 0.35 s, or straight away when the agent has stopped; MoveTo
            // itself returns when no agent is usable.
            if ((stateTimer % 0.35f) < dt || !AgentReady || agent.isStopped) MoveTo(target.Value, runSpeed);
            return CharPose.Idle;                // the run cycle comes from the agent's velocity anyway
        }

        /// <summary>
        /// Until the hiding spot is reached the NPC shows Panic.
        /// </summary>
        CharPose TickCower(float dt)
        {
            if (!ReachedDestination()) return CharPose.Panic;
            // After 40 s out of sight an NPC gives up cowering, unless it called the police; a
            // caller keeps cowering until something else changes its state.
            if (!perception.CanSeePlayer && stateTimer > 40f && !HasCalledPolice)
                ReturnToRoutine("Phew... I must be going crazy.");

            // Between actions it stays curled up; each action schedules the next 2.5 to 5.5 s
            // later.
            cowerActionTimer -= dt;
            if (cowerActionTimer > 0f) return CharPose.Cower;       // curled up, trembling
            cowerActionTimer = Random.Range(2.5f, 5.5f);

            // scared-person defiance: occasionally they lob something
            StealthTarget nearby = StealthTarget.Nearest(transform.position);
            // With no StealthTarget the distance is 999, which fails the 16-unit range below.
            float d = nearby ? Vector3.Distance(transform.position, nearby.transform.position) : 999f;
            // Only adult humans throw, only while they see the player, within 16 units and on 55%
            // of the actions.
            if (kind == NPCKind.Human && !isKid && nearby && perception.CanSeePlayer && d < 16f && Random.value < 0.55f)
            {
                FaceTowards(nearby.transform.position, 1f, 999f);
                Say(Pick(ThrowLines), 1.4f);
                // Thrown from chest height just in front of the body, 1.5 up and 0.4 forward.
                GameActions.NpcThrow(
                    transform.position + Vector3.up * 1.5f + transform.forward * 0.4f,
                    (nearby.transform.position + Vector3.up * 1.2f));                    // aimed at the target's chest
                return CharPose.Phone;                                      // reuse a raised-arm pose
            }

            // shuffle somewhere nearby
            Vector2 ring = Random.insideUnitCircle * 3.5f;
            if (NavMesh.SamplePosition(transform.position + new Vector3(ring.x, 0f, ring.y),
                out NavMeshHit hit, 2f, NavMesh.AllAreas))
                MoveTo(hit.position, walkSpeed * 1.2f);
            if (Random.value < 0.4f) Say(Pick(CowerLines), 1.5f);
            return CharPose.Panic;
        }

        /// <summary>
        /// The dog runs to the last known player position, not the target's live one, and stops
        /// within 2.5 units of it.
        /// </summary>
        CharPose TickDogAlert(float dt)
        {
            StealthTarget target = StealthTarget.Nearest(transform.position);
            // Seeing the player resets the count; every unseen frame adds to it.
            if (perception.CanSeePlayer) lostSightTimer = 0f; else lostSightTimer += dt;

            Vector3 toward = perception.LastKnownPlayerPos;
            float dist = Vector3.Distance(transform.position, toward);

            if (dist > 2.5f) MoveTo(toward, runSpeed);
            else Stop();

            // Faces the nearest StealthTarget at speed 8, even while standing still.
            if (target) FaceTowards(target.transform.position, dt, 8f);

            barkTimer -= dt;
            if (barkTimer <= 0f)
            {
                // A bark every 0.9 s. VoiceSound can play its own bark instead of the default
                // clip, but the noise and bubble below happen either way.
                barkTimer = 0.9f;
                if (VoiceSound == null || !VoiceSound("bark"))
                    AudioManager.Play("dog_bark", transform.position, 1f, 0.12f, 35f);
                // A 14-unit bark noise flagged fromPlayer, so unaware NPCs ignore it in OnHeard.
                AlienGame.Stealth.NoiseSystem.Emit(transform.position, 14f, NoiseKind.Bark, gameObject, fromPlayer: true);
                Say(VoiceLine?.Invoke("bark") ?? "WOOF! WOOF!", 0.8f);
            }

            // lost sight for six seconds? give up and go back to the routine
            if (lostSightTimer > 6f) { perception.ResetAwareness(); ReturnToRoutine(); return CharPose.Idle; }
            // Barks when close, stuck or moving slower than 0.3 units/s; otherwise the run cycle
            // shows.
            return (dist <= 2.5f || !AgentReady || agent.velocity.magnitude < 0.3f) ? CharPose.Bark : CharPose.Idle;
        }

        CharPose TickStunned(float dt)
        {
            // Counts down every frame; a plain stun shows Stunned until it runs out.
            stunTimer -= dt;
            // after the ragdoll, the body gets up
            if (!KnockedOut && Time.time >= ragdollEnd && Time.time < ragdollEnd + GetUpSeconds && stunTimer > 0f) return CharPose.GetUp;
            // Example for an EMP with a 1 s ragdoll at time T: stunTimer 2.5, ragdollEnd T+1.
            // Stunned until T+1, GetUp until T+2.5, then awake. ragdollEnd starts at -100, so
            // plain stuns do not show GetUp.
            if (stunTimer <= 0f)
            {
                EnsureOnNavMesh();        // every stun path must land back on the mesh, or routine no-ops forever
                ReturnToRoutine(Pick(WakeLines));
                perception.AddSuspicion(0.4f, transform.position);   // groggy: noticed it, mostly
            }
            return CharPose.Stunned;
        }

        CharPose TickHypnotized(float dt)
        {
            // When the spell runs out, EndHypnosis returns the NPC to its routine.
            hypnoTimer -= dt;
            if (hypnoTimer <= 0f) { EndHypnosis(); return CharPose.Idle; }
            return CharPose.Hypnotized;
        }

        CharPose TickCommanded(float dt)
        {
            // While walking to a commanded point the spell runs down; Command guaranteed it at
            // least 8 s.
            hypnoTimer -= dt;
            if (commandedTask != null)
            {
                if (!taskStarted)
                {
                    // The task begins once, on the first frame the destination is reached.
                    if (ReachedDestination()) { taskStarted = true; commandedTask.Begin(this); }
                }
                if (taskStarted)
                {
                    // At least 2 s of spell stay while working, so the task cannot be cut off
                    // mid-work by the timer.
                    hypnoTimer = Mathf.Max(hypnoTimer, 2f);     // the spell holds while they work
                    // A task that reports done hands the NPC back to plain hypnosis with whatever
                    // time is left, at least about 2 s.
                    if (commandedTask.Tick(this, dt)) { commandedTask = null; taskStarted = false; SetState(BrainState.Hypnotized); }
                    return commandedTask != null ? commandedTask.pose : CharPose.Hypnotized;
                }
            }
            else if (ReachedDestination()) SetState(BrainState.Hypnotized);   // arrived, no task to do
            // A spell that runs out before arrival ends the walk through EndHypnosis.
            if (hypnoTimer <= 0f) EndHypnosis();
            return CharPose.Hypnotized;
        }

        void EndHypnosis()
        {
            // The task is aborted before returning to routine, so it can undo its own work.
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; taskStarted = false; }
            AudioManager.Play("hypno_end", transform.position, 0.5f, 0.06f, 30f);
            // only people wonder aloud where they are
            ReturnToRoutine(kind == NPCKind.Human ? Pick(HypnoEndLines) : null);
        }

        CharPose TickCarried(float dt)
        {
            // panicking is true while either timer is positive; the body then stays quiet and
            // shows Stunned or Hypnotized instead of screaming.
            bool panicking = stunTimer > 0f || hypnoTimer > 0f;
            if (!panicking)
            {
                screamTimer -= dt;
                if (screamTimer <= 0f)
                {
                    // A scream every 1.4 s while conscious; the first comes 0.2 s after BeginBeam.
                    screamTimer = 1.4f;
                    if (kind == NPCKind.Human)
                    {
                        Say(Pick(CarriedLines), 1.2f);
                        AudioManager.Play("scream", transform.position, 0.7f, 0.15f, 35f);
                    }
                    else AudioManager.Play("dog_whine", transform.position, 0.8f, 0.1f, 30f);
                    // Every scream also makes an 11-unit voice noise, for animals too.
                    AlienGame.Stealth.NoiseSystem.Emit(transform.position, 11f, NoiseKind.Voice, gameObject, fromPlayer: true);
                }
            }
            // Both timers keep running while carried, except the stun of a knocked-out body. A
            // short stun can wear off mid-beam, and the screaming then starts.
            if (!KnockedOut) stunTimer -= dt;
            // Hypnosis also runs down while carried; if it ends mid-air the screaming starts.
            hypnoTimer -= dt;
            // A conscious animal shows Panic, a conscious human the Carried pose.
            return panicking ? (stunTimer > 0f ? CharPose.Stunned : CharPose.Hypnotized)
                             : (IsAnimal ? CharPose.Panic : CharPose.Carried);
        }

        CharPose TickFalling(float dt)
        {
            // The agent is off while falling, so gravity is integrated by hand.
            fallVelocity += Physics.gravity * dt;
            Vector3 next = transform.position + fallVelocity * dt;
            // The ray starts 0.3 above the feet and reaches this frame's drop (at least 0.05), so
            // a fast fall cannot pass through the floor. At 10 units/s and dt 0.02 it is 0.5 long.
            if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down,
                out RaycastHit hit, 0.3f + Mathf.Max(0.05f, -fallVelocity.y * dt), Layers.SightBlockers, QueryTriggerInteraction.Ignore))
            {
                // Snaps to the ground point found by the ray.
                transform.position = hit.point;
                // Downward speed at the moment of impact, used for volume and the hard-landing
                // stun.
                float impact = -fallVelocity.y;
                // Enabled first so EnsureOnNavMesh skips its state check, which would refuse while
                // the state is still Falling, and only warps the agent.
                agent.enabled = true;
                EnsureOnNavMesh();
                // Volume = impact / 8 clamped to 1: 4 units/s plays at 0.5, 8 or more at full
                // volume.
                AudioManager.Play("land_body", transform.position, Mathf.Clamp01(impact / 8f), 0.06f, 30f);
                // A stored stun wins over a stored hypnosis, which wins over a hard landing.
                if (stunTimer > 0f) { SetState(BrainState.Stunned); return CharPose.Stunned; }
                if (hypnoTimer > 0f) { SetState(BrainState.Hypnotized); return CharPose.Hypnotized; }
                // Landing faster than 6 units/s stuns for 5 s; with default gravity that is a drop
                // of roughly 1.8 units from rest.
                if (impact > 6f) { stunTimer = 5f; SetState(BrainState.Stunned); return CharPose.Stunned; }
                // A soft landing resumes walking, startled, with suspicion at the landing point.
                SetState(BrainState.Routine);
                perception.AddSuspicion(1f, transform.position);
                return CharPose.Panic;
            }
            transform.position = next;
            if (transform.position.y < -50f)    // fell into the abyss
            {
                // Marked Abducted and deactivated, which takes the NPC out of CanBeam,
                // NearestAdult and the per-frame update.
                SetState(BrainState.Abducted);
                gameObject.SetActive(false);
            }
            // Mid-air an animal shows Panic, a human the Carried pose.
            return IsAnimal ? CharPose.Panic : CharPose.Carried;
        }

        // --------------------------------------------------------- IStunnable

        [Tooltip("Pitch of this character's gibberish voice")] public float voicePitch = 1f;
        /// <summary>
        /// The first action in the first cower comes 2 s in; later cowers carry over whatever is
        /// left.
        /// </summary>
        float cowerActionTimer = 2f;
        /// <summary>
        /// Far in the past, so TickStunned's GetUp window cannot match before an EMP sets it.
        /// </summary>
        float ragdollEnd = -100f;
        /// <summary>Damage of a headshot: it drops any body at once, and skips the dazed line.</summary>
        public const float HeadshotDamage = 1000f;
        /// <summary>
        /// Starts at 100; TakeBullet knocks the body out at zero, so HeadshotDamage drops it in one
        /// hit.
        /// </summary>
        float health = 100f;
        /// <summary>
        /// Found lazily on the first IsHeadshot call and cached.
        /// </summary>
        Transform headBone;

        public void Stun(float seconds, Vector3 hitPoint, Vector3 direction)
        {
            // An abducted NPC ignores stuns entirely.
            if (State == BrainState.Abducted) return;
            if (IsAnimal) PlayAnimalSfx("hurt", 0.7f, 0.1f, 30f);
            else AudioManager.Play("stun_voice", transform.position, 0.7f, 0.06f, 30f);
            // The stun is replaced, not extended: a 2 s stun on top of 5 s left leaves 2 s.
            stunTimer = seconds;
            // A carried or falling body keeps its state, but the stun time is still stored.
            // TickCarried counts it down, and TickFalling turns it into Stunned on landing.
            if (State == BrainState.Carried || State == BrainState.Falling) return;     // beamed NPCs don't need stunning, but do hear "hurt"
            if (State == BrainState.CallingPolice) Say("...", 1f);   // got interrupted mid-call
            // A stun breaks any hypnosis: the task is aborted and the spell cleared, so waking
            // goes straight to the routine.
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            hypnoTimer = 0f;
            phone = null;
            Stop();
            SetState(BrainState.Stunned);
            perception.ResetAwareness();
            perception.IsDisabled = true;
            // Hides any bubble on this machine at once.
            speechUntil = 0f;
        }

        /// <summary>Knocks the NPC flat into a ragdoll away from the blast, then lets it get up again
        ///  (a permanent ragdoll stays down).</summary>
        public void EmpKnockdown(Vector3 blastCenter, float ragdollSeconds = 1f, bool permanent = false)
        {
            // Bodies in the air, abducted or inactive are not knocked down.
            if (State == BrainState.Abducted || State == BrainState.Carried || State == BrainState.Falling || !isActiveAndEnabled) return;
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            hypnoTimer = 0f;
            phone = null;
            Stop();
            // Stun lasts the ragdoll plus the get-up time; with the default 1 s, 2.5 s in total.
            stunTimer = ragdollSeconds + GetUpSeconds;
            ragdollEnd = Time.time + ragdollSeconds;
            SetState(BrainState.Stunned);
            perception.ResetAwareness();
            perception.IsDisabled = true;
            // Agent off so the ragdoll can move the transform freely; EnsureOnNavMesh restores it
            // on waking.
            if (agent.enabled) agent.enabled = false;
            Say(IsAnimal ? AnimalLine("startle") : "WHOA-", 1f);
            // Hands the transform to Ragdoll, pushed away from the blast centre for
            // ragdollSeconds; permanent is passed on to it.
            Ragdoll.Play(transform, blastCenter, ragdollSeconds, 4f, permanent);
        }

        /// <summary>Is this hit a clean one to the head? Scales with the body.</summary>
        public bool IsHeadshot(Vector3 point)
        {
            // Matches a child named "Head" or starting with "Head.", searched depth first.
            if (!headBone) headBone = FindChild(transform, "Head");
            float s = transform.lossyScale.y;
            // A sphere of 0.30 around a point 0.12 above the bone, both scaled by height: a body
            // shrunk to 0.3 has a 0.09 radius.
            if (headBone) return Vector3.Distance(point, headBone.position + Vector3.up * 0.12f * s) < 0.30f * s;
            UnityEngine.Collider c = GetComponent<UnityEngine.Collider>();
            // Without a head bone, any hit in the top 0.3 x scale of the collider's bounds counts;
            // with no collider it is never a headshot.
            return c && point.y > c.bounds.max.y - 0.3f * s;
        }
        static Transform FindChild(Transform t, string name)
        {
            // The node itself is tested before its children, so the first match in depth-first
            // order is returned.
            if (t.name == name || t.name.StartsWith(name + ".")) return t;
            foreach (Transform ch in t) { var f = FindChild(ch, name); if (f) return f; }
            return null;
        }

        /// <summary>A shot wears down the NPC's health; once it runs out the body goes down for good,
        ///  otherwise it flinches away from the shooter and notices.</summary>
        public void TakeBullet(float damage, Vector3 shooterPos)
        {
            // Health drops on every hit that gets past here, even on a body already knocked out.
            if (State == BrainState.Abducted || !isActiveAndEnabled) return;
            health -= damage;
            if (IsAnimal) PlayAnimalSfx("hurt", 0.8f, 0.1f, 30f);
            else AudioManager.Play("stun_voice", transform.position, 0.8f, 0.06f, 30f);
            // Example: three hits of 40 leave 60, then 20, then -20, and the third knocks the body
            // out.
            if (health <= 0f)
            {
                if (KnockedOut) return;     // already down for good
                // knocked DOWN for good: a permanent ragdoll away from the shooter
                EmpKnockdown(shooterPos, 2.2f, permanent: true);
                KnockedOut = true;
                // KnockedOut is set after EmpKnockdown's SetState, so the flags are refreshed
                // again to drop the "zZ" glyph.
                UpdatePerceptionFlags();
                if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
                // A caller taken down has its police call withdrawn.
                if (HasCalledPolice)   // a felled caller's police call is called off
                {
                    AlertManager.Instance?.CancelPolice(this);
                    HasCalledPolice = false;
                }
                // a headshot skips the dazed line
                if (damage < HeadshotDamage) Say(IsAnimal ? AnimalLine("daze") : "Ugh... seeing... stars...", 2.5f);
            }
            else
            {
                // A carried or falling body neither flinches nor notices.
                if (State == BrainState.Carried || State == BrainState.Falling) return;   // dangling, not standing — no flinch
                Say(IsAnimal ? AnimalLine("hurt") : Pick(OuchLines), 1.5f);
                // A strong push of suspicion toward the shooter, unless perception is disabled, as
                // when stunned or hypnotized.
                if (!perception.IsDisabled) perception.AddSuspicion(5f, shooterPos);       // ducks, and notices
                Vector3 aim = transform.position - shooterPos; aim.y = 0f;
                // A 0.35-unit nudge away from the shooter along the mesh, without touching the
                // current path.
                if (AgentReady && aim.sqrMagnitude > 0.01f) agent.Move(aim.normalized * 0.35f);
            }
        }

        /// <summary>
        /// On the host a stunned NPC can be hypnotized but an already hypnotized one cannot; a
        /// remote client only checks the replicated flag.
        /// </summary>
        public bool CanHypnotize => !Net.Net.IsRemoteClient
            ? State != BrainState.Abducted && State != BrainState.Carried
              && State != BrainState.Falling && !IsHypnotized
            : !IsHypnotizedRemote;

        public void Hypnotize(float seconds)
        {
            if (!CanHypnotize) return;
            // Hypnosis clears any stun, so the NPC stands up into the trance.
            stunTimer = 0f;
            hypnoTimer = seconds;
            phone = null;
            // Stop before SetState so the body halts where it stands and waits for a Command.
            Stop();                       // freeze in place until ordered otherwise
            perception.ResetAwareness();
            SetState(BrainState.Hypnotized);
            // hypnoLine overrides the default; Cow, Bull and any other unlisted kind fall through
            // to the cow's line.
            string line = !string.IsNullOrEmpty(hypnoLine) ? hypnoLine :
                kind == NPCKind.Human ? "Yes... master..." :
                kind == NPCKind.Dog ? "...woof..." :
                kind == NPCKind.Pig ? "...oink..." : "...moo...";
            Say(line, 2f);
        }

        public void Command(Vector3 point, HypnoTask task)
        {
            // Only an NPC already under the spell takes orders; either hypno state counts.
            if (!IsHypnotized) return;
            // Re-issuing the same task keeps it running; a different task aborts the old one
            // first.
            if (commandedTask != null && commandedTask != task) commandedTask.Abort(this);
            commandedTask = task; taskStarted = false;
            // At least 8 s of spell, enough to walk to the mark.
            hypnoTimer = Mathf.Max(hypnoTimer, 8f);     // ordering a mark keeps the spell up while it walks
            SetState(BrainState.Commanded);
            Vector3 dest = point;
            // The point is snapped to the navmesh within 2.5 units, or used as given when nothing
            // is that close.
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, 2.5f, NavMesh.AllAreas)) dest = hit.position;
            bool run = CommandRun; CommandRun = false;       // a run order applies to one command only
            MoveTo(dest, run ? runSpeed : walkSpeed);
            // With a task whose verb is "sit", a run order says "MUST... SIT... NOW!" and a walk
            // says "Must... sit...".
            Say(task != null ? (run ? "MUST... " + task.taskVerb.ToUpper() + "... NOW!" : "Must... " + task.taskVerb + "...") : (run ? "MUST... OBEY... FAST!" : "Must... obey..."), 2f);
        }

        /// <summary>Sends the next commanded walk off at a run.</summary>
        public bool CommandRun { get; set; }

        /// <summary>
        /// Brings the NPC back to its routine with no memory of the alien, from whatever state it
        /// was in.
        /// </summary>
        public void WipeMemory()
        {
            bool hadPolice = HasCalledPolice;
            if (hadPolice)
            {
                // The police call is withdrawn first, so the sleepwalking line below matches.
                AlertManager.Instance?.CancelPolice(this);      // cops heading to the door stop
                HasCalledPolice = false;
            }
            hypnoTimer = 0f;
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            // Goes through ReturnToRoutine, so awareness is reset and the routine resumes at the
            // current step.
            ReturnToRoutine(hadPolice ? "Sorry officer, I was sleepwalking!" : "What a lovely quiet night.");
        }

        // --------------------------------------------------------- shrunk

        float shrinkTimer;
        /// <summary>
        /// The scale to restore when the shrink ends; captured only when not already shrunk.
        /// </summary>
        Vector3 normalScale;
        public bool IsShrunk
        {
            get
            {
                // The host goes by its timer; a remote client counts any replicated scale below
                // 0.8 as shrunk.
                if (!Net.Net.IsRemoteClient) return shrinkTimer > 0f;
                var entity = GetComponent<NetEntity>();
                return entity && entity.scale < 0.8f;
            }
        }

        /// <summary>Shrinks the NPC for a while: slow, light to beam and no phone call. Their normal
        ///  scale comes back when the spell wears off.</summary>
        public void Shrink(float seconds)
        {
            if (State == BrainState.Abducted) return;
            // Re-shrinking an already shrunk NPC keeps the original scale, not the small one.
            if (!IsShrunk) normalScale = transform.localScale;
            // The duration is replaced, not added.
            shrinkTimer = seconds;
            StopCoroutine(nameof(ScaleTo));
            // Shrinks to 30% of normal size; the running scale coroutine is stopped so the two
            // don't fight.
            StartCoroutine(nameof(ScaleTo), normalScale * 0.3f);
            Say(kind == NPCKind.Human ? "Wh-what's happening?! (squeak)" : "yip!", 2f);
            // A shrunk NPC doesn't phone, so an alerted or calling one flees instead.
            if (State == BrainState.Alerted || State == BrainState.CallingPolice)
            { phone = null; Flee(); }
        }

        /// <summary>
        /// Lerps the scale over 0.4 s with a wobble on top.
        /// </summary>
        System.Collections.IEnumerator ScaleTo(Vector3 target)
        {
            Vector3 from = transform.localScale;
            float t = 0f;
            while (t < 0.4f)
            {
                t += Time.deltaTime;
                float k = t / 0.4f;
                // Two full sine cycles of up to 15% that fade to nothing: at k = 0.125 the wobble
                // is 1 + 0.15 x 0.875, about 1.13.
                float wobble = 1f + Mathf.Sin(k * Mathf.PI * 4f) * 0.15f * (1f - k);
                transform.localScale = Vector3.Lerp(from, target, k) * wobble;   // squash & stretch
                yield return null;
            }
            // Lands exactly on the target once the wobble is over.
            transform.localScale = target;
        }

        /// <summary>
        /// Runs after Update, so any speed set by a MoveTo this frame is capped before the agent
        /// uses it.
        /// </summary>
        void LateUpdate()
        {
            // shrunk: keep the slow even through routine-driven speed changes
            if (shrinkTimer > 0f)
            {
                shrinkTimer -= Time.deltaTime;
                // Capped at 0.45 of walk speed: 1.5 gives 0.675, even when running.
                if (agent.enabled) agent.speed = Mathf.Min(agent.speed, walkSpeed * 0.45f);
                // When the timer runs out the original scale is restored with the same wobble.
                if (shrinkTimer <= 0f) { StartCoroutine(nameof(ScaleTo), normalScale); AudioManager.Play("unshrink", transform.position, 0.7f, 0.06f, 30f); }
            }
        }

        /// <summary>Changes how long the spell lasts, only on someone already under it: <c>seconds &lt; 0</c>
        ///  ends it at once, <c>0</c> caps what's left at ten seconds, anything more adds that many seconds.</summary>
        public void ExtendHypnosis(float seconds)
        {
            if (!IsHypnotized) return;
            // Sets a tiny remainder so the next hypno tick ends the spell through EndHypnosis,
            // with its task abort and line.
            if (seconds < 0) { hypnoTimer = 0.01f; return; }
            // Shortens only: 25 s left becomes 10, 4 s left stays 4.
            if (seconds == 0) { hypnoTimer = Mathf.Min(hypnoTimer, 10f); return; }
            // Adds: 3 s left plus 5 gives 8.
            hypnoTimer += seconds;
        }

        // --------------------------------------------------------- IBeamable

        public bool CanBeam => !Net.Net.IsRemoteClient
            ? State != BrainState.Abducted && isActiveAndEnabled
            : gameObject.activeInHierarchy;

        /// <summary>
        /// Seconds of dancing left; ticked down in Update.
        /// </summary>
        float danceTimer;
        /// <summary>
        /// A fixed point, not a moving partner; it is not updated while dancing.
        /// </summary>
        Vector3 dancePartner;
        /// <summary>
        /// Walking toward the partner does not count; only the Dance pose does.
        /// </summary>
        public bool IsDancing => danceTimer > 0f && anim && anim.Pose == CharPose.Dance;

        /// <summary>Walks up to a partner and dances for a while, unless out of action.</summary>
        public void DanceWith(Vector3 partner, float seconds)
        {
            // Bodies out of action, or knocked out, won't dance.
            if (State == BrainState.Stunned || State == BrainState.Carried || State == BrainState.Falling
                || State == BrainState.Abducted || KnockedOut) return;
            dancePartner = partner;
            // A shorter request never cuts an ongoing dance short.
            danceTimer = Mathf.Max(danceTimer, seconds);
            perception.ResetAwareness();
        }

        CharPose TickDance(float dt)
        {
            Vector3 toTarget = dancePartner - transform.position; toTarget.y = 0f;
            // Farther than 1.3 units, the NPC first walks to a spot 0.9 short of the partner on
            // the line between them.
            if (toTarget.magnitude > 1.3f)
            {
                // wander up to the partner first: a nudge of the navmesh destination, not a re-path per frame
                Vector3 spot = dancePartner - toTarget.normalized * 0.9f;
                // Re-paths only when the spot has moved more than 0.5 units (0.25 squared) from
                // the current destination.
                if (AgentReady && (agent.destination - spot).sqrMagnitude > 0.25f)
                    MoveTo(spot, walkSpeed * 1.3f);
                return CharPose.Idle;
            }
            // Close enough: stop and face the partner while dancing.
            Stop();
            FaceTowards(dancePartner, dt);
            return CharPose.Dance;
        }

        // --------------------------------------------------------- tasks (HypnoTask)

        public void TaskMoveTo(Vector3 p, float speed) => MoveTo(p, speed);
        /// <summary>
        /// Exposes ReachedDestination to tasks, so with no usable agent a task also sees arrival at
        /// once.
        /// </summary>
        public bool TaskReached() => ReachedDestination();

        /// <summary>Beam mass by body size; a shrunk body is light.</summary>
        public float BeamMass => IsShrunk ? 0.5f : kind switch
        {
            NPCKind.Dog => 1.5f,
            NPCKind.Pig => 2.5f,
            NPCKind.Cow => 4.5f,
            NPCKind.Bull => 6f,
            _ => 4f,
        };

        /// <summary>
        /// Takes the body out of any task or call; from here BeamTick moves the transform by hand.
        /// </summary>
        public void BeginBeam()
        {
            if (commandedTask != null) { commandedTask.Abort(this); commandedTask = null; }
            phone = null;
            // Agent off so the beam can lift the body off the navmesh.
            agent.enabled = false;
            SetState(BrainState.Carried);
            // The first scream comes 0.2 s into the carry.
            screamTimer = 0.2f;
            // a conscious victim is a sighting
            if (stunTimer <= 0f && hypnoTimer <= 0f) AlertManager.Instance?.ReportSpotted(this);
        }

        /// <summary>
        /// Called each frame of the beam with the hold point the body should follow.
        /// </summary>
        public void BeamTick(Vector3 holdPoint, float dt)
        {
            // Humans hang 0.9 below the hold point, animals 0.3.
            Vector3 target = holdPoint - Vector3.up * (IsAnimal ? 0.3f : 0.9f);   // hangs below the hold point, slowly turning
            // Follows with a factor of dt x 6: at 60 frames/s about a tenth of the gap is closed
            // per frame.
            transform.position = Vector3.Lerp(transform.position, target, dt * 6f);
            // Spins at 30 degrees per second while held.
            transform.Rotate(0f, 30f * dt, 0f);
        }

        /// <summary>
        /// An abducted body is not released back into a fall.
        /// </summary>
        public void EndBeam(Vector3 releaseVelocity)
        {
            if (State == BrainState.Abducted) return;
            // The release velocity becomes the starting fall velocity; TickFalling takes over from
            // the next frame.
            fallVelocity = releaseVelocity;
            SetState(BrainState.Falling);
        }

        // --------------------------------------------------------- abduction callback

        public void OnAbductionStart()
        {
            // Update returns early in Abducted, so no tick runs after this.
            SetState(BrainState.Abducted);
            agent.enabled = false;
            Say(kind == NPCKind.Human ? "NOOOOO—" : "AWOOOO—", 1.5f);
            // Set directly because Update will not write the pose again in this state.
            if (anim) anim.Pose = IsAnimal ? CharPose.Panic : CharPose.Carried;
        }
    }
}
