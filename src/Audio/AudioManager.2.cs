/*
 * Central sound player: one-shot effects come from a fixed pool of 24 child AudioSources handed
 * out round-robin, and every one-shot entry point funnels into PlayInternal, which resolves an id
 * to a random cached clip variant. Play also forwards non-local ids to NetGame.BroadcastSfx before
 * playing its own copy; PlayLocal, Play2D and Play2DLocal only play on this machine. Music runs as
 * up to three looping stems started on a shared DSP time, and Update eases their volumes each
 * frame toward targets derived from musicIntensity. Instance is set in Awake, and the static
 * helpers do nothing or return null until it exists.
 */
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Audio
{
    /// <summary>
    /// Global sound bus with:
    /// - SFX by clip id: plays "id" or a random "id_1..n" variant, auto-picks up files dropped in
    ///   Resources/Audio/SFX/&lt;id&gt; so you can prototype every sound as a missing-file no-op.
    /// - 2D and 3D playback (3D for anything with a world position).
    /// - Music with INTENSITY STEMS: "&lt;set&gt;_calm", "&lt;set&gt;_tense", "&lt;set&gt;_alert" - three looping layers
    ///   crossfaded by SetMusicIntensity(0..2) so the score can build with tension.
    /// - Missing assets warn once and are otherwise silent.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; each static helper checks it and returns null or does nothing while
        /// it is unset.
        /// </summary>
        public static AudioManager Instance { get; private set; }

        /// <summary>
        /// Fixed voice count: when all 24 sources are busy, the next sound takes over a playing
        /// source.
        /// </summary>
        const int PoolSize = 24;
        readonly List<AudioSource> pool = new List<AudioSource>();
        /// <summary>
        /// Caches empty arrays too, so an id with no files is looked up in Resources only once.
        /// </summary>
        readonly Dictionary<string, AudioClip[]> sfxCache = new Dictionary<string, AudioClip[]>();
        /// <summary>
        /// Ids already reported as missing, so each missing id logs one warning.
        /// </summary>
        readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Stem slots are 0 = calm, 1 = tense, 2 = alert; stemTarget holds each stem's volume
        /// before the music volume setting is applied.
        /// </summary>
        readonly AudioSource[] stems = new AudioSource[3];
        readonly float[] stemTarget = new float[3];
        int poolIndex;
        AudioSource stinger;
        float musicIntensity;
        string currentMusicSet;

        void Awake()
        {
            // Whichever AudioManager wakes last becomes the global instance.
            Instance = this;
            for (int i = 0; i < PoolSize; i++)
            {
                var go = new GameObject("SFX_" + i);
                go.transform.SetParent(transform);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                pool.Add(src);
            }
            for (int i = 0; i < stems.Length; i++)
            {
                var go = new GameObject("MusicStem_" + i);
                go.transform.SetParent(transform);
                var src = go.AddComponent<AudioSource>();
                // Stems loop in 2D and start silent, so Update can fade them in from zero.
                src.loop = true;
                src.playOnAwake = false;
                src.spatialBlend = 0;
                src.volume = 0;
                stems[i] = src;
            }
            var sgo = new GameObject("Stinger");
            sgo.transform.SetParent(transform);
            // Separate from the pool and the stems, so a stinger never takes an effect voice or
            // cuts the music.
            stinger = sgo.AddComponent<AudioSource>();
            stinger.playOnAwake = false;
        }

        AudioClip GetClip(string id)
        {
            // Null or empty ids return null without caching or warning.
            if (string.IsNullOrEmpty(id)) return null;
            if (!sfxCache.TryGetValue(id, out var variants))
            {
                var list = new List<AudioClip>();
                var direct = Resources.Load<AudioClip>("Audio/SFX/" + id);
                if (direct) list.Add(direct);
                // Tries suffixes _1 to _9, where a missing _1 does not end the search but any
                // later gap does; e.g. only "hit_2" present gives i=1 miss (continue), i=2 found,
                // i=3 miss (break), so one clip.
                for (int i = 1; i < 10; i++)
                {
                    var clip = Resources.Load<AudioClip>(string.Format("Audio/SFX/{0}_{1}", id, i));
                    if (clip) list.Add(clip);
                    else if (i > 1) break;
                }
                variants = list.ToArray();
                sfxCache[id] = variants;
            }
            if (variants.Length == 0)
            {
                // HashSet.Add returns false for an id already present, which keeps this to one log
                // line per id.
                if (warned.Add(id)) Debug.LogWarning("[Audio] Missing SFX '" + id + "'");
                return null;
            }
            // Uniform pick over the direct clip and all numbered variants.
            return variants[Random.Range(0, variants.Length)];
        }

        AudioSource NextSource()
        {
            // Walks at most one full lap, starting just after the last slot handed out, looking
            // for an idle source.
            for (int i = 0; i < pool.Count; i++)
            {
                poolIndex = (poolIndex + 1) % pool.Count;
                if (!pool[poolIndex].isPlaying) return pool[poolIndex];
            }
            // Every source is busy: the next slot in turn is taken, and PlayInternal stops
            // whatever it was playing.
            poolIndex = (poolIndex + 1) % pool.Count;
            return pool[poolIndex];
        }

        public AudioSource PlayInternal(string id, Vector3? position, float volume, float pitchVar, float minDist = 2f, float maxDist = 30f)
        {
            var clip = GetClip(id);
            if (clip == null) return null;
            var src = NextSource();
            // Stops first because the source may still be playing a previous clip.
            src.Stop();
            src.clip = clip;
            src.loop = false;
            // Voice ids scale by the dialogue setting, all others by the SFX setting.
            src.volume = volume * VolumeFor(id);
            // pitchVar 0.06 gives a pitch anywhere from 0.94 to 1.06.
            src.pitch = 1f + Random.Range(-pitchVar, pitchVar);
            if (position.HasValue)
            {
                src.transform.position = position.Value;
                // Fully 3D with linear rolloff: full volume within minDist, fading linearly to
                // silence at maxDist.
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = minDist;
                src.maxDistance = maxDist;
                src.dopplerLevel = 0f;
            }
            else src.spatialBlend = 0f;
            // 2D sounds keep playing while AudioListener.pause is set; positional sounds pause
            // with the world.
            src.ignoreListenerPause = !position.HasValue;
            src.Play();
            return src;
        }

        // Master balance knobs: voices/dialogue and general FX can be trimmed independently.
        float SfxVolume => GameManager.Instance != null ? GameManager.Instance.Save.settings.sfxVolume : 1f;
        /// <summary>
        /// Each volume getter falls back to a default while no GameManager exists.
        /// </summary>
        float DialogueVolume => GameManager.Instance != null ? GameManager.Instance.Save.settings.dialogueVolume : 1f;
        /// <summary>
        /// Prefix checks call StartsWith, so id must not be null.
        /// </summary>
        public static bool IsVoice(string id) =>
            id.StartsWith("voice_") || id.StartsWith("scream") || id.StartsWith("dog_") || id == "stun_voice" || id.StartsWith("mutter");
        float VolumeFor(string id) => IsVoice(id) ? DialogueVolume : SfxVolume;
        float MusicVolume => GameManager.Instance != null ? GameManager.Instance.Save.settings.musicVolume : 0.7f;

        // Sounds we never bother sending over the wire (tiny, personal, or driven locally).
        static bool IsLocalOnly(string id) =>
            id.StartsWith("footstep") || id == "jump" || id == "land" || id.StartsWith("ui_") || id == "equip";

        /// <summary>
        /// 3D sfx. Call this on whichever machine simulates the world (server or solo); every other
        /// player hears a local copy via NetGame.BroadcastSfx.
        /// </summary>
        public static AudioSource Play(string id, Vector3 position, float volume = 1f, float pitchVar = 0.06f, float maxDist = 30f)
        {
            // Broadcast precedes local playback; ids that IsLocalOnly matches are heard only on
            // this machine.
            if (!IsLocalOnly(id)) NetGame.BroadcastSfx(id, position, volume, maxDist);
            return Instance ? Instance.PlayInternal(id, position, volume, pitchVar, 2f, maxDist) : null;
        }

        /// <summary>Client-side copy of a broadcast sfx - no re-broadcast.</summary>
        public static AudioSource PlayLocal(string id, Vector3 position, float volume = 1f, float maxDist = 30f)
            => Instance ? Instance.PlayInternal(id, position, volume, 0.06f, 2f, maxDist) : null;

        /// <summary>
        /// Same playback as Play2D but with a fixed 0.03 pitch spread; neither 2D path touches the
        /// network.
        /// </summary>
        public static AudioSource Play2DLocal(string id, float volume = 1f)
            => Instance ? Instance.PlayInternal(id, null, volume, 0.03f, 2f, 30f) : null;

        public static AudioSource Play2D(string id, float volume = 1f, float pitchVar = 0.03f)
        {
            // minDist and maxDist are left at their defaults because a 2D sound never reads them.
            return Instance ? Instance.PlayInternal(id, null, volume, pitchVar) : null;
        }

        public static void PlayUI(string id, float volume = 0.7f) => Play2D(id, volume, 0.02f);

        /// <summary>
        /// Creates a new looping source under parent, outside the pool; it is returned stopped, so
        /// the caller calls Play, and it is destroyed along with its parent.
        /// </summary>
        public static AudioSource CreateLoop(string id, Transform parent, float volume = 1f, bool spatial = true)
        {
            if (!Instance) return null;
            var clip = Instance.GetClip(id);
            var go = new GameObject("Loop_" + id);
            // worldPositionStays false keeps the fresh object's identity local transform, so the
            // loop sits at the parent's origin.
            go.transform.SetParent(parent, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            // Volume is computed once here; later settings changes do not reach this source.
            src.volume = volume * Instance.VolumeFor(id);
            src.spatialBlend = spatial ? 1f : 0f;
            src.minDistance = 2f;
            src.maxDistance = 25f;
            src.rolloffMode = AudioRolloffMode.Linear;
            return src;
        }

        public static void PlayMusic(string set)
        {
            if (!Instance) return;
            // Calling again with the current set leaves the music running instead of restarting
            // it.
            if (Instance.currentMusicSet == set) return;
            Instance.StartMusic(set);
        }

        /// <summary>Stops all music stems and clears the current set.</summary>
        public static void StopMusic()
        {
            if (Instance) Instance.StartMusic(null);
        }

        /// <summary>0 = calm, 1 = tense, 2 = full alert (stems fade in).</summary>
        public static void SetMusicIntensity(float intensity)
        {
            // Clamped to 0..2; StartMusic resets it to 0 whenever a set starts.
            if (Instance) Instance.musicIntensity = Mathf.Clamp(intensity, 0f, 2f);
        }

        public static void PlayStinger(string id, float volume = 0.9f)
        {
            if (!Instance) return;
            // Loaded fresh from the Music folder on each call; a missing clip returns silently
            // without a warning.
            var clip = Resources.Load<AudioClip>("Audio/Music/" + id);
            if (!clip) return;
            Instance.stinger.clip = clip;
            Instance.stinger.volume = volume * Instance.MusicVolume;
            Instance.stinger.Play();
        }

        void StartMusic(string set)
        {
            // Recorded before loading, so a set whose files are missing still counts as current
            // and PlayMusic will not retry it.
            currentMusicSet = set;
            foreach (var s in stems)
            {
                s.Stop();
                s.clip = null;
                s.volume = 0;
            }
            if (string.IsNullOrEmpty(set)) return;
            var calm = Resources.Load<AudioClip>("Audio/Music/" + set + "_calm");
            if (calm == null)
            {
                // No stems prepared (only a single track): put that track on the calm layer.
                stems[0].clip = Resources.Load<AudioClip>("Audio/Music/" + set);
            }
            else
            {
                stems[0].clip = calm;
                // Either of these may stay null; Update skips stems without a clip.
                stems[1].clip = Resources.Load<AudioClip>("Audio/Music/" + set + "_tense");
                stems[2].clip = Resources.Load<AudioClip>("Audio/Music/" + set + "_alert");
            }
            // All stems are scheduled on one DSP time 0.1 s ahead, so the loops start on the same
            // sample and stay aligned.
            double start = AudioSettings.dspTime + 0.1;
            foreach (var s in stems)
                if (s.clip) s.PlayScheduled(start);
            if (stems[0].clip == null) Debug.LogWarning("[Audio] Missing music '" + set + "'");
            // A new set always begins on the calm mix.
            musicIntensity = 0;
        }

        void Update()
        {
            // Targets by intensity: 0 gives calm 1, tense 0, alert 0; 1 gives 1, 1, 0; 1.5 gives
            // 1, 1, 0.5; 2 gives calm Lerp(1, 0.25, 1) = 0.25, tense 1, alert 1.
            stemTarget[0] = musicIntensity < 1.5f ? 1 : Mathf.Lerp(1f, 0.25f, (musicIntensity - 1.5f) * 2); // calm fades out as tension peaks
            stemTarget[1] = Mathf.Clamp01(musicIntensity);
            stemTarget[2] = Mathf.Clamp01(musicIntensity - 1f);
            // Read every frame, so music volume changes apply right away.
            float vol = MusicVolume;
            for (int i = 0; i < stems.Length; i++)
            {
                if (!stems[i].clip) continue;
                // Moves at 0.8 volume per unscaled second, so a 0-to-1 fade takes 1.25 s and still
                // runs while timeScale is 0.
                stems[i].volume = Mathf.MoveTowards(stems[i].volume, stemTarget[i] * vol, Time.unscaledDeltaTime * 0.8f);
            }
        }
    }
}
