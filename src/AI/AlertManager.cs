/*
 * Tracks how the facility escalates against the player. NPC brains report sightings and police
 * calls here, and the server counts them, runs a countdown and fires OnPoliceArrived when it
 * expires. State changes happen only on the server and are pushed to NetGame network values
 * through SyncNet, and the read properties switch to those values on a remote client. Every
 * instance's Update then drives the HUD banner, the distant siren and the music intensity from
 * whichever values it reads.
 */
using System.Collections.Generic;

using AlienGame.Core;
using AlienGame.Net;
using AlienGame.UI;

using UnityEngine;

namespace AlienGame.AI
{
    /// <summary>
    /// Facility escalation. Spotted -> police timer -> arrival -> (win handled
    /// by heist state). A caller can live to cancel if their memory is wiped.
    /// Server owns the state; the police timer + caller id are synced so a
    /// remote player's HUD and caller highlight still work.
    /// </summary>
    public class AlertManager : MonoBehaviour
    {
        public static AlertManager Instance { get; private set; }

        public float policeResponseSeconds = 75f;
        public event System.Action OnPoliceArrived;
        public event System.Action<bool> OnPoliceStatusChanged;

        /// <summary>
        /// Brains currently counted as having spotted the player. A brain counts once until
        /// ServerUpdate drops it after it returns to Routine.
        /// </summary>
        readonly HashSet<NPCBrain> spottedBy = new();
        int timesSpotted;
        bool policeCalled;
        bool everCalled;
        float policeTimer;
        NPCBrain caller;
        float sirenTimer;
        bool arrived;
        /// <summary>
        /// Starts true so that the first frame without a call clears any banner already showing.
        /// </summary>
        bool wasCalled = true;
        /// <summary>Host-side: police never arrive or activate (dev loadout).</summary>
        public static bool Suppressed;

        // networked reads
        public int TimesSpotted => Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.TimesSpotted.Value : timesSpotted;
        public bool PoliceCalled => Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.PoliceCalled.Value : policeCalled;
        public bool EverCalledPolice => everCalled;
        public float PoliceTimer => Net.Net.IsRemoteClient && NetGame.Instance ? NetGame.Instance.PoliceTimer.Value : policeTimer;
        public const string PoliceHereBanner = "THE POLICE ARE HERE!  RUN!";
        /// <summary>
        /// -1 when there is no NetGame or no caller, matching how SyncNet encodes a missing caller.
        /// </summary>
        public static int CallerIdRemote => NetGame.Instance ? NetGame.Instance.PoliceCallerId.Value : -1;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void ReportSpotted(NPCBrain who)
        {
            if (!Net.Net.IsServer || Suppressed) return;
            // HashSet.Add returns false for a brain already in the set, so repeated reports from
            // the same brain neither raise the count nor toast again.
            if (spottedBy.Add(who))
            {
                timesSpotted++;
                Toasts.All(who.kind == NPCKind.Dog ? "The dog spotted you!" : who.displayName + " spotted you!");
                Audio.AudioManager.PlayStinger("stinger_spotted", 0.8f);
                SyncNet();
            }
        }

        public void CallPolice(NPCBrain who)
        {
            // A second call while one is active is ignored, so the caller and timer stay those of
            // the first call.
            if (!Net.Net.IsServer || policeCalled || Suppressed) return;
            if (DevSettings.NoPolice)
            {
                Toasts.All("[DEV] Police disabled - the call didn't go through");
                return;
            }
            policeCalled = true;
            everCalled = true;
            caller = who;
            policeTimer = policeResponseSeconds;
            Toasts.All("The police have been called! Finish up or wipe the caller's memory!");
            OnPoliceStatusChanged?.Invoke(true);
            SyncNet();
        }

        public void CancelPolice(NPCBrain who)
        {
            // Only the brain that made the call can cancel it, and not after arrival; everCalled
            // stays true.
            if (!Net.Net.IsServer || !policeCalled || who != caller || arrived) return;
            policeCalled = false;
            caller = null;
            Toasts.All("\"Never mind officer, false alarm!\" - Police call cancelled");
            OnPoliceStatusChanged?.Invoke(false);
            SyncNet();
        }

