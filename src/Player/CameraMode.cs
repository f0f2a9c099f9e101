using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Player
{
    /// <summary>Third-person camera toggle. Blends the camera to a shoulder position behind
    /// the player, pulls it in front of walls, and switches the first-person hands rig off
    /// while in third person.</summary>
    public class CameraMode : MonoBehaviour
    {
        public static CameraMode Instance { get; private set; }
        public bool ThirdPerson { get; private set; }
        Vector3 thirdOffset = new Vector3(0.55f, 0.35f, -3.1f); // shoulder right, up, behind

        PlayerController pc;
        Camera cam;
        Camera handsCam;
        float blend;

        public void Init(PlayerController controller, Camera main, Camera hands)
        {
            // The last rig to call Init becomes Instance. OnDestroy clears it only if it still
            // points here.
            Instance = this;
            pc = controller;
            cam = main;
            handsCam = hands;
            var s = GameManager.Instance ? GameManager.Instance.Save.settings : null;
            // Instant, so the saved view shows at spawn without animating. With no GameManager it
            // starts in first person.
            Set(s != null && s.thirdPerson, true);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Toggle() => Set(!ThirdPerson, false);

        public void Set(bool third, bool instant)
        {
            ThirdPerson = third;
            // Without instant, blend is left alone and LateUpdate eases toward the new view.
            if (instant) blend = third ? 1f : 0f;
            if (GameManager.Instance)
                GameManager.Instance.Save.settings.thirdPerson = third;
        }

        void LateUpdate()
        {
            if (!cam) return;
            if (GameInput.GameplayEnabled && GameInput.ToggleView != null && GameInput.ToggleView.WasPressedThisFrame())
            { Toggle(); Audio.AudioManager.PlayUI("ui_tick", 0.5f); }
            // Unscaled time keeps the switch working while time is scaled or paused. At 4 per
            // second a full switch takes 0.25 s.
            blend = Mathf.MoveTowards(blend, ThirdPerson ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            float b = Mathf.SmoothStep(0f, 1f, blend);

            // Keep the camera in front of anything between the head and the shoulder position.
            Vector3 off = thirdOffset * b;
            if (b > 0.01f)
            {
                // The offset is local to the camera's parent, so the cast starts from the parent's
                // position.
                Vector3 from = cam.transform.parent.position;
                Vector3 seg = cam.transform.parent.TransformPoint(off) - from;
                // A 0.2-radius sphere. On a hit the camera stops 0.1 short of it, but never closer
                // than 0.2 to the head. A hit at 1.5 puts the camera at 1.4.
                if (Physics.SphereCast(from, 0.2f, seg.normalized, out var hit, seg.magnitude,
                    Core.Layers.SightBlockers, QueryTriggerInteraction.Ignore))
                    off = cam.transform.parent.InverseTransformPoint(from + seg.normalized * Mathf.Max(0.2f, hit.distance - 0.1f));
            }
            cam.transform.localPosition = off;
            // The main camera never draws layer 10 (first-person hands); layer 14 is drawn
            // only once the view is mostly in third person.
            bool bodyOn = b > 0.3f;
            // -1025 is ~(1 << 10). Body and hands share the 0.3 threshold, so they swap in the
            // same frame.
            int mask = -1025;                                  // everything except layer 10
            if (!bodyOn) mask &= ~(1 << Layers.LocalBody);
            cam.cullingMask = mask;
            // The hands rig only renders in first person.
            if (handsCam) handsCam.enabled = b < 0.3f;
        }
    }
}
