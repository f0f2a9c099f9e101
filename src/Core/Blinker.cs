using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>
    /// Cheap blink: toggles the renderer on a short cycle, drawing the eye
    /// without animation assets.
    /// </summary>
    public class Blinker : MonoBehaviour
    {
        public float period = 1.6f;
        public float onFraction = 0.35f;
        Renderer r;

        void Awake() { r = GetComponent<Renderer>(); }

        void Update()
        {
            if (!r) return;
            // Visible for the first onFraction of each period: with the defaults, on for 0.56 s
            // out of every 1.6 s. A zero period leaves the renderer hidden.
            r.enabled = Mathf.Repeat(Time.time, period) < period * onFraction;
        }
    }
}
