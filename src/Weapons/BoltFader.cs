/*
 * Animates a short-lived bolt on a given LineRenderer, after Init supplies the line and endpoints.
 * Each frame it redraws the points evenly along a to b, jitters the inner points, and narrows the
 * width. It destroys its own GameObject after 0.15 seconds.
 */
using UnityEngine;

namespace AlienGame.Weapons
{
    public class BoltFader : MonoBehaviour
    {
        private LineRenderer lr;
        private Vector3 from;
        private Vector3 to;
        private float t;

        public void Init(LineRenderer line, Vector3 a, Vector3 b)
        {
            lr = line;
            from = a;
            to = b;
        }

        void Update()
        {
            t += Time.deltaTime;
            for (int i = 0; i < lr.positionCount; i++)
            {
                float k = (float)i / (lr.positionCount - 1);
                var p = Vector3.Lerp(from, to, k);
                if (i > 0 && i < lr.positionCount - 1) p += Random.insideUnitSphere * 0.12f;
                lr.SetPosition(i, p);
            }
            lr.widthMultiplier = Mathf.Lerp(0.08f, 0.01f, t / 0.15f);
            if (t > 0.15f) Destroy(gameObject);
        }
    }
}
