using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AlienGame.Core;
using AlienGame.UI;
using Unity.Services.Vivox;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlienGame.Net
{
    /// <summary>In-game voice over Vivox: joins the match's voice channel in
    /// multiplayer.  The mode comes from Settings — open mic, push-to-talk
    /// (B / D-pad up) or off.  Also the microphone plumbing: the saved input
    /// device is handed to Vivox once logged in, and the mic is muted while
    /// not transmitting.</summary>
    public class VoiceChat : MonoBehaviour
    {
        public static VoiceChat Instance { get; private set; }
        /// <summary>
        /// True only after a join has finished; a join still in progress leaves channel null, so
        /// every speaking query returns false until then.
        /// </summary>
        public static bool Connected => Instance && Instance.channel != null;
        public static string Status { get; private set; } = "";
        public static readonly string[] ModeNames = { "Open mic", "Push-to-talk (B / D-pad Up)", "Off" };

        string channel, joining;
        bool loggedIn, busy;
        float retryAt;
        bool pttHeld;

        static int Mode => GameManager.Instance ? GameManager.Instance.Save.settings.voiceMode : 0;

        /// <summary>Is the participant with this display name speaking right now?</summary>
        public static bool IsSpeaking(string displayName)
        {
            // A channel we think we are in but Vivox no longer lists counts as nobody speaking
            // rather than an error.
            if (!Connected || !VivoxService.Instance.ActiveChannels.TryGetValue(Instance.channel, out var participants)) return false;
            foreach (var p in participants)
                if (p.DisplayName == displayName && p.SpeechDetected) return true;
            return false;
        }

        static readonly HashSet<string> muted = new HashSet<string>();

        /// <summary>Has the local player muted this participant? ChatBox drops a muted sender's lines for this player only.</summary>
        public static bool IsMuted(string displayName) => displayName != null && muted.Contains(displayName);

        /// <summary>Mutes or unmutes a participant for this player only: their chat lines and, in the crew channel, their voice.</summary>
        public static void SetMuted(string displayName, bool mute)
        {
            if (string.IsNullOrEmpty(displayName)) return;
            if (mute) muted.Add(displayName); else muted.Remove(displayName);
            if (!Connected || !VivoxService.Instance.ActiveChannels.TryGetValue(Instance.channel, out var participants)) return;
            foreach (var p in participants)
                if (p.DisplayName == displayName) { if (mute) p.MutePlayerLocally(); else p.UnmutePlayerLocally(); }
        }

        /// <summary>Who is talking right now.
        /// <c>SpeechDetected</c> covers our own voice too, so when the mic
        /// is muted the local line is skipped.</summary>
        public static string Speakers()
        {
            if (!Connected || !VivoxService.Instance.ActiveChannels.TryGetValue(Instance.channel, out var participants)) return "";
            var sb = new StringBuilder();
            foreach (var p in participants)
            {
                if (!p.SpeechDetected) continue;
                // Vivox can report our own speech while the input device is muted, so that line
                // would show someone who is not being heard.
                if (p.IsSelf && VivoxService.Instance.IsInputDeviceMuted) continue;     // not really recording
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(p.IsSelf ? "You" : p.DisplayName);
            }
            return sb.ToString();
        }

        /// <summary>Is the local player speaking with the mic live right now?</summary>
        public static bool LocalSpeaking
        {
            get
            {
                if (!Connected || !VivoxService.Instance.ActiveChannels.TryGetValue(Instance.channel, out var participants)) return false;
                foreach (var p in participants)
                    if (p.IsSelf) return p.SpeechDetected && !VivoxService.Instance.IsInputDeviceMuted;
                return false;
            }
        }

        public const string DefaultDeviceLabel = "System default";

        /// <summary>
        /// Creates a single persistent VoiceChat that survives scene loads; calling it again while
        /// one exists does nothing.
        /// </summary>
        public static void Ensure()
        {
            if (Instance) return;
            var go = new GameObject("VoiceChat");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<VoiceChat>();
        }

        /// <summary>The selectable input devices: the system default first, then
        /// every real device Vivox reports — and, until login, Unity's own list, so
        /// the Settings page can offer the choice.  The saved choice is always
        /// listed, even when it is not attached.</summary>
        public static string[] InputDeviceNames()
        {
            // The default label always comes first, so index 0 means the system default and
            // SetInputDevice stores it as an empty string.
            var names = new System.Collections.Generic.List<string> { DefaultDeviceLabel };
            // Once logged in Vivox's own list is the source.
            if (Instance && Instance.loggedIn)
            {
                foreach (var d in VivoxService.Instance.AvailableInputDevices)
                    if (!names.Contains(d.DeviceName) && d.DeviceID != "Default System Device" && d.DeviceName != "No Device") names.Add(d.DeviceName);
            }
            else
            {
                foreach (var n in Microphone.devices) if (!names.Contains(n)) names.Add(n);
            }
            string saved = GameManager.Instance ? GameManager.Instance.Save.settings.voiceInputDevice : "";
            // A saved device that is unplugged stays in the list, so the Settings page can still
            // show what is selected.
            if (!string.IsNullOrEmpty(saved) && !names.Contains(saved)) names.Add(saved);
            return names.ToArray();
        }

        /// <summary>Apply the chosen microphone now and from then on: store it, then
        /// hand it to Vivox once logged in (later changes switch it live).</summary>
        public static void SetInputDevice(string name)
        {
            // The label is stored as an empty string, and null is stored the same way, so
            // "default" has only one saved form.
            if (name == DefaultDeviceLabel) name = "";
            GameManager.Instance.Save.settings.voiceInputDevice = name ?? "";
            GameManager.Instance.SaveGame();
            // The returned task is not awaited; before login ApplyInputDevice returns at once, and
            // Switch applies the saved choice after logging in.
            if (Instance) Instance.ApplyInputDevice();
        }

        // ---- microphone device: a chosen microphone via Vivox ------------------

        /// <summary>Hand Vivox the chosen microphone (empty = the system default,
        /// which Vivox calls "Default System Device").  Without an exact name match
        /// a device whose name contains, or is contained in, the wanted one is used.</summary>
        async Task ApplyInputDevice()
        {
            if (!loggedIn) return;
            string wanted = GameManager.Instance ? GameManager.Instance.Save.settings.voiceInputDevice : "";
            VivoxInputDevice pick = null;
            foreach (var d in VivoxService.Instance.AvailableInputDevices)
            {
                // An empty choice matches by DeviceID, a named choice by DeviceName.
                if (string.IsNullOrEmpty(wanted) ? d.DeviceID == "Default System Device" : d.DeviceName == wanted) { pick = d; break; }
            }
            if (pick == null && !string.IsNullOrEmpty(wanted))
            {
                foreach (var d in VivoxService.Instance.AvailableInputDevices)
                    if (d.DeviceName.Contains(wanted) || wanted.Contains(d.DeviceName)) { pick = d; break; }
            }
            // With no match the active device is left unchanged and nothing is logged.
            if (pick == null) return;
            try
            {
                await VivoxService.Instance.SetActiveInputDeviceAsync(pick);
                Debug.Log($"[Voice] microphone: {pick.DeviceName}");
            }
            catch (System.Exception e) { Debug.LogWarning($"[Voice] could not switch microphone: {e.Message}"); }
        }

        public static void ApplySettings()
        {
            if (!Connected) return;
            var s = GameManager.Instance.Save.settings;
            // Maps the 0..1 setting onto -50..25; for example 0.5 gives Lerp = -12.5, which rounds
            // to -12.
            VivoxService.Instance.SetOutputDeviceVolume(Mathf.RoundToInt(Mathf.Lerp(-50, 25, s.voiceVolume)));
            Instance.UpdateMute();
        }

        void Update()
        {
            string wanted = null;
            // Mode 2 ("Off") leaves the channel entirely, as does an empty channel name or
            // single-player.
            if (Net.IsMultiplayer && NetGame.Instance && Mode != 2)
            {
                string c = NetGame.Instance.VoiceChannel.Value.ToString();
                if (!string.IsNullOrEmpty(c)) wanted = c;
            }
            // Only one Switch runs at a time, and after a failure the wanted channel is retried no
            // sooner than retryAt; a Switch to null simply leaves the channel.
            if (!busy && wanted != channel && Time.unscaledTime >= retryAt) Switch(wanted);

            var kb = Keyboard.current; var gp = Gamepad.current;
            // Push-to-talk is ignored while typing in chat, so pressing B in a message does not
            // open the mic.
            bool want = !ChatBox.Typing && ((kb != null && kb.bKey.isPressed) || (gp != null && gp.dpad.up.isPressed));
            if (want != pttHeld) { pttHeld = want; UpdateMute(); }
        }

        /// <summary>"Open mic" = the mic is live all the time.
        /// "Push-to-talk" = the mic is live only while B / D-pad up is held.
        /// "Off" = the mic stays muted.</summary>
        void UpdateMute()
        {
            if (!Connected) return;
            // Mode 0 is open mic, 1 is push-to-talk, and anything else is muted.
            bool recording = Mode == 0 || (Mode == 1 && pttHeld);
            if (recording && VivoxService.Instance.IsInputDeviceMuted) VivoxService.Instance.UnmuteInputDevice();
            else if (!recording && !VivoxService.Instance.IsInputDeviceMuted) VivoxService.Instance.MuteInputDevice();
        }

        async Task Switch(string wanted)
        {
            busy = true;
            try
            {
                // Any current channel is left before joining a new one, so we are never in two at
                // once.
                if (channel != null)
                {
                    await VivoxService.Instance.LeaveAllChannelsAsync();
                    channel = null; Status = "";
                }
                // Leaving without a new channel returns here; busy must be cleared on this path
                // too.
                if (wanted == null) { busy = false; return; }

                joining = wanted;
                Status = "Connecting voice...";
                if (!await NetBootstrap.EnsureServices()) throw new System.Exception(NetBootstrap.LastError);

                // Logging in happens once per session; later channel changes only leave and join.
                if (!loggedIn)
                {
                    await VivoxService.Instance.InitializeAsync();
                    var name = GameManager.Instance.Save;
                    string display = string.IsNullOrWhiteSpace(name.settings.playerName) ? "Alien" : name.settings.playerName;
                    await VivoxService.Instance.LoginAsync(new LoginOptions { DisplayName = display });
                    loggedIn = true;
                    // Hand Vivox the saved microphone choice.
                    await ApplyInputDevice();
                }

                await VivoxService.Instance.JoinGroupChannelAsync(wanted, ChatCapability.AudioOnly);
                channel = wanted;
                Status = "Voice connected";
                Debug.Log($"[Voice] joined {wanted}");
                // Applies volume and mute now that Connected is true; before the join both would
                // be skipped.
                ApplySettings();
            }
            catch (System.Exception e)
            {
                Status = "Voice unavailable";
                Debug.LogWarning($"[Voice] {e.Message}");
                // Any failure in services, login or join waits 15 s of unscaled time before Update
                // tries again.
                retryAt = Time.unscaledTime + 15f;
                channel = null;
            }
            joining = null;
            busy = false;
        }

        async void OnApplicationQuit()
        {
            if (!loggedIn) return;
            // Logout errors on quit are swallowed, since there is nothing left to report them to.
            try { await VivoxService.Instance.LogoutAsync(); } catch { }
        }
    }
}
