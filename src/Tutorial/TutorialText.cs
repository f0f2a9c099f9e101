using AlienGame.Core;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// Replaces {Action} tokens in tutorial copy with the glyph the player's *current* device uses
    /// (keyboard+mouse vs gamepad), so the text follows whichever device the player is using.
    /// </summary>
    public static class TutorialText
    {
        /// <summary>
        /// Each token is replaced on its own, and the braces keep {Fire} and {AltFire} from
        /// matching each other. {QuickPick} and {Device} are not in this table; they are handled
        /// after the loop.
        /// </summary>
        static readonly (string token, HintAction action)[] Tokens =
        {
            ("{Fire}", HintAction.Fire),
            ("{AltFire}", HintAction.AltFire),
            ("{Interact}", HintAction.Interact),
            ("{Wheel}", HintAction.Wheel),
            ("{Cloak}", HintAction.Cloak),
            ("{Crouch}", HintAction.Crouch),
            ("{Jump}", HintAction.Jump),
            ("{Sprint}", HintAction.Sprint),
            ("{Pause}", HintAction.Pause),
            ("{Move}", HintAction.Move),
            ("{Look}", HintAction.Look),
            ("{Scroll}", HintAction.Scroll),
            ("{View}", HintAction.View),
            ("{Back}", HintAction.Back),
            ("{Confirm}", HintAction.Confirm)
        };

        /// <summary>Returns the string with rich-text glyph tags in place of {Token}s.</summary>
        public static string Format(string template)
        {
            // Null or empty templates are returned unchanged, so a null copy string stays null
            // rather than becoming "".
            if (string.IsNullOrEmpty(template))
            {
                return template;
            }
            var s = template;
            foreach (var (token, action) in Tokens)
            {
                // This only skips the glyph lookup when the token is absent; Replace alone would
                // give the same text.
                if (s.Contains(token))
                {
                    s = s.Replace(token, InputHints.Glyph(action));
                }
            }
            // Keyboard-only extra: quick-pick also lists the number keys.
            s = s.Replace("{QuickPick}", InputHints.UsingGamepad ? "" : " (or number keys <color=#7CFF8A>[1]</color>-<color=#7CFF8A>[0]</color>)");
            // UsingGamepad is read when Format is called, so text has to be formatted again after
            // the player switches device.
            s = s.Replace("{Device}", InputHints.UsingGamepad ? "CONTROLLER" : "KEYBOARD + MOUSE");
            return s;
        }

        /// <summary>Strip the rich-text tags (Format output) for plain text.</summary>
        public static string Plain(string template)
        {
            // Format runs first, so glyph and colour tags are stripped as well. Everything from a
            // '<' to the next '>' is dropped, so tutorial copy itself should not contain angle
            // brackets.
            var s = Format(template);
            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            foreach (char c in s)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A tutorial target the player tosses props at with the Tractor Beam. When a thrown prop
    /// smashes into it hard enough, it fires <see cref="Hit"/> once (with a cooldown so one throw
    /// isn't counted several times).
    /// </summary>
    public class TutorialThrowTarget : UnityEngine.MonoBehaviour
    {
        /// <summary>Fires once per genuine hit.</summary>
        public static event System.Action<TutorialThrowTarget> Hit;

        // Optional glowing bits that flash on a hit.
        public UnityEngine.Renderer bullseye;
        // Minimum impact speed (m/s) for a thrown prop to count as a hit.
        public float minSpeed = 3.5f;

        public int Hits { get; private set; }
        /// <summary>
        /// Starting at -10 means the first hit is never blocked by the 0.4 s window.
        /// </summary>
        float lastHit = -10f;
        float flash;
        UnityEngine.MaterialPropertyBlock mpb;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Reset at startup so play -> stop -> play doesn't keep a stale listener attached.
            Hit = null;
        }

        void OnCollisionEnter(UnityEngine.Collision c)
        {
            // Only rigidbodies that carry a BeamableProp count. The player and other physics
            // bodies hitting the target are ignored.
            if (!c.rigidbody || !c.rigidbody.GetComponent<AlienGame.Weapons.BeamableProp>()) return;

            // The 0.4 s window folds the bounce contacts of one throw into a single hit.
            if (c.relativeVelocity.magnitude < minSpeed || UnityEngine.Time.time - lastHit < 0.4f)
                return;

            lastHit = UnityEngine.Time.time;
            Hits++;
            flash = 1f;
            AlienGame.Audio.AudioManager.Play("impact_metal", c.GetContact(0).point, 1f, 0.05f, 30f);
            AlienGame.Audio.AudioManager.PlayUI("score_tick", 0.7f);
            Hit?.Invoke(this);
        }

        void Update()
        {
            Flash(bullseye, ref flash, ref mpb);
        }

        /// <summary>Fades a target's bullseye glow after a hit; the shoot target uses the same glow.</summary>
        internal static void Flash(UnityEngine.Renderer bullseye, ref float flash, ref UnityEngine.MaterialPropertyBlock mpb)
        {
            if (!bullseye || flash <= 0f) return;

            // Flash decays at 1.2 per second, so a hit fades in about 0.83 s. The emission
            // multiplier falls from 3.6 to 0.6 and stays at 0.6 once Update stops early.
            flash = UnityEngine.Mathf.Max(0f, flash - UnityEngine.Time.deltaTime * 1.2f);
            // A property block tints this renderer without creating a material instance. It is
            // created on the first flash.
            if (mpb == null) mpb = new UnityEngine.MaterialPropertyBlock();
            bullseye.GetPropertyBlock(mpb);
            mpb.SetColor("_EmissionColor", new UnityEngine.Color(1f, 0.9f, 0.3f) * (0.6f + flash * 3f));
            bullseye.SetPropertyBlock(mpb);
        }
    }

    /// <summary>
    /// Tags an invisible trigger volume with an id so the tutorial can guide the player
    /// to a place and then check whether a point lies inside it.
    /// </summary>
    [UnityEngine.RequireComponent(typeof(UnityEngine.BoxCollider))]
    public class TutorialZone : UnityEngine.MonoBehaviour
    {
        public string id;

        /// <summary>
        /// Keyed by id. If two enabled zones share an id, the one enabled last is the one found.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, TutorialZone> ById =
            new System.Collections.Generic.Dictionary<string, TutorialZone>();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            ById.Clear();
        }

        UnityEngine.BoxCollider box;

        void Awake()
        {
            box = GetComponent<UnityEngine.BoxCollider>();
        }

        void OnEnable()
        {
            if (!string.IsNullOrEmpty(id)) ById[id] = this;
        }

        void OnDisable()
        {
            // The entry is removed only if it still points at this zone, so disabling a duplicate
            // doesn't unregister the other zone.
            if (!string.IsNullOrEmpty(id) && ById.TryGetValue(id, out var z) && z == this) ById.Remove(id);
        }

        public static TutorialZone Get(string id)
        {
            // The bool test on z uses Unity's destroyed-object check, so a destroyed zone left in
            // the map returns null.
            return id != null && ById.TryGetValue(id, out var z) && z ? z : null;
        }

        public bool Contains(UnityEngine.Vector3 world)
        {
            if (!box) box = GetComponent<UnityEngine.BoxCollider>();
            // The test is done in the box's local space, so rotated and scaled zones still work.
            var local = transform.InverseTransformPoint(world) - box.center;
            UnityEngine.Vector3 half = box.size * 0.5f;
            return UnityEngine.Mathf.Abs(local.x) <= half.x &&
                   UnityEngine.Mathf.Abs(local.y) <= half.y &&
                   UnityEngine.Mathf.Abs(local.z) <= half.z;
        }

        /// <summary>World-space center of the volume.</summary>
        public UnityEngine.Vector3 Center
        {
            get
            {
                if (!box) box = GetComponent<UnityEngine.BoxCollider>();
                return transform.TransformPoint(box.center);
            }
        }

        /// <summary>
        /// World-space "stand here" point - the center of the volume's FLOOR, so markers don't
        /// float at chest height for a tall volume.
        /// </summary>
        public UnityEngine.Vector3 Floor
        {
            get
            {
                if (!box) box = GetComponent<UnityEngine.BoxCollider>();
                // The half-height is subtracted before TransformPoint, so the transform's scale
                // and rotation also apply to the floor offset.
                return transform.TransformPoint(box.center - new UnityEngine.Vector3(0f, box.size.y * 0.5f, 0f));
            }
        }
    }
}
