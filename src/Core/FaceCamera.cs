using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>Yaw-only billboard — keeps world text horizontal instead of
    /// tilting into the ground at high camera pitch.</summary>
    public class FaceCamera : MonoBehaviour
    {
        void LateUpdate()
        {
            var cam = Camera.main;
            if (!cam) return;
            Vector3 d = transform.position - cam.transform.position;
            d.y = 0;
            // When the camera is straight above or below, the flattened direction is near zero and
            // has no heading. The last rotation is kept.
            if (d.sqrMagnitude > .0001f)
                transform.rotation = Quaternion.LookRotation(d);
        }
    }
}
