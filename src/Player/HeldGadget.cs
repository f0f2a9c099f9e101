using UnityEngine;

namespace AlienGame.Player
{
    public static class HeldGadget
    {
        /// <summary>
        /// A fixed child name lets a later call find and replace the previous gun.
        /// </summary>
        const string Name = "HELD_Gadget";

        static Transform Find(Transform t, string n)
        {
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t)
            {
                var f = Find(c, n);
                if (f) return f;
            }
            return null;
        }

        /// <summary>
        /// Parents a weapon mesh onto the character visual's right forearm so a third-person
        /// player shows the gun actually being shot. Returns the gun's muzzle transform
        /// (or null if none found) so bolts can originate from the barrel.
        /// </summary>
        public static Transform Attach(Transform visual, string weaponId, int layer)
        {
            if (!visual) return null;
            var arm = Find(visual, "ArmLower_R");
            if (!arm) return null;

            // remove any previous held gun
            var old = arm.Find(Name);
            if (old) Object.Destroy(old.gameObject);

            // Clears the old gun first, so an empty id simply leaves the arm empty.
            if (string.IsNullOrEmpty(weaponId)) return null;
            var prefab = Resources.Load<GameObject>("Models/Weapons/Gun_" + weaponId);
            if (!prefab) return null;

            var g = Object.Instantiate(prefab, arm).transform;
            g.name = Name;
            // hang the gun below the forearm, barrel pointing down the arm
            g.localPosition = new Vector3(-0.01f, -0.255f, 0.02f);
            // Model forward is aimed down the forearm, with model up along the arm's forward.
            g.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            g.localScale = Vector3.one * 1.35f;

            // no collision on the held copy
            foreach (var c in g.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            foreach (var r in g.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Core.Layers.SetLayerRecursive(g.gameObject, layer);

            return Find(g, "Muzzle");
        }

        public static void Tint(Transform muzzle, Color c)
        {
            if (!muzzle) return;
            // Assumes the glow is a sibling of the muzzle under the same gun root; otherwise
            // nothing is tinted.
            var gadget = muzzle.parent;
            var glow = Find(gadget, "Glow");
            var r = glow ? glow.GetComponent<Renderer>() : null;
            if (!r) return;
            var mpb = new MaterialPropertyBlock();
            r.GetPropertyBlock(mpb);
            // Same 2.2 emission boost as the first-person glow, so both views match.
            mpb.SetColor("_EmissionColor", c * 2.2f);
            mpb.SetColor("_BaseColor", c);
            r.SetPropertyBlock(mpb);
        }
    }
}
