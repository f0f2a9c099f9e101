/*
 * Plays sound effects through a fixed pool of reusable AudioSources and runs layered music whose
 * stems fade with an intensity from 0 to 2. Static entry points look up the single instance,
 * resolve a sound id to one or more clips from Resources, take a pooled source and set it up as 2D
 * or positional. Play also sends non-cosmetic ids over the network. Music starts by set name,
 * loading up to three stems that begin on the same audio clock tick, and Update eases each stem's
 * volume toward targets derived from the intensity and the music volume setting.
 */
using System.Collections.Generic;

using AlienGame.Core;

using UnityEngine;

namespace AlienGame.Audio
{
    /// <summary>
    /// Pooled one-shot SFX + two-stem adaptive music. Sound ids resolve to
    /// Resources/Audio/SFX/&lt;id&gt; or &lt;id&gt;_1.._9 (random variation).
    /// 2D events play by id; world events pass a position.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }
        /// <summary>
        /// Number of pooled one-shots that can play at once. When all 24 are busy, the next request
        /// cuts off an older sound.
        /// </summary>
        const int PoolSize = 24;

        readonly List<AudioSource> pool = new();
        readonly Dictionary<string, AudioClip[]> sfxCache = new();
        readonly HashSet<string> warned = new();
        int poolIndex;

        /// <summary>
        /// Index 0 holds the calm stem, or the only clip of a single-file set; 1 holds the tense
        /// stem and 2 the alert stem.
        /// </summary>
        readonly AudioSource[] stems = new AudioSource[3];
        readonly float[] stemTarget = new float[3];
        AudioSource stinger;
        float musicIntensity;
        string currentMusicSet;
        /// <summary>
        /// Ids matching these prefixes are scaled by the dialogue volume setting instead of the SFX
        /// volume.
        /// </summary>
        public static bool IsVoice(string id) => id.StartsWith("voice_") || id.StartsWith("scream")
            || id.StartsWith("dog_") || id == "stun_voice" || id.StartsWith("mutter");
        float VolumeFor(string id) => IsVoice(id) ? DialogueVolume : SfxVolume;
        /// <summary>
        /// Without a GameManager, effects and dialogue fall back to full volume and music to 0.7.
        /// </summary>
        float SfxVolume => GameManager.Instance != null ? GameManager.Instance.Save.settings.sfxVolume : 1f;
        float DialogueVolume => GameManager.Instance != null ? GameManager.Instance.Save.settings.dialogueVolume : 1f;
        float MusicVolume => GameManager.Instance != null ? GameManager.Instance.Save.settings.musicVolume : 0.7f;

        void Awake()
        {
            Instance = this;
            // Every source is created up front as a child of this object, so playing a one-shot
            // never creates objects.
            for (int i = 0; i < PoolSize; i++)
            {
                var obj = new GameObject("SFX_" + i);
                obj.transform.SetParent(transform);
                var s = obj.AddComponent<AudioSource>();
                s.playOnAwake = false;
                pool.Add(s);
            }
            for (int i = 0; i < stems.Length; i++)
            {
                var obj = new GameObject("MusicStem_" + i);
                obj.transform.SetParent(transform);
                var s = obj.AddComponent<AudioSource>();
                s.loop = true;
                s.playOnAwake = false;
                s.spatialBlend = 0f;
                s.volume = 0f;
                stems[i] = s;
            }
            var stingerObj = new GameObject("Stinger");
            stingerObj.transform.SetParent(transform);
            stinger = stingerObj.AddComponent<AudioSource>();
            stinger.playOnAwake = false;
        }