        public NPCBrain Caller => caller;
        public bool PoliceArrived => arrived;
        /// <summary>Dev: police appear right now.</summary>
        public void ForceArrive()
        {
            if (!Net.Net.IsServer || arrived) return;
            // Passing null starts a call with no caller. If the call is blocked (Suppressed or
            // DevSettings.NoPolice), policeCalled stays false and nothing else happens.
            if (!policeCalled) CallPolice(null);
            if (policeCalled)
            {
                // A tiny remaining time lets the next ServerUpdate count through zero and run the
                // normal arrival path.
                policeTimer = 0.01f;
                SyncNet();
            }
        }

        void SyncNet()
        {
            var n = NetGame.Instance;
            // Skipped until the network object is spawned, so values reach clients only on the
            // next SyncNet after that.
            if (n == null || !n.IsSpawned || !Net.Net.IsServer) return;
            n.TimesSpotted.Value = timesSpotted;
            n.PoliceCalled.Value = policeCalled;
            n.PoliceTimer.Value = policeTimer;
            n.PoliceCallerId.Value = caller ? NetEntity.IdOf(caller) : -1;
        }

        void Update()
        {
            if (Net.Net.IsServer)
            {
                ServerUpdate();
            }
            UpdateBannerAndMusic();
        }

        void ServerUpdate()
        {
            // Dropping destroyed brains and brains back in Routine lets the same NPC count as a
            // new sighting later.
            spottedBy.RemoveWhere(b => b == null || b.State == BrainState.Routine);

            if (policeCalled && !arrived)
            {
                policeTimer -= Time.deltaTime;
                // The timer is pushed every tenth frame instead of every frame; arrival itself is
                // synced at once below.
                if (Time.frameCount % 10 == 0) SyncNet();
                if (policeTimer <= 0f)
                {
                    arrived = true;
                    SyncNet();
                    OnPoliceArrived?.Invoke();
                }
            }
        }

        void UpdateBannerAndMusic()
        {
            bool showCalled = PoliceCalled;
            if (showCalled)
            {
                // CeilToInt keeps the display at 0:01 until the timer actually reaches zero. For
                // example, 75 seconds left gives secs 75 and the text 1:15.
                int secs = Mathf.CeilToInt(Mathf.Max(0f, PoliceTimer));
                PlayerHUD.Instance?.SetBanner(secs > 0
                    ? $"POLICE EN ROUTE  {secs / 60}:{secs % 60:00}"
                    : PoliceHereBanner, new Color(0.55f, 0.05f, 0.10f, 0.9f));
                sirenTimer -= Time.deltaTime;
                // Within the last 25 seconds the siren repeats every 4 seconds and gets louder as
                // time runs out. At 12.5 seconds left its volume is Lerp(0.8, 0.2, 0.5) = 0.5.
                if (secs > 0 && PoliceTimer < 25f && sirenTimer <= 0f)
                {
                    sirenTimer = 4f;
                    Audio.AudioManager.Play2DLocal("siren_far", Mathf.Lerp(0.8f, 0.2f, PoliceTimer / 25f));
                }
            }
            else if (wasCalled)
                PlayerHUD.Instance?.SetBanner(null);
            wasCalled = showCalled;

            // Intensity is 2 when the police are called or any enabled perception is Alerted. It
            // is 1 when any perception has left Unaware or has suspicion above 0.3, and 0
            // otherwise.
            float intensity = showCalled ? 2f : 0f;
            foreach (var p in NPCPerception.All)
            {
                if (!p || p.IsDisabled) continue;
                if (p.State == AwarenessState.Alerted)
                {
                    intensity = 2f;
                    break;
                }
                if (p.State != AwarenessState.Unaware || p.Suspicion > 0.3f)
                    intensity = Mathf.Max(intensity, 1f);
            }
            Audio.AudioManager.SetMusicIntensity(intensity);
        }

        public void ScaleForPlayers(int n)
        {
            // Each extra player shortens the response by 8%, floored at 60%: 3 players give 75 ×
            // 0.84 = 63 seconds, and 6 or more give 45. The factor multiplies the current value,
            // so repeated calls compound.
            policeResponseSeconds *= Mathf.Clamp(1f - 0.08f * (n - 1), 0.6f, 1f);
        }
    }
}
