/*
 * Dresses a character's visual hierarchy in one call. Dress first destroys any objects left by an
 * earlier call, then looks up an outfit and a face by id. It rewrites each body material slot
 * through a MaterialPropertyBlock chosen by the material's name prefix, then builds the outfit's
 * props under a new group on the torso and the face's parts under a new group on the face anchor.
 * The objects it creates carry the COS_ prefix, which is how later calls find, skip and remove
 * them. The outfit and face tables hold lambdas that call the shared Box, Ball and Cyl helpers,
 * and all of those go through Make. The static constructor merges the extended tables into the
 * public ones and wraps each extended face builder so its parts are pushed onto the modelled face
 * surface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Net
{
    /// Builds cosmetic outfits and face add-ons from primitive parts and tints the body's own
    /// materials (skin, suit panels, trim) to match.
    public static class CosmeticDresser
    {
        /// <summary>
        /// One wardrobe entry: three flat colours for the body's own suit, inner and trim
        /// materials, optional fabric textures that take the place of the flat suit colours, and a
        /// callback that adds props. Dress reads the colour and texture fields while retinting
        /// material slots. It then invokes extras once per call with the new chest group and the
        /// hips transform.
        /// </summary>
        public class Outfit
        {
            /// <summary>
            /// main paints SUIT_Main slots and dark paints SuitDark slots, but each is used only
            /// when the matching texture cannot be applied. trim paints EM_Trim and EM_Emblem slots
            /// and also sets their emission to 0.6 of the trim colour.
            /// </summary>
            public Color main, dark, trim;
            /// <summary>
            /// The second argument is whatever Find returned for "Hips", so it can be null. Entries
            /// pass it to On, which returns null for null. Tail then returns early and the other
            /// hip-mounted parts are guarded by if checks, so those parts are simply left out.
            /// </summary>
            public Action<Transform, Transform> extras;   // (chest = torso child, hips transform)

            // Materials: a fabric texture assigns the panel colours to _DetailMap; `tint` then
            // re-colours the weave (white = texture as authored). Leave `tex` null and set
            // `main`/`dark` directly for flat colours (paint jobs, spray-on looks). texDark
            // textures the inner components (`dark`).
            public string tex;
            /// <summary>
            /// Passed to SetFabric as _DetailScale, where it is floored at 0.01. An entry that sets
            /// tex but no tile gets 0.4.
            /// </summary>
            public float tile = 0.4f;
            /// <summary>
            /// With the default white, SetFabric converts the tint to linear (1, 1, 1) and writes a
            /// base colour of 0.5 in each channel. The detail map then lifts that value back up.
            /// </summary>
            public Color tint = Color.white;
            /// <summary>
            /// Null by default, so SuitDark slots keep the flat dark colour unless an entry names a
            /// texture here. Among the entries shown, mummy is the one that does.
            /// </summary>
            public string texDark;
            /// <summary>
            /// tileDark and tintDark play the roles of tile and tint for SuitDark slots. They
            /// matter only when texDark resolves to a loaded texture.
            /// </summary>
            public float tileDark = 0.4f;
            public Color tintDark = Color.white;
        }

        /// <summary>
        /// One face add-on: a builder that places parts under a group on the face anchor, and a
        /// flag telling Dress whether to paint over the body's own eye, shine and mouth materials.
        /// The static constructor wraps the builders of entries from NewFaces so their parts are
        /// lifted onto the face surface. Entries declared directly in Faces are placed exactly as
        /// written.
        /// </summary>
        public class Face
        {
            /// <summary>
            /// Called with the face group and the skin colour. Builders that use the colour, such
            /// as the bug_eyes stalks and the sleepy and evil_grin lids, make parts that blend with
            /// the head; the others ignore it.
            /// </summary>
            public Action<Transform, Color> build;
            /// <summary>
            /// When true, Dress paints the AlienEye, NOOUT_Shine and NOOUT_Mouth slots with plain
            /// skin and zero outline width, so the built parts stand in for them. Add-ons that sit
            /// alongside the default eyes and mouth set it false: fangs, mustache, buck_teeth,
            /// lumber_beard and clown_paint.
            /// </summary>
            public bool hideDefault = true;    // hide eyes/mouth
        }

        // ---- Palette --------------------------------------------------------------
        static readonly Color Red = new Color(0.85f, 0.1f, 0.12f);
        /// <summary>
        /// Shared named colours reused across many entries. Entries that need a one-off shade build
        /// their own Color inline instead.
        /// </summary>
        static readonly Color Navy = new Color(0.1f, 0.15f, 0.38f);
        static readonly Color Black = new Color(0.04f, 0.04f, 0.07f);
        static readonly Color White = new Color(0.97f, 0.97f, 1f);
        static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
        static readonly Color Silver = new Color(0.82f, 0.84f, 0.9f);
        static readonly Color Steel = new Color(0.55f, 0.58f, 0.64f);
        static readonly Color Leather = new Color(0.42f, 0.26f, 0.13f);
        /// <summary>
        /// Prefix on every object Make, Group and On create, and on the cape name given to
        /// ClothCape.Build. Dress destroys any transform under the visual whose name starts with
        /// it, skips renderers by it and relayers colliders by it. A new helper must keep this
        /// prefix, or its objects would pile up across calls and be retinted as if they were body
        /// parts.
        /// </summary>
        const string Tag = "COS_";

        // Outfit extras are built in the torso's space; the hips transform is passed along for
        // parts that should follow the hips.
        public static readonly Dictionary<string, Outfit> Outfits = new Dictionary<string, Outfit>
        {
            ["tuxedo"] = new Outfit
            {
                main = new Color(0.08f, 0.08f, 0.11f), dark = new Color(0.03f, 0.03f, 0.05f), trim = new Color(0.9f, 0.9f, 0.95f),
                tex = "twill_black", tile = 0.3f,
                extras = (t, _) =>
                {
                    // A thin white box set forward of the torso centre stands in for the shirt
                    // front. Bowtie then adds its two wings and knot at neck height in the given
                    // red.
                    Box(t, "Shirt", new Vector3(0f, 0.30f, 0.175f), new Vector3(0.13f, 0.30f, 0.03f), White);
                    Bowtie(t, new Color(0.85f, 0.1f, 0.15f));
                }
            },
            ["superhero"] = new Outfit
            {
                main = new Color(0.15f, 0.3f, 0.95f), dark = new Color(0.9f, 0.12f, 0.15f), trim = new Color(1f, 0.85f, 0.15f),
                extras = (t, _) => { Cape(t, new Color(0.9f, 0.12f, 0.15f), 0.75f); Box(t, "Logo", new Vector3(0f, 0.30f, 0.185f), new Vector3(0.12f, 0.1f, 0.02f), new Color(1f, 0.85f, 0.15f), 45f); }
            },
            ["hawaiian"] = new Outfit
            {
                main = new Color(0.1f, 0.5f, 0.56f), dark = new Color(0.95f, 0.85f, 0.6f), trim = new Color(1f, 0.95f, 0.4f),
                tex = "hawaiian", tile = 0.45f,
                extras = (t, _) => { for (int i = 0; i < 12; i++) { float a = i / 12f * Mathf.PI * 2f; Ball(t, "Lei", new Vector3(Mathf.Sin(a) * 0.13f, 0.47f - Mathf.Max(0f, Mathf.Cos(a)) * 0.06f, Mathf.Cos(a) * 0.11f), 0.05f, Color.HSVToRGB((i * 0.17f) % 1f, 0.6f, 1f)); } }
            },
            ["astronaut"] = new Outfit
            {
                main = new Color(0.92f, 0.92f, 0.95f), dark = new Color(0.55f, 0.58f, 0.65f), trim = new Color(1f, 0.5f, 0.15f),
                tex = "canvas", tile = 0.25f, tint = new Color(0.97f, 0.97f, 1f),
                extras = (t, _) => {
                    // Pack sits behind the torso at negative z, and Panel and Btn sit in front.
                    // Panel's front face is at 0.18 + 0.04/2 = 0.20, so the 0.025 button centred
                    // at z 0.205 spans about 0.193 to 0.218 and pokes out past the panel.
                    Box(t, "Pack", new Vector3(0f, 0.27f, -0.24f), new Vector3(0.34f, 0.40f, 0.14f), new Color(0.85f, 0.85f, 0.9f));
                    Box(t, "Panel", new Vector3(0f, 0.22f, 0.18f), new Vector3(0.14f, 0.09f, 0.04f), new Color(0.3f, 0.35f, 0.45f));
                    Ball(t, "Btn", new Vector3(0.035f, 0.22f, 0.205f), 0.025f, new Color(1f, 0.2f, 0.2f));
                }
            },
            ["ninja"] = new Outfit
            {
                main = new Color(0.1f, 0.1f, 0.13f), dark = new Color(0.05f, 0.05f, 0.07f), trim = new Color(0.85f, 0.1f, 0.12f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.12f, 0.12f, 0.15f),
                extras = (t, _) => { Box(t, "Sash", new Vector3(0f, 0.22f, 0.02f), new Vector3(0.46f, 0.07f, 0.40f), new Color(0.85f, 0.1f, 0.12f), 0f, 25f); Box(t, "SashTail", new Vector3(0.12f, 0f, -0.19f), new Vector3(0.06f, 0.22f, 0.02f), new Color(0.85f, 0.1f, 0.12f)); }
            },
            ["chef"] = new Outfit
            {
                main = new Color(0.96f, 0.96f, 0.98f), dark = new Color(0.25f, 0.25f, 0.3f), trim = new Color(0.9f, 0.2f, 0.2f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.98f, 0.98f, 1f),
                extras = (t, _) => {
                    Box(t, "Apron", new Vector3(0f, 0.12f, 0.19f), new Vector3(0.3f, 0.42f, 0.02f), White);
                    // Three black buttons down one side of the apron: y = 0.42 − 0.08i gives 0.42,
                    // 0.34 and 0.26, all at the same depth.
                    for (int i = 0; i < 3; i++) Ball(t, "Button", new Vector3(0.07f, 0.42f - i * 0.08f, 0.175f), 0.025f, Black);
                }
            },
            ["prisoner"] = new Outfit
            {
                main = new Color(0.9f, 0.9f, 0.88f), dark = new Color(0.1f, 0.1f, 0.12f), trim = new Color(1f, 0.5f, 0.1f),
                tex = "prison_stripes", tile = 0.36f,
                extras = (t, _) =>
                {
                    // The white number plate is 0.02 deep at z 0.19, so its front face is at 0.20.
                    // The black bars below are centred on that face.
                    Box(t, "Number", new Vector3(0f, 0.30f, 0.19f), new Vector3(0.16f, 0.07f, 0.02f), White);
                    // Bar i sits at x = −0.054 + 0.036i, which gives −0.054, −0.018, 0.018 and
                    // 0.054. That spreads four bars evenly about the centre of the 0.16-wide
                    // plate.
                    for (int i = 0; i < 4; i++) Box(t, "Digit", new Vector3(-0.054f + i * 0.036f, 0.30f, 0.20f), new Vector3(0.012f, 0.045f, 0.005f), Black);
                    // A single 0.13 sphere off to one side, below the torso origin.
                    Ball(t, "BallChain", new Vector3(0.2f, -0.2f, 0.05f), 0.13f, new Color(0.15f, 0.15f, 0.17f));
                }
            },
            ["lab_coat"] = new Outfit
            {
                main = new Color(0.95f, 0.96f, 1f), dark = new Color(0.3f, 0.35f, 0.5f), trim = new Color(0.4f, 0.8f, 1f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.97f, 0.98f, 1f),
                extras = (t, _) =>
                {
                    // Looping s over −1 and +1 mirrors one part across x: −1 places it on one side
                    // and +1 on the other. The same idiom recurs throughout for paired parts,
                    // often also multiplying an angle by s so the pair splays symmetrically.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "CoatTail", new Vector3(0.11f * s, -0.08f, 0.05f), new Vector3(0.2f, 0.36f, 0.32f), new Color(0.95f, 0.96f, 1f));
                    // The pocket is slightly greyer than the coat colour so it reads against the
                    // coat panels. The pen sits higher and a little further forward so it appears
                    // clipped into the pocket.
                    Box(t, "Pocket", new Vector3(-0.1f, 0.35f, 0.18f), new Vector3(0.07f, 0.07f, 0.02f), new Color(0.85f, 0.87f, 0.92f));
                    Box(t, "Pen", new Vector3(-0.09f, 0.40f, 0.19f), new Vector3(0.012f, 0.07f, 0.012f), new Color(0.2f, 0.4f, 1f));
                }
            },
            ["camo"] = new Outfit
            {
                main = new Color(0.33f, 0.4f, 0.22f), dark = new Color(0.2f, 0.16f, 0.1f), trim = new Color(0.55f, 0.5f, 0.3f),
                tex = "camo", tile = 0.45f,
                extras = (t, _) => { DogTags(t); foreach (float s in new[] { -1f, 1f }) Box(t, "Pouch", new Vector3(0.14f * s, 0.03f, 0.165f), new Vector3(0.08f, 0.08f, 0.05f), new Color(0.3f, 0.32f, 0.18f)); }
            },
            ["royal"] = new Outfit
            {
                main = new Color(0.55f, 0.1f, 0.25f), dark = new Color(0.95f, 0.75f, 0.2f), trim = new Color(1f, 0.85f, 0.3f),
                tex = "damask", tile = 0.3f, tint = new Color(0.72f, 0.12f, 0.3f),
                extras = (t, _) => { Cape(t, new Color(0.75f, 0.1f, 0.17f), 0.8f, "damask", new Vector2(2f, 3f)); for (int i = 0; i < 10; i++) { float a = (i / 9f - 0.5f) * Mathf.PI * 1.1f; Ball(t, "Ermine", new Vector3(Mathf.Sin(a) * 0.2f, 0.47f, -0.05f + Mathf.Cos(a) * -0.08f), 0.07f, White); } }
            },
            ["disco"] = new Outfit
            {
                main = new Color(0.75f, 0.3f, 1f), dark = new Color(0.95f, 0.85f, 0.3f), trim = new Color(1f, 0.3f, 0.9f),
                tex = "sequins", tile = 0.2f,
                extras = (t, _) => Box(t, "Collar", new Vector3(0f, 0.47f, 0.1f), new Vector3(0.34f, 0.03f, 0.14f), White, 0f, -20f)
            },
            ["pajamas"] = new Outfit
            {
                main = new Color(0.6f, 0.8f, 1f), dark = new Color(0.4f, 0.55f, 0.9f), trim = new Color(1f, 1f, 0.6f),
                tex = "pajamas_stars", tile = 0.45f,
                extras = (t, _) => Ball(t, "Teddy", new Vector3(0.2f, 0.02f, 0.12f), 0.12f, new Color(0.65f, 0.42f, 0.25f))
            },
            ["referee"] = new Outfit
            {
                main = White, dark = new Color(0.08f, 0.08f, 0.1f), trim = new Color(0.95f, 0.95f, 0.95f),
                tex = "referee_stripes", tile = 0.3f,
                extras = (t, _) =>
                {
                    // Box takes its roll about z before its pitch about x. Here −12 tilts the cord
                    // sideways, and −25 turns its top toward negative z, so the cord leans back
                    // over the shoulder.
                    Box(t, "Lanyard", new Vector3(-0.05f, 0.39f, 0.15f), new Vector3(0.012f, 0.19f, 0.012f), Black, -12f, -25f);
                    // Rotating 90° about z lays the cylinder's long axis along x. The height of
                    // 0.07 becomes a y scale of 0.035 because Unity's primitive cylinder is two
                    // units tall.
                    Cyl(t, "Whistle", new Vector3(-0.03f, 0.29f, 0.205f), 0.032f, 0.07f, Silver, new Vector3(0f, 0f, 90f));
                    // The end sphere's centre is 0.03 along x from the whistle's centre, which
                    // puts it at the end of the barrel.
                    Ball(t, "WhistleEnd", new Vector3(-0.06f, 0.29f, 0.205f), 0.04f, Silver);
                    Box(t, "Pocket", new Vector3(0.1f, 0.33f, 0.175f), new Vector3(0.08f, 0.08f, 0.02f), Black);
                }
            },
            ["sheriff"] = new Outfit
            {
                main = new Color(0.22f, 0.32f, 0.5f), dark = new Color(0.35f, 0.2f, 0.1f), trim = Gold,
                tex = "denim", tile = 0.3f,
                extras = (t, _) =>
                {
                    // Two vest panels mirrored across x and rolled by −8·s, so each tilts outward
                    // by the same angle on its own side.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Vest", new Vector3(0.11f * s, 0.25f, 0.165f), new Vector3(0.12f, 0.36f, 0.04f), Leather, -8f * s);
                    Box(t, "VestBack", new Vector3(0f, 0.25f, -0.15f), new Vector3(0.36f, 0.36f, 0.04f), Leather);
                    // Two gold boxes at the same spot, one rolled 45° and one square, overlap into
                    // an eight-pointed star. Badge2 sits 0.001 further forward so the two front
                    // faces are not drawn at exactly the same depth. Both pass glow.
                    Box(t, "Badge", new Vector3(-0.11f, 0.32f, 0.195f), new Vector3(0.06f, 0.06f, 0.015f), Gold, 45f, 0f, true);
                    Box(t, "Badge2", new Vector3(-0.11f, 0.32f, 0.196f), new Vector3(0.06f, 0.06f, 0.015f), Gold, 0f, 0f, true);
                    // The bandana is a square rolled 45° into a diamond and pitched −20 so it lies
                    // back along the chest below the neck.
                    Box(t, "Bandana", new Vector3(0f, 0.44f, 0.12f), new Vector3(0.15f, 0.15f, 0.03f), new Color(0.85f, 0.12f, 0.12f), 45f, -20f);
                    Box(t, "Buckle", new Vector3(0f, 0.03f, 0.2f), new Vector3(0.1f, 0.065f, 0.02f), Gold);
                }
            },
            ["firefighter"] = new Outfit
            {
                main = new Color(0.8f, 0.6f, 0.22f), dark = new Color(0.12f, 0.12f, 0.12f), trim = new Color(0.95f, 0.9f, 0.2f),
                tex = "canvas", tile = 0.25f, tint = new Color(0.82f, 0.6f, 0.22f),
                extras = (t, _) =>
                {
                    // Two reflective bands at heights 0.1 and 0.34. Each band has a front box, a
                    // silver stripe 0.004 in front of it and a back box at z −0.14.
                    foreach (float h in new[] { 0.1f, 0.34f })
                    {
                        // The upper band (h above 0.2) sits at z 0.165 and the lower one at 0.18,
                        // so each band gets its own depth.
                        float z = h > 0.2f ? 0.165f : 0.18f;
                        Box(t, "BandF", new Vector3(0f, h, z), new Vector3(0.4f, 0.05f, 0.04f), new Color(0.8f, 1f, 0.25f), 0f, 0f, true);
                        Box(t, "BandFSilver", new Vector3(0f, h, z + 0.004f), new Vector3(0.41f, 0.018f, 0.04f), Silver);
                        Box(t, "BandB", new Vector3(0f, h, -0.14f), new Vector3(0.4f, 0.05f, 0.04f), new Color(0.8f, 1f, 0.25f), 0f, 0f, true);
                    }
                    // The tank is centred at y 0.25 and is 0.36 tall, so its top is at 0.43. The
                    // 0.05-tall valve centred at 0.45 spans 0.425 to 0.475 and so sits on top of
                    // the tank.
                    Cyl(t, "AirTank", new Vector3(0f, 0.25f, -0.25f), 0.14f, 0.36f, new Color(0.85f, 0.1f, 0.1f));
                    Cyl(t, "Valve", new Vector3(0f, 0.45f, -0.25f), 0.05f, 0.05f, Silver);
                    // Straps are long in z (0.34) so they run front to back over each shoulder at
                    // y 0.5.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Strap", new Vector3(0.1f * s, 0.5f, -0.02f), new Vector3(0.05f, 0.03f, 0.34f), Black);
                }
            },
            ["doctor"] = new Outfit
            {
                main = new Color(0.35f, 0.72f, 0.68f), dark = new Color(0.9f, 0.92f, 0.95f), trim = new Color(0.9f, 0.95f, 1f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.36f, 0.74f, 0.7f),
                extras = (t, _) =>
                {
                    // Loop and tube share one colour so the stethoscope reads as a single piece.
                    Color tubing = new Color(0.2f, 0.22f, 0.25f);
                    for (int i = 0; i < 18; i++)
                    {
                        // Eighteen beads round the neck: x = sin(a)·0.105 and z = cos(a)·0.095,
                        // while y drops by up to 0.05 where cos(a) > 0 so the front half sags. At
                        // i = 0 (a = 0) the bead is at (0, 0.415, 0.095). At i = 9 (a = π) it is
                        // at (0, 0.465, −0.095).
                        float a = i / 18f * Mathf.PI * 2f;
                        Ball(t, "Stetho", new Vector3(Mathf.Sin(a) * 0.105f, 0.465f - Mathf.Max(0f, Mathf.Cos(a)) * 0.05f, Mathf.Cos(a) * 0.095f), 0.025f, tubing);
                    }
                    // Tube beads use i = 1..6 with s = i/7, interpolating between a point near the
                    // loop's front and the chest piece. The ends at s = 0 and s = 1 are left out,
                    // since the loop and the chest piece already fill those spots.
                    for (int i = 1; i < 7; i++)
                    {
                        float s = i / 7f;
                        Ball(t, "StethoTube", Vector3.Lerp(new Vector3(-0.05f, 0.42f, 0.135f), new Vector3(0f, 0.25f, 0.205f), s), 0.025f, tubing);
                    }
                    // Turning 90° about x points the cylinder's axis forward along z, so this
                    // short cylinder reads as a flat disc facing out.
                    Cyl(t, "ChestPiece", new Vector3(0f, 0.235f, 0.21f), 0.055f, 0.02f, Silver, new Vector3(90f, 0f, 0f));
                    Box(t, "Pocket", new Vector3(-0.1f, 0.33f, 0.172f), new Vector3(0.08f, 0.07f, 0.02f), new Color(0.27f, 0.6f, 0.56f));
                    Box(t, "Pen", new Vector3(-0.09f, 0.38f, 0.18f), new Vector3(0.012f, 0.06f, 0.012f), new Color(0.9f, 0.2f, 0.2f));
                    // The name badge sits on the opposite side of the chest from the pocket and
                    // pen.
                    Box(t, "NameBadge", new Vector3(0.1f, 0.34f, 0.172f), new Vector3(0.08f, 0.035f, 0.01f), White);
                }
            },
            ["knight"] = new Outfit
            {
                main = new Color(0.5f, 0.52f, 0.56f), dark = new Color(0.62f, 0.64f, 0.68f), trim = Gold,
                tex = "chainmail", tile = 0.18f,
                extras = (t, _) =>
                {
                    // Tabard panels front and back share one cloth colour. The gold cross is two
                    // thin boxes pushed just in front of the front panel.
                    Color cloth = new Color(0.72f, 0.1f, 0.12f);
                    Box(t, "Tabard", new Vector3(0f, 0.12f, 0.19f), new Vector3(0.26f, 0.5f, 0.03f), cloth);
                    Box(t, "TabardBack", new Vector3(0f, 0.15f, -0.15f), new Vector3(0.26f, 0.5f, 0.03f), cloth);
                    Box(t, "CrossV", new Vector3(0f, 0.2f, 0.207f), new Vector3(0.045f, 0.22f, 0.01f), Gold);
                    Box(t, "CrossH", new Vector3(0f, 0.25f, 0.208f), new Vector3(0.15f, 0.045f, 0.01f), Gold);
                    // A short cylinder of diameter 0.2 at y 0.48, wrapped around the neck.
                    Cyl(t, "Gorget", new Vector3(0f, 0.48f, 0f), 0.2f, 0.05f, Steel);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Each shoulder gets two flattened spheres, the second lower and further
                        // out, stacked into a layered pauldron. s mirrors both to the other side.
                        Ball(t, "Pauldron", new Vector3(0.26f * s, 0.47f, 0f), new Vector3(0.17f, 0.12f, 0.18f), Steel);
                        Ball(t, "Pauldron2", new Vector3(0.28f * s, 0.41f, 0f), new Vector3(0.15f, 0.09f, 0.16f), Steel);
                    }
                }
            },
            ["wizard"] = new Outfit
            {
                main = new Color(0.12f, 0.13f, 0.4f), dark = new Color(0.25f, 0.15f, 0.4f), trim = Gold,
                tex = "wizard_stars", tile = 0.4f,
                extras = (t, _) =>
                {
                    // The cape uses the same star texture as the suit, with its own tiling (1.5
                    // across, 2.5 down) passed through to ClothCape.Build.
                    Cape(t, new Color(0.85f, 0.8f, 1f), 0.82f, "wizard_stars", new Vector2(1.5f, 2.5f));
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine beads with a running from −0.45π to 0.45π, because i/8 − 0.5 runs
                        // from −0.5 to 0.5. y = 0.45 − cos(a)·0.1 makes the middle bead (i = 4, a
                        // = 0) hang lowest, at y 0.35 and furthest forward at z 0.16. The end
                        // beads rise to about y 0.434.
                        float a = (i / 8f - 0.5f) * Mathf.PI * 0.9f;
                        Ball(t, "Chain", new Vector3(Mathf.Sin(a) * 0.09f, 0.45f - Mathf.Cos(a) * 0.1f, 0.11f + Mathf.Cos(a) * 0.05f), 0.018f, Gold);
                    }
                    // The orb passes glow, so Make hands MaterialLibrary.Toon an extra colour of
                    // 1.6 times the orb's colour.
                    Ball(t, "Orb", new Vector3(0f, 0.33f, 0.19f), 0.06f, new Color(0.4f, 0.8f, 1f), true);
                    // The belt box is wider and deeper (0.44 × 0.41) than the waist it covers, so
                    // it reads as a loop around the body rather than a front patch.
                    Box(t, "RopeBelt", new Vector3(0f, 0.03f, 0.01f), new Vector3(0.44f, 0.035f, 0.41f), Gold);
                    // The rope end is rolled 8° so it hangs slightly off vertical below the belt.
                    Box(t, "RopeEnd", new Vector3(0.08f, -0.06f, 0.2f), new Vector3(0.025f, 0.16f, 0.025f), Gold, 8f);
                }
            },
            ["vampire"] = new Outfit
            {
                main = new Color(0.12f, 0.1f, 0.14f), dark = new Color(0.06f, 0.05f, 0.07f), trim = new Color(0.8f, 0.05f, 0.12f),
                tex = "damask", tile = 0.3f, tint = new Color(0.17f, 0.13f, 0.19f),
                extras = (t, _) =>
                {
                    // The cape, both collar wings and their pitch share one deep red so they read
                    // as one garment.
                    Color red = new Color(0.55f, 0.03f, 0.09f);
                    Cape(t, red, 0.85f);
                    Box(t, "Shirt", new Vector3(0f, 0.32f, 0.17f), new Vector3(0.12f, 0.22f, 0.03f), White);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Collar", new Vector3(0.1f * s, 0.58f, -0.06f), new Vector3(0.16f, 0.22f, 0.02f), red, 25f * s, -15f);
                    // The medallion disc faces forward, and the glowing jewel is centred 0.01 in
                    // front of it.
                    Cyl(t, "Medallion", new Vector3(0f, 0.4f, 0.185f), 0.06f, 0.012f, Gold, new Vector3(90f, 0f, 0f));
                    Ball(t, "Jewel", new Vector3(0f, 0.4f, 0.195f), 0.035f, new Color(1f, 0.1f, 0.2f), true);
                }
            },
            ["pirate"] = new Outfit
            {
                main = new Color(0.18f, 0.2f, 0.45f), dark = new Color(0.12f, 0.08f, 0.05f), trim = Gold,
                tex = "damask", tile = 0.3f, tint = new Color(0.22f, 0.25f, 0.55f),
                extras = (t, _) =>
                {
                    Cape(t, new Color(0.55f, 0.06f, 0.1f), 0.72f);
                    // The sash box is rolled 28° and sized larger than the waist, so it wraps the
                    // body at a slant.
                    Box(t, "Sash", new Vector3(0f, 0.22f, 0.02f), new Vector3(0.47f, 0.07f, 0.41f), new Color(0.8f, 0.1f, 0.12f), 28f);
                    Box(t, "Buckle", new Vector3(0f, 0.03f, 0.205f), new Vector3(0.08f, 0.065f, 0.02f), Gold);
                    // Two columns of three gold buttons. Each step up adds 0.09 to y and takes
                    // 0.008 off z, so the top pair at y 0.30 sits at z 0.179 and the bottom pair
                    // at y 0.12 sits at z 0.195.
                    for (int i = 0; i < 3; i++)
                        foreach (float s in new[] { -1f, 1f })
                            Ball(t, "Button", new Vector3(0.07f * s, 0.12f + i * 0.09f, 0.195f - i * 0.008f), 0.028f, Gold);
                    // Two white spheres, the lower one smaller and further forward, make the
                    // ruffle at the throat.
                    Ball(t, "Jabot", new Vector3(0f, 0.42f, 0.14f), 0.07f, White);
                    Ball(t, "Jabot2", new Vector3(0f, 0.36f, 0.165f), 0.055f, White);
                }
            },
            ["lumberjack"] = new Outfit
            {
                main = new Color(0.7f, 0.1f, 0.1f), dark = new Color(0.35f, 0.22f, 0.12f), trim = new Color(0.85f, 0.75f, 0.55f),
                tex = "flannel", tile = 0.35f,
                extras = (t, _) =>
                {
                    // Handle, head and edge share the same 30° roll and z −0.21, so the axe lies
                    // flat across the back as one tilted object.
                    Box(t, "AxeHandle", new Vector3(0.05f, 0.2f, -0.21f), new Vector3(0.035f, 0.5f, 0.035f), new Color(0.6f, 0.4f, 0.2f), 30f);
                    Box(t, "AxeHead", new Vector3(-0.08f, 0.41f, -0.21f), new Vector3(0.15f, 0.085f, 0.025f), Steel, 30f);
                    Box(t, "AxeEdge", new Vector3(-0.15f, 0.37f, -0.21f), new Vector3(0.02f, 0.1f, 0.026f), Silver, 30f);
                    // Dark red flaps mark two chest pockets, mirrored across x.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "PocketFlap", new Vector3(0.1f * s, 0.34f, 0.172f), new Vector3(0.09f, 0.03f, 0.02f), new Color(0.45f, 0.05f, 0.06f));
                }
            },
            ["rockstar"] = new Outfit
            {
                main = new Color(0.85f, 0.62f, 0.25f), dark = new Color(0.06f, 0.06f, 0.06f), trim = new Color(1f, 0.2f, 0.6f),
                tex = "leopard", tile = 0.35f,
                extras = (t, _) =>
                {
                    // Seven studs across the belt line from x −0.15 to 0.15. z = 0.2 − |i −
                    // 3|·0.012 puts the middle stud furthest forward at 0.2 and the end studs at
                    // 0.164.
                    for (int i = 0; i < 7; i++)
                        Ball(t, "Stud", new Vector3(-0.15f + i * 0.05f, 0.03f, 0.2f - Mathf.Abs(i - 3) * 0.012f), 0.028f, Silver);
                    // The strap is rolled 40° so it crosses the chest diagonally toward the guitar
                    // on the back.
                    Box(t, "Strap", new Vector3(0f, 0.25f, 0.185f), new Vector3(0.05f, 0.5f, 0.02f), Black, 40f);
                    // fwd is the direction the neck box's own long axis takes when rolled −35°
                    // about z. That axis turns to (sin 35°, cos 35°, 0), which is about (0.574,
                    // 0.819, 0). Offsets taken along fwd therefore stay on the neck's line.
                    Vector3 fwd = new Vector3(0.574f, 0.819f, 0f), c = new Vector3(-0.06f, 0.06f, -0.22f);
                    // Guitar parts are placed along fwd from the body centre c: the second lobe at
                    // 0.13, the neck at 0.3 and the head at 0.5. The roll of −35 on the boxes
                    // matches fwd.
                    Ball(t, "GuitarBody", c, new Vector3(0.26f, 0.3f, 0.06f), new Color(0.85f, 0.1f, 0.15f));
                    Ball(t, "GuitarBody2", c + fwd * 0.13f, new Vector3(0.2f, 0.18f, 0.06f), new Color(0.85f, 0.1f, 0.15f));
                    Box(t, "GuitarNeck", c + fwd * 0.3f, new Vector3(0.045f, 0.36f, 0.03f), new Color(0.45f, 0.28f, 0.14f), -35f);
                    Box(t, "GuitarHead", c + fwd * 0.5f, new Vector3(0.07f, 0.09f, 0.035f), Black, -35f);
                }
            },
            ["safari"] = new Outfit
            {
                main = new Color(0.78f, 0.68f, 0.45f), dark = new Color(0.4f, 0.28f, 0.15f), trim = new Color(0.5f, 0.38f, 0.2f),
                tex = "canvas", tile = 0.25f, tint = new Color(0.8f, 0.7f, 0.46f),
                extras = (t, _) =>
                {
                    // Each side gets a pocket, its flap, one binocular barrel and a belt pouch. s
                    // mirrors all four.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Box(t, "Pocket", new Vector3(0.09f * s, 0.3f, 0.172f), new Vector3(0.09f, 0.09f, 0.025f), new Color(0.72f, 0.62f, 0.4f));
                        Box(t, "Flap", new Vector3(0.09f * s, 0.35f, 0.18f), new Vector3(0.1f, 0.03f, 0.025f), new Color(0.62f, 0.52f, 0.32f));
                        // Turning 90° about x points each barrel forward. The two barrels sit 0.07
                        // apart at z 0.235, out in front of the chest.
                        Cyl(t, "Binocular", new Vector3(0.035f * s, 0.18f, 0.235f), 0.05f, 0.08f, new Color(0.12f, 0.12f, 0.14f), new Vector3(90f, 0f, 0f));
                        Box(t, "BeltPouch", new Vector3(0.15f * s, 0.03f, 0.16f), new Vector3(0.07f, 0.07f, 0.04f), Leather);
                    }
                    // The bridge box sits at x 0, between the two barrels.
                    Box(t, "BinoBridge", new Vector3(0f, 0.18f, 0.235f), new Vector3(0.03f, 0.02f, 0.04f), new Color(0.12f, 0.12f, 0.14f));
                    Box(t, "BinoStrap", new Vector3(0f, 0.33f, 0.14f), new Vector3(0.2f, 0.015f, 0.01f), Leather);
                }
            },
            ["mummy"] = new Outfit
            {
                main = new Color(0.85f, 0.8f, 0.65f), dark = new Color(0.7f, 0.65f, 0.5f), trim = new Color(0.3f, 1f, 0.45f),
                tex = "mummy_wraps", tile = 0.3f, texDark = "mummy_wraps", tileDark = 0.3f, tintDark = new Color(0.85f, 0.8f, 0.7f),
                extras = (t, _) =>
                {
                    // Each strip is first drawn in the flat strip colour. Fabric then overrides
                    // its base colour with the wrap texture at tile 1.5 and white tint. If the
                    // texture fails to load, Fabric leaves the strip in the flat colour.
                    Color strip = new Color(0.84f, 0.78f, 0.62f);
                    Fabric(Box(t, "Strip", new Vector3(0.12f, 0.05f, 0.18f), new Vector3(0.05f, 0.2f, 0.01f), strip, 15f, -10f), "mummy_wraps", 1.5f, Color.white);
                    Fabric(Box(t, "Strip", new Vector3(-0.17f, 0.2f, 0.11f), new Vector3(0.05f, 0.22f, 0.01f), strip, -20f), "mummy_wraps", 1.5f, Color.white);
                    Fabric(Box(t, "Strip", new Vector3(0.05f, 0.1f, -0.16f), new Vector3(0.05f, 0.24f, 0.01f), strip, 10f), "mummy_wraps", 1.5f, Color.white);
                    // The square amulet back is rolled 45° into a diamond, and the scarab sphere
                    // sits 0.007 in front of it.
                    Box(t, "AmuletBack", new Vector3(0f, 0.38f, 0.165f), new Vector3(0.06f, 0.07f, 0.01f), Gold, 45f);
                    Ball(t, "Scarab", new Vector3(0f, 0.38f, 0.172f), new Vector3(0.045f, 0.055f, 0.025f), new Color(0.2f, 0.9f, 0.45f));
                }
            },
            ["scuba"] = new Outfit
            {
                main = new Color(0.07f, 0.08f, 0.11f), dark = new Color(1f, 0.8f, 0.1f), trim = new Color(0.1f, 0.8f, 1f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.08f, 0.09f, 0.12f),
                extras = (t, _) =>
                {
                    // The tank is 0.42 tall centred at y 0.22, so its top is at 0.43. The
                    // 0.06-tall valve centred at 0.46 sits on it.
                    Cyl(t, "Tank", new Vector3(0f, 0.22f, -0.25f), 0.15f, 0.42f, new Color(1f, 0.82f, 0.1f));
                    Cyl(t, "Valve", new Vector3(0f, 0.46f, -0.25f), 0.05f, 0.06f, Silver);
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine hose beads along a quadratic Bézier: lerping between two lerps of
                        // the same s blends the start (0.03, 0.48, −0.24), the control (0.16,
                        // 0.58, −0.04) and the end (0.09, 0.45, 0.15). At i = 4 (s = 0.5) the bead
                        // lands at 0.25·start + 0.5·control + 0.25·end = (0.11, 0.5225, −0.0425),
                        // arching over the shoulder.
                        float s = i / 8f;
                        Vector3 p = Vector3.Lerp(Vector3.Lerp(new Vector3(0.03f, 0.48f, -0.24f), new Vector3(0.16f, 0.58f, -0.04f), s), Vector3.Lerp(new Vector3(0.16f, 0.58f, -0.04f), new Vector3(0.09f, 0.45f, 0.15f), s), s);
                        Ball(t, "Hose", p, 0.032f, Black);
                    }
                    // The weight belt box is larger than the waist so it wraps round. Two steel
                    // weights sit on its front face, mirrored across x.
                    Box(t, "WeightBelt", new Vector3(0f, 0.02f, 0.01f), new Vector3(0.45f, 0.06f, 0.42f), Black);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Weight", new Vector3(0.1f * s, 0.02f, 0.21f), new Vector3(0.06f, 0.06f, 0.03f), Steel);
                    // A glowing horizontal stripe across the chest.
                    Box(t, "Stripe", new Vector3(0f, 0.30f, 0.172f), new Vector3(0.36f, 0.025f, 0.02f), new Color(0.1f, 0.8f, 1f), 0f, 0f, true);
                }
            },
            ["space_marine"] = new Outfit
            {
                main = new Color(0.45f, 0.5f, 0.55f), dark = new Color(0.25f, 0.28f, 0.32f), trim = new Color(1f, 0.4f, 0.1f),
                tex = "camo_digital", tile = 0.35f,
                extras = (t, _) =>
                {
                    // Front and back plates and both shoulder pads share one armour colour. The
                    // pack behind is slightly darker.
                    Color armor = new Color(0.3f, 0.33f, 0.36f);
                    // The chest plate and its emblem share the same −8 pitch, so the emblem lies
                    // flat against the plate's front face.
                    Box(t, "ChestPlate", new Vector3(0f, 0.29f, 0.16f), new Vector3(0.32f, 0.22f, 0.08f), armor, 0f, -8f);
                    Box(t, "Emblem", new Vector3(0f, 0.31f, 0.2f), new Vector3(0.06f, 0.03f, 0.01f), new Color(1f, 0.45f, 0.1f), 0f, -8f, true);
                    Box(t, "BackPlate", new Vector3(0f, 0.27f, -0.16f), new Vector3(0.3f, 0.30f, 0.06f), armor);
                    Box(t, "Pack", new Vector3(0f, 0.30f, -0.22f), new Vector3(0.24f, 0.22f, 0.1f), new Color(0.22f, 0.24f, 0.27f));
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Shoulder pads are rolled by −15·s so each slopes down away from the
                        // neck, mirrored across x.
                        Box(t, "ShoulderPad", new Vector3(0.26f * s, 0.5f, 0f), new Vector3(0.15f, 0.06f, 0.2f), armor, -15f * s);
                        Cyl(t, "Exhaust", new Vector3(0.07f * s, 0.16f, -0.24f), 0.05f, 0.06f, Steel);
                    }
                }
            },
            ["hotdog"] = new Outfit
            {
                main = new Color(0.78f, 0.32f, 0.2f), dark = new Color(0.62f, 0.24f, 0.14f), trim = new Color(1f, 0.85f, 0.2f),
                extras = (t, _) =>
                {
                    // A large flattened sphere behind the torso stands in for the bun, extending
                    // well past the torso at both top and bottom.
                    Ball(t, "Bun", new Vector3(0f, 0.1f, -0.2f), new Vector3(0.56f, 0.95f, 0.26f), new Color(0.92f, 0.7f, 0.4f));
                    for (int i = 0; i < 6; i++)
                    {
                        // Six mustard dashes zigzag down the front: x and roll flip with the
                        // parity of i. Above y 0.25 the dash is pulled back by 0.25 times the
                        // excess. So i = 0 (y 0.38) sits at z 0.1675, i = 1 (y 0.31) at 0.185, and
                        // from i = 2 (y 0.24) down at 0.2.
                        float y = 0.38f - i * 0.07f;
                        Box(t, "Mustard", new Vector3(i % 2 == 0 ? -0.03f : 0.03f, y, 0.2f - Mathf.Max(0f, y - 0.25f) * 0.25f), new Vector3(0.03f, 0.09f, 0.02f), new Color(1f, 0.85f, 0.1f), i % 2 == 0 ? 50f : -50f);
                    }
                }
            },
            ["turtle"] = new Outfit
            {
                main = new Color(0.35f, 0.7f, 0.3f), dark = new Color(0.55f, 0.35f, 0.2f), trim = new Color(0.9f, 0.2f, 0.2f),
                tex = "scales", tile = 0.15f, tint = new Color(0.4f, 0.75f, 0.32f),
                extras = (t, _) =>
                {
                    // The shell and its plates share one colour. The plates use shell·0.75, which
                    // darkens the colour channels.
                    Color shell = new Color(0.42f, 0.45f, 0.18f);
                    Ball(t, "Shell", new Vector3(0f, 0.2f, -0.17f), new Vector3(0.5f, 0.6f, 0.22f), shell);
                    Ball(t, "Plate", new Vector3(0f, 0.22f, -0.275f), new Vector3(0.14f, 0.14f, 0.04f), shell * 0.75f);
                    // Five back plates in all: the centre one, then an upper and a lower pair
                    // mirrored across x.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Ball(t, "Plate", new Vector3(0.12f * s, 0.32f, -0.25f), new Vector3(0.11f, 0.11f, 0.04f), shell * 0.75f);
                        Ball(t, "Plate", new Vector3(0.12f * s, 0.11f, -0.25f), new Vector3(0.11f, 0.11f, 0.04f), shell * 0.75f);
                    }
                    Ball(t, "Plastron", new Vector3(0f, 0.18f, 0.14f), new Vector3(0.34f, 0.46f, 0.12f), new Color(0.9f, 0.78f, 0.4f));
                    // Three lines across the plastron at y 0.1, 0.2 and 0.3. z = 0.2 − |y −
                    // 0.18|·0.15 gives 0.188, 0.197 and 0.182, following the plastron's curve.
                    for (int i = 0; i < 3; i++) { float y = 0.1f + i * 0.1f; Box(t, "PlastronLine", new Vector3(0f, y, 0.2f - Mathf.Abs(y - 0.18f) * 0.15f), new Vector3(0.24f, 0.012f, 0.012f), new Color(0.6f, 0.45f, 0.2f)); }
                    // The belt is a box at the torso origin, larger than the waist so it wraps
                    // around. The buckle is pushed to the front face.
                    Box(t, "Belt", new Vector3(0f, 0f, 0f), new Vector3(0.46f, 0.05f, 0.43f), Leather);
                    Box(t, "Buckle", new Vector3(0f, 0f, 0.218f), new Vector3(0.07f, 0.06f, 0.02f), Gold);
                }
            },
            ["cow"] = new Outfit
            {
                main = new Color(0.95f, 0.94f, 0.9f), dark = new Color(0.1f, 0.08f, 0.07f), trim = new Color(1f, 0.6f, 0.7f),
                tex = "cow", tile = 0.6f,
                extras = (t, _) =>
                {
                    // The udder is a flattened pink sphere low on the front. Four teats hang below
                    // it at evenly spaced x.
                    Ball(t, "Udder", new Vector3(0f, -0.02f, 0.17f), new Vector3(0.16f, 0.11f, 0.1f), new Color(1f, 0.65f, 0.7f));
                    foreach (float tx in new[] { -0.045f, -0.015f, 0.015f, 0.045f })
                        Ball(t, "Teat", new Vector3(tx, -0.075f, 0.19f), new Vector3(0.022f, 0.05f, 0.022f), new Color(1f, 0.55f, 0.62f));
                    // The bell and its clapper sit just below the neck, with the clapper slightly
                    // lower and further forward.
                    Ball(t, "Bell", new Vector3(0f, 0.42f, 0.15f), 0.065f, Gold);
                    Ball(t, "Clapper", new Vector3(0f, 0.39f, 0.165f), 0.022f, new Color(0.3f, 0.25f, 0.1f));
                    // The tail box is pitched 30°, and the dark tuft sphere is placed at its lower
                    // end behind the body.
                    Box(t, "Tail", new Vector3(0f, -0.08f, -0.17f), new Vector3(0.025f, 0.3f, 0.025f), new Color(0.95f, 0.94f, 0.9f), 0f, 30f);
                    Ball(t, "TailTuft", new Vector3(0f, -0.21f, -0.245f), new Vector3(0.06f, 0.08f, 0.06f), new Color(0.1f, 0.08f, 0.07f));
                }
            },
            ["ugly_sweater"] = new Outfit
            {
                main = new Color(0.7f, 0.07f, 0.1f), dark = new Color(0.12f, 0.45f, 0.22f), trim = new Color(0.95f, 0.8f, 0.2f),
                tex = "ugly_sweater", tile = 0.5f,
                extras = (t, _) =>
                {
                    // The glowing nose sits furthest forward. The eyes and antlers behind it are
                    // mirrored across x.
                    Ball(t, "RudolphNose", new Vector3(0f, 0.24f, 0.205f), 0.06f, new Color(1f, 0.1f, 0.1f), true);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Ball(t, "RudolphEye", new Vector3(0.04f * s, 0.30f, 0.19f), 0.025f, Black);
                        // Antlers roll by −30·s and their tines by −70·s, so each tine angles
                        // further outward than its antler on the same side.
                        Box(t, "Antler", new Vector3(0.07f * s, 0.37f, 0.168f), new Vector3(0.02f, 0.08f, 0.015f), Leather, -30f * s);
                        Box(t, "AntlerTine", new Vector3(0.10f * s, 0.38f, 0.165f), new Vector3(0.015f, 0.04f, 0.015f), Leather, -70f * s);
                    }
                }
            },
            ["hippie"] = new Outfit
            {
                main = new Color(0.9f, 0.4f, 0.7f), dark = new Color(0.45f, 0.3f, 0.15f), trim = new Color(1f, 0.8f, 0.3f),
                tex = "tiedye", tile = 0.6f,
                extras = (t, _) =>
                {
                    // The vest panels and their fringes share one suede colour.
                    Color suede = new Color(0.62f, 0.44f, 0.26f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Box(t, "Vest", new Vector3(0.13f * s, 0.27f, 0.155f), new Vector3(0.1f, 0.3f, 0.04f), suede, -8f * s);
                        // Four fringe strands per side at x = (0.095 + 0.022i)·s, from 0.095 out
                        // to 0.161, hanging below each vest panel.
                        for (int i = 0; i < 4; i++)
                            Box(t, "Fringe", new Vector3((0.095f + i * 0.022f) * s, 0.09f, 0.16f), new Vector3(0.01f, 0.07f, 0.01f), suede);
                    }
                    for (int i = 0; i < 14; i++)
                    {
                        // Fourteen chain beads round the neck. At the front (cos a > 0) the chain
                        // both drops by up to 0.1 and pushes forward by up to 0.04, so bead 0 sits
                        // at (0, 0.36, 0.14). The back beads stay at y 0.46.
                        float a = i / 14f * Mathf.PI * 2f;
                        Ball(t, "Chain", new Vector3(Mathf.Sin(a) * 0.1f, 0.46f - Mathf.Max(0f, Mathf.Cos(a)) * 0.1f, Mathf.Cos(a) * 0.1f + Mathf.Max(0f, Mathf.Cos(a)) * 0.04f), 0.016f, Silver);
                    }
                    // A forward-facing disc with a vertical bar and two bars rolled ±40° below its
                    // centre together form the peace sign.
                    Cyl(t, "Peace", new Vector3(0f, 0.30f, 0.195f), 0.09f, 0.014f, Silver, new Vector3(90f, 0f, 0f));
                    Box(t, "PeaceV", new Vector3(0f, 0.30f, 0.204f), new Vector3(0.008f, 0.08f, 0.005f), Black);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "PeaceD", new Vector3(0.014f * s, 0.285f, 0.204f), new Vector3(0.008f, 0.042f, 0.005f), Black, 40f * s);
                    // A pink flower ball with a yellow centre 0.02 in front of it.
                    Ball(t, "Flower", new Vector3(0.13f, 0.38f, 0.17f), 0.05f, new Color(1f, 0.45f, 0.7f));
                    Ball(t, "FlowerMid", new Vector3(0.13f, 0.38f, 0.19f), 0.02f, new Color(1f, 0.9f, 0.3f));
                }
            },
            ["galaxy"] = new Outfit
            {
                main = new Color(0.15f, 0.06f, 0.3f), dark = new Color(0.08f, 0.04f, 0.15f), trim = new Color(0.6f, 0.9f, 1f),
                tex = "galaxy", tile = 0.5f,
                extras = (t, _) =>
                {
                    // The cape passes white as its colour together with the galaxy texture and its
                    // own tiling. The other galaxy parts are placed separately.
                    Cape(t, Color.white, 0.8f, "galaxy", new Vector2(1.5f, 2.5f));
                    Ball(t, "Planet", new Vector3(0.1f, 0.33f, 0.18f), 0.06f, new Color(0.75f, 0.6f, 1f));
                    // The ring is a very thin, wide cylinder around the planet. It is pitched 70°
                    // and rolled 20° so it shows as a tilted ellipse.
                    Cyl(t, "PlanetRing", new Vector3(0.1f, 0.33f, 0.18f), 0.12f, 0.006f, new Color(1f, 0.85f, 0.5f), new Vector3(70f, 0f, 20f));
                    // Five fixed star positions around the shoulders and head. They alternate
                    // white and pale cyan by index parity, and all glow.
                    Vector3[] stars = { new Vector3(0.32f, 0.52f, 0.06f), new Vector3(-0.34f, 0.40f, -0.02f), new Vector3(0.30f, 0.20f, -0.12f), new Vector3(-0.28f, 0.62f, 0.08f), new Vector3(0.05f, 0.70f, -0.20f) };
                    for (int i = 0; i < stars.Length; i++)
                        Ball(t, "Star", stars[i], 0.03f, i % 2 == 0 ? White : new Color(0.5f, 0.9f, 1f), true);
                }
            },
            ["clown"] = new Outfit
            {
                main = new Color(0.85f, 0.12f, 0.15f), dark = new Color(0.15f, 0.35f, 1f), trim = new Color(1f, 0.85f, 0.2f),
                tex = "polka_dots", tile = 0.3f,
                extras = (t, _) =>
                {
                    for (int i = 0; i < 14; i++)
                    {
                        // Fourteen white spheres round the neck make the ruffle. The front dips by
                        // at most 0.03 where cos(a) > 0, and the ring is slightly wider in x
                        // (0.14) than in z (0.13).
                        float a = i / 14f * Mathf.PI * 2f;
                        Ball(t, "Ruffle", new Vector3(Mathf.Sin(a) * 0.14f, 0.48f - Mathf.Max(0f, Mathf.Cos(a)) * 0.03f, Mathf.Cos(a) * 0.13f), 0.085f, White);
                    }
                    Color[] pom = { new Color(1f, 0.9f, 0.2f), new Color(0.2f, 0.5f, 1f), new Color(0.3f, 0.85f, 0.3f) };
                    for (int i = 0; i < 3; i++)
                    {
                        // Three pompoms down the front at y 0.33, 0.23 and 0.13. Above y 0.2 the
                        // pompom is pulled back by 0.2 times the excess, which gives z 0.179,
                        // 0.199 and 0.205.
                        float y = 0.33f - i * 0.1f;
                        Ball(t, "PomPom", new Vector3(0f, y, 0.205f - Mathf.Max(0f, y - 0.2f) * 0.2f), 0.07f, pom[i]);
                    }
                }
            },
            ["golfer"] = new Outfit
            {
                main = new Color(0.2f, 0.42f, 0.25f), dark = new Color(0.95f, 0.95f, 0.95f), trim = new Color(0.95f, 0.95f, 0.95f),
                tex = "argyle", tile = 0.3f,
                extras = (t, _) =>
                {
                    // Two collar flaps mirrored across x. Each is rolled 18·s outward and pitched
                    // −25 to lie back toward the neck.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Collar", new Vector3(0.055f * s, 0.475f, 0.1f), new Vector3(0.1f, 0.03f, 0.08f), White, 18f * s, -25f);
                    Ball(t, "GolfBall", new Vector3(0.1f, 0.34f, 0.18f), 0.04f, White);
                    // The tee is a thin red box rolled 10°, on the opposite side of the chest from
                    // the golf ball.
                    Box(t, "Tee", new Vector3(-0.1f, 0.36f, 0.175f), new Vector3(0.01f, 0.05f, 0.01f), new Color(1f, 0.3f, 0.3f), 10f);
                }
            },
            ["mobster"] = new Outfit
            {
                main = new Color(0.12f, 0.14f, 0.24f), dark = new Color(0.08f, 0.06f, 0.05f), trim = new Color(0.85f, 0.85f, 0.9f),
                tex = "pinstripe", tile = 0.6f,
                extras = (t, _) =>
                {
                    // The shirt strip sits just in front of the suit, and the tie is 0.015 further
                    // forward. The knot is pitched −25 and set back near the neck so it tucks
                    // under the collar line.
                    Box(t, "Shirt", new Vector3(0f, 0.30f, 0.175f), new Vector3(0.11f, 0.30f, 0.03f), White);
                    Box(t, "Tie", new Vector3(0f, 0.30f, 0.19f), new Vector3(0.045f, 0.26f, 0.015f), new Color(0.55f, 0.08f, 0.12f));
                    Box(t, "TieKnot", new Vector3(0f, 0.44f, 0.155f), new Vector3(0.05f, 0.04f, 0.03f), new Color(0.55f, 0.08f, 0.12f), 0f, -25f);
                    Box(t, "PocketSquare", new Vector3(0.11f, 0.36f, 0.17f), new Vector3(0.06f, 0.03f, 0.02f), White, 10f);
                    // The carnation and its leaf sit on the opposite side from the pocket square.
                    // The leaf is a flattened sphere offset slightly down and out.
                    Ball(t, "Carnation", new Vector3(-0.11f, 0.38f, 0.168f), 0.045f, new Color(0.9f, 0.1f, 0.15f));
                    Ball(t, "CarnationLeaf", new Vector3(-0.095f, 0.355f, 0.168f), new Vector3(0.03f, 0.015f, 0.01f), new Color(0.2f, 0.6f, 0.2f));
                }
            },
        };

        /// <summary>
        /// Builders here place parts exactly where their coordinates say, in the face group's
        /// space: x across, y up, z outward, with mouths near y −0.11. Dress pulls that group back
        /// 0.015 from the face anchor before calling them.
        /// </summary>
        public static readonly Dictionary<string, Face> Faces = new Dictionary<string, Face>
        {
            ["cyclops"] = new Face
            {
                build = (f, _) => { Eye(f, Vector3.zero, 0.15f, 0.1f); Mouth(f, 0.07f); }
            },
            ["three_eyes"] = new Face
            {
                build = (f, _) => { Eye(f, new Vector3(-0.1f, -0.015f, 0f), 0.085f, 0.065f); Eye(f, new Vector3(0.1f, -0.015f, 0f), 0.085f, 0.065f); Eye(f, new Vector3(0f, 0.085f, -0.01f), 0.075f, 0.055f); Mouth(f, 0.05f); }
            },
            ["bug_eyes"] = new Face
            {
                build = (f, s) => { foreach (float x in new[] { -0.12f, 0.12f }) { Ball(f, "Stalk", new Vector3(x * 0.9f, 0.1f, -0.03f), new Vector3(0.035f, 0.14f, 0.035f), s); Eye(f, new Vector3(x, 0.19f, 0.01f), 0.11f, 0.08f, true); } Mouth(f, 0.06f); }
            },
            ["googly"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.1f, 0.1f }) { Ball(f, "White", new Vector3(x, 0f, 0.005f), new Vector3(0.12f, 0.12f, 0.05f), White); Ball(f, "Pupil", new Vector3(x + UnityEngine.Random.Range(-0.02f, 0.02f), -0.02f, 0.03f), new Vector3(0.05f, 0.05f, 0.02f), Black); } Mouth(f, 0.07f); }
            },
            ["sleepy"] = new Face
            {
                build = (f, s) => { foreach (float x in new[] { -0.105f, 0.105f }) { Eye(f, new Vector3(x, 0f, 0f), 0.1f, 0.06f); Ball(f, "Lid", new Vector3(x, 0.022f, 0.012f), new Vector3(0.115f, 0.045f, 0.05f), s * 0.92f); } Mouth(f, 0.035f); }
            },
            ["angry"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.105f, 0.105f }) { Eye(f, new Vector3(x, -0.01f, 0f), 0.095f, 0.06f); Box(f, "Brow", new Vector3(x, 0.06f, 0.02f), new Vector3(0.1f, 0.022f, 0.02f), Black, x > 0 ? 20f : -20f); } Box(f, "Frown", new Vector3(0f, -0.13f, -0.01f), new Vector3(0.07f, 0.012f, 0.012f), Black); }
            },
            ["happy"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.1f, 0.1f }) { Box(f, "ArcL", new Vector3(x - 0.022f, 0.005f, 0.01f), new Vector3(0.05f, 0.016f, 0.015f), Black, 35f); Box(f, "ArcR", new Vector3(x + 0.022f, 0.005f, 0.01f), new Vector3(0.05f, 0.016f, 0.015f), Black, -35f); Ball(f, "Blush", new Vector3(x * 1.35f, -0.06f, -0.01f), new Vector3(0.06f, 0.035f, 0.02f), new Color(1f, 0.5f, 0.6f)); } Ball(f, "Smile", new Vector3(0, -0.12f, -0.005f), new Vector3(0.09f, 0.04f, 0.02f), new Color(0.35f, 0.08f, 0.12f)); }
            },
            ["fangs"] = new Face
            {
                hideDefault = false,
                build = (f, _) => { foreach (float x in new[] { -0.03f, 0.03f }) Box(f, "Fang", new Vector3(x, -0.135f, -0.015f), new Vector3(0.018f, 0.04f, 0.012f), White, x > 0 ? -8f : 8f); }
            },
            ["star_eyes"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.105f, 0.105f }) { Eye(f, new Vector3(x, 0f, 0f), 0.1f, 0.075f); Box(f, "Star", new Vector3(x, 0f, 0.025f), new Vector3(0.05f, 0.05f, 0.01f), new Color(1f, 0.9f, 0.3f), 45f, 0f, true); Box(f, "Star2", new Vector3(x, 0f, 0.026f), new Vector3(0.05f, 0.05f, 0.01f), new Color(1f, 0.9f, 0.3f), 0f, 0f, true); } Mouth(f, 0.06f); }
            },
            ["robot"] = new Face
            {
                build = (f, _) => { Box(f, "Visor", new Vector3(0f, 0f, -0.005f), new Vector3(0.3f, 0.08f, 0.04f), new Color(0.12f, 0.12f, 0.16f)); Box(f, "Scan", new Vector3(0f, 0f, 0.018f), new Vector3(0.24f, 0.022f, 0.01f), new Color(1f, 0.15f, 0.1f), 0f, 0f, true); Box(f, "Grille", new Vector3(0f, -0.125f, -0.01f), new Vector3(0.09f, 0.03f, 0.02f), new Color(0.6f, 0.62f, 0.7f)); }
            },
            ["mustache"] = new Face
            {
                hideDefault = false,
                build = (f, _) => { foreach (float x in new[] { -0.045f, 0.045f }) Ball(f, "Stache", new Vector3(x, -0.095f, -0.005f), new Vector3(0.085f, 0.03f, 0.03f), new Color(0.3f, 0.18f, 0.08f)); }
            },
        };

        /// <summary>
        /// Texture cache keyed by name, shared by every call. It also stores the null result of a
        /// failed load; OutfitTexture does not reuse such a stored null and loads the name again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Static field initializers run before this body, so Outfits and Faces already hold their
        /// declared entries here. Assigning through the indexer means an extended entry with a key
        /// already in use replaces the declared one instead of throwing.
        /// </summary>
        static CosmeticDresser()
        {
            // Merge the extended wardrobe so the whole roster flows through the one dresser.
            foreach (var kv in NewOutfits()) Outfits[kv.Key] = kv.Value;
            foreach (var kv in NewFaces())
            {
                // The entry's own builder is copied into a local before the field is replaced, so
                // the wrapper calls the original code. Reading kv.Value.build inside the lambda
                // instead would make the wrapper call itself without end. Each iteration gets a
                // fresh local, so each wrapper captures its own builder.
                Action<Transform, Color> build = kv.Value.build;
                kv.Value.build = (f, s) =>      // extended face parts are lifted onto the face surface
                {
                    // New parts are appended after the group's existing children, so the child
                    // count taken before the build marks where this face's parts start.
                    // LiftOntoFace then moves only those parts.
                    int first = f.childCount;
                    build(f, s);
                    LiftOntoFace(f, first);
                };
                // The same Face object is stored with the wrapped builder in place; its
                // hideDefault value is untouched.
                Faces[kv.Key] = kv.Value;
            }
        }

        // The chest group's parent is the torso mesh — one call reaches that.
        static Transform Torso(Transform group) => group.parent;

        // A named body part (legs, lower arms...), searched from the torso's parent so outfit
        // sections that belong on a limb can track it.
        static Transform Part(Transform group, string n)
        {
            // The search starts from the torso's parent when it has one, so siblings of the torso
            // such as limbs can be found.
            Transform t = Torso(group);
            // When the group has no parent the result is null. That null then passes through On,
            // which returns null, so the caller's if check skips gear for a limb it could not
            // find.
            return t != null ? Find(t.parent != null ? t.parent : t, n) : null;
        }

        // ---- Build helpers ----------------------------------------------------------
        static GameObject Ball(Transform p, string n, Vector3 pos, Vector3 size, Color c, bool glow)
            => Make(PrimitiveType.Sphere, p, n, pos, size, c, glow);

        // An anchor parented to a body part, so gear rides along as that part moves.
        static Transform On(Transform part)
        {
            // A null part gives a null anchor, which every caller checks (Tail returns early), so
            // this is how missing body parts are tolerated.
            if (part == null) return null;
            // The COS_ name means the next Dress call destroys the anchor along with everything
            // built under it.
            Transform t = new GameObject(Tag + "Root").transform;
            // Passing false keeps the anchor's local position at zero, so it sits on the part's
            // origin, and anything built under it is positioned relative to that part.
            t.SetParent(part, false);
            return t;
        }
        static GameObject Rot(GameObject go, Vector3 euler)
        {
            // Replaces whatever rotation the object was created with. It is used mostly on
            // spheres, whose Ball helpers take no angle, and returning the object lets it wrap a
            // Ball or Box call inline.
            go.transform.localRotation = Quaternion.Euler(euler);
            return go;
        }
        static void Tail(Transform hg, Vector3 start, Vector3 dir, int n, float d0, float d1,
                         Color a, Color b, Vector3 bend, float step = 0.06f)
        {
            // Callers pass On(hips), so a missing hips transform ends up here as null and the
            // whole tail is skipped.
            if (hg == null) return;
            // Short overlapping sphere segments fuse into a gently tapering, bending tube.
            Vector3 at = start;
            for (int i = 0; i < n; i++)
            {
                // s = i/(n − 1) runs from 0 to 1 across the segments, so the diameter tapers from
                // d0 at the root to d1 at the tip. With n = 1 the division is avoided and the
                // single segment uses d0.
                float s = n > 1 ? i / (n - 1f) : 0f;
                // (i / 2) uses integer division, so colours come in pairs: segments 0 and 1 use a,
                // 2 and 3 use b, 4 and 5 use a again. Tiger passes two different colours and gets
                // bands two segments long. The other tails pass the same colour twice.
                Ball(hg, "Tail", at, Mathf.Lerp(d0, d1, s), ((i / 2) % 2 == 0) ? a : b, false);
                // The bend is added and the result renormalised before every step, so the tube
                // curls steadily and each step moves exactly step units. For the tiger, (0, −0.6,
                // −1) plus (0, 0.22, 0) gives (0, −0.38, −1), about (0, −0.355, −0.935) once
                // normalised, and the second segment is placed 0.05 along that from the start.
                dir = (dir + bend).normalized;
                at += dir * step;
            }
        }
        // A seven-segment digit built from boxes.
        static void Digit(Transform t, int d, Vector3 c, float h, Color col, float z)
        {
            // segs[d] lists the lit segments for digit d: a top, b upper right, c lower right, d
            // bottom, e lower left, f upper left (reached through the default case) and g middle.
            // d must be 0 to 9 to index this table; for example 1 lights only b and c.
            string[] segs = { "abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgedc", "abc", "abcdefg", "abcdfg" };
            // Width and bar thickness scale with height. For the hockey number's h = 0.15, w =
            // 0.0825 and th = 0.024, so the top bar sits 0.075 above the centre and each side bar
            // is 0.075 tall, centred 0.0375 above or below it.
            float w = h * 0.55f, th = h * 0.16f;
            foreach (char ch in segs[d])
            {
                Vector3 off, size;
                switch (ch)
                {
                    case 'a': off = new Vector3(0, h / 2f, 0); size = new Vector3(w, th, 0.012f); break;
                    case 'g': off = new Vector3(0, 0, 0); size = new Vector3(w, th, 0.012f); break;
                    case 'd': off = new Vector3(0, -h / 2f, 0); size = new Vector3(w, th, 0.012f); break;
                    case 'b': off = new Vector3(w / 2f, h / 4f, 0); size = new Vector3(th, h / 2f, 0.012f); break;
                    case 'c': off = new Vector3(w / 2f, -h / 4f, 0); size = new Vector3(th, h / 2f, 0.012f); break;
                    case 'e': off = new Vector3(-w / 2f, -h / 4f, 0); size = new Vector3(th, h / 2f, 0.012f); break;
                    default: off = new Vector3(-w / 2f, h / 4f, 0); size = new Vector3(th, h / 2f, 0.012f); break;
                }
                // Each segment is an axis-aligned box 0.012 deep at c plus its offset, pushed
                // forward by z.
                Box(t, "Digit", c + off + new Vector3(0, 0, z), size, col);
            }
        }

        // A ring of spheres tracing a collar around the neck, alternating two colours and
        // dipping at the front by zFront.
        static void Collar(Transform t, int n, float r, float y, float d, Color a, Color b,
                           float zFront = 0f)
        {
            // n spheres evenly spaced round the neck, alternating a and b by index parity. The
            // ring is squashed to 0.92 of r in z, and y drops by zFront·cos(angle) on the front
            // half only, because Max clamps the back half to zero.
            for (int i = 0; i < n; i++)
            {
                float ang = (i / (float)n) * Mathf.PI * 2f;
                // For the bee (n 12, r 0.13, y 0.48, zFront 0.04), bead 0 sits at (0, 0.44,
                // 0.1196). Bead 3 is at the side at (0.13, 0.48, about 0), and bead 6 is at the
                // back at (0, 0.48, −0.1196).
                Ball(t, "Collar", new Vector3(Mathf.Sin(ang) * r,
                         y - Mathf.Max(0f, Mathf.Cos(ang)) * zFront,
                         Mathf.Cos(ang) * r * 0.92f), d, (i % 2 == 0) ? a : b, false);
            }
        }

        // Spinal fin up the back: n spikes between y0 and y1, largest just above the middle.
        static void Spine(Transform t, Color c, int n, float y0, float y1, float size,
                          float z = -0.165f, float roll = 45f)
        {
            // k = i/(n − 1), so n must be at least 2; with n = 1 this becomes 0/0.
            for (int i = 0; i < n; i++)
            {
                float k = i / (n - 1f);
                // y runs from y0 to y1. Dino passes 0.6 then 0.02, so the first spike is the top
                // one.
                float y = Mathf.Lerp(y0, y1, k);
                // The size peaks where k = 0.35 and falls off linearly on both sides. For dino's
                // size 0.09, the first spike is 0.09·(1 − 0.1575) ≈ 0.076, the peak is 0.09 and
                // the last spike is 0.09·(1 − 0.2925) ≈ 0.064.
                float s = size * (1f - 0.45f * Mathf.Abs(k - 0.35f));
                // The depth bows back by up to 0.03 at k = 0.5, following the curve of the back.
                float sz = z - 0.03f * Mathf.Sin(k * Mathf.PI);
                // roll is passed in Box's pitch position, so each thin square turns about x and
                // shows a corner. The centre is moved a further 0.3·s back, so larger spikes stand
                // further off the back.
                Box(t, "Spike", new Vector3(0f, y, sz - s * 0.3f), new Vector3(0.025f, s, s), c, 0f, roll);
            }
        }

        // ---- Building on the round head/face -------------------------------------------
        // The face is modelled as a few ellipsoids (main egg, lower oval, cheek pads) so face
        // parts can be pushed forward until they rest on it instead of sinking into the head.

        /// Forward height of the model's surface at (x, y), relative to the group's centre.
        static float FaceSurfaceZ(float x, float y)
        {
            // Returns the forward (+z) surface of an ellipsoid centred at (cx, cy, cz) with radii
            // rx, ry, rz at the point (x, y). Outside its footprint r2 is not positive, and −1 is
            // returned; that lies behind every real surface here, so the Max calls below ignore
            // it.
            float Ell(float cx, float cy, float cz, float rx, float ry, float rz)
            {
                float r2 = 1f - Mathf.Pow((x - cx) / rx, 2) - Mathf.Pow((y - cy) / ry, 2);
                return r2 > 0f ? cz + rz * Mathf.Sqrt(r2) : -1f;
            }
            // The surface is the frontmost of the four shapes. At (0, 0) the main egg gives −0.24
            // + 0.24 = 0 and wins, since the lower oval's footprint does not reach y 0 and the
            // cheeks give about −0.014. At the cheek centre (0.105, 0) the egg gives about −0.020,
            // but the cheek gives −0.028 + 0.047 = 0.019 and wins.
            float z = Mathf.Max(Ell(0f, 0f, -0.24f, 0.26f, 0.25f, 0.24f),      // main egg
                      Mathf.Max(Ell(0f, -0.13f, -0.205f, 0.17f, 0.11f, 0.17f), // lower, slimmer oval
                      Mathf.Max(Ell(0.105f, 0f, -0.028f, 0.11f, 0.066f, 0.047f), // R cheek
                                Ell(-0.105f, 0f, -0.028f, 0.11f, 0.066f, 0.047f)))); // L cheek
            // So the two example points come out at 0.015 and about 0.034.
            return z + 0.015f;                              // just above the face plane
        }

        /// Pushes the parts added since `first` forward so they rest on the face. Parts above
        /// the mouth line share one lift and parts below share another, so each group keeps
        /// its layout; both lifts are capped.
        static void LiftOntoFace(Transform f, int first)
        {
            // upper and lower collect the largest push needed in each group. Starting at 0 means
            // parts already in front of the surface are never pulled back.
            float upper = 0f, lower = 0f;
            for (int i = first; i < f.childCount; i++)
            {
                Transform ch = f.GetChild(i);
                Vector3 p = ch.localPosition;
                // need is how far forward a part's centre must move to sit on the surface, plus a
                // quarter of its depth, with the depth capped at 0.06. For beady_eyes' Bead at
                // (0.08, 0, 0) with depth 0.02, the surface there is about 0.0328, so need ≈
                // 0.0328 + 0.005 − 0 ≈ 0.038.
                float need = FaceSurfaceZ(p.x, p.y) + Mathf.Min(ch.localScale.z, 0.06f) * 0.25f - p.z;
                // The split at y −0.065 separates eye-level parts from mouth-level ones (mouths
                // sit near −0.1). Each group takes the largest need of its members, so all parts
                // in a group move by the same amount and keep their relative depths.
                if (p.y > -0.065f) upper = Mathf.Max(upper, need);
                else lower = Mathf.Max(lower, need);
            }
            // Both lifts are clamped to the range 0 to 0.05, so a part far behind the surface
            // still moves at most 0.05.
            upper = Mathf.Clamp(upper, 0f, 0.05f);
            lower = Mathf.Clamp(lower, 0f, 0.05f);
            for (int i = first; i < f.childCount; i++)
            {
                Transform ch = f.GetChild(i);
                // The same y test picks the group again here, so each part moves by the lift
                // computed for its own group.
                ch.localPosition += new Vector3(0f, 0f, ch.localPosition.y > -0.065f ? upper : lower);
            }
        }

        // Extended wardrobe, merged into Outfits by the static constructor.
        static Dictionary<string, Outfit> NewOutfits() => new Dictionary<string, Outfit>
        {
            ["karate"] = new Outfit
            {   // crisp white gi, black obi knotted at the front
                main = new Color(0.97f, 0.97f, 1f), dark = new Color(0.92f, 0.9f, 0.86f), trim = new Color(0.04f, 0.04f, 0.07f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.98f, 0.98f, 0.97f),
                extras = (t, _) =>
                {
                    // Lapels are mirrored across x, each rolled −28·s so they meet in a V, and
                    // pitched −8 to lie against the chest.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Lapel", new Vector3(0.05f * s, 0.33f, 0.178f), new Vector3(0.05f, 0.3f, 0.02f),
                            new Color(0.88f, 0.88f, 0.9f), -28f * s, -8f);
                    // The belt box (0.41 × 0.39) wraps the waist, with its front face at 0.012 +
                    // 0.195 = 0.207. The knot, 0.055 across and centred at z 0.222, stands out
                    // from it.
                    Box(t, "Belt", new Vector3(0f, 0.06f, 0.012f), new Vector3(0.41f, 0.055f, 0.39f), Black);
                    Ball(t, "Knot", new Vector3(0f, 0.06f, 0.222f), 0.055f, Black);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "BeltTail", new Vector3(0.03f * s, -0.03f, 0.222f), new Vector3(0.035f, 0.15f, 0.015f), Black, 12f * s);
                    // An emblem disc pitched 80°, so it nearly faces forward, on the opposite
                    // chest side from the knot's tails.
                    Cyl(t, "Emblem", new Vector3(-0.11f, 0.33f, 0.172f), 0.06f, 0.012f, Red, new Vector3(80f, 0f, 0f));
                }
            },
            ["sailor"] = new Outfit
            {   // white top with big navy sailor collar, red scarf knot
                main = White, dark = Navy, trim = White, tex = "breton", tile = 0.3f,
                extras = (t, _) =>
                {
                    // The collar flap hangs behind at z −0.135, 0.02 deep and pitched −12, so its
                    // back face is at −0.145.
                    Box(t, "SailorCollar", new Vector3(0f, 0.40f, -0.135f), new Vector3(0.34f, 0.20f, 0.02f), Navy, 0f, -12f);
                    // Stripes centred at z −0.15 with depth 0.01 span −0.155 to −0.145 and so sit
                    // on the collar's back face. They share its −12 pitch.
                    foreach (float y in new[] { 0.33f, 0.35f })
                        Box(t, "CollarStripe", new Vector3(0f, y, -0.15f), new Vector3(0.3f, 0.01f, 0.01f), White, 0f, -12f);
                    // Two navy strips rolled ±32 and pitched −18 form the V of the collar at the
                    // front.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "CollarV", new Vector3(0.065f * s, 0.41f, 0.16f), new Vector3(0.05f, 0.16f, 0.02f),
                            Navy, 32f * s, -18f);
                    Box(t, "Kerchief", new Vector3(0f, 0.33f, 0.19f), new Vector3(0.08f, 0.08f, 0.02f), Red, 45f, -6f);
                    Ball(t, "KerchiefKnot", new Vector3(0f, 0.39f, 0.18f), 0.045f, Red);
                }
            },
            ["farmer"] = new Outfit
            {   // red gingham shirt, denim bib overalls with straps, hanky
                main = new Color(0.9f, 0.3f, 0.3f), dark = new Color(0.4f, 0.25f, 0.12f), trim = new Color(1f, 0.85f, 0.3f),
                tex = "gingham", tile = 0.25f,
                extras = (t, _) =>
                {
                    // The bib, waist band and straps are all built in the denim colour and then
                    // given the denim texture through Fabric. The bib pocket is left flat at 0.8
                    // times that colour.
                    Color denim = new Color(0.25f, 0.38f, 0.62f);
                    Fabric(Box(t, "Bib", new Vector3(0f, 0.17f, 0.192f), new Vector3(0.27f, 0.28f, 0.03f), denim), "denim", 1.5f, Color.white);
                    Fabric(Box(t, "Waist", new Vector3(0f, 0.02f, 0.012f), new Vector3(0.41f, 0.13f, 0.39f), denim), "denim", 1.5f, Color.white);
                    Box(t, "BibPocket", new Vector3(0f, 0.18f, 0.21f), new Vector3(0.12f, 0.09f, 0.01f), denim * 0.8f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Fabric(Box(t, "Strap", new Vector3(0.09f * s, 0.37f, 0.172f), new Vector3(0.045f, 0.22f, 0.02f), denim, 0f, -10f), "denim", 1.5f, Color.white);
                        Fabric(Box(t, "StrapBack", new Vector3(0.07f * s, 0.30f, -0.158f), new Vector3(0.045f, 0.36f, 0.02f), denim, -12f * s), "denim", 1.5f, Color.white);
                        Ball(t, "Button", new Vector3(0.09f * s, 0.29f, 0.212f), 0.028f, Gold);
                    }
                    // A red handkerchief poking out at the hip on one side.
                    Box(t, "Hanky", new Vector3(0.17f, -0f, 0.13f), new Vector3(0.06f, 0.08f, 0.01f), Red);
                }
            },
            ["cozy_sweater"] = new Outfit
            {   // cream cable knit with turtleneck, small heart, knit hem
                main = new Color(0.9f, 0.82f, 0.65f), dark = new Color(0.45f, 0.3f, 0.2f), trim = new Color(0.85f, 0.3f, 0.3f),
                tex = "knit_cable", tile = 0.35f, tint = new Color(0.92f, 0.84f, 0.66f),
                extras = (t, _) =>
                {
                    // The turtleneck cylinder gets the cable knit texture at tile 1, with a tint
                    // equal to its own flat colour, so it matches the suit panels.
                    Fabric(Cyl(t, "Turtleneck", new Vector3(0f, 0.50f, 0f), 0.2f, 0.1f, new Color(0.92f, 0.84f, 0.66f)), "knit_cable", 1f, new Color(0.92f, 0.84f, 0.66f));
                    // Two overlapping balls form the top lobes of the heart, and a 45°-rolled
                    // square below them forms the point.
                    foreach (float s in new[] { -1f, 1f })
                        Ball(t, "Heart", new Vector3(0.016f * s, 0.31f, 0.183f), 0.038f, new Color(0.85f, 0.2f, 0.25f));
                    Box(t, "HeartTip", new Vector3(0f, 0.295f, 0.18f), new Vector3(0.036f, 0.036f, 0.02f),
                        new Color(0.85f, 0.2f, 0.25f), 45f);
                    // The hem band wraps the waist with the same knit texture at a denser tile of
                    // 0.6.
                    Fabric(Box(t, "Hem", new Vector3(0f, 0f, 0.012f), new Vector3(0.41f, 0.06f, 0.39f), new Color(0.85f, 0.76f, 0.6f)), "knit_cable", 0.6f, new Color(0.85f, 0.76f, 0.6f));
                }
            },
            ["lifeguard"] = new Outfit
            {   // red swimsuit, white cross, orange rescue can across back, whistle, sash
                main = new Color(0.9f, 0.12f, 0.12f), dark = new Color(1f, 0.85f, 0.2f), trim = White,
                tex = "fabric", tile = 0.2f, tint = new Color(0.92f, 0.13f, 0.13f),
                extras = (t, _) =>
                {
                    // Two crossed boxes at the same centre form a cross.
                    Box(t, "CrossH", new Vector3(0.08f, 0.32f, 0.178f), new Vector3(0.1f, 0.03f, 0.02f), White);
                    Box(t, "CrossV", new Vector3(0.08f, 0.32f, 0.178f), new Vector3(0.03f, 0.1f, 0.02f), White);
                    // Front and back straps use mirrored rolls of −40 and +40.
                    Box(t, "Strap", new Vector3(-0.02f, 0.25f, 0.19f), new Vector3(0.04f, 0.56f, 0.02f), Black, -40f);
                    Box(t, "StrapBack", new Vector3(-0.02f, 0.25f, -0.16f), new Vector3(0.04f, 0.56f, 0.02f), Black, 40f);
                    // The rescue can and its stripe share the 40° roll. The stripe is 0.004 wider
                    // and sits on the can's back face (−0.22 − 0.04 = −0.26).
                    Box(t, "RescueCan", new Vector3(0f, 0.20f, -0.22f), new Vector3(0.12f, 0.42f, 0.08f), new Color(1f, 0.5f, 0.1f), 40f);
                    Box(t, "CanStripe", new Vector3(0f, 0.2f, -0.262f), new Vector3(0.124f, 0.04f, 0.01f), White, 40f);
                    Cyl(t, "Whistle", new Vector3(-0.08f, 0.38f, 0.19f), 0.03f, 0.06f, Silver, new Vector3(0f, 0f, 90f));
                }
            },
            ["hockey"] = new Outfit
            {   // red team jersey with black stripes, number 24, shoulder pad wings
                main = Red, dark = Black, trim = White,
                tex = "hockey_stripes", tile = 0.7f,
                extras = (t, _) =>
                {
                    // Large flattened spheres over each shoulder, mirrored across x.
                    foreach (float s in new[] { -1f, 1f })
                        Ball(t, "ShoulderPad", new Vector3(0.2f * s, 0.45f, 0f), new Vector3(0.22f, 0.13f, 0.26f), new Color(0.8f, 0.08f, 0.15f));
                    Box(t, "Laces", new Vector3(0f, 0.44f, 0.15f), new Vector3(0.07f, 0.07f, 0.02f), White, 0f, -25f);
                    // Two digits 0.15 tall on the back (z −0.165), centres 0.12 apart. The final 0
                    // adds no extra depth.
                    Digit(t, 4, new Vector3(-0.06f, 0.27f, -0.165f), 0.15f, White, 0f);
                    Digit(t, 2, new Vector3(0.06f, 0.27f, -0.165f), 0.15f, White, 0f);
                    // A navy crest disc pitched 85° with a white 45° square just in front of it.
                    Cyl(t, "Crest", new Vector3(0f, 0.30f, 0.185f), 0.10f, 0.012f, Navy, new Vector3(85f, 0f, 0f));
                    Box(t, "CrestStar", new Vector3(0f, 0.3f, 0.192f), new Vector3(0.045f, 0.045f, 0.01f), White, 45f);
                }
            },
            ["dalmatian"] = new Outfit
            {   // black spots on white + red collar, little spotted tail
                main = White, dark = Black, trim = Red,
                tex = "dalmatian", tile = 0.45f,
                extras = (t, h) =>
                {
                    // A red cylinder round the neck serves as the collar, with a thin gold disc
                    // pitched 75° below it as the tag.
                    Cyl(t, "DogCollar", new Vector3(0f, 0.49f, 0.01f), 0.2f, 0.04f, Red);
                    Cyl(t, "DogTag", new Vector3(0f, 0.43f, 0.125f), 0.055f, 0.01f, Gold, new Vector3(75f, 0f, 0f));
                    // The tail is anchored to the hips so it follows them. A missing hips
                    // transform makes anchor null, Tail then returns, and the if check skips the
                    // tip.
                    Transform anchor = On(h);
                    // Five white segments starting behind the seat, heading up and back, with an
                    // upward bend on each step so the tail curls up.
                    Tail(anchor, new Vector3(0f, 0.02f, -0.16f), new Vector3(0f, 0.6f, -1f), 5, 0.05f, 0.035f, White, White, new Vector3(0f, 0.25f, 0f), 0.06f);
                    if (anchor) Ball(anchor, "TailTip", new Vector3(0f, 0.25f, -0.33f), 0.04f, Black);
                }
            },
            ["candy_cane"] = new Outfit
            {   // white/red peppermint chest swirl, circling tube, red bow
                main = White, dark = Red, trim = new Color(0.2f, 0.7f, 0.3f),
                tex = "candy_cane", tile = 0.35f,
                extras = (t, _) =>
                {
                    // Three peppermint discs down the front at y 0.36, 0.26 and 0.16. The lowest
                    // is pushed 0.01 further forward.
                    for (int i = 0; i < 3; i++)
                    {
                        float y = 0.36f - i * 0.10f;
                        Cyl(t, "Mint", new Vector3(0f, y, 0.19f + (i == 2 ? 0.01f : 0f)), 0.06f, 0.015f, White, new Vector3(80f, 0f, 0f));
                        // Each swirl bar sits 0.009 in front of its disc and is rolled 45 + 30i
                        // degrees, so each mint's stripe points a different way.
                        Box(t, "MintSwirl", new Vector3(0f, y, 0.199f + (i == 2 ? 0.01f : 0f)), new Vector3(0.05f, 0.012f, 0.004f), Red, 45f + i * 30f);
                    }
                    // The bow is green instead of the suit red.
                    Bowtie(t, new Color(0.2f, 0.7f, 0.3f));
                }
            },
            ["watermelon"] = new Outfit
            {   // red flesh with green rind bands at the waist and neck
                main = new Color(1f, 0.3f, 0.38f), dark = new Color(0.15f, 0.55f, 0.2f), trim = new Color(0.4f, 0.85f, 0.3f),
                tex = "watermelon", tile = 0.35f,
                extras = (t, _) =>
                {
                    // Stacked cylinders slightly wider than the waist make the rind band: pale
                    // over green. A narrower pair does the same at the neck.
                    Cyl(t, "RindWhite", new Vector3(0f, 0.02f, 0.012f), 0.42f, 0.06f, new Color(0.88f, 0.97f, 0.78f));
                    Cyl(t, "Rind", new Vector3(0f, -0.03f, 0.012f), 0.43f, 0.05f, new Color(0.15f, 0.55f, 0.2f));
                    Cyl(t, "NeckWhite", new Vector3(0f, 0.47f, 0f), 0.22f, 0.04f, new Color(0.88f, 0.97f, 0.78f));
                    Cyl(t, "NeckRind", new Vector3(0f, 0.50f, 0f), 0.23f, 0.03f, new Color(0.15f, 0.55f, 0.2f));
                }
            },
            ["strawberry"] = new Outfit
            {   // whole berry, leafy green cap
                main = Red, dark = new Color(0.2f, 0.55f, 0.2f), trim = new Color(0.3f, 0.8f, 0.3f),
                tex = "strawberry", tile = 0.3f,
                extras = (t, _) =>
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight leaves 45° apart. The offset (0, 0.47, 0.15) is spun about y by a
                        // to go round the neck. Rot then sets the same yaw with a −25 pitch, so
                        // each leaf points outward from where it sits.
                        float a = i / 8f * 360f;
                        Rot(Ball(t, "Leaf", Quaternion.Euler(0, a, 0) * new Vector3(0f, 0.47f, 0.15f),
                            new Vector3(0.09f, 0.025f, 0.16f), new Color(0.25f, 0.65f, 0.25f)), new Vector3(-25f, a, 0f));
                    }
                    // The stem is a flat cylinder at the top of the torso, inside the ring of
                    // leaves.
                    Cyl(t, "Stem", new Vector3(0f, 0.50f, 0f), 0.19f, 0.04f, new Color(0.2f, 0.5f, 0.2f));
                }
            },
            ["banana"] = new Outfit
            {   // yellow skin peeled back in four strips over cream flesh, brown tip at the hips
                main = new Color(1f, 0.85f, 0.25f), dark = new Color(0.45f, 0.3f, 0.1f), trim = new Color(1f, 0.95f, 0.5f),
                tex = "banana", tile = 0.5f,
                extras = (t, h) =>
                {
                    Color peel = new Color(1f, 0.88f, 0.3f);
                    Color flesh = new Color(1f, 0.96f, 0.75f);
                    for (int i = 0; i < 4; i++)
                    {
                        // Four strips at 45, 135, 225 and 315 degrees, each spun round y like the
                        // strawberry leaves.
                        float a = 45f + i * 90f;       // one peel strip per quarter
                        // Rot replaces the box's orientation with a −28 pitch and yaw a, so each
                        // strip peels outward from its side.
                        Rot(Box(t, "Peel", Quaternion.Euler(0, a, 0) * new Vector3(0f, 0.36f, 0.2f), new Vector3(0.13f, 0.3f, 0.02f), peel), new Vector3(-28f, a, 0));
                        // The inner flesh layer is slightly smaller and 0.012 nearer the centre,
                        // so it shows inside each peeled strip.
                        Rot(Box(t, "PeelInner", Quaternion.Euler(0, a, 0) * new Vector3(0f, 0.36f, 0.188f), new Vector3(0.11f, 0.27f, 0.01f), flesh), new Vector3(-28f, a, 0));
                    }
                    // The brown tip hangs just below the hips origin, on an anchor that follows
                    // the hips.
                    Transform tip = On(h);
                    if (tip) Ball(tip, "Tip", new Vector3(0f, -0.06f, 0f), new Vector3(0.1f, 0.06f, 0.1f), new Color(0.35f, 0.22f, 0.08f));
                }
            },
            ["zebra"] = new Outfit
            {   // white coat with black stripes, striped mane, black tail tuft
                main = White, dark = Black, trim = White,
                tex = "zebra", tile = 0.5f,
                extras = (t, h) =>
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight mane tufts from y 0.58 down to 0.12 (s = i/7), bowing back by up
                        // to 0.04 at the middle. Colours alternate black and white by index
                        // parity.
                        float s = i / 7f;
                        Box(t, "Mane", new Vector3(0f, Mathf.Lerp(0.58f, 0.12f, s), -0.17f - 0.04f * Mathf.Sin(s * Mathf.PI)),
                            new Vector3(0.03f, 0.07f, 0.07f), i % 2 == 0 ? Black : White);
                    }
                    // White tail with a black tuft, sweeping down off the seat.
                    Transform hg = On(h);
                    // Four white segments heading down and back with a downward bend. The black
                    // tuft is placed separately near the tip on the same anchor.
                    Tail(hg, new Vector3(0f, 0.02f, -0.16f), new Vector3(0f, -0.4f, -1f), 4, 0.035f, 0.03f, White, White, new Vector3(0f, -0.3f, 0f), 0.06f);
                    if (hg) Ball(hg, "TailTuft", new Vector3(0f, -0.12f, -0.30f), new Vector3(0.06f, 0.10f, 0.06f), Black);
                }
            },
            ["giraffe"] = new Outfit
            {   // tawny with brown spots, mane down the back, tufted tail
                main = new Color(0.95f, 0.85f, 0.6f), dark = new Color(0.4f, 0.25f, 0.12f), trim = new Color(0.9f, 0.5f, 0.15f),
                tex = "giraffe", tile = 0.5f,
                extras = (t, h) =>
                {
                    for (int i = 0; i < 8; i++)
                    {
                        float s = i / 7f;
                        // Same mane curve as the zebra, starting a little higher and in one brown
                        // colour.
                        Box(t, "Mane", new Vector3(0f, Mathf.Lerp(0.6f, 0.15f, s), -0.17f - 0.04f * Mathf.Sin(s * Mathf.PI)),
                            new Vector3(0.03f, 0.065f, 0.06f), new Color(0.55f, 0.3f, 0.12f));
                    }
                    Transform hg = On(h);
                    // Both colour arguments are the same, so the tail is a single colour. The dark
                    // tuft is added at the end.
                    Tail(hg, new Vector3(0f, 0.02f, -0.16f), new Vector3(0f, -0.4f, -1f), 4, 0.03f, 0.025f,
                        new Color(0.95f, 0.85f, 0.6f), new Color(0.95f, 0.85f, 0.6f), new Vector3(0f, -0.3f, 0f), 0.06f);
                    if (hg) Ball(hg, "TailTuft", new Vector3(0f, -0.12f, -0.30f), new Vector3(0.05f, 0.09f, 0.05f), new Color(0.3f, 0.18f, 0.08f));
                }
            },
            ["penguin"] = new Outfit
            {   // black body, white belly, orange bib, short tail
                main = new Color(0.1f, 0.1f, 0.13f), dark = new Color(1f, 0.55f, 0.1f), trim = White,
                tex = "fabric", tile = 0.2f, tint = new Color(0.12f, 0.12f, 0.15f),
                extras = (t, h) =>
                {
                    // A white flattened sphere over the front for the belly and a small yellow one
                    // for the bib at the neck.
                    Ball(t, "Belly", new Vector3(0f, 0.18f, 0.115f), new Vector3(0.3f, 0.52f, 0.17f), White);
                    Ball(t, "Bib", new Vector3(0f, 0.42f, 0.12f), new Vector3(0.2f, 0.07f, 0.07f), new Color(1f, 0.8f, 0.3f));
                    Transform tp = On(h);
                    // The tail is a flat box on the hips anchor, pitched 30° so it angles down
                    // behind the seat.
                    if (tp) Rot(Box(tp, "PenguinTail", new Vector3(0f, -0.02f, -0.17f),
                        new Vector3(0.15f, 0.04f, 0.10f), new Color(0.1f, 0.1f, 0.13f)), new Vector3(30f, 0, 0));
                }
            },
            ["gingerbread"] = new Outfit
            {   // gumdrop buttons + white icing zigzags at the waist and neck
                main = new Color(0.65f, 0.38f, 0.17f), dark = new Color(0.45f, 0.25f, 0.1f), trim = White,
                tex = "gingerbread", tile = 0.4f,
                extras = (t, _) =>
                {
                    Color[] drops = { new Color(0.9f, 0.15f, 0.2f), new Color(0.2f, 0.75f, 0.3f), new Color(1f, 0.85f, 0.2f) };
                    // Three gumdrops down the front at y 0.36, 0.26 and 0.16. The lowest is pushed
                    // 0.012 further forward.
                    for (int i = 0; i < 3; i++)
                        Ball(t, "Gumdrop", new Vector3(0f, 0.36f - i * 0.10f, 0.192f + (i == 2 ? 0.012f : 0f)),
                            0.05f, drops[i]);
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine icing dashes at x −0.16 to 0.16 in steps of 0.04, alternating ±40°
                        // roll into a zigzag. Waist dashes sit at z = 0.205 − |x|·0.3, so the ends
                        // are at 0.157. The neck row uses 0.7·x and also pitches −30.
                        float x = -0.16f + i * 0.04f;
                        Box(t, "Icing", new Vector3(x, 0f, 0.205f - Mathf.Abs(x) * 0.3f),
                            new Vector3(0.05f, 0.012f, 0.012f), White, i % 2 == 0 ? 40f : -40f);
                        Box(t, "IcingTop", new Vector3(x * 0.7f, 0.46f, 0.120f - Mathf.Abs(x) * 0.2f),
                            new Vector3(0.04f, 0.010f, 0.010f), White, i % 2 == 0 ? 40f : -40f, -30f);
                    }
                }
            },
            ["bee"] = new Outfit
            {   // black/gold bee coat, fuzzy collar, wings on the back, stinger at the hips
                main = new Color(1f, 0.8f, 0.1f), dark = Black, trim = new Color(1f, 0.85f, 0.2f),
                tex = "bee_stripes", tile = 0.4f,
                extras = (t, h) =>
                {
                    Color wing = new Color(0.85f, 0.95f, 1f);
                    foreach (float s in new[] { -1f, 1f })
                    {   // wings straight off the shoulders
                        // Rot replaces each wing's rotation with a yaw of −25·s and a roll of
                        // −30·s for the upper wing or +35·s for the lower, so the pairs fan out
                        // mirrored across x.
                        Rot(Ball(t, "Wing", new Vector3(0.14f * s, 0.40f, -0.21f),
                            new Vector3(0.24f, 0.34f, 0.02f), wing), new Vector3(0f, -25f * s, -30f * s));
                        Rot(Ball(t, "WingLow", new Vector3(0.12f * s, 0.20f, -0.20f),
                            new Vector3(0.16f, 0.20f, 0.02f), wing), new Vector3(0f, -25f * s, 35f * s));
                    }
                    // Twelve alternating yellow beads round the neck, dipping 0.04 at the front.
                    Collar(t, 12, 0.13f, 0.48f, 0.06f, new Color(1f, 0.8f, 0.1f), new Color(1f, 0.88f, 0.3f), 0.04f);
                    Transform stingerAnchor = On(h);
                    // The stinger is a long black ellipsoid on the hips anchor, pitched 25°.
                    if (stingerAnchor) Rot(Ball(stingerAnchor, "Stinger", new Vector3(0f, -0.04f, -0.20f),
                        new Vector3(0.05f, 0.05f, 0.14f), Black), new Vector3(25f, 0f, 0f));
                }
            },
            ["mall_cop"] = new Outfit
            {   // crisp blue uniform shirt, navy tie, epaulettes, gold badge, belt with pouch
                main = new Color(0.55f, 0.68f, 0.88f), dark = Black, trim = Gold,
                tex = "fabric", tile = 0.2f, tint = new Color(0.56f, 0.7f, 0.9f),
                extras = (t, _) =>
                {
                    Box(t, "Tie", new Vector3(0f, 0.30f, 0.19f), new Vector3(0.045f, 0.26f, 0.015f), Navy);
                    Box(t, "TieKnot", new Vector3(0f, 0.44f, 0.155f), new Vector3(0.05f, 0.04f, 0.03f), Navy, 0f, -25f);
                    // The badge is a gold rectangle with a 45°-rolled square below it, which gives
                    // the badge a pointed bottom.
                    Box(t, "Badge", new Vector3(-0.1f, 0.34f, 0.178f), new Vector3(0.06f, 0.07f, 0.012f), Gold);
                    Box(t, "BadgeTip", new Vector3(-0.1f, 0.305f, 0.178f), new Vector3(0.042f, 0.042f, 0.012f), Gold, 45f);
                    Box(t, "NameTag", new Vector3(0.1f, 0.34f, 0.176f), new Vector3(0.08f, 0.025f, 0.01f), Navy);
                    Box(t, "Radio", new Vector3(0.11f, 0.24f, 0.19f), new Vector3(0.06f, 0.09f, 0.04f), Black);
                    // A thin antenna rises from the top of the radio.
                    Cyl(t, "Antenna", new Vector3(0.125f, 0.32f, 0.19f), 0.012f, 0.08f, Black);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Epaulette", new Vector3(0.18f * s, 0.49f, 0f), new Vector3(0.12f, 0.02f, 0.08f), Navy, -14f * s);
                    Box(t, "Belt", new Vector3(0f, 0.02f, 0.012f), new Vector3(0.41f, 0.06f, 0.39f), Black);
                    Box(t, "Buckle", new Vector3(0f, 0.02f, 0.225f), new Vector3(0.07f, 0.05f, 0.02f), Silver);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Pouch", new Vector3(0.17f * s, 0f, 0.15f), new Vector3(0.06f, 0.08f, 0.05f), Black);
                    // The flashlight hangs upright at the side of the belt.
                    Cyl(t, "Flashlight", new Vector3(-0.22f, -0.04f, 0f), 0.04f, 0.16f, Black);
                }
            },
            ["kilt"] = new Outfit
            {   // cream shirt, tartan sash and kilt, sporran, brooch
                main = new Color(0.95f, 0.93f, 0.88f), dark = new Color(0.15f, 0.15f, 0.18f), trim = new Color(0.2f, 0.55f, 0.3f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.96f, 0.94f, 0.88f),
                extras = (t, h) =>
                {
                    // Both sash boxes are white so that Fabric's tartan texture at tile 0.5
                    // provides all the colour. Their ±35 rolls give the diagonal.
                    Fabric(Box(t, "Sash", new Vector3(-0.02f, 0.27f, 0.188f), new Vector3(0.08f, 0.52f, 0.02f), Color.white, -35f), "tartan", 0.5f, Color.white);
                    Fabric(Box(t, "SashBack", new Vector3(-0.02f, 0.27f, -0.158f), new Vector3(0.08f, 0.52f, 0.02f), Color.white, 35f), "tartan", 0.5f, Color.white);
                    Ball(t, "Brooch", new Vector3(-0.13f, 0.43f, 0.15f), 0.05f, Silver);
                    Ball(t, "BroochGem", new Vector3(-0.13f, 0.43f, 0.175f), 0.025f, new Color(0.5f, 0.2f, 0.8f), true);
                    // The kilt and its parts go on a hips anchor so they follow the legs' pivot.
                    // The whole block is skipped when hips is missing.
                    Transform kilt = On(h);
                    if (kilt)
                    {
                        // A wide cylinder (0.45) 0.30 tall below the hips origin, textured with
                        // tartan. The sporran, its fur flap and the belt sit on its front and top.
                        Fabric(Cyl(kilt, "Kilt", new Vector3(0f, -0.09f, 0f), 0.45f, 0.30f, Color.white), "tartan", 0.5f, Color.white);   // tartan kilt band
                        Box(kilt, "Sporran", new Vector3(0f, -0.08f, 0.235f), new Vector3(0.1f, 0.11f, 0.04f), Leather);
                        Ball(kilt, "SporranFur", new Vector3(0f, -0.06f, 0.255f), new Vector3(0.08f, 0.06f, 0.03f), White);
                        Box(kilt, "KiltBelt", new Vector3(0f, 0.04f, 0f), new Vector3(0.44f, 0.04f, 0.37f), Leather);
                    }
                }
            },
            ["tiger"] = new Outfit
            {   // orange coat with black stripes, cream chest, striped tail
                main = new Color(0.95f, 0.55f, 0.15f), dark = new Color(0.12f, 0.08f, 0.05f), trim = new Color(1f, 0.6f, 0.15f),
                tex = "tiger", tile = 0.45f,
                extras = (t, h) =>
                {
                    // A cream flattened sphere covers the chest.
                    Ball(t, "ChestFur", new Vector3(0f, 0.2f, 0.12f), new Vector3(0.22f, 0.38f, 0.13f), new Color(0.98f, 0.94f, 0.85f));
                    Transform th = On(h);
                    // Nine segments with two colours, so the tail shows bands two segments long.
                    // The upward bend curls it from a downward start.
                    Tail(th, new Vector3(0f, 0.02f, -0.16f), new Vector3(0f, -0.6f, -1f), 9, 0.055f, 0.04f,
                        new Color(0.95f, 0.55f, 0.15f), new Color(0.12f, 0.08f, 0.05f), new Vector3(0f, 0.22f, 0f), 0.05f);
                }
            },
            ["rainbow"] = new Outfit
            {   // rainbow fabric, cloud puffs on the shoulders, glowing star
                main = White, dark = White, trim = new Color(1f, 0.9f, 0.3f),
                tex = "rainbow", tile = 0.6f,
                extras = (t, _) =>
                {
                    foreach (float s in new[] { -1f, 1f })
                    {   // fluffy cloud puffs hugging the shoulders
                        // Three white balls per shoulder, varying in size and position, cluster
                        // into a cloud, mirrored across x.
                        Ball(t, "Cloud", new Vector3(0.2f * s, 0.47f, 0.02f), 0.13f, White);
                        Ball(t, "Cloud", new Vector3(0.27f * s, 0.43f, -0.03f), 0.10f, White);
                        Ball(t, "Cloud", new Vector3(0.15f * s, 0.46f, -0.07f), 0.10f, White);
                    }
                    // The same two-square eight-point star used elsewhere, in glowing yellow.
                    Box(t, "Star", new Vector3(0f, 0.32f, 0.19f), new Vector3(0.07f, 0.07f, 0.015f), new Color(1f, 0.9f, 0.3f), 45f, 0f, true);
                    Box(t, "Star2", new Vector3(0f, 0.32f, 0.191f), new Vector3(0.07f, 0.07f, 0.015f), new Color(1f, 0.9f, 0.3f), 0f, 0f, true);
                }
            },
            ["arctic"] = new Outfit
            {   // parka: cream hood ruff, orange pack with bedroll along the back
                main = new Color(0.9f, 0.92f, 0.95f), dark = new Color(0.35f, 0.38f, 0.42f), trim = new Color(1f, 0.5f, 0.1f),
                tex = "arctic_camo", tile = 0.45f,
                extras = (t, _) =>
                {
                    // Fourteen cream beads alternating with a darker cream, radius 0.14, each
                    // 0.085 across, dipping 0.03 at the front.
                    Collar(t, 14, 0.14f, 0.47f, 0.085f, new Color(0.96f, 0.93f, 0.85f), new Color(0.9f, 0.86f, 0.76f), 0.03f);
                    Box(t, "Pack", new Vector3(0f, 0.27f, -0.24f), new Vector3(0.30f, 0.34f, 0.14f), new Color(1f, 0.5f, 0.1f));
                    // Rolling 90° about z lays the bedroll across the top of the pack.
                    Cyl(t, "Bedroll", new Vector3(0f, 0.47f, -0.24f), 0.12f, 0.34f, new Color(0.25f, 0.45f, 0.7f), new Vector3(0f, 0f, 90f));
                    Box(t, "Belt", new Vector3(0f, 0.02f, 0.012f), new Vector3(0.41f, 0.06f, 0.39f), new Color(0.3f, 0.32f, 0.36f));
                    Box(t, "Zip", new Vector3(0f, 0.25f, 0.19f), new Vector3(0.015f, 0.4f, 0.01f), new Color(1f, 0.5f, 0.1f));
                }
            },
            ["skeleton"] = new Outfit
            {   // black bodysuit with painted bone: sternum, ribs, spine, pelvis, leg bones
                main = new Color(0.08f, 0.08f, 0.1f), dark = new Color(0.05f, 0.05f, 0.06f), trim = White,
                tex = "fabric", tile = 0.2f, tint = new Color(0.09f, 0.09f, 0.11f),
                extras = (t, h) =>
                {
                    Color bone = new Color(0.95f, 0.94f, 0.88f);
                    Box(t, "Sternum", new Vector3(0f, 0.30f, 0.192f), new Vector3(0.035f, 0.22f, 0.02f), bone);
                    // Four pairs of ribs from y 0.39 down to 0.21, each pair 0.008 narrower than
                    // the one above. They are mirrored across x and rolled by 14·s.
                    for (int i = 0; i < 4; i++)
                    {
                        float y = 0.39f - i * 0.06f;
                        foreach (float s in new[] { -1f, 1f })
                            Box(t, "Rib", new Vector3(0.085f * s, y, 0.175f), new Vector3(0.13f - i * 0.008f, 0.025f, 0.02f), bone, 14f * s);
                    }
                    // Seven vertebrae down the back. z bows back by up to 0.03 at the middle one
                    // (i = 3).
                    for (int i = 0; i < 7; i++)
                        Box(t, "Vertebra", new Vector3(0f, 0.46f - i * 0.065f, -0.165f - 0.03f * Mathf.Sin(i / 6f * Mathf.PI)),
                            new Vector3(0.045f, 0.035f, 0.02f), bone);
                    // Pelvis halves go on a hips anchor; with no hips the if check skips them.
                    Transform th = On(h);
                    if (th) foreach (float s in new[] { -1f, 1f })
                        Ball(th, "Pelvis", new Vector3(0.08f * s, 0.02f, 0.15f), new Vector3(0.12f, 0.08f, 0.03f), bone);
                    // Each named leg segment is searched through Part. A segment that cannot be
                    // found gives a null anchor, and that bone is skipped.
                    foreach (string n in new[] { "LegUpper_L", "LegUpper_R", "LegLower_L", "LegLower_R" })
                    {
                        Transform anchor = On(Part(t, n));
                        if (anchor) Box(anchor, "LegBone", new Vector3(0f, -0.13f, 0.075f), new Vector3(0.03f, 0.2f, 0.015f), bone);
                    }
                }
            },
            ["jester"] = new Outfit
            {   // harlequin coat, two-tone collar, bells and pompoms
                main = new Color(0.5f, 0.2f, 0.8f), dark = new Color(0.4f, 0.15f, 0.65f), trim = Gold,
                tex = "harlequin", tile = 0.35f,
                extras = (t, _) =>
                {
                    // Twelve beads alternating purple and green form the two-tone collar.
                    Collar(t, 12, 0.15f, 0.48f, 0.09f, new Color(0.5f, 0.2f, 0.8f), new Color(0.1f, 0.65f, 0.42f), 0.03f);
                    for (int i = 0; i < 6; i++)
                    {
                        // Six bell positions at half-step angles, 30, 90, 150, 210, 270 and 330
                        // degrees. Those with cos(a) < −0.2, that is 150 and 210, sit at the back
                        // and are skipped, leaving four bells.
                        float a = (i + 0.5f) / 6f * Mathf.PI * 2f;
                        if (Mathf.Cos(a) < -0.2f) continue;
                        Ball(t, "Bell", new Vector3(Mathf.Sin(a) * 0.20f, 0.40f, Mathf.Cos(a) * 0.17f), 0.04f, Gold);
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        // Three pompoms at y 0.30, 0.20 and 0.10, alternating gold and white. Only
                        // the top one is set back (to 0.18) by the rule used for the clown
                        // pompoms.
                        float y = 0.30f - i * 0.1f;
                        Ball(t, "Pompom", new Vector3(0f, y, 0.2f - Mathf.Max(0f, y - 0.2f) * 0.2f), 0.055f, i % 2 == 0 ? Gold : White);
                    }
                }
            },
            ["hazmat"] = new Outfit
            {   // yellow suit, big radiation trefoil, tank backpack, black duty belt
                main = new Color(1f, 0.85f, 0.1f), dark = Black, trim = Black,
                tex = "hazmat", tile = 0.4f,
                extras = (t, _) =>
                {
                    // A black disc holds the trefoil.
                    Cyl(t, "RadBadge", new Vector3(0f, 0.30f, 0.19f), 0.13f, 0.012f, Black, new Vector3(85f, 0f, 0f));
                    for (int i = 0; i < 3; i++)
                    {
                        float a = i * 120f;
                        // Three blades 120° apart. Each offset of 0.032 is rotated by a about z to
                        // point in the blade's own direction, and the blade is rolled by a to
                        // match.
                        Box(t, "RadBlade", new Vector3(0f, 0.30f, 0.198f) + Quaternion.Euler(0f, 0f, a) * new Vector3(0f, 0.032f, 0f),
                            new Vector3(0.04f, 0.04f, 0.008f), new Color(1f, 0.85f, 0.1f), a);
                    }
                    // A glowing yellow centre dot sits over where the blades meet.
                    Ball(t, "RadCore", new Vector3(0f, 0.30f, 0.2f), 0.018f, new Color(1f, 0.85f, 0.1f), true);
                    Cyl(t, "Tank", new Vector3(0f, 0.24f, -0.25f), 0.15f, 0.40f, Silver);
                    Cyl(t, "TankTop", new Vector3(0f, 0.46f, -0.25f), 0.06f, 0.05f, Black);
                    Box(t, "Belt", new Vector3(0f, 0.02f, 0.012f), new Vector3(0.41f, 0.06f, 0.39f), Black);
                    Box(t, "Zip", new Vector3(0.05f, 0.25f, 0.188f), new Vector3(0.02f, 0.42f, 0.012f), Black);
                }
            },
            ["party_animal"] = new Outfit
            {   // confetti fabric, streamers front and back, bowtie, medal with a "1"
                main = new Color(0.12f, 0.1f, 0.25f), dark = new Color(0.9f, 0.3f, 0.6f), trim = Gold,
                tex = "confetti", tile = 0.35f,
                extras = (t, _) =>
                {
                    // Four streamer colours. The front uses str[i] and the back uses str[(i + 2) %
                    // 4], so each back streamer differs from the front one at the same x.
                    Color[] str = { new Color(1f, 0.3f, 0.5f), new Color(0.3f, 0.8f, 1f), new Color(1f, 0.85f, 0.2f), new Color(0.45f, 0.95f, 0.45f) };
                    for (int i = 0; i < 4; i++)
                    {
                        // Front rolls step 30, 12, −6, −24 across the four streamers, and the back
                        // rolls are the negatives of these.
                        Box(t, "Streamer", new Vector3(-0.1f + i * 0.07f, 0.24f, 0.19f), new Vector3(0.025f, 0.5f, 0.012f), str[i], 30f - i * 18f);
                        Box(t, "StreamerBack", new Vector3(-0.1f + i * 0.07f, 0.24f, -0.16f), new Vector3(0.025f, 0.5f, 0.012f), str[(i + 2) % 4], -30f + i * 18f);
                    }
                    Bowtie(t, new Color(1f, 0.3f, 0.6f));
                    Box(t, "Ribbon", new Vector3(0.1f, 0.36f, 0.18f), new Vector3(0.03f, 0.1f, 0.01f), new Color(0.3f, 0.5f, 1f), 10f);
                    Cyl(t, "Medal", new Vector3(0.11f, 0.29f, 0.19f), 0.07f, 0.012f, Gold, new Vector3(80f, 0f, 0f));
                    // Digit 1 lights only segments b and c, so the medal shows a vertical bar,
                    // 0.04 tall, just in front of the disc.
                    Digit(t, 1, new Vector3(0.11f, 0.29f, 0.192f), 0.04f, new Color(0.6f, 0.4f, 0.05f), 0f);
                }
            },
            ["marching_band"] = new Outfit
            {   // red tunic, gold braid and buttons, epaulettes with gold fringe, gold collar piping
                main = new Color(0.75f, 0.08f, 0.12f), dark = Black, trim = Gold,
                tex = "fabric", tile = 0.2f, tint = new Color(0.78f, 0.09f, 0.13f),
                extras = (t, _) =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Four braid rows from y 0.38 down to 0.155, each with a gold button at
                        // both ends.
                        float y = 0.38f - i * 0.075f;
                        Box(t, "Braid", new Vector3(0f, y, 0.188f), new Vector3(0.24f, 0.016f, 0.015f), Gold);
                        foreach (float s in new[] { -1f, 1f })
                            Ball(t, "BraidButton", new Vector3(0.125f * s, y, 0.183f), 0.028f, Gold);
                    }
                    foreach (float s in new[] { -1f, 1f })
                    {   // epaulettes on the shoulders
                        Box(t, "Epaulette", new Vector3(0.21f * s, 0.50f, 0f), new Vector3(0.13f, 0.03f, 0.15f), Gold, -12f * s);
                        // Five fringe strands per epaulette stepping outward, downward and
                        // backward, sharing the epaulette's −12·s roll.
                        for (int i = 0; i < 5; i++)
                            Box(t, "Fringe", new Vector3((0.26f + 0.010f * i) * s, 0.45f - 0.008f * i, -0.06f + i * 0.03f),
                                new Vector3(0.012f, 0.07f, 0.012f), Gold, -12f * s);
                    }
                    // A red cylinder forms the high collar, with a slightly wider, thin gold ring
                    // above it for trim.
                    Cyl(t, "HighCollar", new Vector3(0f, 0.50f, 0f), 0.2f, 0.06f, new Color(0.75f, 0.08f, 0.12f));
                    Cyl(t, "CollarTrim", new Vector3(0f, 0.53f, 0f), 0.205f, 0.012f, Gold);
                    // Two white belts rolled ±35 cross over the chest, with a gold plate at their
                    // crossing.
                    foreach (float s in new[] { -1f, 1f })    // crossed belts on the chest
                        Box(t, "CrossBelt", new Vector3(0f, 0.2f, 0.2f), new Vector3(0.04f, 0.34f, 0.012f), White, 35f * s);
                    Box(t, "BeltPlate", new Vector3(0f, 0.2f, 0.212f), new Vector3(0.05f, 0.05f, 0.012f), Gold);
                }
            },
            ["dino"] = new Outfit
            {   // green scaled suit, pale belly, dorsal spines, thick tail
                main = new Color(0.35f, 0.75f, 0.3f), dark = new Color(0.2f, 0.45f, 0.18f), trim = new Color(1f, 0.55f, 0.15f),
                tex = "scales", tile = 0.15f, tint = new Color(0.38f, 0.78f, 0.32f),
                extras = (t, h) =>
                {
                    Ball(t, "Belly", new Vector3(0f, 0.17f, 0.11f), new Vector3(0.27f, 0.42f, 0.14f), new Color(0.95f, 0.9f, 0.55f));
                    // Four belly lines from y 0.05 to 0.29. Their z wobbles by 0.008·sin(i) with i
                    // in radians, so the lines are not perfectly stacked.
                    for (int i = 0; i < 4; i++)
                        Box(t, "BellyLine", new Vector3(0f, 0.05f + i * 0.08f, 0.18f + 0.008f * Mathf.Sin(i)),
                            new Vector3(0.16f, 0.01f, 0.01f), new Color(0.8f, 0.72f, 0.4f));
                    // Seven spikes from y 0.6 down to 0.02 with a base size of 0.09. Spine's
                    // default z of −0.165 and pitch of 45 apply.
                    Spine(t, new Color(1f, 0.55f, 0.15f), 7, 0.6f, 0.02f, 0.09f);
                    Transform th = On(h);
                    // Eight segments tapering from 0.13 to 0.04 with a slight downward bend, so
                    // the tail sweeps out thick and thins toward the tip.
                    Tail(th, new Vector3(0f, 0f, -0.17f), new Vector3(0f, -0.25f, -1f), 8, 0.13f, 0.04f,
                        new Color(0.35f, 0.75f, 0.3f), new Color(0.35f, 0.75f, 0.3f), new Vector3(0f, -0.06f, 0f), 0.06f);
                    // Four spikes along the tail on the same hips anchor, each 0.006 smaller than
                    // the one before.
                    if (th) for (int i = 0; i < 4; i++)
                        Box(th, "TailSpike", new Vector3(0f, 0.05f - i * 0.03f, -0.22f - i * 0.075f),
                            new Vector3(0.02f, 0.05f - i * 0.006f, 0.05f - i * 0.006f), new Color(1f, 0.55f, 0.15f), 0f, 45f);
                }
            },
            ["raver"] = new Outfit
            {   // dark suit with neon grid, glow-bead collar, crossed glow sticks, wristbands, leg warmers
                main = new Color(0.1f, 0.06f, 0.2f), dark = new Color(0.95f, 0.25f, 0.85f), trim = new Color(0.3f, 1f, 1f),
                tex = "neon_grid", tile = 0.4f,
                extras = (t, _) =>
                {
                    Color[] bead = { new Color(1f, 0.25f, 0.85f), new Color(0.3f, 1f, 1f), new Color(0.6f, 1f, 0.2f), new Color(1f, 0.85f, 0.2f) };
                    // Sixteen glowing beads cycling through the four colours by i % 4. The front
                    // sags 0.08 and pushes out 0.04 as with the hippie chain.
                    for (int i = 0; i < 16; i++)
                    {
                        float a = i / 16f * Mathf.PI * 2f;
                        Ball(t, "GlowBead", new Vector3(Mathf.Sin(a) * 0.12f, 0.47f - Mathf.Max(0f, Mathf.Cos(a)) * 0.08f,
                            Mathf.Cos(a) * 0.11f + Mathf.Max(0f, Mathf.Cos(a)) * 0.04f), 0.025f, bead[i % 4], true);
                    }
                    // Two glowing sticks rolled +35 and −35 cross on the chest. The second is
                    // 0.005 further forward so they overlap cleanly.
                    Cyl(t, "GlowStick", new Vector3(0f, 0.25f, 0.20f), 0.025f, 0.22f, bead[2], new Vector3(0f, 0f, 35f), true);
                    Cyl(t, "GlowStick", new Vector3(0f, 0.25f, 0.205f), 0.025f, 0.22f, bead[0], new Vector3(0f, 0f, -35f), true);
                    // Each wristband colour follows its part name: an "_L" suffix picks bead[1],
                    // otherwise bead[3]. Passing default for euler keeps the band upright.
                    foreach (string n in new[] { "ArmLower_L", "ArmLower_R" })   // neon wristbands
                    {
                        Transform anchor = On(Part(t, n));
                        if (anchor) Cyl(anchor, "Bracelet", new Vector3(0f, -0.15f, 0f), 0.13f, 0.03f,
                            n.EndsWith("L") ? bead[1] : bead[3], default, true);
                    }
                    foreach (string n in new[] { "LegLower_L", "LegLower_R" })   // tall neon leg warmers
                    {
                        Transform anchor = On(Part(t, n));
                        // Three rings per lower leg, stepping 0.05 down and 0.005 narrower,
                        // alternating pink and cyan.
                        if (anchor) for (int i = 0; i < 3; i++)
                            Cyl(anchor, "LegWarmer", new Vector3(0f, -0.06f - i * 0.05f, 0f), 0.17f - i * 0.005f, 0.05f,
                                i % 2 == 0 ? bead[0] : bead[1]);
                    }
                }
            },
            ["robot_suit"] = new Outfit
            {   // metal panels, glowing red/green/amber bulbs, gauge, bolts
                main = new Color(0.7f, 0.72f, 0.78f), dark = new Color(0.4f, 0.42f, 0.48f), trim = new Color(0.3f, 0.9f, 1f),
                tex = "metal_panels", tile = 0.4f,
                extras = (t, _) =>
                {
                    Box(t, "ChestPanel", new Vector3(0f, 0.27f, 0.19f), new Vector3(0.2f, 0.16f, 0.03f), new Color(0.25f, 0.27f, 0.32f));
                    Color[] bulb = { new Color(1f, 0.2f, 0.2f), new Color(0.3f, 1f, 0.4f), new Color(1f, 0.85f, 0.2f) };
                    // Three glowing bulbs in a row across the top of the chest panel.
                    for (int i = 0; i < 3; i++)
                        Ball(t, "Light", new Vector3(-0.06f + i * 0.04f, 0.31f, 0.207f), 0.025f, bulb[i], true);
                    Cyl(t, "Dial", new Vector3(0.05f, 0.24f, 0.205f), 0.06f, 0.010f, White, new Vector3(90f, 0f, 0f));
                    // The needle is a thin red box rolled −30, just in front of the dial.
                    Box(t, "Needle", new Vector3(0.055f, 0.25f, 0.212f), new Vector3(0.006f, 0.03f, 0.004f), Red, -30f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Bolts are turned 90° about z so their axis points sideways. The exhausts
                        // are turned 90° about x so theirs points out from the back.
                        Cyl(t, "ShoulderBolt", new Vector3(0.24f * s, 0.44f, 0f), 0.07f, 0.03f, Steel, new Vector3(0f, 0f, 90f));
                        Cyl(t, "NeckBolt", new Vector3(0.085f * s, 0.52f, 0f), 0.035f, 0.05f, Steel, new Vector3(0f, 0f, 90f));
                        Cyl(t, "Exhaust", new Vector3(0.08f * s, 0.30f, -0.2f), 0.06f, 0.10f, Steel, new Vector3(90f, 0f, 0f));
                    }
                    Box(t, "Vent", new Vector3(0f, 0.15f, 0.2f), new Vector3(0.14f, 0.05f, 0.02f), new Color(0.2f, 0.22f, 0.26f));
                }
            },
            ["cyborg"] = new Outfit
            {   // circuit suit, glowing core in the chest, armour plates, cable run, spine lights
                main = new Color(0.1f, 0.35f, 0.25f), dark = new Color(0.1f, 0.12f, 0.14f), trim = new Color(0.3f, 1f, 0.6f),
                tex = "circuit", tile = 0.35f,
                extras = (t, _) =>
                {
                    Color cyan = new Color(0.3f, 1f, 0.6f);
                    // A steel ring and a glowing disc just in front of it form the chest core.
                    // Both are pitched 85°.
                    Cyl(t, "CoreRing", new Vector3(0f, 0.30f, 0.185f), 0.11f, 0.03f, Steel, new Vector3(85f, 0f, 0f));
                    Cyl(t, "Core", new Vector3(0f, 0.30f, 0.195f), 0.075f, 0.02f, cyan, new Vector3(85f, 0f, 0f), true);
                    Box(t, "ArmorPlate", new Vector3(-0.2f, 0.47f, 0f), new Vector3(0.16f, 0.06f, 0.22f), Steel, 18f);
                    Box(t, "ArmorPlate2", new Vector3(-0.24f, 0.40f, 0f), new Vector3(0.12f, 0.05f, 0.20f), new Color(0.3f, 0.33f, 0.38f), 35f);
                    for (int i = 0; i < 6; i++)
                    {
                        // Six cable beads from the core toward one shoulder. A sin(s·π)·0.02 arch
                        // in y lifts the middle, and all beads are pushed 0.01 forward.
                        float s = i / 5f;
                        Ball(t, "Cable", Vector3.Lerp(new Vector3(-0.04f, 0.33f, 0.195f), new Vector3(-0.16f, 0.45f, 0.13f), s)
                             + new Vector3(0f, Mathf.Sin(s * Mathf.PI) * 0.02f, 0.01f), 0.025f, Black);
                    }
                    // Six glowing lights down the back, bowing back by up to 0.03 in the middle
                    // like the skeleton's vertebrae.
                    for (int i = 0; i < 6; i++)
                        Box(t, "SpineLight", new Vector3(0f, 0.45f - i * 0.07f, -0.165f - 0.03f * Mathf.Sin(i / 5f * Mathf.PI)), new Vector3(0.05f, 0.03f, 0.02f), cyan, 0f, 0f, true);
                }
            },
            ["thunder_hero"] = new Outfit
            {   // purple suit, bold gold lightning bolt, flowing gold cape
                main = new Color(0.4f, 0.15f, 0.75f), dark = new Color(1f, 0.85f, 0.15f), trim = new Color(1f, 0.85f, 0.15f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.42f, 0.16f, 0.78f),
                extras = (t, _) =>
                {
                    Color gold = new Color(1f, 0.9f, 0.2f);
                    // The gold cape pairs with three glowing boxes that zigzag into a lightning
                    // bolt down the chest.
                    Cape(t, new Color(1f, 0.78f, 0.1f), 0.8f);
                    Box(t, "Bolt1", new Vector3(0.02f, 0.36f, 0.188f), new Vector3(0.04f, 0.10f, 0.015f), gold, -25f, 0f, true);
                    Box(t, "Bolt2", new Vector3(0f, 0.30f, 0.192f), new Vector3(0.08f, 0.03f, 0.015f), gold, 20f, 0f, true);
                    Box(t, "Bolt3", new Vector3(-0.02f, 0.24f, 0.195f), new Vector3(0.04f, 0.10f, 0.015f), gold, -25f, 0f, true);
                    Box(t, "Belt", new Vector3(0f, 0.03f, 0.012f), new Vector3(0.41f, 0.06f, 0.39f), new Color(1f, 0.78f, 0.1f));
                    Cyl(t, "Buckle", new Vector3(0f, 0.03f, 0.225f), 0.07f, 0.015f, new Color(0.4f, 0.15f, 0.75f), new Vector3(90f, 0, 0));
                }
            },
            ["holo"] = new Outfit
            {   // holographic fabric, silver shoulder pads with gems, glowing star and sparkles
                main = new Color(0.85f, 0.85f, 1f), dark = new Color(0.85f, 0.85f, 0.95f), trim = new Color(1f, 0.5f, 1f),
                tex = "holographic", tile = 0.5f,
                extras = (t, _) =>
                {
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Ball(t, "ShoulderPad", new Vector3(0.22f * s, 0.47f, 0f), new Vector3(0.22f, 0.12f, 0.24f), Silver);
                        Ball(t, "PadGem", new Vector3(0.27f * s, 0.50f, 0.06f), 0.04f, new Color(1f, 0.5f, 1f), true);
                    }
                    Box(t, "Star", new Vector3(0f, 0.30f, 0.19f), new Vector3(0.08f, 0.08f, 0.015f), new Color(1f, 0.5f, 0.95f), 45f, 0f, true);
                    Box(t, "Star2", new Vector3(0f, 0.30f, 0.191f), new Vector3(0.08f, 0.08f, 0.015f), new Color(1f, 0.5f, 0.95f), 0f, 0f, true);
                    Box(t, "Belt", new Vector3(0f, 0.03f, 0.012f), new Vector3(0.41f, 0.05f, 0.39f), Silver);
                    // Five sparkles along the belt, alternating cyan and pink. z = 0.225 − |i −
                    // 2|·0.01 brings the middle one furthest forward.
                    for (int i = 0; i < 5; i++)
                        Ball(t, "Sparkle", new Vector3(-0.14f + i * 0.07f, 0.03f, 0.225f - Mathf.Abs(i - 2) * 0.01f), 0.022f,
                            i % 2 == 0 ? new Color(0.5f, 1f, 1f) : new Color(1f, 0.6f, 1f), true);
                }
            },
            ["lava_golem"] = new Outfit
            {   // shoulder boulders, glowing magma core and cracks, rocks on the back
                main = new Color(0.25f, 0.12f, 0.08f), dark = new Color(0.15f, 0.1f, 0.1f), trim = new Color(1f, 0.4f, 0.05f),
                tex = "lava", tile = 0.5f,
                extras = (t, _) =>
                {
                    // Boulders use the rock colour, and the second boulder per shoulder uses
                    // rock·1.2 for a lighter shade. Embers, core and cracks glow in magma.
                    Color rock = new Color(0.22f, 0.18f, 0.17f);
                    Color magma = new Color(1f, 0.45f, 0.05f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Ball(t, "Boulder", new Vector3(0.22f * s, 0.48f, 0f), new Vector3(0.2f, 0.16f, 0.22f), rock);
                        Ball(t, "Boulder", new Vector3(0.27f * s, 0.43f, -0.07f), 0.12f, rock * 1.2f);
                        Ball(t, "Ember", new Vector3(0.25f * s, 0.53f, 0.04f), 0.04f, magma, true);
                    }
                    Ball(t, "Core", new Vector3(0f, 0.28f, 0.17f), 0.11f, magma, true);
                    for (int i = 0; i < 4; i++)
                    {
                        // Four cracks at 45, 135, 225 and 315 degrees, each offset 0.09 out from
                        // the core's centre along its own rotated direction and rolled to match.
                        float a = i * 90f + 45f;
                        Box(t, "Crack", new Vector3(0f, 0.28f, 0.2f) + Quaternion.Euler(0, 0, a) * new Vector3(0f, 0.09f, 0f),
                            new Vector3(0.02f, 0.08f, 0.01f), magma, a, 0, true);
                    }
                    // Position and size come from Random. Because Dress seeds Random from the
                    // outfit id's hash before calling extras, repeated dressing with the same id
                    // during a run places the rocks the same way.
                    for (int i = 0; i < 5; i++)
                        Ball(t, "BackRock", new Vector3(UnityEngine.Random.Range(-0.12f, 0.12f), 0.15f + i * 0.08f, -0.18f),
                            UnityEngine.Random.Range(0.08f, 0.13f), rock);
                }
            },
            ["elvis"] = new Outfit
            {   // white jumpsuit with big collar, gold belt + buckle, cape
                main = new Color(0.96f, 0.95f, 0.92f), dark = new Color(0.95f, 0.95f, 0.95f), trim = Gold,
                tex = "rhinestones", tile = 0.3f,
                extras = (t, _) =>
                {
                    // The cape uses the rhinestone texture with tiling 2 across and 3 down.
                    Cape(t, new Color(0.98f, 0.97f, 0.94f), 0.85f, "rhinestones", new Vector2(2f, 3f));
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Each side has a white high collar with a gold inner trim 0.014 in front
                        // of it and a lapel below. All are mirrored across x and share the side's
                        // roll.
                        Box(t, "HighCollar", new Vector3(0.09f * s, 0.57f, -0.05f), new Vector3(0.14f, 0.20f, 0.025f), White, -22f * s, -12f);
                        Box(t, "CollarTrim", new Vector3(0.09f * s, 0.57f, -0.036f), new Vector3(0.12f, 0.17f, 0.01f), Gold, -22f * s, -12f);
                        Box(t, "Lapel", new Vector3(0.06f * s, 0.38f, 0.172f), new Vector3(0.06f, 0.20f, 0.02f), White, -25f * s, -10f);
                    }
                    Box(t, "Belt", new Vector3(0f, 0.03f, 0.012f), new Vector3(0.41f, 0.08f, 0.39f), Gold);
                    // A large gold buckle with a glowing red centre gem and two smaller blue gems
                    // either side.
                    Box(t, "Buckle", new Vector3(0f, 0.03f, 0.228f), new Vector3(0.15f, 0.1f, 0.025f), Gold);
                    Ball(t, "BuckleGem", new Vector3(0f, 0.03f, 0.243f), 0.045f, new Color(1f, 0.15f, 0.2f), true);
                    foreach (float s in new[] { -1f, 1f })
                        Ball(t, "BuckleGem2", new Vector3(0.05f * s, 0.03f, 0.242f), 0.022f, new Color(0.3f, 0.7f, 1f), true);
                    // Four gold studs down the centre of the chest from y 0.30 to 0.105.
                    for (int i = 0; i < 4; i++)
                        Ball(t, "Stud", new Vector3(0f, 0.30f - i * 0.065f, 0.198f), 0.022f, Gold);
                }
            },
        };

        /// <summary>
        /// The static constructor wraps each builder here with LiftOntoFace. Coordinates may
        /// therefore sit a little behind the face, because the builders' parts end up pushed
        /// forward onto the surface afterwards.
        /// </summary>
        static Dictionary<string, Face> NewFaces() => new Dictionary<string, Face>
        {
            ["beady_eyes"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.08f, 0.08f }) Ball(f, "Bead", new Vector3(x, 0f, 0f), new Vector3(0.035f, 0.035f, 0.02f), Black); Box(f, "SmileL", new Vector3(-0.012f, -0.105f, -0.008f), new Vector3(0.03f, 0.01f, 0.012f), Black, -20f); Box(f, "SmileR", new Vector3(0.012f, -0.105f, -0.008f), new Vector3(0.03f, 0.01f, 0.012f), Black, 20f); }
            },
            ["wink"] = new Face
            {
                build = (f, _) => { Eye(f, new Vector3(-0.105f, 0f, 0f), 0.1f, 0.065f); Box(f, "WinkL", new Vector3(0.085f, 0f, 0.01f), new Vector3(0.05f, 0.016f, 0.015f), Black, 25f); Box(f, "WinkR", new Vector3(0.125f, 0f, 0.01f), new Vector3(0.05f, 0.016f, 0.015f), Black, -25f); Ball(f, "Smile", new Vector3(0f, -0.115f, -0.008f), new Vector3(0.09f, 0.035f, 0.02f), new Color(0.35f, 0.08f, 0.12f)); Ball(f, "Tongue", new Vector3(0.025f, -0.13f, 0f), new Vector3(0.035f, 0.03f, 0.015f), new Color(1f, 0.45f, 0.55f)); }
            },
            ["buck_teeth"] = new Face
            {
                hideDefault = false,
                build = (f, _) => { foreach (float x in new[] { -0.012f, 0.012f }) Box(f, "Tooth", new Vector3(x, -0.13f, -0.012f), new Vector3(0.022f, 0.035f, 0.01f), White); for (int i = 0; i < 6; i++) Ball(f, "Freckle", new Vector3((i < 3 ? -1 : 1) * (0.1f + (i % 3) * 0.025f), -0.07f - (i % 2) * 0.015f, -0.02f), new Vector3(0.012f, 0.012f, 0.008f), new Color(0.55f, 0.35f, 0.15f)); }
            },
            ["shocked"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.105f, 0.105f }) { Ball(f, "White", new Vector3(x, 0.01f, 0.005f), new Vector3(0.14f, 0.15f, 0.05f), White); Ball(f, "Pupil", new Vector3(x, 0.01f, 0.03f), new Vector3(0.035f, 0.035f, 0.02f), Black); Box(f, "Brow", new Vector3(x, 0.1f, 0.01f), new Vector3(0.08f, 0.018f, 0.015f), Black, x > 0 ? -12f : 12f); } Ball(f, "OMouth", new Vector3(0f, -0.13f, -0.005f), new Vector3(0.05f, 0.06f, 0.02f), new Color(0.3f, 0.06f, 0.1f)); }
            },
            ["silly"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.1f, 0.1f }) { Ball(f, "White", new Vector3(x, 0f, 0.005f), new Vector3(0.12f, 0.12f, 0.05f), White); Ball(f, "Pupil", new Vector3(x * 0.6f, -0.005f, 0.03f), new Vector3(0.045f, 0.045f, 0.02f), Black); } Ball(f, "Grin", new Vector3(0f, -0.11f, -0.006f), new Vector3(0.1f, 0.03f, 0.02f), new Color(0.35f, 0.08f, 0.12f)); Ball(f, "Tongue", new Vector3(0f, -0.145f, 0.005f), new Vector3(0.05f, 0.06f, 0.02f), new Color(1f, 0.45f, 0.55f)); }
            },
            ["crying"] = new Face
            {
                build = (f, _) => { Color tear = new Color(0.45f, 0.8f, 1f); foreach (float x in new[] { -0.105f, 0.105f }) { Eye(f, new Vector3(x, 0.005f, 0f), 0.1f, 0.07f); Box(f, "Tear", new Vector3(x * 1.05f, -0.09f, 0f), new Vector3(0.03f, 0.12f, 0.015f), tear, 0f, 0f, true); Ball(f, "Drop", new Vector3(x * 1.05f, -0.16f, -0.005f), 0.035f, tear, true); } Box(f, "FrownL", new Vector3(-0.022f, -0.125f, -0.01f), new Vector3(0.05f, 0.012f, 0.012f), Black, 20f); Box(f, "FrownR", new Vector3(0.022f, -0.125f, -0.01f), new Vector3(0.05f, 0.012f, 0.012f), Black, -20f); }
            },
            ["knocked_out"] = new Face
            {
                build = (f, _) => { foreach (float x in new[] { -0.1f, 0.1f }) { Box(f, "X1", new Vector3(x, 0f, 0.01f), new Vector3(0.1f, 0.022f, 0.015f), Black, 45f); Box(f, "X2", new Vector3(x, 0f, 0.011f), new Vector3(0.1f, 0.022f, 0.015f), Black, -45f); } Ball(f, "OMouth", new Vector3(0f, -0.12f, -0.008f), new Vector3(0.04f, 0.03f, 0.02f), new Color(0.3f, 0.06f, 0.1f)); for (int i = 0; i < 3; i++) Box(f, "Star", new Vector3(-0.14f + i * 0.14f, 0.17f + ((i == 1) ? 0.03f : 0f), -0.02f), new Vector3(0.03f, 0.03f, 0.01f), new Color(1f, 0.9f, 0.3f), 45f, 0f, true); }
            },
            ["lumber_beard"] = new Face
            {
                hideDefault = false,
                build = (f, _) => { Color brown = new Color(0.45f, 0.25f, 0.1f); foreach (float x in new[] { -0.045f, 0.045f }) Ball(f, "Stache", new Vector3(x, -0.095f, 0f), new Vector3(0.09f, 0.035f, 0.035f), brown); Ball(f, "Beard", new Vector3(0f, -0.17f, -0.03f), new Vector3(0.24f, 0.13f, 0.1f), brown); Ball(f, "BeardTip", new Vector3(0f, -0.23f, -0.03f), new Vector3(0.14f, 0.09f, 0.08f), brown * 0.9f); foreach (float x in new[] { -0.12f, 0.12f }) Ball(f, "Chop", new Vector3(x, -0.12f, -0.06f), new Vector3(0.08f, 0.12f, 0.08f), brown); }
            },
            ["heart_eyes"] = new Face
            {
                build = (f, _) => { Color heart = new Color(1f, 0.2f, 0.35f); foreach (float x in new[] { -0.1f, 0.1f }) { foreach (float s in new[] { -1f, 1f }) Ball(f, "HeartLobe", new Vector3(x + 0.022f * s, 0.015f, 0.01f), new Vector3(0.055f, 0.055f, 0.03f), heart, true); Box(f, "HeartTip", new Vector3(x, -0.012f, 0.008f), new Vector3(0.055f, 0.055f, 0.028f), heart, 45f, 0f, true); } Ball(f, "Smile", new Vector3(0f, -0.115f, -0.008f), new Vector3(0.08f, 0.03f, 0.02f), new Color(0.35f, 0.08f, 0.12f)); }
            },
            ["kawaii"] = new Face     // one big shiny eye each side, blush cheeks, small smile
            {
                build = (f, _) => { foreach (float x in new[] { -0.105f, 0.105f }) { Ball(f, "Eye", new Vector3(x, -0.005f, 0f), new Vector3(0.13f, 0.15f, 0.05f), Black); Ball(f, "Shine", new Vector3(x - 0.025f, 0.035f, 0.026f), new Vector3(0.045f, 0.045f, 0.01f), White); Ball(f, "Shine2", new Vector3(x + 0.025f, -0.035f, 0.026f), new Vector3(0.022f, 0.022f, 0.01f), White); Ball(f, "Blush", new Vector3(x * 1.35f, -0.07f, -0.01f), new Vector3(0.06f, 0.03f, 0.02f), new Color(1f, 0.5f, 0.6f)); } Box(f, "MouthL", new Vector3(-0.01f, -0.11f, -0.008f), new Vector3(0.024f, 0.009f, 0.012f), Black, -30f); Box(f, "MouthR", new Vector3(0.01f, -0.11f, -0.008f), new Vector3(0.024f, 0.009f, 0.012f), Black, 30f); }
            },
            ["clown_paint"] = new Face    // white face paint + red smile + blue diamonds
            {
                hideDefault = false,
                build = (f, _) => { Color blue = new Color(0.2f, 0.45f, 1f); Ball(f, "PaintMouth", new Vector3(0, -0.115f, -0.018f), new Vector3(0.15f, 0.06f, 0.02f), White); Ball(f, "RedSmile", new Vector3(0, -0.12f, -0.01f), new Vector3(0.12f, 0.03f, 0.02f), new Color(0.9f, 0.1f, 0.15f)); foreach (float x in new[] { -0.105f, 0.105f }) { Box(f, "DiamondUp", new Vector3(x, 0.085f, -0.012f), new Vector3(0.025f, 0.025f, 0.01f), blue, 45f); Box(f, "DiamondDn", new Vector3(x, -0.07f, -0.015f), new Vector3(0.025f, 0.025f, 0.01f), blue, 45f); Ball(f, "Cheek", new Vector3(x * 1.4f, -0.06f, -0.03f), new Vector3(0.05f, 0.05f, 0.02f), new Color(1f, 0.3f, 0.35f)); } }
            },
            ["pixel_face"] = new Face     // chunky LED-display look: square eyes, squared mouth
            {
                build = (f, _) => { foreach (float x in new[] { -0.1f, 0.1f }) { Box(f, "PixelEye", new Vector3(x, 0, 0f), new Vector3(0.07f, 0.09f, 0.03f), Black); Box(f, "PixelShine", new Vector3(x - 0.015f, 0.022f, 0.016f), new Vector3(0.022f, 0.022f, 0.005f), White); } Box(f, "PixelMouth", new Vector3(0, -0.125f, -0.01f), new Vector3(0.06f, 0.022f, 0.015f), Black); foreach (float x in new[] { -0.042f, 0.042f }) Box(f, "PixelMouthEnd", new Vector3(x, -0.105f, -0.01f), new Vector3(0.022f, 0.022f, 0.015f), Black); }
            },
            ["evil_grin"] = new Face
            {
                build = (f, s) => { foreach (float x in new[] { -0.105f, 0.105f }) { Eye(f, new Vector3(x, -0.01f, 0f), 0.095f, 0.05f); Box(f, "Lid", new Vector3(x, 0.035f, 0.02f), new Vector3(0.13f, 0.04f, 0.03f), s * 0.85f, x > 0 ? 18f : -18f); Box(f, "Brow", new Vector3(x, 0.07f, 0.02f), new Vector3(0.11f, 0.022f, 0.02f), Black, x > 0 ? 25f : -25f); } Ball(f, "Grin", new Vector3(0f, -0.12f, -0.008f), new Vector3(0.17f, 0.05f, 0.02f), new Color(0.2f, 0.04f, 0.06f));
                    // Six teeth across the grin from x −0.06 to 0.06 in steps of 0.024, at the
                    // grin's height.
                    for (int i = 0; i < 6; i++) Box(f, "Tooth", new Vector3(-0.06f + i * 0.024f, -0.11f, 0f), new Vector3(0.016f, 0.02f, 0.008f), White); }
            },
            ["zombie"] = new Face     // mismatched eyes, stitched scar, jagged mouth
            {
                build = (f, _) =>
                {
                    // The eyes are deliberately unequal: a large white with a tiny pupil on one
                    // side and a small white with a larger pupil on the other.
                    Color eyeWhite = new Color(0.95f, 0.95f, 0.85f);
                    Ball(f, "WhiteBig", new Vector3(-0.1f, 0.01f, 0.005f), new Vector3(0.13f, 0.13f, 0.05f), eyeWhite);
                    Ball(f, "PupilBig", new Vector3(-0.09f, 0f, 0.03f), new Vector3(0.02f, 0.02f, 0.02f), Black);
                    Ball(f, "WhiteSmall", new Vector3(0.1f, 0f, 0.005f), new Vector3(0.08f, 0.08f, 0.04f), eyeWhite);
                    Ball(f, "PupilSmall", new Vector3(0.11f, -0.01f, 0.025f), new Vector3(0.025f, 0.025f, 0.015f), Black);
                    // The scar is rolled −30, and the stitches below share that roll.
                    Box(f, "Scar", new Vector3(0.13f, -0.07f, -0.02f), new Vector3(0.1f, 0.01f, 0.01f), new Color(0.35f, 0.1f, 0.1f), -30f);
                    // Four stitches step 0.023 across and 0.013 down, following the scar's slope.
                    for (int i = 0; i < 4; i++)
                        Box(f, "Stitch", new Vector3(0.095f + i * 0.023f, -0.05f - i * 0.013f, -0.018f), new Vector3(0.008f, 0.03f, 0.01f), Black, -30f);
                    // Five short bars alternating ±35° roll form a jagged mouth line.
                    for (int i = 0; i < 5; i++)
                        Box(f, "Jag", new Vector3(-0.04f + i * 0.02f, -0.12f, -0.01f), new Vector3(0.024f, 0.01f, 0.01f), Black, i % 2 == 0 ? 35f : -35f);
                }
            },
            ["money_eyes"] = new Face     // glowing dollar signs over the eyes, wide grin
            {
                build = (f, _) =>
                {
                    // All dollar parts glow in the same green and sit 0.03 to 0.031 in front of
                    // the eye, so they cover it.
                    Color cash = new Color(0.3f, 1f, 0.35f);
                    foreach (float x in new[] { -0.105f, 0.105f })
                    {
                        Eye(f, new Vector3(x, 0f, 0f), 0.1f, 0.07f);
                        // The vertical bar runs through the centre. Three horizontal bars sit at
                        // the top, middle and bottom, and the middle one is rolled −25 for the S's
                        // diagonal.
                        Box(f, "DollarBar", new Vector3(x, 0f, 0.03f), new Vector3(0.008f, 0.1f, 0.006f), cash, 0f, 0f, true);
                        Box(f, "DollarTop", new Vector3(x, 0.025f, 0.031f), new Vector3(0.05f, 0.012f, 0.006f), cash, 0f, 0f, true);
                        Box(f, "DollarMid", new Vector3(x, 0f, 0.031f), new Vector3(0.05f, 0.012f, 0.006f), cash, -25f, 0f, true);
                        Box(f, "DollarBot", new Vector3(x, -0.025f, 0.031f), new Vector3(0.05f, 0.012f, 0.006f), cash, 0f, 0f, true);
                        // Two short vertical pieces, one up and to one side, one down and to the
                        // other, close the S's curves.
                        Box(f, "DollarL", new Vector3(x - 0.02f, 0.013f, 0.031f), new Vector3(0.012f, 0.03f, 0.006f), cash, 0f, 0f, true);
                        Box(f, "DollarR", new Vector3(x + 0.02f, -0.013f, 0.031f), new Vector3(0.012f, 0.03f, 0.006f), cash, 0f, 0f, true);
                    }
                    // A dark grin below the eyes.
                    Ball(f, "Grin", new Vector3(0f, -0.115f, -0.008f), new Vector3(0.1f, 0.035f, 0.02f), new Color(0.35f, 0.08f, 0.12f));
                }
            },
            ["spider_eyes"] = new Face
            {
                build = (f, _) => { Eye(f, new Vector3(-0.06f, 0f, 0.01f), 0.055f, 0.055f, true); Eye(f, new Vector3(0.06f, 0f, 0.01f), 0.055f, 0.055f, true); foreach (Vector3 p in new[] { new Vector3(-0.15f, 0.02f, -0.03f), new Vector3(0.15f, 0.02f, -0.03f), new Vector3(-0.10f, 0.08f, -0.01f), new Vector3(0.10f, 0.08f, -0.01f), new Vector3(-0.035f, 0.10f, 0f), new Vector3(0.035f, 0.10f, 0f) }) Eye(f, p, 0.028f, 0.028f, true); foreach (float x in new[] { -0.02f, 0.02f }) Box(f, "Fang", new Vector3(x, -0.13f, -0.01f), new Vector3(0.014f, 0.035f, 0.01f), White, x > 0 ? -10f : 10f); Mouth(f, 0.06f); }
            },
            ["laser_eyes"] = new Face
            {
                build = (f, _) => { Color beam = new Color(1f, 0.15f, 0.1f); foreach (float x in new[] { -0.105f, 0.105f }) { Ball(f, "LaserEye", new Vector3(x, 0f, 0f), new Vector3(0.18f, 0.12f, 0.05f), beam, true); Ball(f, "LaserCore", new Vector3(x, 0f, 0.022f), new Vector3(0.08f, 0.05f, 0.01f), new Color(1f, 0.9f, 0.8f), true); for (int i = 0; i < 4; i++) Box(f, "Ray", new Vector3(x, 0f, 0f) + Quaternion.Euler(0, 0, 45f + i * 90f) * new Vector3(0.1f, 0f, 0f), new Vector3(0.05f, 0.01f, 0.01f), beam, 45f + i * 90f, 0, true); } Box(f, "Grim", new Vector3(0f, -0.12f, -0.01f), new Vector3(0.07f, 0.012f, 0.012f), Black); }
            },
        };

        /// <summary>
        /// Depth-first, checking the parent before its children in order, and returning the first
        /// match. A name matches when it equals n or continues with a dot after n, so "Torso.001"
        /// matches "Torso" but "TorsoPlate" does not. Returns null when nothing matches. t must not
        /// be null.
        /// </summary>
        static Transform Find(Transform t, string n)
        {
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t)
            {
                Transform r = Find(c, n);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Re-dresses the visual from scratch each time it is called, so the same call serves both
        /// first dressing and switching outfits. The steps run in order: clear old generated parts,
        /// retint body material slots, build the outfit props, build the face parts, then set
        /// layers.
        /// </summary>
        public static void Dress(Transform visual, Color skin, string outfitId, string faceId, int layer)
        {
            // Unity's bool conversion returns false for null and for destroyed objects alike, so
            // either returns before any work.
            if (!visual) return;
            // Destroy is deferred until the end of the frame, so the old parts still exist for the
            // rest of this call. That is why the renderer and collider loops below also test the
            // prefix instead of assuming the old parts are gone. Passing true includes inactive
            // children.
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
                if (t && t.name.StartsWith(Tag)) UnityEngine.Object.Destroy(t.gameObject);

            Outfit outfit;
            // A null id is mapped to the empty key, which no entry uses, so outfit stays null and
            // the outfit steps are skipped. An unknown id behaves the same way.
            Outfits.TryGetValue(outfitId ?? "", out outfit);
            Face face;
            Faces.TryGetValue(faceId ?? "", out face);
            // Without a face there is nothing to replace the default eyes and mouth, so they stay
            // as they are.
            bool hideDefault = face != null && face.hideDefault;

            // One block is reused for every slot and cleared before each one.
            var mpb = new MaterialPropertyBlock();
            foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Leftover or new COS_ primitives are skipped so they keep the toon material Make
                // gave them.
                if (r.name.StartsWith(Tag)) continue;
                // The shared materials are only read here, for their names and values. All changes
                // go through per-slot property blocks, so the material assets themselves are not
                // modified.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m) continue;
                    string mat = m.name;
                    // Because the block is cleared first, a slot matching none of the prefixes
                    // receives an empty block. That drops overrides left by an earlier Dress, for
                    // example a suit colour after switching to no outfit.
                    mpb.Clear();
                    // The prefixes are tested in this order and only the first match applies, so a
                    // SKIN_ slot is always treated as skin, even on a face that hides its
                    // defaults.
                    if (mat.StartsWith("SKIN_"))
                        ApplySkin(mpb, skin, m);
                    else if (hideDefault && (mat.StartsWith("AlienEye") || mat.StartsWith("NOOUT_Shine")
                                          || mat.StartsWith("NOOUT_Mouth")))
                    {
                        // Passing null for the material means none of the eye or mouth material's
                        // own shine values are copied into the block.
                        ApplySkin(mpb, skin, null);     // face hidden behind gear: plain skin
                        mpb.SetFloat("_OutlineWidth", 0f);
                    }
                    else if (outfit != null && mat.StartsWith("SUIT_Main"))
                    {
                        // The fabric texture is tried first. SetFabric returns false when tex is
                        // null, empty or fails to load, and only then is the flat main colour
                        // used.
                        if (!SetFabric(mpb, outfit.tex, outfit.tile, outfit.tint))
                            mpb.SetColor("_BaseColor", outfit.main);
                    }
                    else if (outfit != null && mat.StartsWith("SuitDark"))
                    {
                        if (!SetFabric(mpb, outfit.texDark, outfit.tileDark, outfit.tintDark))
                            mpb.SetColor("_BaseColor", outfit.dark);
                    }
                    else if (outfit != null && (mat.StartsWith("EM_Trim") || mat.StartsWith("EM_Emblem")))
                    {
                        mpb.SetColor("_BaseColor", outfit.trim);
                        // Emission is 0.6 of the trim colour, so the sheriff's gold (1, 0.82,
                        // 0.25) emits about (0.6, 0.49, 0.15).
                        mpb.SetColor("_EmissionColor", outfit.trim * 0.6f);
                    }
                    // The index ties the block to this one material slot, so a renderer with
                    // several slots gets separate treatment per slot.
                    r.SetPropertyBlock(mpb, i);
                }
            }

            Transform torso = Find(visual, "Torso");
            Transform hips = Find(visual, "Hips");
            // Props need the torso, but hips can be missing; extras then receives null for it.
            if (outfit != null && outfit.extras != null && torso != null)
            {
                // A fresh group at the torso's origin carries the COS_ prefix, so the next call
                // removes every prop with it.
                Transform chest = Group(torso, Vector3.zero);
                // Random's state is saved, reseeded from the outfit id's hash and then restored.
                // Props that use Random (lava_golem's back rocks) come out the same each time the
                // id is dressed in a run, and code outside this call sees its own random sequence
                // continue undisturbed.
                var state = UnityEngine.Random.state;
                UnityEngine.Random.InitState((outfitId ?? "").GetHashCode());  // stable prop spread
                outfit.extras(chest, hips);
                UnityEngine.Random.state = state;
            }
            // The face group hangs off the transform named GlassesAnchor.
            Transform face2 = Find(visual, "GlassesAnchor");   // the round face group
            if (face != null && face.build != null && face2 != null)
            {
                // Slight root pullback so face parts sit close to the skin.
                Transform f = Group(face2, new Vector3(0f, 0f, -0.015f));
                // Same save, seed and restore as for the outfit, here keyed on the face id. This
                // makes googly's random pupil offsets repeat for the same id.
                var state = UnityEngine.Random.state;
                UnityEngine.Random.InitState((faceId ?? "").GetHashCode());
                face.build(f, skin);
                UnityEngine.Random.state = state;
            }

            // Every object under the visual, the new parts included, is moved to the given layer.
            AlienGame.Core.Layers.SetLayerRecursive(visual.gameObject, layer);
            // This runs after the recursive layer set so that call cannot overwrite it. Colliders
            // on objects whose names carry the prefix are put on layer 12.
            foreach (var c in visual.GetComponentsInChildren<Collider>(true))
                if (c.name.StartsWith(Tag)) c.gameObject.layer = 12;
        }

        static Transform Group(Transform parent, Vector3 pos)
        {
            // Same as On but with a position. The COS_ name is what lets Dress remove the group
            // and everything under it.
            Transform g = new GameObject(Tag + "Root").transform;
            g.SetParent(parent, false);
            g.localPosition = pos;
            return g;
        }

        public static void ApplySkin(MaterialPropertyBlock mpb, Color skin, Material mat)
        {
            // Cosmetics.FinishOf is given the skin colour itself, so one colour value selects both
            // the tint and the finish.
            Cosmetics.SkinFinish fin = Cosmetics.FinishOf(skin);
            // Alpha is forced to 1, so the skin's alpha is never written into _BaseColor.
            Color baseCol = new Color(skin.r, skin.g, skin.b, 1f);
            // Keep the body's own shine / edge glow — these are tuned per part.
            if (mat)
            {
                if (mat.HasProperty("_SpecSize"))    mpb.SetFloat("_SpecSize", mat.GetFloat("_SpecSize"));
                if (mat.HasProperty("_RimStrength")) mpb.SetFloat("_RimStrength", mat.GetFloat("_RimStrength"));
                if (mat.HasProperty("_RimPower"))    mpb.SetFloat("_RimPower", mat.GetFloat("_RimPower"));
                if (mat.HasProperty("_Smoothness"))  mpb.SetFloat("_Smoothness", mat.GetFloat("_Smoothness"));
                if (mat.HasProperty("_Metallic"))    mpb.SetFloat("_Metallic", mat.GetFloat("_Metallic"));
                if (mat.HasProperty("_EmissionColor")) mpb.SetColor("_EmissionColor", mat.GetColor("_EmissionColor"));
                if (mat.HasProperty("_DetailStrength")) mpb.SetFloat("_DetailStrength", mat.GetFloat("_DetailStrength"));
            }
            switch (fin)
            {
                case Cosmetics.SkinFinish.Metallic:
                    // Metallic darkens the colour to 0.85 of its value, so skin (0.4, 0.8, 0.6)
                    // becomes about (0.34, 0.68, 0.51), and then sets a fixed bright, smooth,
                    // metallic look.
                    mpb.SetColor("_BaseColor", baseCol * 0.85f);
                    mpb.SetFloat("_SpecSize", 0.55f); mpb.SetFloat("_RimStrength", 0.9f);
                    mpb.SetFloat("_RimPower", 2f); mpb.SetFloat("_Smoothness", 0.85f); mpb.SetFloat("_Metallic", 0.9f);
                    break;
                case Cosmetics.SkinFinish.Glow:
                    mpb.SetColor("_BaseColor", baseCol);
                    // Glow keeps the full colour as base and emits 0.85 of it, so the emission
                    // follows the skin tint.
                    mpb.SetColor("_EmissionColor", baseCol * 0.85f);
                    mpb.SetFloat("_RimStrength", 0.6f);
                    break;
                case Cosmetics.SkinFinish.Plain:
                    mpb.SetColor("_BaseColor", baseCol);
                    break;
                // Every other finish is textured: Cosmetics.FinishTexture gives the texture name,
                // and the skin colour is the tint SetFabric linearises and halves. If no texture
                // loads, the plain colour is used instead.
                default:
                    if (!SetFabric(mpb, Cosmetics.FinishTexture(fin),
                        fin == Cosmetics.SkinFinish.Scales ? 0.12f : 0.35f, baseCol))
                        mpb.SetColor("_BaseColor", baseCol);
                    // Lava adds a fixed orange-red emission on top of its texture, and Holo raises
                    // rim strength and spec size.
                    if (fin == Cosmetics.SkinFinish.Lava) mpb.SetColor("_EmissionColor", new Color(0.45f, 0.12f, 0.02f));
                    if (fin == Cosmetics.SkinFinish.Holo) { mpb.SetFloat("_RimStrength", 0.8f); mpb.SetFloat("_SpecSize", 0.35f); }
                    break;
            }
        }

        /// Outfit fabric feature texture (Resources/Textures/Outfits), cached per name.
        public static Texture2D OutfitTexture(string name)
        {
            // A null or empty name gives null without loading, so SetFabric reports false and
            // callers fall back to flat colour.
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D tex;
            // A cached texture is reused only while it is still alive. A stored null or a
            // destroyed texture fails the check and is loaded again, so a missing file logs its
            // warning on every request.
            if (textures.TryGetValue(name, out tex) && tex) return tex;
            // Names resolve under a Resources folder at Textures/Outfits/<name>.
            tex = Resources.Load<Texture2D>("Textures/Outfits/" + name);
            if (tex)
            {
                // The loaded asset itself is changed: repeat wrapping lets tiling scales below 1
                // repeat the pattern, and the anisotropic level is raised to at least 4.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.anisoLevel = Mathf.Max(tex.anisoLevel, 4);
            }
            else
                Debug.LogWarning("[CosmeticDresser] Missing outfit texture Textures/Outfits/" + name);
            // The result is stored even when it is null.
            textures[name] = tex;
            return tex;
        }

        static bool SetFabric(MaterialPropertyBlock mpb, string texName, float tile, Color tint)
        {
            // Returns false with the block untouched when there is no usable texture, which is
            // what triggers each caller's flat-colour fallback.
            Texture2D tex = OutfitTexture(texName);
            if (!tex) return false;
            // Linear-space panel colour, halved so the detail map brings it back up.
            Color t = tint.linear;
            mpb.SetVector("_BaseColor", new Vector4(0.5f * t.r, 0.5f * t.g, 0.5f * t.b, 1f));
            mpb.SetTexture("_DetailMap", tex);
            mpb.SetFloat("_DetailStrength", 1f);
            // The floor of 0.01 stops a zero or negative tile from reaching the shader.
            mpb.SetFloat("_DetailScale", Mathf.Max(0.01f, tile));
            mpb.SetFloat("_DetailObjectSpace", 1f);     // panels stay put as the body deforms
            return true;
        }

        static void Fabric(GameObject go, string texName, float tile, Color tint)
        {
            // A null object is ignored. When the texture cannot be applied, the primitive keeps
            // the flat toon colour it was built with.
            if (!go) return;
            var mpb = new MaterialPropertyBlock();
            // SetPropertyBlock is called without an index, so the block applies to the whole
            // renderer. Primitives from Make have one material slot.
            if (SetFabric(mpb, texName, tile, tint))
                go.GetComponent<Renderer>().SetPropertyBlock(mpb);
        }

        static GameObject Make(PrimitiveType type, Transform p, string name, Vector3 pos, Vector3 scale, Color c, bool glow, float outline = 0.006f)
        {
            // Unity primitives come with a collider.
            var go = GameObject.CreatePrimitive(type);
            // The collider is removed straight away through MaterialLibrary.SafeDestroy.
            AlienGame.Core.MaterialLibrary.SafeDestroy(go.GetComponent<Collider>());
            // The Tag prefix is what Dress uses to destroy, skip and relayer these objects.
            go.name = Tag + name;
            // false keeps the values set below local to p, so every size and position in the
            // tables is in the group's own space.
            go.transform.SetParent(p, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            // With glow, a colour 1.6 times c is passed as the optional extra colour; otherwise
            // null is passed. No caller here overrides the 0.006 outline default.
            r.sharedMaterial = AlienGame.Core.MaterialLibrary.Toon(c, outline, glow ? (Color?)(c * 1.6f) : null);
            // Shadow casting is turned off for every generated part.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }
        /// <summary>
        /// Note the order: rollZ, the angle about z, comes before pitchX, the angle about x. Yaw is
        /// always 0, so a box that needs a turn about y must go through Rot.
        /// </summary>
        static GameObject Box(Transform p, string n, Vector3 pos, Vector3 size, Color c, float rollZ = 0f, float pitchX = 0f, bool glow = false)
        {
            var go = Make(PrimitiveType.Cube, p, n, pos, size, c, glow);
            go.transform.localRotation = Quaternion.Euler(pitchX, 0f, rollZ);
            return go;
        }
        /// <summary>
        /// A diameter gives a uniform sphere. Calls passing a float size and a bool glow land here.
        /// </summary>
        static GameObject Ball(Transform p, string n, Vector3 pos, float d, Color c, bool glow = false)
            => Make(PrimitiveType.Sphere, p, n, pos, Vector3.one * d, c, glow);
        /// <summary>
        /// A size vector gives an ellipsoid without glow. The other Vector3 overload adds the glow
        /// flag.
        /// </summary>
        static GameObject Ball(Transform p, string n, Vector3 pos, Vector3 size, Color c)
            => Make(PrimitiveType.Sphere, p, n, pos, size, c, false);
        static GameObject Cyl(Transform p, string n, Vector3 pos, float diameter, float height, Color c,
            Vector3 euler = default, bool glow = false)
        {
            // Unity's cylinder primitive is 1 unit across and 2 units tall, so the y scale is
            // halved to make height read in units. A height of 0.36 becomes a y scale of 0.18.
            var go = Make(PrimitiveType.Cylinder, p, n, pos, new Vector3(diameter, height * 0.5f, diameter), c, glow);
            // The default euler of zero leaves the cylinder upright along y.
            go.transform.localRotation = Quaternion.Euler(euler);
            return go;
        }
        static void Cape(Transform t, Color c, float length, string tex = null, Vector2? tiles = null)
        {
            // Cloth cape hung off the shoulders, plus a clasp and shoulder straps.
            ClothCape.Build(t, Tag + "Cape", c, length, OutfitTexture(tex), tiles);
            // A gold clasp square, rolled 45° into a diamond, sits at the front of the neck.
            Box(t, "CapeClasp", new Vector3(0, 0.47f, 0.08f), new Vector3(0.05f, 0.05f, 0.03f), Gold, 45f);
            // Two straps over the shoulders in a darker shade of the cape colour (c·0.8), pitched
            // −10.
            foreach (float s in new[] { -1f, 1f })
                Box(t, "CapeStrap", new Vector3(0.1f * s, 0.5f, -0.01f), new Vector3(0.05f, 0.025f, 0.2f), c * 0.8f, 0f, -10f);
        }
        static void Bowtie(Transform t, Color c)
        {
            // Two boxes rolled ±15 so the wings flare, with a knot sphere 0.015 in front of them
            // at the same height.
            Box(t, "BowL", new Vector3(-0.035f, 0.47f, 0.11f), new Vector3(0.06f, 0.045f, 0.025f), c, 15f);
            Box(t, "BowR", new Vector3(0.035f, 0.47f, 0.11f), new Vector3(0.06f, 0.045f, 0.025f), c, -15f);
            Ball(t, "BowKnot", new Vector3(0f, 0.47f, 0.125f), 0.03f, c);
        }
        static void DogTags(Transform t)
        {
            for (int i = 0; i < 9; i++)
            {
                // The same nine-bead curve as the wizard chain, in finer silver beads: the middle
                // bead hangs lowest at y 0.35 and furthest forward.
                float a = ((i / 8f) - 0.5f) * Mathf.PI * 0.9f;
                Ball(t, "TagChain", new Vector3(Mathf.Sin(a) * 0.09f, 0.45f - Mathf.Cos(a) * 0.1f, 0.11f + Mathf.Cos(a) * 0.05f),
                    0.014f, Silver);
            }
            // Two overlapping tags with opposite small rolls, the second slightly lower, further
            // forward and a shade darker.
            Box(t, "DogTag", new Vector3(-0.012f, 0.33f, 0.172f), new Vector3(0.032f, 0.05f, 0.006f), Silver, 8f);
            Box(t, "DogTag2", new Vector3(0.014f, 0.325f, 0.176f), new Vector3(0.032f, 0.05f, 0.006f), new Color(0.7f, 0.72f, 0.78f), -12f);
        }
        static void Eye(Transform f, Vector3 pos, float w, float h, bool round = false)
        {
            // w and h are radii, so the eye ball is 2w by 2h. A flat eye is 0.05 deep, so its
            // front is at pos.z + 0.025. A round eye is as deep as it is wide.
            Ball(f, "Eye", pos, new Vector3(w * 2f, h * 2f, round ? w * 2f : 0.05f), Black);
            // The shine sits up and to the −x side by 0.35 of each radius. For a flat eye it is at
            // 0.026, just past the eye's front face at 0.025. For a round eye it is at 0.9w,
            // inside the eye's radius w along z.
            Ball(f, "Shine", pos + new Vector3(-w * 0.35f, h * 0.35f, round ? w * 0.9f : 0.026f), new Vector3(w * 0.45f, h * 0.4f, 0.01f), White);
        }
        static void Mouth(Transform f, float w)
        {
            // A thin, dark-green ellipsoid w wide at a fixed mouth height of −0.11, set 0.01 back.
            Ball(f, "Mouth", new Vector3(0f, -0.11f, -0.01f), new Vector3(w, 0.014f, 0.015f), new Color(0.12f, 0.3f, 0.1f));
        }
    }
}
