/*
 * Animates a short-lived bolt line. Each frame it rebuilds the points between fixed endpoints with
 * random jitter, narrows the width, and destroys the object after 0.15 s. Init must run before the
 * first Update.
 */
using UnityEngine;

namespace AlienGame.Weapons
{
    public class BoltFader : MonoBehaviour
    {
        LineRenderer lr;
        Vector3 from, to;
        float t;
        public void Init(LineRenderer line, Vector3 a, Vector3 b)
        {
            lr = line; from = a; to = b;
        }
        void Update()
        {
            t += Time.deltaTime;
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                float f = i / (float)(n - 1);
                Vector3 p = Vector3.Lerp(from, to, f);
                // Only the inner points jitter, so the bolt stays attached to both ends.
                if (i > 0 && i < n - 1) p += Random.insideUnitSphere * 0.12f;
                lr.SetPosition(i, p);
            }
            // Lerp clamps, so the width falls from 0.08 to 0.01 over 0.15 s and then holds.
            lr.widthMultiplier = Mathf.Lerp(0.08f, 0.01f, t / 0.15f);
            if (t > 0.15f) Destroy(gameObject);
        }
    }
}
