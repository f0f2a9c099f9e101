using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Hub
{
    /// <summary>
    /// Colours and dresses up a crew member once in Start: skin tint plus
    /// optional outfit, face and hat.
    /// </summary>
    public class CrewLook : MonoBehaviour
    {
        public Color skin = new Color(0.45f, 0.9f, 0.35f);
        // Cosmetic ids.
        public string outfit = "";
        public string face = "";
        public string hat = "";

        void Start()
        {
            var v = transform.Find("Visual");
            if (!v) return;
            // Layer 9 is passed on so the dressed body matches the hat's layer below.
            CosmeticDresser.Dress(v, skin, outfit, face, 9);
            if (!string.IsNullOrEmpty(hat))
            {
                var head = FindDeep(v, "HatAnchor");
                var hatGo = Cosmetics.Attach("Hat_" + hat, head);
                // Hide the antennae unless the hat keeps them, or they'd poke through it.
                if (hatGo)
                {
                    // The hat must share the body's layer, or layer-based rendering would treat it
                    // differently.
                    Layers.SetLayerRecursive(hatGo, 9);
                    var springs = FindDeep(v, "Antennae");
                    if (springs && !Cosmetics.KeepsAntennae(hat)) springs.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>Depth-first search for a transform named n, or n followed by a "." suffix.</summary>
        static Transform FindDeep(Transform t, string n)
        {
            // The "." suffix also matches names such as "HatAnchor.001".
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t) { var f = FindDeep(c, n); if (f) return f; }
            return null;
        }
    }
}
