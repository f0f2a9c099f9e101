/*
 * Makes an object capturable by the beam. Abduct runs the full capture on any peer that is not a
 * remote client, and PlayAbductionVisualOnly replays only the effect. Both paths share one
 * coroutine. It freezes physics, disables colliders, adds a glowing column and a light, then lifts
 * and spins the object while its renderers dissolve over 1.6 seconds. At the end it records the
 * trophy and deactivates the object. Only the logic path notifies listeners, emits noise, sets the
 * network flag and raises the events. The IsAbducting and IsAbducted flags stop a second run from
 * starting.
 */
using System.Collections;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Hub;
using AlienGame.Stealth;
using AlienGame.Net;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Anything the Abductor can beam aboard. On capture the object is dissolved away and
    /// registered as a specimen.
    /// </summary>
    public class Abductable : MonoBehaviour
    {
        public string specimenId = "thing";
        public string displayName = "Thing";
        [Tooltip("Energy cost to beam up")] public float energyCost = 20;
        [Tooltip("Extra noise when abducted (e.g. a yelping dog)")] public float abductNoise;

        public bool IsAbducted { get; private set; }
        public bool IsAbducting { get; private set; }
        public event System.Action Abducted;
        public static event System.Action<Abductable> OnAnyAbducted;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Clearing the static event at subsystem registration drops subscribers left over from
            // an earlier play session, because statics can survive when domain reload is disabled.
            OnAnyAbducted = null;
        }

        /// <summary>Runs the abduction on the host/server; in multiplayer the effect is also sent to the clients.</summary>
        public void Abduct()
        {
            // Once either flag is set, a run has already begun, so repeated calls do nothing.
            if (IsAbducted || IsAbducting) return;
            // Remote clients never start the logic run themselves.
            if (Net.Net.IsRemoteClient) return;
            var n = GetComponent<NetEntity>();
            // The effect RPC is sent only for objects that carry a NetEntity and only in
            // multiplayer; other objects are abducted locally.
            if (n && Net.NetGame.Instance && Net.Net.IsMultiplayer)
                Net.NetGame.Instance.AbductFxRpc(n.id);
            StartCoroutine(AbductRoutine(true));
        }

        public void PlayAbductionVisualOnly()
        {
            // Coroutines cannot start on an inactive GameObject, so inactive objects are skipped.
            if (IsAbducted || IsAbducting || !gameObject.activeInHierarchy) return;
            var n = GetComponent<NetEntity>();
            if (n) n.enabled = false;
            StartCoroutine(AbductRoutine(false));
        }

        IEnumerator AbductRoutine(bool logic)
        {
            IsAbducting = true;
            if (logic)
                foreach (var l in GetComponents<IAbductionListener>()) l.OnAbductionStart();

            // Making the bodies kinematic and disabling the colliders lets the scripted lift below
            // move the object without physics fighting it or anything colliding with it.
            foreach (var body in GetComponentsInChildren<Rigidbody>()) body.isKinematic = true;
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            if (logic) AudioManager.Play("abduct", transform.position, 0.9f, 0.02f, 40);
            else AudioManager.PlayLocal("abduct", transform.position, 0.9f, 40);
            if (logic && abductNoise > 0) NoiseSystem.Emit(transform.position, abductNoise, NoiseKind.Voice, gameObject, true);

            var column = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            column.name = "AbductColumn";
            MaterialLibrary.SafeDestroy(column.GetComponent<Collider>());
            var bounds = CalcBounds();
            // The column is a cylinder primitive, 1 unit wide and 2 tall. Its width comes from the
            // larger horizontal extent. For example, extents of x 0.5 and z 0.3 give 0.5*2.4+0.3 =
            // 1.5 units. A Y scale of 6 makes it 12 units tall, and centring it 4 units up spans
            // from 2 below to 10 above the bounds centre.
            float r = Mathf.Max(bounds.extents.x, bounds.extents.z) * 2.4f + 0.3f;
            column.transform.position = bounds.center + Vector3.up * 4;
            column.transform.localScale = new Vector3(r, 6, r);
            var colMat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.5f, 1.2f, 0.9f), 10, -2.5f, 0);
            colMat.SetFloat("_VerticalFade", 0);   // a full cylinder, not a floating band
            column.GetComponent<Renderer>().sharedMaterial = colMat;
            var light = new GameObject("AbductLight").AddComponent<Light>();
            light.type = LightType.Point; light.color = new Color(0.5f, 1f, 0.6f); light.range = 6;
            light.transform.position = bounds.center + Vector3.up;

            var renderers = GetComponentsInChildren<Renderer>();
            var mpb = new MaterialPropertyBlock();
            var start = transform.position;
            float t = 0, dur = 1.6f;
            while (t < dur)
            {
                t += Time.deltaTime;
                float k = t / dur;
                // Because k*1.3 is clamped before the sine, the column peaks near k≈0.385 (about
                // 0.6 s). It is fully dark from k≈0.77 onward, while the light fades over the
                // whole run.
                colMat.SetFloat("_Intensity", Mathf.Sin(Mathf.Clamp01(k * 1.3f) * Mathf.PI) * 1.5f);
                light.intensity = Mathf.Sin(k * Mathf.PI) * 6;
                // The k² curve makes the lift ease in, ending 3 units above the start.
                transform.position = start + Vector3.up * (k * k * 3f);
                transform.Rotate(0, 240 * Time.deltaTime, 0, Space.World);
                foreach (var rd in renderers)
                {
                    // The check skips renderers destroyed during the run.
                    if (!rd) continue;
                    // Reading the block first keeps any other per-renderer properties, so only
                    // _Dissolve changes.
                    rd.GetPropertyBlock(mpb);
                    // Dissolve stays 0 until k = 0.25 and reaches 1 at k = 0.95. For example, k =
                    // 0.6 gives 0.5.
                    mpb.SetFloat("_Dissolve", Mathf.Clamp01((k - 0.25f) / 0.7f));
                    rd.SetPropertyBlock(mpb);
                }
                yield return null;
            }
            Destroy(column);
            Destroy(light.gameObject);
            // The state flags are set before the events fire, so handlers already see the object
            // as abducted.
            IsAbducted = true;
            IsAbducting = false;
            // The trophy is recorded on both the logic path and the visual-only path.
            Trophies.Record(specimenId, displayName);
            if (logic)
            {
                var ne = GetComponent<NetEntity>();
                if (ne) ne.flags |= 1;
                Abducted?.Invoke();
                OnAnyAbducted?.Invoke(this);
            }
            gameObject.SetActive(false);
        }

        Bounds CalcBounds()
        {
            var rs = GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return new Bounds(transform.position, Vector3.one * 0.5f);
            // Starting from the first renderer's bounds, instead of a default Bounds, keeps the
            // world origin out of the result.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }
    }
}