        AudioClip GetClip(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Loads id, then id_1 to id_9, stopping at the first gap after id_1. For example,
            // door, door_1 and door_2 present with door_3 absent yields three clips. A missing
            // id_1 doesn't stop the search, so id_2 is still tried.
            if (!sfxCache.TryGetValue(id, out var clips))
            {
                var list = new List<AudioClip>();
                var first = Resources.Load<AudioClip>("Audio/SFX/" + id);
                if (first) list.Add(first);
                for (int i = 1; i < 10; i++)
                {
                    var more = Resources.Load<AudioClip>($"Audio/SFX/{id}_{i}");
                    if (more) list.Add(more); else if (i > 1) break;
                }
                clips = list.ToArray();
                // Empty results are cached too, so a missing sound is looked up in Resources once
                // and warned about once.
                sfxCache[id] = clips;
            }
            if (clips.Length == 0)
            {
                if (warned.Add(id)) Debug.LogWarning($"[Audio] Missing SFX '{id}'");
                return null;
            }
            return clips[Random.Range(0, clips.Length)];
        }

        AudioSource NextSource()
        {
            // Walks once around the ring, starting after the last used source, and returns the
            // first idle one.
            for (int i = 0; i < pool.Count; i++)
            {
                poolIndex = (poolIndex + 1) % pool.Count;
                if (!pool[poolIndex].isPlaying) return pool[poolIndex];
            }
            // When every source is busy, the index advances one step past where the search began
            // and that source is reused.
            poolIndex = (poolIndex + 1) % pool.Count;
            return pool[poolIndex];
        }

        public AudioSource PlayInternal(string id, Vector3? position, float volume, float pitchVar, float minDist = 2f, float maxDist = 30f)
        {
            var clip = GetClip(id);
            if (clip == null) return null;
            var src = NextSource();
            // Stopping first matters when NextSource handed back a source that is still playing.
            src.Stop();
            src.clip = clip;
            src.loop = false;
            // Final volume is the caller's volume times the voice or SFX setting read at play
            // time, so later setting changes don't reach sounds already playing.
            src.volume = volume * VolumeFor(id);
            src.pitch = 1f + Random.Range(-pitchVar, pitchVar);
            if (position.HasValue)
            {
                src.transform.position = position.Value;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = minDist;
                src.maxDistance = maxDist;
                // Doppler is off, so moving sources or listeners don't bend the pitch.
                src.dopplerLevel = 0f;
            }
            else
            {
                src.spatialBlend = 0f;
            }
            // Non-positional sounds keep playing while the AudioListener is paused, so menu and UI
            // sounds still work.
            src.ignoreListenerPause = position == null;
            src.Play();
            return src;
        }

        static bool IsLocalOnly(string id) => id.StartsWith("footstep") || id == "jump" || id == "land" || id.StartsWith("ui_") || id == "equip";

        // Broadcast gameplay SFX so remote listeners hear them; local-only cosmetics do not.
        public static AudioSource Play(string id, Vector3 position, float volume = 1f, float pitchVariation = 0.06f, float maxDist = 30f)
        {
            // The broadcast happens before the Instance check, so it goes out even when this side
            // has no AudioManager.
            if (!IsLocalOnly(id)) Net.NetGame.BroadcastSfx(id, position, volume, maxDist);
            if (!Instance) return null;
            return Instance.PlayInternal(id, position, volume, pitchVariation, 2f, maxDist);
        }
        public static AudioSource PlayLocal(string id, Vector3 position, float volume = 1f, float maxDist = 30f)
        {
            if (!Instance) return null;
            return Instance.PlayInternal(id, position, volume, 0.06f, 2f, maxDist);
        }
        public static AudioSource Play2DLocal(string id, float volume = 1f)
        {
            if (!Instance) return null;
            return Instance.PlayInternal(id, null, volume, 0.03f);
        }
        public static AudioSource Play2D(string id, float volume = 1f, float pitchVar = 0.03f)
        {
            if (!Instance) return null;
            return Instance.PlayInternal(id, null, volume, pitchVar);
        }

        public static void PlayUI(string id, float volume = 0.7f) => Play2D(id, volume, 0.02f);

