/*
 * Builds small primitive figures in the child tubes "Tube0" to "Tube2" once the save records
 * "m01_suburb" as completed. Each figure's parts sit under a holder from Holder, which places it
 * 1.2 units above the tube origin and adds a Spinner turning 25 degrees per second about Y and a
 * Bobber with amplitude 0.1. Because the parts are positioned relative to that holder, the whole
 * figure spins and bobs as one.
 */
using UnityEngine;
using AlienGame.Core;
using AlienGame.Save;

namespace AlienGame.Hub
{
    /// <summary>
    /// Specimens in the abduction tubes (dog, remote, and a gnome), shown once the suburb mission is done.
    /// Procedural stand-ins floating at eye level with a slow spin.
    /// </summary>
    public class SpecimenDisplay : MonoBehaviour
    {
        private void Start()
        {
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            var tubes = new Transform[3];
            // A missing tube child gives null and is skipped below.
            for (int i = 0; i < 3; i++) tubes[i] = transform.Find("Tube" + i);
            // Tubes are looked up first, but without a GameManager nothing spawns.
            if (save == null) return;
            // All three tubes depend on the same mission, so they fill together.
            if (save.IsCompleted("m01_suburb") && tubes[0]) SpawnDog(tubes[0]);
            if (save.IsCompleted("m01_suburb") && tubes[1]) SpawnRemote(tubes[1]);
            if (save.IsCompleted("m01_suburb") && tubes[2]) SpawnGnome(tubes[2]);
        }

        private GameObject Holder(Transform tube, string label)
        {
            var h = new GameObject(label);
            // Passing false keeps the local values, so the 1.2 offset is measured from the tube.
            h.transform.SetParent(tube, false);
            h.transform.localPosition = new Vector3(0, 1.2f, 0);
            h.AddComponent<Spinner>().degreesPerSecond = new Vector3(0f, 25f, 0f);
            h.AddComponent<Bobber>().amplitude = 0.1f;
            return h;
        }

        private void SpawnDog(Transform tube)
        {
            var h = Holder(tube, "Biscuit");
            var tan = new Color(0.85f, 0.6f, 0.35f);
            var body = MaterialLibrary.Prim(PrimitiveType.Capsule, "Body", h.transform, Vector3.zero,
                new Vector3(0.32f, 0.3f, 0.32f), tan);
            // A 90 degree X rotation lays the capsule flat along Z, matching the head and nose
            // placed forward at +Z.
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Head", h.transform, new Vector3(0, 0.2f, 0.3f), Vector3.one * 0.28f, tan);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Nose", h.transform, new Vector3(0, 0.2f, 0.47f), Vector3.one * 0.06f, Color.black);
        }

        private void SpawnRemote(Transform tube)
        {
            var h = Holder(tube, "TVRemote");
            var darkGrey = new Color(0.15f, 0.15f, 0.18f);
            MaterialLibrary.Prim(PrimitiveType.Cube, "Remote", h.transform, Vector3.zero,
                new Vector3(0.12f, 0.45f, 0.05f), darkGrey);
            // At z -0.03 the button sits just past the cube's face, which is 0.025 from its
            // centre.
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Btn", h.transform, new Vector3(0, 0.15f, -0.03f),
                Vector3.one * 0.05f, Color.red);
        }

        private void SpawnGnome(Transform tube)
        {
            var h = Holder(tube, "Gnome");
            var blue = new Color(0.2f, 0.4f, 0.9f);
            MaterialLibrary.Prim(PrimitiveType.Capsule, "Body", h.transform, Vector3.zero,
                new Vector3(0.3f, 0.25f, 0.3f), blue);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "Face", h.transform, new Vector3(0, 0.3f, 0f),
                Vector3.one * 0.22f, new Color(1f, 0.8f, 0.7f));
            // The hat sits at 0.5, above the face centred at 0.3.
            MaterialLibrary.Prim(PrimitiveType.Capsule, "Hat", h.transform, new Vector3(0, 0.5f, 0),
                new Vector3(0.18f, 0.2f, 0.18f), Color.red);
        }
    }
}
