using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>Idle turntable — bolt on to anything that should draw the eye.</summary>
    public class Spinner : MonoBehaviour
    {
        public Vector3 degreesPerSecond = new Vector3(0f, 20f, 0f);
        /// <summary>
        /// Turn on to keep spinning while timeScale is 0.
        /// </summary>
        public bool unscaled;

        void Update() => transform.Rotate(degreesPerSecond * (unscaled ? Time.unscaledDeltaTime : Time.deltaTime), Space.Self);
    }
}