        /// <summary>A looping spatial source attached to a transform (alarm, saw). Caller stops it.</summary>
        public static AudioSource CreateLoop(string id, Transform parent, float volume = 1f, bool spatial = true)
        {
            if (!Instance) return null;
            var clip = Instance.GetClip(id);
            // The loop gets its own object under parent instead of a pooled source. It isn't
            // started here, and its clip is null if the id has no sound.
            var obj = new GameObject("Loop_" + id);
            obj.transform.SetParent(parent, false);
            var s = obj.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.playOnAwake = false;
            s.volume = volume * Instance.VolumeFor(id);
            s.spatialBlend = spatial ? 1f : 0f;
            s.minDistance = 2f;
            s.maxDistance = 25f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            return s;
        }

        // ---------------- music ----------------
        public static void PlayMusic(string set)
        {
            // Requesting the set already playing is ignored, so the music doesn't restart.
            if (!Instance || Instance.currentMusicSet == set) return;
            Instance.StartMusic(set);
        }
        public static void StopMusic()
        {
            if (Instance) Instance.StartMusic(null);
        }
        public static void SetMusicIntensity(float intensity)
        {
            if (Instance) Instance.musicIntensity = Mathf.Clamp(intensity, 0f, 2f);
        }
        public static void PlayStinger(string id, float volume = 0.9f)
        {
            if (!Instance) return;
            // Stingers load from the music folder on each call and are scaled by the music volume.
            // They share one source, so a new stinger cuts off the previous one.
            var clip = Resources.Load<AudioClip>("Audio/Music/" + id);
            if (!clip) return;
            Instance.stinger.clip = clip;
            Instance.stinger.volume = volume * Instance.MusicVolume;
            Instance.stinger.Play();
        }

        public static bool HasMusic(string set)
            => !string.IsNullOrEmpty(set)
               && (Resources.Load<AudioClip>("Audio/Music/" + set + "_calm") != null
                   || Resources.Load<AudioClip>("Audio/Music/" + set) != null);

        void StartMusic(string set)
        {
            currentMusicSet = set;
            // Every stem is silenced and cleared first, so a null or empty set just stops the
            // music.
            foreach (var s in stems) { s.Stop(); s.clip = null; s.volume = 0f; }
            if (string.IsNullOrEmpty(set)) return;
            var calm = Resources.Load<AudioClip>("Audio/Music/" + set + "_calm");
            if (calm == null)
            {
                // Without a _calm clip the set is a single track on stem 0, and the other stems
                // stay empty.
                stems[0].clip = Resources.Load<AudioClip>("Audio/Music/" + set);
            }
            else
            {
                stems[0].clip = calm;
                stems[1].clip = Resources.Load<AudioClip>("Audio/Music/" + set + "_tense");
                stems[2].clip = Resources.Load<AudioClip>("Audio/Music/" + set + "_alert");
            }
            // Scheduling every stem at the same DSP time slightly ahead keeps the layers
            // sample-aligned.
            double startTime = AudioSettings.dspTime + 0.1;
            foreach (var s in stems)
                if (s.clip) s.PlayScheduled(startTime);
            if (stems[0].clip == null) Debug.LogWarning($"[Audio] Missing music '{set}'");
            // Intensity resets, so a new set fades in from calm.
            musicIntensity = 0f;
        }

        void Update()
        {
            // Intensity 0 gives calm 1, tense 0, alert 0. Intensity 1 gives 1, 1, 0. Intensity
            // 1.75 gives calm Lerp(1, 0.25, 0.5) = 0.625, tense 1, alert 0.75. Intensity 2 gives
            // 0.25, 1, 1.
            stemTarget[0] = musicIntensity < 1.5f ? 1f : Mathf.Lerp(1, 0.25f, (musicIntensity - 1.5f) * 2f);
            stemTarget[1] = Mathf.Clamp01(musicIntensity);
            stemTarget[2] = Mathf.Clamp01(musicIntensity - 1f);
            float vol = MusicVolume;
            for (int i = 0; i < stems.Length; i++)
            {
                if (stems[i].clip)
                    stems[i].volume = Mathf.MoveTowards(stems[i].volume, stemTarget[i] * vol, Time.unscaledDeltaTime * 0.8f);
            }
        }
    }
}
