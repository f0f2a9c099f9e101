/*
 * Runs the beam-up sequence that lifts, spins and dissolves an object and then deactivates it.
 * Abduct is the authoritative entry point: in multiplayer it first sends AbductFxRpc with the
 * entity id, then starts the coroutine with logic on. PlayAbductionVisualOnly starts the same
 * coroutine with logic off for a cosmetic copy. Both paths share the IsAbducting and IsAbducted
 * flags, which stop a second run on the same object. Only the logic run notifies
 * IAbductionListener components, sets the NetEntity flag and raises the events, but both runs
 * record the trophy and deactivate the object.
 */
using System.Collections;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Hub;
using AlienGame.Net;
using AlienGame.Stealth;

namespace AlienGame.Weapons
{
    /// <summary>Living creature or small object the beam can absorb.</summary>
    public class Abductable : MonoBehaviour
    {
        /// <summary>
        /// Both values are passed to Trophies.Record when the sequence finishes, in either run.
        /// </summary>
        public string specimenId = "thing";
        public string displayName = "Thing";
        [Tooltip("Energy cost to beam up")] public float energyCost = 20f;
        /// <summary>
        /// Emitted as Voice noise only in the logic run, and only when above zero.
        /// </summary>
        [Tooltip("Extra noise when abducted (e.g. a yelping dog)")] public float abductNoise = 0f;

        public bool IsAbducted { get; private set; }
        public bool IsAbducting { get; private set; }

        /// <summary>
        /// Static, so it is cleared at subsystem registration; otherwise subscribers from an
        /// earlier play session could linger when domain reload is disabled.
        /// </summary>
        public static event System.Action<Abductable> OnAnyAbducted;
        public event System.Action Abducted;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { OnAnyAbducted = null; }

        public void Abduct()
        {
            // Both flags are checked, so a call during the 1.6 s sequence or after it finishes
            // does nothing.
            if (IsAbducted || IsAbducting) return;
            if (Net.Net.IsRemoteClient) return;                       // server / single-player resolves it
            // The RPC is sent before the local coroutine starts, and only when a NetEntity, a
            // NetGame instance and multiplayer are all present.
            if (GetComponent<NetEntity>() is var ne
                && ne != null && NetGame.Instance && Net.Net.IsMultiplayer)
                NetGame.Instance.AbductFxRpc(ne.id);
            StartCoroutine(AbductRoutine(true));
        }
        /// <summary>Cosmetic-only beam-up (client FX; the server handles the logical abduction).</summary>
        public void PlayAbductionVisualOnly()
        {
            // Inactive objects are skipped because Unity cannot start a coroutine on an inactive
            // GameObject.
            if (IsAbducted || IsAbducting || !gameObject.activeInHierarchy) return;
            var ne = GetComponent<NetEntity>();
            if (ne != null) ne.enabled = false;            // freeze snapshots so they can't undo the hover
            StartCoroutine(AbductRoutine(false));
        }

        IEnumerator AbductRoutine(bool logic)
        {
            IsAbducting = true;
            if (logic)                                                  // tell non-beam components to stand down
                foreach (var l in GetComponents<AlienGame.Weapons.IAbductionListener>()) l.OnAbductionStart();
            // freeze physics
            foreach (var rb in GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
            // Colliders are disabled along with the kinematic bodies, so the rising object no
            // longer collides with anything.
            foreach (var col in GetComponentsInChildren<Collider>())
                col.enabled = false;
            // The logic run uses AudioManager.Play and the cosmetic run uses PlayLocal, so each
            // side picks its own audio path.
            if (logic) AudioManager.Play("abduct", transform.position, 0.9f, 0.02f, 40);
            else AudioManager.PlayLocal("abduct", transform.position, 0.9f, 40);
            if (logic && abductNoise > 0) NoiseSystem.Emit(transform.position, abductNoise, NoiseKind.Voice, gameObject, true);

            // beam column
            var column = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            column.name = "AbductColumn";
            MaterialLibrary.SafeDestroy(column.GetComponent<Collider>());
            Bounds b = CalcBounds();
            float colW = Mathf.Max(b.extents.x, b.extents.z) * 2.4f + 0.3f;
            // A Unity cylinder primitive is 2 units tall, so a y scale of 6 makes it 12 tall;
            // centred 4 above the bounds centre, it spans from 2 below to 10 above. For extents of
            // 0.5 by 0.3, the width is 0.5*2.4+0.3 = 1.5.
            column.transform.position = b.center + Vector3.up * 4f;
            column.transform.localScale = new Vector3(colW, 6f, colW);
            var colMat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.5f, 1.2f, 0.9f), 10f, -2.5f, 0f);
            colMat.SetFloat("_VerticalFade", 0f);
            column.GetComponent<Renderer>().sharedMaterial = colMat;

            var light = new GameObject("AbductLight").AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.5f, 1f, 0.6f);
            light.range = 6f;
            light.transform.position = b.center + Vector3.up;

            var renderers = GetComponentsInChildren<Renderer>();
            var mpb = new MaterialPropertyBlock();
            Vector3 start = transform.position;
            const float dur = 1.6f;
            float t = 0f;
            while (t < dur)
            {
                // t can overshoot dur on the last frame, so n may end slightly above 1.
                t += Time.deltaTime;
                float n = t / dur;
                // The column brightness peaks at n≈0.38 and reaches zero by n≈0.77, then stays
                // dark for the rest of the lift.
                colMat.SetFloat("_Intensity", Mathf.Sin(Mathf.Clamp01(n * 1.3f) * Mathf.PI) * 1.5f);
                light.intensity = Mathf.Sin(n * Mathf.PI) * 6f;
                // Squaring n eases the rise in, for a total lift of 3 units, while the object
                // spins 240 degrees per second about world up.
                transform.position = start + Vector3.up * (n * n * 3f);
                transform.Rotate(0, 240 * Time.deltaTime, 0, Space.World);
                foreach (var r in renderers)
                {
                    // A child renderer destroyed during the 1.6 s loop is skipped.
                    if (!r) continue;
                    r.GetPropertyBlock(mpb);
                    // The block is read back first, so other per-renderer properties survive.
                    // Dissolve stays 0 until n=0.25 and reaches 1 at n=0.95.
                    mpb.SetFloat("_Dissolve", Mathf.Clamp01((n - 0.25f) / 0.7f));
                    r.SetPropertyBlock(mpb);
                }
                yield return null;
            }
            Destroy(column);
            Destroy(light.gameObject);

            // The flags flip before the events fire, so handlers already see IsAbducted true.
            IsAbducted = true;
            IsAbducting = false;
            Trophies.Record(specimenId, displayName);
            if (logic)
            {
                var nev = GetComponent<NetEntity>();
                if (nev) nev.flags |= 1;
                Abducted?.Invoke();
                OnAnyAbducted?.Invoke(this);
            }
            // The object is deactivated rather than destroyed, so it still exists for any later
            // code that reads it.
            gameObject.SetActive(false);
        }

        Bounds CalcBounds()
        {
            var rs = GetComponentsInChildren<Renderer>();
            // With no renderers, it falls back to a box of size 0.5 (extents 0.25) at the object's
            // position.
            if (rs.Length == 0) return new Bounds(transform.position, Vector3.one * 0.5f);
            // Seeding with the first renderer's bounds keeps the world origin out of the result.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }
    }
}
