using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Player
{
    /// <summary>
    /// Assembles the first-person alien arms and parents them to the hands camera.
    /// Uses the imported hands model when it is available, otherwise builds
    /// primitive placeholder arms and a default gadget.
    /// </summary>
    public static class HandBuilder
    {
        /// <summary>
        /// Returns the hands component with its rig roots assigned but not initialised; Init still
        /// has to run.
        /// </summary>
        public static FirstPersonHands Build(Transform handsCamera)
        {
            var root = new GameObject("FPHands").transform;
            root.SetParent(handsCamera, false);
            var hands = root.gameObject.AddComponent<FirstPersonHands>();

            // Rigged arms from the imported model; the procedural placeholder
            // arms remain as a fallback when the resource is missing.
            var modelPrefab = Resources.Load<GameObject>("Models/AlienHands");
            Transform right, left, gadget;
            if (modelPrefab)
            {
                var model = Object.Instantiate(modelPrefab, root);
                model.name = "AlienHandsModel";
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                right = Find(model.transform, "Hand_R");
                left = Find(model.transform, "Hand_L");
                gadget = Find(model.transform, "Gadget");
                // Keeps world pose so each arm becomes a direct child of the hands root, where the
                // fixed positions below apply.
                if (right) right.SetParent(root, true);
                if (left) left.SetParent(root, true);
                // default device sits on the palm; held weapons override it
                if (gadget && right) gadget.SetParent(Find(right, "Palm") ?? right, true);
            }
            else
            {
                right = BuildPrimitiveHand(root, true).transform;
                left = BuildPrimitiveHand(root, false).transform;
                gadget = BuildPrimitiveGadget(Find(right, "Palm") ?? right).transform;
            }

            // place both arms in front of the hands camera
            if (right) right.localPosition = new Vector3(0.2f, -0.19f, 0.38f);
            if (left) left.localPosition = new Vector3(-0.22f, -0.2f, 0.42f);
            hands.right.root = right;
            hands.left.root = left;
            hands.gadget = gadget;
            if (gadget)
            {
                hands.gadgetMuzzle = Find(gadget, "Muzzle");
                var g = Find(gadget, "Glow");
                if (g) hands.gadgetGlow = g.GetComponent<Renderer>();
            }

            // Colliders are removed so the camera-attached arms never push the player or block
            // shots.
            Layers.SetLayerRecursive(root.gameObject, Layers.FPHands); // first-person hands layer
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
                MaterialLibrary.SafeDestroy(c);
            return hands;
        }

        static Transform Find(Transform t, string name)
        {
            // Unity appends ".001" etc when importing duplicate node names
            if (t.name == name || t.name.StartsWith(name + ".")) return t;
            foreach (Transform c in t)
            {
                var f = Find(c, name);
                if (f) return f;
            }
            return null;
        }

        // segment helper: a local-Z capsule between two points, so bending the
        // segment joint curls the finger toward the palm
        static GameObject Seg(string name, Transform parent, Vector3 pos, float length, float radius, Color col)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            // A capsule primitive is 2 units tall, so Y scale length/2 + radius makes it span
            // length plus both caps; centring it at length/2 makes the joint sit at the segment's
            // base.
            var m = MaterialLibrary.Prim(PrimitiveType.Capsule, name + "_Mesh", t,
                new Vector3(0f, 0f, length * 0.5f), new Vector3(radius * 2f, length * 0.5f + radius, radius * 2f),
                col);
            m.transform.localRotation = Quaternion.Euler(90f, 0, 0); // capsule Y -> local Z
            return t.gameObject;
        }

        public static readonly Color Skin = new Color(0.45f, 0.9f, 0.35f); // alien green
        public static readonly Color Suit = new Color(0.35f, 0.25f, 0.6f);
        public static readonly Color GadgetMetal = new Color(0.75f, 0.78f, 0.85f);

        // ------------------------------------------------------------ placeholder builder
        // Instant fallback when the hands prefab isn't available. Not pretty.

        /// <summary>Builds a forearm + hand with articulated fingers (2 segments each); kept as a fallback only.</summary>
        public static GameObject BuildPrimitiveHand(Transform parent, bool isRight)
        {
            string side = isRight ? "R" : "L";
            var root = new GameObject("Hand_" + side).transform;
            root.SetParent(parent, false);

            // forearm stub: cylinder along wrist->hand axis
            var sleeve = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Sleeve", root,
                new Vector3(0, -0.01f, -0.16f), new Vector3(0.085f, 0.11f, 0.085f), Suit);
            sleeve.transform.localRotation = Quaternion.Euler(90f, 0, 0);

            // cuff band where sleeve meets hand
            var cuff = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Cuff", root,
                new Vector3(0, -0.01f, -0.06f), new Vector3(0.095f, 0.015f, 0.095f), new Color(0.3f, 1f, 0.8f));
            cuff.transform.localRotation = Quaternion.Euler(90f, 0, 0);

            var palm = new GameObject("Palm").transform;
            palm.SetParent(root, false);
            MaterialLibrary.Prim(PrimitiveType.Sphere, "PalmMesh", palm, new Vector3(0, 0, 0), new Vector3(0.085f, 0.04f, 0.1f), Skin);

            // Mirrors X offsets and Y/Z angles so the left hand is the right hand reflected.
            float s = isRight ? 1 : -1;

            // thumb: root at the side of the palm, base angled outward
            var th = Seg("Thumb_A", palm, new Vector3(-0.035f * s, 0, 0), 0.04f, 0.014f, Skin);
            th.transform.localRotation = Quaternion.Euler(0, -45f * s, 20f * s);
            // The second segment starts just past the first one's 0.04 length, so the joints stay
            // connected.
            Seg("Thumb_B", th.transform, new Vector3(0, 0, 0.042f), 0.035f, 0.013f, Skin);

            // three fingers: two capsule segments each, with a sphere at the tip
            for (int i = 0; i < 3; i++)
            {
                // Fingers sit 0.022 apart, with the middle finger centred on the palm.
                var fa = Seg($"Finger{i + 1}_A", palm, new Vector3((-0.022f + i * 0.022f) * s, 0, 0.045f), 0.055f, 0.012f, Skin);
                fa.transform.localRotation = Quaternion.Euler(0f, (i - 1) * 6f * s, 0);
                var fb = Seg($"Finger{i + 1}_B", fa.transform, new Vector3(0, 0, 0.058f), 0.05f, 0.011f, Skin);
                MaterialLibrary.Prim(PrimitiveType.Sphere, "Tip", fb.transform, new Vector3(0, 0, 0.055f),
                    Vector3.one * 0.026f, new Color(0.6f, 1f, 0.45f));
            }

            root.localRotation = isRight ? Quaternion.Euler(5f, -8f, -25f) : Quaternion.Euler(-10f, 10f, 30f);
            return root.gameObject;
        }

        /// <summary>
        /// Alien gadget meshed on one palm: capsule body, two ring bands,
        /// antenna stub, and a muzzle transform where blaster bolts spawn. The
        /// glow sphere's renderer is what the hands expose for aura tinting.
        /// </summary>
        public static GameObject BuildPrimitiveGadget(Transform palm)
        {
            var root = new GameObject("Gadget").transform;
            root.SetParent(palm, false);
            root.localPosition = new Vector3(0f, 0.035f, 0.02f);
            root.localRotation = Quaternion.Euler(0, 0, 25f);

            var body = MaterialLibrary.Prim(PrimitiveType.Capsule, "Body", root,
                new Vector3(0, 0.03f, 0.08f), new Vector3(0.05f, 0.09f, 0.05f), GadgetMetal);
            body.transform.localRotation = Quaternion.Euler(90f, 0, 0);

            var ring = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Ring1", root,
                new Vector3(0, 0.03f, 0.13f), new Vector3(0.07f, 0.008f, 0.07f), new Color(0.4f, 0.3f, 0.8f));
            ring.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            var ring2 = MaterialLibrary.Prim(PrimitiveType.Cylinder, "Ring2", root,
                new Vector3(0, 0.03f, 0.16f), new Vector3(0.06f, 0.008f, 0.06f), new Color(0.4f, 0.3f, 0.8f));
            ring2.transform.localRotation = Quaternion.Euler(90f, 0, 0);

            var glow = MaterialLibrary.Prim(PrimitiveType.Sphere, "Glow", root,
                new Vector3(0, 0.03f, 0.19f), Vector3.one * 0.045f, new Color(0.4f, 1f, 0.5f), false, 0.003f);
            // Gives the glow its own material copy, so tinting it doesn't affect other objects
            // sharing the library material.
            var mpb = new Material(MaterialLibrary.Toon(new Color(0.4f, 1f, 0.5f), 0.003f, new Color(0.8f, 2f, 1f)));
            glow.GetComponent<Renderer>().sharedMaterial = mpb;

            MaterialLibrary.Prim(PrimitiveType.Sphere, "Antenna", root,
                new Vector3(0, 0.075f, 0.06f), new Vector3(0.015f, 0.04f, 0.015f), GadgetMetal, false, 0.003f);

            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(root, false);
            // The muzzle sits just past the glow sphere at the front of the body.
            muzzle.localPosition = new Vector3(0, 0.03f, 0.23f);
            return root.gameObject;
        }
    }
}
