/*
 * Builds, once per run, two string-keyed tables: Outfits and Faces. Each outfit holds main, dark
 * and trim colours, optional texture and tile settings, and usually an extras callback that adds
 * accessory pieces through Box, Ball and Cyl calls at fixed offsets. Each face holds a build
 * callback that adds eye, mouth and other pieces to its first argument, using the Color argument
 * for skin-tinted parts. After the literal tables are built, the sets returned by NewOutfits,
 * NewFaces, NewOutfits3, NewFaces3 and RewardOutfits are merged in by key, in that order. Finally,
 * every face builder that exists at that point is wrapped so that LiftOntoFace runs over whatever
 * the builder added. None of the callbacks run here; they run later, when an outfit or face is
 * applied, and they read the shared static colours at that time.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace AlienGame.Net
{
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// These are the shared palette colours. Static field initializers run before the static
        /// constructor body, so entries such as referee (main = White) and sheriff (trim = Gold)
        /// copy the current values into their Outfit. Color is a struct and these fields are not
        /// readonly. A later assignment would change what the extras callbacks draw, because they
        /// read the field each time they run, but it would not change the copies already stored in
        /// main, dark or trim.
        /// </summary>
        static Color Red = new Color(0.85f, 0.1f, 0.12f);
        static Color Navy = new Color(0.1f, 0.15f, 0.38f);
        static Color Pink = new Color(1f, 0.6f, 0.78f);
        static Color Cream = new Color(0.98f, 0.94f, 0.85f);
        static Color Black = new Color(0.04f, 0.04f, 0.07f);
        static Color White = new Color(0.97f, 0.97f, 1f);
        static Color Gold = new Color(1f, 0.82f, 0.25f);
        static Color Silver = new Color(0.82f, 0.84f, 0.9f);
        static Color Steel = new Color(0.55f, 0.58f, 0.64f);
        static Color Leather = new Color(0.42f, 0.26f, 0.13f);

        /// <summary>
        /// This table is assigned exactly once, inside the static constructor. readonly fixes only
        /// the reference, so entries can still be added or replaced at run time. Keys are the ids
        /// used in the index initializers below, for example "tuxedo", "space-suit" or
        /// "ugly_sweater".
        /// </summary>
        public static readonly Dictionary<string, Outfit> Outfits;

        /// <summary>
        /// Runs once, before the first use of any static member, and after every static field
        /// initializer. It fills both tables, merges the extra sets, and then wraps the face
        /// builders. The wrapping has to come last, because faces merged in from NewFaces and
        /// NewFaces3 must be wrapped too. As with any .NET static constructor, an exception thrown
        /// here would surface as a TypeInitializationException and leave the class unusable.
        /// </summary>
        static CosmeticDresser()
        {
            // Index-initializer syntax calls the dictionary setter for each entry. A repeated key
            // would therefore keep its last value silently, instead of throwing as Add would. Some
            // entries leave fields unset: superhero and hotdog give no tex, and trickster gives
            // neither tex nor extras. In every extras lambda, pieces receive t as their first
            // argument, with one exception (furnace). The parameter h is only ever passed to On.
            Outfits = new Dictionary<string, Outfit>
            {
                // Tuxedo: black coat, white shirt, red bow tie.
                ["tuxedo"] = new Outfit { main = new Color(0.08f, 0.08f, 0.11f), dark = new Color(0.03f, 0.03f, 0.05f), trim = new Color(0.9f, 0.9f, 0.95f), tex = "twill_black", tile = 0.3f, extras = (t, h) =>
                {
                    // The shirt strip sits at z 0.175, ahead of the body, and the bow tie gets its
                    // own red here instead of the Red field. Throughout the catalog, front pieces
                    // use positive z and back pieces use negative z.
                    Box(t, "Shirt", new Vector3(0f, 0.3f, 0.175f), new Vector3(0.13f, 0.3f, 0.03f), White);
                    Bowtie(t, new Color(0.85f, 0.1f, 0.15f));
                }},
                // Superhero: blue suit, red cape, gold logo.
                ["superhero"] = new Outfit { main = new Color(0.15f, 0.3f, 0.95f), dark = new Color(0.9f, 0.12f, 0.15f), trim = new Color(1f, 0.85f, 0.15f), extras = (t, h) =>
                {
                    // Capes take a colour and a number, and the numbers in this catalog run from
                    // 0.72 (pirate) to 0.85 (vampire). Royal, wizard and galaxy also pass a
                    // texture name and a Vector2. The logo box reuses the trim gold and is passed
                    // 45.
                    Cape(t, new Color(0.9f, 0.12f, 0.15f), 0.75f);
                    Box(t, "Logo", new Vector3(0f, 0.3f, 0.185f), new Vector3(0.12f, 0.1f, 0.02f), new Color(1f, 0.85f, 0.15f), 45f);
                }},
                // Hawaiian: patterned shirt and a flower lei.
                ["hawaiian"] = new Outfit { main = new Color(0.1f, 0.5f, 0.56f), dark = new Color(0.95f, 0.85f, 0.6f), trim = new Color(1f, 0.95f, 0.4f), tex = "hawaiian", tile = 0.45f, extras = (t, h) =>
                {
                    // Places twelve beads around a ring, with a stepping by 30 degrees. x =
                    // sin(a)*0.13 and z = cos(a)*0.11 give an ellipse, and only the front half
                    // (cos > 0) is lowered, by up to 0.06. At i = 0 a bead lands at (0, 0.41,
                    // 0.11). At i = 6, a = pi, so the bead sits at (0, 0.47, -0.11) at the back.
                    for (int i = 0; i < 12; i++)
                    {
                        float a = i / 12f * Mathf.PI * 2f;
                        // The hue i*0.17 mod 1 steps around the colour wheel and wraps, so
                        // neighbouring beads differ: i = 5 gives 0.85, and i = 6 gives 1.02 mod 1
                        // = 0.02. Saturation 0.6 and value 1 keep every bead light.
                        Ball(t, "Lei", new Vector3(Mathf.Sin(a) * 0.13f,
                            0.47f - Mathf.Max(0f, Mathf.Cos(a)) * 0.06f, Mathf.Cos(a) * 0.11f), 0.05f,
                            Color.HSVToRGB(i * 0.17f % 1f, 0.6f, 1f));
                    }
                }},
                // Astronaut: white suit, orange trim, backpack and chest panel.
                ["astronaut"] = new Outfit { main = new Color(0.92f, 0.92f, 0.95f), dark = new Color(0.55f, 0.58f, 0.65f), trim = new Color(1f, 0.5f, 0.15f), tex = "canvas", tile = 0.25f, tint = new Color(0.97f, 0.97f, 1f), extras = (t, h) =>
                {
                    // The pack sits behind the body at z -0.24 and the panel in front at 0.18. The
                    // red button at z 0.205 is further forward than the panel, so it shows on top
                    // of it, offset 0.035 to the right.
                    Box(t, "Pack", new Vector3(0f, 0.27f, -0.24f), new Vector3(0.34f, 0.4f, 0.14f), new Color(0.85f, 0.85f, 0.9f));
                    Box(t, "Panel", new Vector3(0f, 0.22f, 0.18f), new Vector3(0.14f, 0.09f, 0.04f), new Color(0.3f, 0.35f, 0.45f));
                    Ball(t, "Btn", new Vector3(0.035f, 0.22f, 0.205f), 0.025f, new Color(1f, 0.2f, 0.2f));
                }},
                // Ninja: black gi, red sash with a tail at the back.
                ["ninja"] = new Outfit { main = new Color(0.1f, 0.1f, 0.13f), dark = new Color(0.05f, 0.05f, 0.07f), trim = new Color(0.85f, 0.1f, 0.12f), tex = "fabric", tile = 0.2f, tint = new Color(0.12f, 0.12f, 0.15f), extras = (t, h) =>
                {
                    // The sash box is 0.46 wide and 0.4 deep, so it reaches round the torso, and
                    // it is passed 0 and 25. Its tail hangs behind at z -0.19, right of centre at
                    // x 0.12, with no angles.
                    Box(t, "Sash", new Vector3(0f, 0.22f, 0.02f), new Vector3(0.46f, 0.07f, 0.4f), new Color(0.85f, 0.1f, 0.12f), 0f, 25f);
                    Box(t, "SashTail", new Vector3(0.12f, 0f, -0.19f), new Vector3(0.06f, 0.22f, 0.02f), new Color(0.85f, 0.1f, 0.12f));
                }},
                // Chef: white coat, apron, black buttons.
                ["chef"] = new Outfit { main = new Color(0.96f, 0.96f, 0.98f), dark = new Color(0.25f, 0.25f, 0.3f), trim = new Color(0.9f, 0.2f, 0.2f), tex = "fabric", tile = 0.2f, tint = new Color(0.98f, 0.98f, 1f), extras = (t, h) =>
                {
                    // The apron is one flat box in front. The button loop gives y = 0.42 - i*0.08,
                    // so the three buttons sit at 0.42, 0.34 and 0.26, all at x 0.07.
                    Box(t, "Apron", new Vector3(0f, 0.12f, 0.19f), new Vector3(0.3f, 0.42f, 0.02f), White);
                    for (int i = 0; i < 3; i++)
                        Ball(t, "Button", new Vector3(0.07f, 0.42f - i * 0.08f, 0.175f), 0.025f, Black);
                }},
                // Prisoner: black-and-white stripes, numbered chest tag, ball and chain.
                ["prisoner"] = new Outfit { main = new Color(0.9f, 0.9f, 0.88f), dark = new Color(0.1f, 0.1f, 0.12f), trim = new Color(1f, 0.5f, 0.1f), tex = "prison_stripes", tile = 0.36f, extras = (t, h) =>
                {
                    // A white tag at z 0.19 carries four digit bars just in front of it at z 0.2.
                    // x = -0.054 + i*0.036 gives -0.054, -0.018, 0.018 and 0.054, spaced evenly
                    // and centred on the tag, which is 0.16 wide.
                    Box(t, "Number", new Vector3(0f, 0.3f, 0.19f), new Vector3(0.16f, 0.07f, 0.02f), White);
                    for (int i = 0; i < 4; i++)
                        Box(t, "Digit", new Vector3(-0.054f + i * 0.036f, 0.3f, 0.2f), new Vector3(0.012f, 0.045f, 0.005f), Black);
                    // The ball of the ball and chain hangs low and to the right, at (0.2, -0.2),
                    // with size 0.13.
                    Ball(t, "BallChain", new Vector3(0.2f, -0.2f, 0.05f), 0.13f, new Color(0.15f, 0.15f, 0.17f));
                }},
                // Lab coat: white coat with coat tails, a pocket and a pen.
                ["lab_coat"] = new Outfit { main = new Color(0.95f, 0.96f, 1f), dark = new Color(0.3f, 0.35f, 0.5f), trim = new Color(0.4f, 0.8f, 1f), tex = "fabric", tile = 0.2f, tint = new Color(0.97f, 0.98f, 1f), extras = (t, h) =>
                {
                     // The two values of s mirror each piece across x = 0, so the tails land at x
                     // -0.11 and 0.11. The same two-value loop is used for every left and right
                     // pair in this catalog.
                     foreach (float s in new[] { -1f, 1f })
                         Box(t, "CoatTail", new Vector3(0.11f * s, -0.08f, 0.05f), new Vector3(0.2f, 0.36f, 0.32f), new Color(0.95f, 0.96f, 1f));
                    // The pocket and the pen are both on the -x side. The pen, at z 0.19, sits
                    // just ahead of the pocket at 0.18 and pokes 0.05 above it.
                    Box(t, "Pocket", new Vector3(-0.1f, 0.35f, 0.18f), new Vector3(0.07f, 0.07f, 0.02f), new Color(0.85f, 0.87f, 0.92f));
                    Box(t, "Pen", new Vector3(-0.09f, 0.4f, 0.19f), new Vector3(0.012f, 0.07f, 0.012f), new Color(0.2f, 0.4f, 1f));
                }},
                // Camo: camo texture, dog tags, pouches.
                ["camo"] = new Outfit { main = new Color(0.33f, 0.4f, 0.22f), dark = new Color(0.2f, 0.16f, 0.1f), trim = new Color(0.55f, 0.5f, 0.3f), tex = "camo", tile = 0.45f, extras = (t, h) =>
                {
                    // DogTags takes only t. The two pouches mirror at x ±0.14 near the waist, at y
                    // 0.03.
                    DogTags(t);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Pouch", new Vector3(0.14f * s, 0.03f, 0.165f), new Vector3(0.08f, 0.08f, 0.05f), new Color(0.3f, 0.32f, 0.18f));
                }},
                // Royal: damask robes, cape and an ermine collar.
                ["royal"] = new Outfit { main = new Color(0.55f, 0.1f, 0.25f), dark = new Color(0.95f, 0.75f, 0.2f), trim = new Color(1f, 0.85f, 0.3f), tex = "damask", tile = 0.3f, tint = new Color(0.72f, 0.12f, 0.3f), extras = (t, h) =>
                {
                    // The royal cape is passed the damask texture with a Vector2(2, 3), the same
                    // texture name the outfit uses for tex.
                    Cape(t, new Color(0.75f, 0.1f, 0.17f), 0.8f, "damask", new Vector2(2f, 3f));
                    // Places ten ermine balls along an arc. a runs from -0.55*pi (i = 0) to
                    // +0.55*pi (i = 9), a little more than half a circle, so x = sin(a)*0.2 spans
                    // about ±0.198. z = -0.05 - cos(a)*0.08 pushes the middle balls furthest back
                    // (i = 4 gives about -0.129) and brings the two ends slightly forward (about
                    // -0.038). The result wraps behind the neck at y 0.47.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = (i / 9f - 0.5f) * Mathf.PI * 1.1f;
                        Ball(t, "Ermine", new Vector3(Mathf.Sin(a) * 0.2f, 0.47f,
                            -0.05f + Mathf.Cos(a) * -0.08f), 0.07f, White);
                    }
                }},
                // Disco: sequins and a white collar.
                ["disco"] = new Outfit { main = new Color(0.75f, 0.3f, 1f), dark = new Color(0.95f, 0.85f, 0.3f), trim = new Color(1f, 0.3f, 0.9f), tex = "sequins", tile = 0.2f, extras = (t, h) =>
                {
                    // The collar is a single flat box at y 0.47, passed 0 and -20. The rest of the
                    // look comes from the "sequins" texture.
                    Box(t, "Collar", new Vector3(0f, 0.47f, 0.1f), new Vector3(0.34f, 0.03f, 0.14f), White, 0f, -20f);
                }},
                // Pajamas: starry print and a teddy.
                ["pajamas"] = new Outfit { main = new Color(0.6f, 0.8f, 1f), dark = new Color(0.4f, 0.55f, 0.9f), trim = new Color(1f, 1f, 0.6f), tex = "pajamas_stars", tile = 0.45f, extras = (t, h) =>
                {
                    // The teddy is one ball off the right side of the torso, at x 0.2 and z 0.12.
                    Ball(t, "Teddy", new Vector3(0.2f, 0.02f, 0.12f), 0.12f, new Color(0.65f, 0.42f, 0.25f));
                }},
                // Referee: striped shirt, whistle on a lanyard, a pocket.
                ["referee"] = new Outfit { main = White, dark = new Color(0.08f, 0.08f, 0.1f), trim = new Color(0.95f, 0.95f, 0.95f), tex = "referee_stripes", tile = 0.3f, extras = (t, h) =>
                {
                    // The lanyard is passed -12 and -25. The whistle is a cylinder passed
                    // Vector3(0, 0, 90). Its end ball at x -0.06 lies 0.03 to the left of the
                    // cylinder centre at -0.03, at the same height and depth.
                    Box(t, "Lanyard", new Vector3(-0.05f, 0.39f, 0.15f), new Vector3(0.012f, 0.19f, 0.012f), Black, -12f, -25f);
                    Cyl(t, "Whistle", new Vector3(-0.03f, 0.29f, 0.205f), 0.032f, 0.07f, Silver, new Vector3(0, 0, 90));
                    Ball(t, "WhistleEnd", new Vector3(-0.06f, 0.29f, 0.205f), 0.04f, Silver);
                    // The pocket goes on the opposite side from the whistle, at x 0.1.
                    Box(t, "Pocket", new Vector3(0.1f, 0.33f, 0.175f), new Vector3(0.08f, 0.08f, 0.02f), Black);
                }},
                // Sheriff: denim shirt, leather vest, star badge, bandana, gold buckle.
                ["sheriff"] = new Outfit { main = new Color(0.22f, 0.32f, 0.5f), dark = new Color(0.35f, 0.2f, 0.1f), trim = Gold, tex = "denim", tile = 0.3f, extras = (t, h) =>
                {
                    // The vest halves mirror at x ±0.11 and are passed -8*s, so the left half gets
                    // 8 and the right half -8. VestBack is one full-width panel behind the body at
                    // z -0.15.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Vest", new Vector3(0.11f * s, 0.25f, 0.165f), new Vector3(0.12f, 0.36f, 0.04f), Leather, -8f * s);
                    Box(t, "VestBack", new Vector3(0f, 0.25f, -0.15f), new Vector3(0.36f, 0.36f, 0.04f), Leather);
                    // Badge and Badge2 are the same square, passed 45 and 0, and overlap to form
                    // the star. Badge2 sits 0.001 further forward in z. Both pass true as the last
                    // argument.
                    Box(t, "Badge", new Vector3(-0.11f, 0.32f, 0.195f), new Vector3(0.06f, 0.06f, 0.015f), Gold, 45f, 0f, true);
                    Box(t, "Badge2", new Vector3(-0.11f, 0.32f, 0.196f), new Vector3(0.06f, 0.06f, 0.015f), Gold, 0f, 0f, true);
                    Box(t, "Bandana", new Vector3(0f, 0.44f, 0.12f), new Vector3(0.15f, 0.15f, 0.03f), new Color(0.85f, 0.12f, 0.12f), 45f, -20f);
                    Box(t, "Buckle", new Vector3(0f, 0.03f, 0.2f), new Vector3(0.1f, 0.065f, 0.02f), Gold);
                }},
                // Firefighter: yellow suit, reflective stripes front and back, air tank.
                ["firefighter"] = new Outfit { main = new Color(0.8f, 0.6f, 0.22f), dark = new Color(0.12f, 0.12f, 0.12f), trim = new Color(0.95f, 0.9f, 0.2f), tex = "canvas", tile = 0.25f, tint = new Color(0.82f, 0.6f, 0.22f), extras = (t, h) =>
                {
                    // Adds two reflective bands, at y 0.1 and 0.34. fz picks the front depth: 0.34
                    // > 0.2 gives 0.165, and 0.1 gives 0.18, so the lower band sits further
                    // forward. Each silver strip is slightly wider than its band (0.41 against
                    // 0.4) and 0.004 ahead of it. Both back bands share z -0.14.
                    foreach (float y in new[] { 0.1f, 0.34f })
                    {
                        float fz = y > 0.2f ? 0.165f : 0.18f;
                        Box(t, "BandF", new Vector3(0f, y, fz), new Vector3(0.4f, 0.05f, 0.04f), new Color(0.8f, 1f, 0.25f), 0f, 0f, true);
                        Box(t, "BandFSilver", new Vector3(0f, y, fz + 0.004f), new Vector3(0.41f, 0.018f, 0.04f), Silver);
                        Box(t, "BandB", new Vector3(0f, y, -0.14f), new Vector3(0.4f, 0.05f, 0.04f), new Color(0.8f, 1f, 0.25f), 0f, 0f, true);
                    }
                    // The air tank is a cylinder behind the back at z -0.25, with its valve at y
                    // 0.45 above it. The two straps below mirror at x ±0.1 and are 0.34 deep,
                    // reaching from front to back.
                    Cyl(t, "AirTank", new Vector3(0f, 0.25f, -0.25f), 0.14f, 0.36f, new Color(0.85f, 0.1f, 0.1f));
                    Cyl(t, "Valve", new Vector3(0f, 0.45f, -0.25f), 0.05f, 0.05f, Silver);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Strap", new Vector3(0.1f * s, 0.5f, -0.02f), new Vector3(0.05f, 0.03f, 0.34f), Black);
                }},
                // Doctor: teal scrubs, stethoscope, pocket pen and name badge.
                ["doctor"] = new Outfit { main = new Color(0.35f, 0.72f, 0.68f), dark = new Color(0.9f, 0.92f, 0.95f), trim = new Color(0.9f, 0.95f, 1f), tex = "fabric", tile = 0.2f, tint = new Color(0.36f, 0.74f, 0.7f), extras = (t, h) =>
                {
                    // One rubber colour is shared by the ring loop and the tube loop, so both
                    // parts of the stethoscope match.
                    Color rubber = new Color(0.2f, 0.22f, 0.25f);
                    // Puts eighteen balls on an ellipse 0.105 wide and 0.095 deep, with the front
                    // half lowered by up to 0.05, the same layout as the hawaiian lei. i = 0 lands
                    // at (0, 0.415, 0.095), and i = 9 at (0, 0.465, -0.095).
                    for (int i = 0; i < 18; i++)
                    {
                        float a = i / 18f * Mathf.PI * 2f;
                        Ball(t, "Stetho", new Vector3(Mathf.Sin(a) * 0.105f,
                            0.465f - Mathf.Max(0f, Mathf.Cos(a)) * 0.05f,
                            Mathf.Cos(a) * 0.095f), 0.025f, rubber);
                    }
                    // i runs from 1 to 6 with t = i/7, so the tube fills the points between the
                    // two ends but skips the ends themselves. i = 1 lands about 1/7 of the way,
                    // near (-0.043, 0.396, 0.145). The last ball is near (-0.007, 0.274, 0.195),
                    // just above the chest piece at (0, 0.235, 0.21).
                    for (int i = 1; i < 7; i++)
                        Ball(t, "StethoTube", Vector3.Lerp(new Vector3(-0.05f, 0.42f, 0.135f), new Vector3(0f, 0.25f, 0.205f), i / 7f), 0.025f, rubber);
                    // This cylinder is passed Vector3(90, 0, 0), as are the medallion, the peace
                    // disc and the binoculars.
                    Cyl(t, "ChestPiece", new Vector3(0f, 0.235f, 0.21f), 0.055f, 0.02f, Silver, new Vector3(90, 0, 0));
                    Box(t, "Pocket", new Vector3(-0.1f, 0.33f, 0.172f), new Vector3(0.08f, 0.07f, 0.02f), new Color(0.27f, 0.6f, 0.56f));
                    Box(t, "Pen", new Vector3(-0.09f, 0.38f, 0.18f), new Vector3(0.012f, 0.06f, 0.012f), new Color(0.9f, 0.2f, 0.2f));
                    Box(t, "NameBadge", new Vector3(0.1f, 0.34f, 0.172f), new Vector3(0.08f, 0.035f, 0.01f), White);
                }},
                // Knight: chainmail body, steel plate gorget and pauldrons, tabard cross.
                ["knight"] = new Outfit { main = new Color(0.5f, 0.52f, 0.56f), dark = new Color(0.62f, 0.64f, 0.68f), trim = Gold, tex = "chainmail", tile = 0.18f, extras = (t, h) =>
                {
                    // The wine colour is shared by the front and back tabard boxes. The gold cross
                    // bars sit at z 0.207 and 0.208, just ahead of the tabard at 0.19.
                    Color wine = new Color(0.72f, 0.1f, 0.12f);
                    // Tabard front and back, plus a cross.
                    Box(t, "Tabard", new Vector3(0f, 0.12f, 0.19f), new Vector3(0.26f, 0.5f, 0.03f), wine);
                    Box(t, "TabardBack", new Vector3(0f, 0.15f, -0.15f), new Vector3(0.26f, 0.5f, 0.03f), wine);
                    Box(t, "CrossV", new Vector3(0f, 0.2f, 0.207f), new Vector3(0.045f, 0.22f, 0.01f), Gold);
                    Box(t, "CrossH", new Vector3(0f, 0.25f, 0.208f), new Vector3(0.15f, 0.045f, 0.01f), Gold);
                    // Gorget + pauldrons.
                    Cyl(t, "Gorget", new Vector3(0f, 0.48f, 0f), 0.2f, 0.05f, Steel);
                    // Each side gets two steel layers: a larger pauldron at x ±0.26, y 0.47 and a
                    // smaller one below it at x ±0.28, y 0.41.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Ball(t, "Pauldron", new Vector3(0.26f * s, 0.47f, 0f), new Vector3(0.17f, 0.12f, 0.18f), Steel);
                        Ball(t, "Pauldron2", new Vector3(0.28f * s, 0.41f, 0f), new Vector3(0.15f, 0.09f, 0.16f), Steel);
                    }
                }},
                // Wizard: star-field robes and cape, gold chain, glowing orb, rope belt.
                ["wizard"] = new Outfit { main = new Color(0.12f, 0.13f, 0.4f), dark = new Color(0.25f, 0.15f, 0.4f), trim = Gold, tex = "wizard_stars", tile = 0.4f, extras = (t, h) =>
                {
                    // The wizard cape is tinted a pale lilac and passed the "wizard_stars" texture
                    // with Vector2(1.5, 2.5), the same arguments the galaxy cape uses with its own
                    // texture.
                    Cape(t, new Color(0.85f, 0.8f, 1f), 0.82f, "wizard_stars", new Vector2(1.5f, 2.5f));
                    // Places nine chain links along a V. a runs from -0.45*pi to 0.45*pi, and i =
                    // 4 gives a = 0, which places the middle link lowest and furthest forward at
                    // (0, 0.35, 0.16). i = 0 lands near (-0.089, 0.434, 0.118).
                    for (int i = 0; i < 9; i++)
                    {
                        float a = (i / 8f - 0.5f) * Mathf.PI * 0.9f;
                        Ball(t, "Chain", new Vector3(Mathf.Sin(a) * 0.09f, 0.45f - Mathf.Cos(a) * 0.1f,
                            0.11f + Mathf.Cos(a) * 0.05f), 0.018f, Gold);
                    }
                    // The orb passes true as its last argument, as do the other pieces the
                    // comments call glowing: the reindeer nose and the galaxy stars.
                    Ball(t, "Orb", new Vector3(0f, 0.33f, 0.19f), 0.06f, new Color(0.4f, 0.8f, 1f), true);
                    // Rope belt with a hanging end.
                    Box(t, "RopeBelt", new Vector3(0f, 0.03f, 0.01f), new Vector3(0.44f, 0.035f, 0.41f), Gold);
                    // The rope belt is 0.44 by 0.41 so it circles the waist. Its end hangs at the
                    // front right, at x 0.08, and is passed 8.
                    Box(t, "RopeEnd", new Vector3(0.08f, -0.06f, 0.2f), new Vector3(0.025f, 0.16f, 0.025f), Gold, 8f);
                }},
                // Vampire: dark suit, crimson cape, high collar, medallion.
                ["vampire"] = new Outfit { main = new Color(0.12f, 0.1f, 0.14f), dark = new Color(0.06f, 0.05f, 0.07f), trim = new Color(0.8f, 0.05f, 0.12f), tex = "damask", tile = 0.3f, tint = new Color(0.17f, 0.13f, 0.19f), extras = (t, h) =>
                {
                    // The crimson colour is shared by the cape and both collar pieces. The shirt
                    // strip is white, in front at z 0.17.
                    Color crimson = new Color(0.55f, 0.03f, 0.09f);
                    Cape(t, crimson, 0.85f);
                    Box(t, "Shirt", new Vector3(0f, 0.32f, 0.17f), new Vector3(0.12f, 0.22f, 0.03f), White);
                    foreach (float s in new[] { -1f, 1f }) // raised high collars
                        Box(t, "Collar", new Vector3(0.1f * s, 0.58f, -0.06f), new Vector3(0.16f, 0.22f, 0.02f), crimson, 25f * s, -15f);
                    // The medallion cylinder is passed Vector3(90, 0, 0). The jewel sits 0.01 in
                    // front of it at z 0.195 and passes true.
                    Cyl(t, "Medallion", new Vector3(0f, 0.4f, 0.185f), 0.06f, 0.012f, Gold, new Vector3(90, 0, 0));
                    Ball(t, "Jewel", new Vector3(0f, 0.4f, 0.195f), 0.035f, new Color(1f, 0.1f, 0.2f), true);
                }},
                // Pirate: captain's coat, cape, sash, brass buttons, frilled collar.
                ["pirate"] = new Outfit { main = new Color(0.18f, 0.2f, 0.45f), dark = new Color(0.12f, 0.08f, 0.05f), trim = Gold, tex = "damask", tile = 0.3f, tint = new Color(0.22f, 0.25f, 0.55f), extras = (t, h) =>
                {
                    // The pirate cape uses the default form with 0.72. The sash box is passed 28
                    // and circles the waist at 0.47 by 0.41. The buckle sits in front at z 0.205.
                    Cape(t, new Color(0.55f, 0.06f, 0.1f), 0.72f);
                    Box(t, "Sash", new Vector3(0f, 0.22f, 0.02f), new Vector3(0.47f, 0.07f, 0.41f), new Color(0.8f, 0.1f, 0.12f), 28f);
                    Box(t, "Buckle", new Vector3(0f, 0.03f, 0.205f), new Vector3(0.08f, 0.065f, 0.02f), Gold);
                    // Three rows of two make six buttons. y = 0.12, 0.21, 0.30 and z = 0.195,
                    // 0.187, 0.179, so each higher row sits slightly further back. The mirrored x
                    // is ±0.07.
                    for (int i = 0; i < 3; i++)
                        foreach (float s in new[] { -1f, 1f })
                            Ball(t, "Button", new Vector3(0.07f * s, 0.12f + i * 0.09f, 0.195f - i * 0.008f), 0.028f, Gold);
                    // The jabot is two stacked white balls, the lower one smaller (0.055) and
                    // further forward (z 0.165).
                    Ball(t, "Jabot", new Vector3(0f, 0.42f, 0.14f), 0.07f, White);
                    Ball(t, "Jabot2", new Vector3(0f, 0.36f, 0.165f), 0.055f, White);
                }},
                // Lumberjack: red flannel, axe on the back, breast pocket flaps.
                ["lumberjack"] = new Outfit { main = new Color(0.7f, 0.1f, 0.1f), dark = new Color(0.35f, 0.22f, 0.12f), trim = new Color(0.85f, 0.75f, 0.55f), tex = "flannel", tile = 0.35f, extras = (t, h) =>
                {
                    // The handle, head and edge are all passed 30, so the axe tilts as one piece
                    // on the back at z -0.21. The head at x -0.08 and the edge at -0.15 are offset
                    // sideways and upward from the handle centre to sit at its top end.
                    Box(t, "AxeHandle", new Vector3(0.05f, 0.2f, -0.21f), new Vector3(0.035f, 0.5f, 0.035f), new Color(0.6f, 0.4f, 0.2f), 30f);
                    Box(t, "AxeHead", new Vector3(-0.08f, 0.41f, -0.21f), new Vector3(0.15f, 0.085f, 0.025f), Steel, 30f);
                    Box(t, "AxeEdge", new Vector3(-0.15f, 0.37f, -0.21f), new Vector3(0.02f, 0.1f, 0.026f), Silver, 30f);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "PocketFlap", new Vector3(0.1f * s, 0.34f, 0.172f), new Vector3(0.09f, 0.03f, 0.02f), new Color(0.45f, 0.05f, 0.06f));
                }},
                // Rockstar: leopard print, studs, a strap and a guitar slung over the back.
                ["rockstar"] = new Outfit { main = new Color(0.85f, 0.62f, 0.25f), dark = new Color(0.06f, 0.06f, 0.06f), trim = new Color(1f, 0.2f, 0.6f), tex = "leopard", tile = 0.35f, extras = (t, h) =>
                {
                    // x = -0.15 + i*0.05 spans -0.15 to 0.15. z = 0.2 - |i-3|*0.012 puts the
                    // middle stud (i = 3) at 0.2 and the end studs at 0.164, which curves the row
                    // round the body.
                    for (int i = 0; i < 7; i++) // studded hem
                        Ball(t, "Stud", new Vector3(-0.15f + i * 0.05f, 0.03f, 0.2f - Mathf.Abs(i - 3) * 0.012f), 0.028f, Silver);
                    Box(t, "Strap", new Vector3(0f, 0.25f, 0.185f), new Vector3(0.05f, 0.5f, 0.02f), Black, 40f);
                    // dir is a near-unit vector (0.574² + 0.819² ≈ 1) tilted 35 degrees from
                    // vertical toward +x. That is the same 35 used as -35 on the neck and head, so
                    // parts placed at at + dir*d line up along the guitar. For example, the head
                    // at d = 0.5 lands near (0.227, 0.47, -0.22).
                    Vector3 dir = new Vector3(0.574f, 0.819f, 0f), at = new Vector3(-0.06f, 0.06f, -0.22f);
                    Ball(t, "GuitarBody", at, new Vector3(0.26f, 0.3f, 0.06f), new Color(0.85f, 0.1f, 0.15f));
                    Ball(t, "GuitarBody2", at + dir * 0.13f, new Vector3(0.2f, 0.18f, 0.06f), new Color(0.85f, 0.1f, 0.15f));
                    Box(t, "GuitarNeck", at + dir * 0.3f, new Vector3(0.045f, 0.36f, 0.03f), new Color(0.45f, 0.28f, 0.14f), -35f);
                    Box(t, "GuitarHead", at + dir * 0.5f, new Vector3(0.07f, 0.09f, 0.035f), Black, -35f);
                }},
                // Safari: khaki with pockets, binoculars, belt pouches.
                ["safari"] = new Outfit { main = new Color(0.78f, 0.68f, 0.45f), dark = new Color(0.4f, 0.28f, 0.15f), trim = new Color(0.5f, 0.38f, 0.2f), tex = "canvas", tile = 0.25f, tint = new Color(0.8f, 0.7f, 0.46f), extras = (t, h) =>
                {
                    // Each side gets a breast pocket with its flap above, one binocular barrel at
                    // x ±0.035, and a leather belt pouch at x ±0.15.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Box(t, "Pocket", new Vector3(0.09f * s, 0.3f, 0.172f), new Vector3(0.09f, 0.09f, 0.025f), new Color(0.72f, 0.62f, 0.4f));
                        Box(t, "Flap", new Vector3(0.09f * s, 0.35f, 0.18f), new Vector3(0.1f, 0.03f, 0.025f), new Color(0.62f, 0.52f, 0.32f));
                        Cyl(t, "Binocular", new Vector3(0.035f * s, 0.18f, 0.235f), 0.05f, 0.08f, new Color(0.12f, 0.12f, 0.14f), new Vector3(90, 0, 0));
                        Box(t, "BeltPouch", new Vector3(0.15f * s, 0.03f, 0.16f), new Vector3(0.07f, 0.07f, 0.04f), Leather);
                    }
                    // The bridge is centred between the two barrels at the same height and depth.
                    // The strap is a thin bar higher up on the chest.
                    Box(t, "BinoBridge", new Vector3(0f, 0.18f, 0.235f), new Vector3(0.03f, 0.02f, 0.04f), new Color(0.12f, 0.12f, 0.14f));
                    Box(t, "BinoStrap", new Vector3(0f, 0.33f, 0.14f), new Vector3(0.2f, 0.015f, 0.01f), Leather);
                }},
                // Mummy: bandage wraps, loose strips and a scarab amulet.
                ["mummy"] = new Outfit { main = new Color(0.85f, 0.8f, 0.65f), dark = new Color(0.7f, 0.65f, 0.5f), trim = new Color(0.3f, 1f, 0.45f), tex = "mummy_wraps", tile = 0.3f, texDark = "mummy_wraps", tileDark = 0.3f, tintDark = new Color(0.85f, 0.8f, 0.7f), extras = (t, h) =>
                {
                    // Each strip is a Box whose return value goes straight into Fabric with
                    // "mummy_wraps", 1.5 and Color.white. The three strips differ only in
                    // position, length and angles: two on the front and one on the back.
                    Color wrap = new Color(0.84f, 0.78f, 0.62f);
                    Fabric(Box(t, "Strip", new Vector3(0.12f, 0.05f, 0.18f), new Vector3(0.05f, 0.2f, 0.01f), wrap, 15f, -10f), "mummy_wraps", 1.5f, Color.white);
                    Fabric(Box(t, "Strip", new Vector3(-0.17f, 0.2f, 0.11f), new Vector3(0.05f, 0.22f, 0.01f), wrap, -20f), "mummy_wraps", 1.5f, Color.white);
                    Fabric(Box(t, "Strip", new Vector3(0.05f, 0.1f, -0.16f), new Vector3(0.05f, 0.24f, 0.01f), wrap, 10f), "mummy_wraps", 1.5f, Color.white);
                    // The gold square is passed 45, and the scarab sits 0.007 in front of it.
                    Box(t, "AmuletBack", new Vector3(0f, 0.38f, 0.165f), new Vector3(0.06f, 0.07f, 0.01f), Gold, 45f);
                    Ball(t, "Scarab", new Vector3(0f, 0.38f, 0.172f), new Vector3(0.045f, 0.055f, 0.025f), new Color(0.2f, 0.9f, 0.45f));
                }},
                // Scuba: black neoprene suit with a gold dive tank and hose.
                ["scuba"] = new Outfit { main = new Color(0.07f, 0.08f, 0.11f), dark = new Color(1f, 0.8f, 0.1f), trim = new Color(0.1f, 0.8f, 1f), tex = "fabric", tile = 0.2f, tint = new Color(0.08f, 0.09f, 0.12f), extras = (t, h) =>
                {
                    // The tank and valve sit behind the body at z -0.25, with the valve on top at
                    // y 0.46.
                    Cyl(t, "Tank", new Vector3(0f, 0.22f, -0.25f), 0.15f, 0.42f, new Color(1f, 0.82f, 0.1f));
                    Cyl(t, "Valve", new Vector3(0f, 0.46f, -0.25f), 0.05f, 0.06f, Silver);
                    // Places nine hose balls along a quadratic Bezier built from nested Lerps,
                    // with control point (0.16, 0.58, -0.04). p = i/8 runs from 0 to 1 inclusive,
                    // so the ends are (0.03, 0.48, -0.24) near the valve and (0.09, 0.45, 0.15) at
                    // the front. At p = 0.5 the inner lerps give (0.095, 0.53, -0.14) and (0.125,
                    // 0.515, 0.055), and the outer lerp gives (0.11, 0.5225, -0.0425).
                    for (int i = 0; i < 9; i++)
                    {
                        float p = i / 8f;
                        Vector3 q = Vector3.Lerp(Vector3.Lerp(new Vector3(0.03f, 0.48f, -0.24f),
                            new Vector3(0.16f, 0.58f, -0.04f), p),
                            Vector3.Lerp(new Vector3(0.16f, 0.58f, -0.04f), new Vector3(0.09f, 0.45f, 0.15f), p), p);
                        Ball(t, "Hose", q, 0.032f, Black);
                    }
                    // The weight belt circles the waist at 0.45 by 0.42. The two steel weights
                    // mirror at x ±0.1 on its front, at z 0.21.
                    Box(t, "WeightBelt", new Vector3(0f, 0.02f, 0.01f), new Vector3(0.45f, 0.06f, 0.42f), Black);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Weight", new Vector3(0.1f * s, 0.02f, 0.21f), new Vector3(0.06f, 0.06f, 0.03f), Steel);
                    Box(t, "Stripe", new Vector3(0f, 0.3f, 0.172f), new Vector3(0.36f, 0.025f, 0.02f), new Color(0.1f, 0.8f, 1f), 0f, 0f, true);
                }},
                // Space marine: digital camo, armor plates, backpack with exhausts.
                ["space_marine"] = new Outfit { main = new Color(0.45f, 0.5f, 0.55f), dark = new Color(0.25f, 0.28f, 0.32f), trim = new Color(1f, 0.4f, 0.1f), tex = "camo_digital", tile = 0.35f, extras = (t, h) =>
                {
                    // The armour colour is shared by the chest plate, back plate and shoulder
                    // pads. The emblem is passed the same -8 as the chest plate, so it follows the
                    // plate's tilt.
                    Color armor = new Color(0.3f, 0.33f, 0.36f);
                    Box(t, "ChestPlate", new Vector3(0f, 0.29f, 0.16f), new Vector3(0.32f, 0.22f, 0.08f), armor, 0f, -8f);
                    Box(t, "Emblem", new Vector3(0f, 0.31f, 0.2f), new Vector3(0.06f, 0.03f, 0.01f), new Color(1f, 0.45f, 0.1f), 0f, -8f, true);
                    Box(t, "BackPlate", new Vector3(0f, 0.27f, -0.16f), new Vector3(0.3f, 0.3f, 0.06f), armor);
                    Box(t, "Pack", new Vector3(0f, 0.3f, -0.22f), new Vector3(0.24f, 0.22f, 0.1f), new Color(0.22f, 0.24f, 0.27f));
                    // The shoulder pads mirror at x ±0.26 and are passed -15*s. The exhaust
                    // cylinders mirror at x ±0.07, low on the back.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Box(t, "ShoulderPad", new Vector3(0.26f * s, 0.5f, 0f), new Vector3(0.15f, 0.06f, 0.2f), armor, -15f * s);
                        Cyl(t, "Exhaust", new Vector3(0.07f * s, 0.16f, -0.24f), 0.05f, 0.06f, Steel);
                    }
                }},
                // Hot dog: sausage body in a bun with a mustard zigzag.
                ["hotdog"] = new Outfit { main = new Color(0.78f, 0.32f, 0.2f), dark = new Color(0.62f, 0.24f, 0.14f), trim = new Color(1f, 0.85f, 0.2f), extras = (t, h) =>
                {
                    // The bun is one large stretched ball behind the body (0.56 by 0.95 by 0.26, z
                    // -0.2). The sausage body itself comes from the main and dark colours.
                    Ball(t, "Bun", new Vector3(0f, 0.1f, -0.2f), new Vector3(0.56f, 0.95f, 0.26f), new Color(0.92f, 0.7f, 0.4f));
                    // Draws six mustard strokes. y = 0.38 - i*0.07 runs from 0.38 down to 0.03,
                    // and x and the angle flip with the parity of i (±0.03, ±50), which makes the
                    // zigzag. z pulls strokes above y 0.25 back toward the body: i = 0 is at
                    // 0.1675, i = 1 at 0.185, and the rest at 0.2.
                    for (int i = 0; i < 6; i++)
                    {
                        float y = 0.38f - i * 0.07f;
                        Box(t, "Mustard", new Vector3(i % 2 == 0 ? -0.03f : 0.03f, y, 0.2f - Mathf.Max(0f, y - 0.25f) * 0.25f),
                            new Vector3(0.03f, 0.09f, 0.02f), new Color(1f, 0.85f, 0.1f), i % 2 == 0 ? 50f : -50f);
                    }
                }},
                // Turtle: scaly skin, shell with plates, plastron and a belt.
                ["turtle"] = new Outfit { main = new Color(0.35f, 0.7f, 0.3f), dark = new Color(0.55f, 0.35f, 0.2f), trim = new Color(0.9f, 0.2f, 0.2f), tex = "scales", tile = 0.15f, tint = new Color(0.4f, 0.75f, 0.32f), extras = (t, h) =>
                {
                    Color shell = new Color(0.42f, 0.45f, 0.18f);
                    Ball(t, "Shell", new Vector3(0f, 0.2f, -0.17f), new Vector3(0.5f, 0.6f, 0.22f), shell);
                    // shell * 0.75 scales each channel of the shell colour, so red 0.42 becomes
                    // 0.315 and the plates read darker. There are five plates: one centred at the
                    // back and four mirrored around it.
                    Ball(t, "Plate", new Vector3(0f, 0.22f, -0.275f), new Vector3(0.14f, 0.14f, 0.04f), shell * 0.75f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Ball(t, "Plate", new Vector3(0.12f * s, 0.32f, -0.25f), new Vector3(0.11f, 0.11f, 0.04f), shell * 0.75f);
                        Ball(t, "Plate", new Vector3(0.12f * s, 0.11f, -0.25f), new Vector3(0.11f, 0.11f, 0.04f), shell * 0.75f);
                    }
                    Ball(t, "Plastron", new Vector3(0f, 0.18f, 0.14f), new Vector3(0.34f, 0.46f, 0.12f), new Color(0.9f, 0.78f, 0.4f));
                    // y = 0.1, 0.2 and 0.3 give z = 0.2 - |y - 0.18|*0.15, which is 0.188, 0.197
                    // and 0.182. The lines therefore follow the plastron's bulge.
                    foreach (float y in new[] { 0.1f, 0.2f, 0.3f })
                        Box(t, "PlastronLine", new Vector3(0f, y, 0.2f - Mathf.Abs(y - 0.18f) * 0.15f), new Vector3(0.24f, 0.012f, 0.012f), new Color(0.6f, 0.45f, 0.2f));
                    // The belt box is 0.46 by 0.43 at the origin, so it circles the waist. The
                    // gold buckle sits in front at z 0.218.
                    Box(t, "Belt", new Vector3(0f, 0f, 0f), new Vector3(0.46f, 0.05f, 0.43f), Leather);
                    Box(t, "Buckle", new Vector3(0f, 0f, 0.218f), new Vector3(0.07f, 0.06f, 0.02f), Gold);
                }},
                // Cow: spotted hide, udder, bell and a tufted tail.
                ["cow"] = new Outfit { main = new Color(0.95f, 0.94f, 0.9f), dark = new Color(0.1f, 0.08f, 0.07f), trim = new Color(1f, 0.6f, 0.7f), tex = "cow", tile = 0.6f, extras = (t, h) =>
                {
                    // The udder sits low on the front. Its four teats, at x -0.045 to 0.045, hang
                    // 0.055 below its centre and sit slightly further forward.
                    Ball(t, "Udder", new Vector3(0f, -0.02f, 0.17f), new Vector3(0.16f, 0.11f, 0.1f), new Color(1f, 0.65f, 0.7f));
                    foreach (float x in new[] { -0.045f, -0.015f, 0.015f, 0.045f })
                        Ball(t, "Teat", new Vector3(x, -0.075f, 0.19f), new Vector3(0.022f, 0.05f, 0.022f), new Color(1f, 0.55f, 0.62f));
                    Ball(t, "Bell", new Vector3(0f, 0.42f, 0.15f), 0.065f, Gold);
                    Ball(t, "Clapper", new Vector3(0f, 0.39f, 0.165f), 0.022f, new Color(0.3f, 0.25f, 0.1f));
                    // The tail is passed 0 and 30, and its tuft is placed lower and further back,
                    // at (0, -0.21, -0.245).
                    Box(t, "Tail", new Vector3(0f, -0.08f, -0.17f), new Vector3(0.025f, 0.3f, 0.025f), new Color(0.95f, 0.94f, 0.9f), 0f, 30f);
                    Ball(t, "TailTuft", new Vector3(0f, -0.21f, -0.245f), new Vector3(0.06f, 0.08f, 0.06f), new Color(0.1f, 0.08f, 0.07f));
                }},
                // Ugly sweater: knitted pattern with a glowing reindeer nose and antlers.
                ["ugly_sweater"] = new Outfit { main = new Color(0.7f, 0.07f, 0.1f), dark = new Color(0.12f, 0.45f, 0.22f), trim = new Color(0.95f, 0.8f, 0.2f), tex = "ugly_sweater", tile = 0.5f, extras = (t, h) =>
                {
                    // The nose passes true. The loop below mirrors the eyes at x ±0.04 and places
                    // the antlers above them.
                    Ball(t, "RudolphNose", new Vector3(0f, 0.24f, 0.205f), 0.06f, new Color(1f, 0.1f, 0.1f), true);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Ball(t, "RudolphEye", new Vector3(0.04f * s, 0.3f, 0.19f), 0.025f, Black);
                        // The antlers are passed -30*s and their tines -70*s, so both lean outward
                        // on each side. The tines sit further out, at x ±0.1.
                        Box(t, "Antler", new Vector3(0.07f * s, 0.37f, 0.168f), new Vector3(0.02f, 0.08f, 0.015f), Leather, -30f * s);
                        Box(t, "AntlerTine", new Vector3(0.1f * s, 0.38f, 0.165f), new Vector3(0.015f, 0.04f, 0.015f), Leather, -70f * s);
                    }
                }},
                // Hippie: tie-dye, fringed suede vest, peace sign and a flower.
                ["hippie"] = new Outfit { main = new Color(0.9f, 0.4f, 0.7f), dark = new Color(0.45f, 0.3f, 0.15f), trim = new Color(1f, 0.8f, 0.3f), tex = "tiedye", tile = 0.6f, extras = (t, h) =>
                {
                    // The suede colour is shared by both vest halves and all eight fringe strands.
                    Color suede = new Color(0.62f, 0.44f, 0.26f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Box(t, "Vest", new Vector3(0.13f * s, 0.27f, 0.155f), new Vector3(0.1f, 0.3f, 0.04f), suede, -8f * s);
                        // x = (0.095 + j*0.022)*s gives four strands at 0.095, 0.117, 0.139 and
                        // 0.161 on each side, below the vest hem at y 0.09.
                        for (int j = 0; j < 4; j++)
                            Box(t, "Fringe", new Vector3((0.095f + j * 0.022f) * s, 0.09f, 0.16f), new Vector3(0.01f, 0.07f, 0.01f), suede);
                    }
                    // Places fourteen chain links in a ring. The front half (cos > 0) is lowered
                    // by up to 0.1 and pushed forward by up to 0.04, so i = 0 lands at (0, 0.36,
                    // 0.14) while i = 7 sits at (0, 0.46, -0.1).
                    for (int i = 0; i < 14; i++)
                    {
                        float a = i / 14f * Mathf.PI * 2f;
                        Ball(t, "Chain", new Vector3(Mathf.Sin(a) * 0.1f,
                            0.46f - Mathf.Max(0f, Mathf.Cos(a)) * 0.1f,
                            Mathf.Cos(a) * 0.1f + Mathf.Max(0f, Mathf.Cos(a)) * 0.04f), 0.016f, Silver);
                    }
                    // The peace sign is a silver disc with a vertical bar and two short diagonals
                    // passed ±40, placed 0.015 below centre. All the black parts sit at z 0.204,
                    // just ahead of the disc.
                    Cyl(t, "Peace", new Vector3(0f, 0.3f, 0.195f), 0.09f, 0.014f, Silver, new Vector3(90, 0, 0));
                    Box(t, "PeaceV", new Vector3(0f, 0.3f, 0.204f), new Vector3(0.008f, 0.08f, 0.005f), Black);
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "PeaceD", new Vector3(0.014f * s, 0.285f, 0.204f), new Vector3(0.008f, 0.042f, 0.005f), Black, 40f * s);
                    // The flower is a pink ball on the right chest with a smaller yellow centre
                    // 0.02 in front of it.
                    Ball(t, "Flower", new Vector3(0.13f, 0.38f, 0.17f), 0.05f, new Color(1f, 0.45f, 0.7f));
                    Ball(t, "FlowerMid", new Vector3(0.13f, 0.38f, 0.19f), 0.02f, new Color(1f, 0.9f, 0.3f));
                }},
                // Galaxy: cosmic print and cape, a ringed planet and glowing stars.
                ["galaxy"] = new Outfit { main = new Color(0.15f, 0.06f, 0.3f), dark = new Color(0.08f, 0.04f, 0.15f), trim = new Color(0.6f, 0.9f, 1f), tex = "galaxy", tile = 0.5f, extras = (t, h) =>
                {
                    // The cape is passed Color.white, so its look comes from the "galaxy" texture
                    // with Vector2(1.5, 2.5).
                    Cape(t, Color.white, 0.8f, "galaxy", new Vector2(1.5f, 2.5f));
                    Ball(t, "Planet", new Vector3(0.1f, 0.33f, 0.18f), 0.06f, new Color(0.75f, 0.6f, 1f));
                    // The ring shares the planet's centre, has twice its size (0.12 against 0.06),
                    // and is passed Vector3(70, 0, 20).
                    Cyl(t, "PlanetRing", new Vector3(0.1f, 0.33f, 0.18f), 0.12f, 0.006f, new Color(1f, 0.85f, 0.5f), new Vector3(70, 0, 20));
                    // Five fixed positions spread around the upper body, some to the side and some
                    // behind. Adding or removing entries changes the count, because the loop below
                    // uses stars.Length.
                    Vector3[] stars =
                    {
                        new Vector3(0.32f, 0.52f, 0.06f), new Vector3(-0.34f, 0.4f, -0.02f), new Vector3(0.3f, 0.2f, -0.12f),
                        new Vector3(-0.28f, 0.62f, 0.08f), new Vector3(0.05f, 0.7f, -0.2f)
                    };
                    // Even indices (0, 2, 4) use White and odd indices (1, 3) a pale cyan. Every
                    // star passes true.
                    for (int i = 0; i < stars.Length; i++)
                        Ball(t, "Star", stars[i], 0.03f, i % 2 == 0 ? White : new Color(0.5f, 0.9f, 1f), true);
                }},
                // Clown: polka dots, ruffled collar and pom-poms.
                ["clown"] = new Outfit { main = new Color(0.85f, 0.12f, 0.15f), dark = new Color(0.15f, 0.35f, 1f), trim = new Color(1f, 0.85f, 0.2f), tex = "polka_dots", tile = 0.3f, extras = (t, h) =>
                {
                    // Places fourteen large ruffle balls (size 0.085) in a ring. The front drop is
                    // only 0.03, so the collar stays nearly level.
                    for (int i = 0; i < 14; i++)
                    {
                        float a = i / 14f * Mathf.PI * 2f;
                        Ball(t, "Ruffle", new Vector3(Mathf.Sin(a) * 0.14f,
                            0.48f - Mathf.Max(0f, Mathf.Cos(a)) * 0.03f, Mathf.Cos(a) * 0.13f), 0.085f, White);
                    }
                    // poms has exactly three colours, indexed by i in the loop below, so the loop
                    // count and the array length must match.
                    Color[] poms = { new Color(1f, 0.9f, 0.2f), new Color(0.2f, 0.5f, 1f), new Color(0.3f, 0.85f, 0.3f) };
                    for (int i = 0; i < 3; i++)
                    {
                        // y = 0.33, 0.23 and 0.13. z = 0.205 - max(0, y - 0.2)*0.2 gives 0.179,
                        // 0.199 and 0.205, so the top pom-pom sits furthest back.
                        float y = 0.33f - i * 0.1f;
                        Ball(t, "PomPom", new Vector3(0f, y, 0.205f - Mathf.Max(0f, y - 0.2f) * 0.2f), 0.07f, poms[i]);
                    }
                }},
                // Golfer: argyle, white collar, a golf ball and a tee.
                ["golfer"] = new Outfit { main = new Color(0.2f, 0.42f, 0.25f), dark = new Color(0.95f, 0.95f, 0.95f), trim = new Color(0.95f, 0.95f, 0.95f), tex = "argyle", tile = 0.3f, extras = (t, h) =>
                {
                    // The collar points mirror at x ±0.055, passed 18*s and -25. The golf ball and
                    // the tee go on opposite sides of the chest.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Collar", new Vector3(0.055f * s, 0.475f, 0.1f), new Vector3(0.1f, 0.03f, 0.08f), White, 18f * s, -25f);
                    Ball(t, "GolfBall", new Vector3(0.1f, 0.34f, 0.18f), 0.04f, White);
                    Box(t, "Tee", new Vector3(-0.1f, 0.36f, 0.175f), new Vector3(0.01f, 0.05f, 0.01f), new Color(1f, 0.3f, 0.3f), 10f);
                }},
                // Mobster: pinstripe suit, tie, pocket square and a carnation.
                ["mobster"] = new Outfit { main = new Color(0.12f, 0.14f, 0.24f), dark = new Color(0.08f, 0.06f, 0.05f), trim = new Color(0.85f, 0.85f, 0.9f), tex = "pinstripe", tile = 0.6f, extras = (t, h) =>
                {
                    // The shirt strip is at z 0.175 and the tie in front of it at 0.19. The knot
                    // sits higher and further back at 0.155 and is passed 0 and -25.
                    Box(t, "Shirt", new Vector3(0f, 0.3f, 0.175f), new Vector3(0.11f, 0.3f, 0.03f), White);
                    Box(t, "Tie", new Vector3(0f, 0.3f, 0.19f), new Vector3(0.045f, 0.26f, 0.015f), new Color(0.55f, 0.08f, 0.12f));
                    Box(t, "TieKnot", new Vector3(0f, 0.44f, 0.155f), new Vector3(0.05f, 0.04f, 0.03f), new Color(0.55f, 0.08f, 0.12f), 0f, -25f);
                    // The pocket square is on the right at x 0.11. The carnation and its leaf are
                    // on the left at x -0.11.
                    Box(t, "PocketSquare", new Vector3(0.11f, 0.36f, 0.17f), new Vector3(0.06f, 0.03f, 0.02f), White, 10f);
                    Ball(t, "Carnation", new Vector3(-0.11f, 0.38f, 0.168f), 0.045f, new Color(0.9f, 0.1f, 0.15f));
                    Ball(t, "CarnationLeaf", new Vector3(-0.095f, 0.355f, 0.168f), new Vector3(0.03f, 0.015f, 0.01f), new Color(0.2f, 0.6f, 0.2f));
                }},
                ["starter"] = new Outfit {
                    main = new Color(0.09f, 0.42f, 0.96f), dark = new Color(0.05f, 0.2f, 0.55f), trim = Gold,
                    tex = "checker", texDark = "flecks", tile = 0.4f, tileDark = 0.16f,
                    extras = (t, h) =>
                    {
                        // Hero medallion: gold base stud with a bright blue gem, above the chest zip.
                        Transform a = On(h);
                        // a is tested with Unity's implicit bool conversion on UnityEngine.Object,
                        // which is false for null or destroyed objects. The badge pieces are added
                        // only when it is true, yet they still receive t; a is used only as the
                        // condition.
                        if (a)
                        {
                            // The stud passes false explicitly. The gem takes its colour from
                            // SkinsCatalog.BlueBright, and the small sheen ball is offset up and
                            // to the left, in front of it, passing true.
                            Ball(t, "BadgeStud", new Vector3(0f, 0.46f, 0.12f), 0.036f, Gold, false);
                            Ball(t, "BadgeGem", new Vector3(0f, 0.46f, 0.14f), new Vector3(0.034f, 0.034f, 0.022f), SkinsCatalog.BlueBright);
                            Ball(t, "BadgeGemSheen", new Vector3(-0.011f, 0.47f, 0.147f), 0.011f, new Color(0.7f, 0.88f, 1f), true);
                        }
                    }},
                ["gentleman"] = new Outfit {
                    main = new Color(0.13f, 0.14f, 0.18f), dark = new Color(0.07f, 0.08f, 0.1f), trim = Gold,
                    tex = "chalkstripe", texDark = "checker", tile = 0.38f, tileDark = 0.4f,
                    extras = (t, h) =>
                    {
                        // Slanted shirt placket between lapels + the gold chain running down into the fob pocket.
                        Transform a = On(h);
                        // The placket is added only when On(h) gives a live object. The chain loop
                        // below runs either way.
                        if (a) Box(t, "Placket", new Vector3(0f, 0.38f, 0.16f), new Vector3(0.075f, 0.18f, 0.02f), new Color(0.94f, 0.95f, 1f), 0, -4f);
                        // Eight chain links, all at y 0.42. x steps by 0.009 from -0.045 to 0.018,
                        // and p runs from -0.045 to -0.311, which moves z from about 0.140 back to
                        // 0.020.
                        for (int i = 0; i < 8; i++)
                        {
                            float p = -0.045f - i * 0.038f;
                            Ball(t, "Chain", new Vector3(-0.045f + i * 0.009f, 0.42f, 0.16f + p * 0.45f), 0.017f, Gold, false);
                        }
                    }},
                ["scout"] = new Outfit {
                    main = new Color(0.2f, 0.72f, 0.25f), dark = new Color(0.13f, 0.48f, 0.18f), trim = new Color(0.6f, 0.4f, 0.22f),
                    tex = "linen",
                    extras = (t, h) =>
                    {
                        // Patch on the breast + a rolled scarf looped loose at the neck.
                        Transform a = On(h);
                        // The patch and the scarf are added only when On(h) gives a live object.
                        if (a)
                        {
                            Box(t, "Patch", new Vector3(-0.1f, 0.42f, 0.16f), new Vector3(0.09f, 0.07f, 0.015f), new Color(0.55f, 0.3f, 0.14f));
                            // The scarf wrap is a cylinder of size 0.24 passed Vector3(86, 0, 0).
                            // The tail hangs at the right front, passed -14 and 14.
                            Cyl(t, "ScarfWrap", new Vector3(0.025f, 0.44f, 0.13f), 0.24f, 0.06f, new Color(0.7f, 0.1f, 0.1f), new Vector3(86, 0, 0));
                            Box(t, "ScarfTail", new Vector3(0.11f, 0.4f, 0.16f), new Vector3(0.04f, 0.13f, 0.014f), new Color(0.78f, 0.12f, 0.12f), -14, 14);
                        }
                    }},
                ["space-suit"] = new Outfit {
                    main = new Color(0.94f, 0.95f, 0.98f), dark = new Color(0.75f, 0.78f, 0.84f), trim = new Color(1.0f, 0.55f, 0.12f),
                    tex = "studio", texDark = "plate",
                    extras = (t, h) =>
                    {
                        // Hero: white-banded helmet torus + a bright orange spine line the Spacesuit skin keeps.
                        Transform a = On(h);
                        // The helmet band is a wide cylinder at y 0.28. The stripe and both arm
                        // bands share the orange (1, 0.58, 0.14), slightly brighter than the
                        // entry's trim.
                        if (a)
                        {
                            Cyl(t, "HelmetBand", new Vector3(0f, 0.28f, 0f), 0.56f, 0.03f, new Color(0.94f, 0.95f, 0.98f));
                            Box(t, "Stripe", new Vector3(0f, 0.45f, 0.11f), new Vector3(0.035f, 0.26f, 0.028f), new Color(1f, 0.58f, 0.14f));
                            foreach (float side in new[] { -1f, 1f })
                                Box(t, "ArmBand", new Vector3(0.15f + 0.095f * side, 0.31f, 0f), new Vector3(0.058f, 0.022f, 0.15f), new Color(1f, 0.58f, 0.14f));
                        }
                    }},
                ["furnace"] = new Outfit {
                    main = new Color(0.14f, 0.13f, 0.15f), dark = new Color(0.08f, 0.07f, 0.09f), trim = new Color(1.0f, 0.4f, 0.08f),
                    tex = "darksteel", texDark = "plate",
                    extras = (t, h) =>
                    {
                        // Hero shoulder guards + glowing chest vent (kept lit by the molten skin).
                        Transform torso = On(t);
                        // Here On is given t rather than h. Its result, torso, is both the
                        // condition and the first argument of every piece.
                        if (torso)
                        {
                            // The two guards mirror at x ±0.17. The vent passes true, and its core
                            // ball sits 0.015 in front of it.
                            Box(torso, "ShoulderGuard", new Vector3(-0.17f, 0.4f, 0f), new Vector3(0.07f, 0.12f, 0.14f), new Color(0.06f, 0.06f, 0.07f));
                            Box(torso, "ShoulderGuard", new Vector3(0.17f, 0.4f, 0f), new Vector3(0.07f, 0.12f, 0.14f), new Color(0.06f, 0.06f, 0.07f));
                            Box(torso, "Vent", new Vector3(0f, 0.47f, 0.12f), new Vector3(0.06f, 0.14f, 0.03f), new Color(1.0f, 0.45f, 0.08f), 0, 0, true);
                            Ball(torso, "VentCore", new Vector3(0f, 0.47f, 0.135f), new Vector3(0.04f, 0.1f, 0.012f), new Color(1.0f, 0.9f, 0.5f));
                        }
                    }},
                ["pharaoh"] = new Outfit {
                    main = new Color(0.62f, 0.5f, 0.2f), dark = new Color(0.3f, 0.24f, 0.1f), trim = new Color(0.1f, 0.5f, 0.9f),
                    tex = "hieroglyphs", texDark = "linen",
                    extras = (t, h) =>
                    {
                        // Hero collar: side scarab plates + gilded center gem above the V.
                        Transform hp = On(h);
                        // The plates mirror at x ±0.075 and are passed 25 and -25. The scarab sits
                        // between them, slightly higher and further forward.
                        if (hp)
                        {
                            Box(t, "CollarPlate", new Vector3(-0.075f, 0.435f, 0.135f), new Vector3(0.06f, 0.06f, 0.018f), Gold, 25);
                            Box(t, "CollarPlate", new Vector3(0.075f, 0.435f, 0.135f), new Vector3(0.06f, 0.06f, 0.018f), Gold, -25);
                            Ball(t, "Scarab", new Vector3(0f, 0.45f, 0.15f), new Vector3(0.045f, 0.07f, 0.02f), new Color(0.12f, 0.4f, 0.6f));
                        }
                    }},
                ["explorer"] = new Outfit {
                    main = new Color(0.62f, 0.45f, 0.28f), dark = new Color(0.4f, 0.28f, 0.16f), trim = new Color(0.3f, 0.2f, 0.1f),
                    tex = "canvas", texDark = "darksteel",
                    extras = (t, h) =>
                    {
                        // Chunky mountain-climber guernsey: alternating wide waffle bands down the torso, neck bar that
                        // clears the head, eyelet placket bolts, and reinforced pockets/panels.
                        Transform hp = On(h);
                        if (hp)
                        {
                            const float bandW = 0.17f, frontW = 0.34f;   // fabric inset per band (front proud of back = coil standing off the breast)
                            // Five bands at y = 0.22 + i*0.11, running from 0.22 to 0.66. Each
                            // front coil is passed to Fabric with "linen". The back coil rises
                            // 0.04 on even i and 0.02 on odd i. The eyelet and lace x flip between
                            // 0.026 and -0.026, alternating down the front at frontW.
                            for (int i = 0; i < 5; i++)
                            {
                                float y = 0.22f + i * 0.11f;
                                Fabric(Cyl(t, "Coil", new Vector3(0, y, 0), 0.79f, 0.095f, White), "linen", 1f, White);
                                Cyl(t, "CoilBack", new Vector3(0, y + 0.04f - (i % 2) * 0.02f, -bandW), 0.69f, 0.026f, White);
                                Ball(t, "Eyelet", new Vector3((i % 2 == 0 ? 0.026f : -0.026f), y + 0.03f, frontW), 0.024f, new Color(0.45f, 0.42f, 0.36f));
                                Box(t, "Lace", new Vector3((i % 2 == 0 ? 0.026f : -0.026f), y + 0.055f, frontW + 0.008f), new Vector3(0.062f, 0.05f, 0.016f), White, 0, 0, false);
                            }
                            // The neck bar is passed Vector3(78, 0, 0) and sits back at z -0.14,
                            // with the clasp in front at 0.11. The strap loop is passed
                            // Vector3(84, 35, 0).
                            Cyl(t, "NeckBar", new Vector3(0f, 0.475f, -0.14f), 0.46f, 0.05f, White, new Vector3(78, 0, 0));
                            Box(t, "Clasp", new Vector3(0f, 0.475f, 0.11f), new Vector3(0.12f, 0.04f, 0.02f), new Color(0.45f, 0.42f, 0.36f));
                            Cyl(t, "StrapLoop", new Vector3(-0.11f, 0.27f, -0.13f), 0.5f, 0.025f, White, new Vector3(84, 35, 0));
                            foreach (float side in new[] { -1f, 1f }) Box(t, "EpaulPatch", new Vector3(0.16f * side, 0.5f, 0.03f), new Vector3(0.1f, 0.035f, 0.13f), White);
                            Box(t, "Pocket", new Vector3(0.13f, 0.3f, 0.15f), new Vector3(0.13f, 0.11f, 0.02f), White);
                            Box(t, "ElbowPatch", new Vector3(-0.15f, 0.25f, -0.12f), new Vector3(0.08f, 0.1f, 0.02f), White, 0);
                        }
                        // The glove sits outside the if, so it is added even when On(h) gives no
                        // live object.
                        Ball(t, "SiteGlove", new Vector3(0.15f, 0.008f, 0.1f), new Vector3(0.15f, 0.05f, 0.18f), new Color(0.36f, 0.22f, 0.12f));
                    }},
                ["trickster"] = new Outfit {
                    main = new Color(0.4f, 0.32f, 0.75f), dark = new Color(0.16f, 0.55f, 0.18f), trim = Gold },
            };
            // Faces is declared further down, but this assignment works because textual position
            // does not matter inside the constructor. Each build receives f, a Transform, and s, a
            // Color, as the Action<Transform, Color> in the wrap loop shows. s tints the bug_eyes
            // stalks and the sleepy lids.
            Faces = new Dictionary<string, Face>
            {
                ["cyclops"] = new Face { build = (f, s) =>
                {
                    // The single eye is centred at the origin, with sizes 0.15 and 0.1, followed
                    // by one mouth of 0.07.
                    Eye(f, Vector3.zero, 0.15f, 0.1f, false);
                    Mouth(f, 0.07f);
                }},
                ["three_eyes"] = new Face { build = (f, s) =>
                {
                    // The lower pair of eyes mirrors at x ±0.1. The third, smaller eye sits above,
                    // at y 0.085, and 0.01 further back.
                    Eye(f, new Vector3(-0.1f, -0.015f, 0f), 0.085f, 0.065f, false);
                    Eye(f, new Vector3(0.1f, -0.015f, 0f), 0.085f, 0.065f, false);
                    Eye(f, new Vector3(0f, 0.085f, -0.01f), 0.075f, 0.055f, false);
                    Mouth(f, 0.05f);
                }},
                // Eyes on stalks in the skin colour.
                ["bug_eyes"] = new Face { build = (f, s) =>
                {
                    // Each stalk is placed at x*0.9 (±0.108), slightly inward of its eye at ±0.12,
                    // and is coloured with s. The eye passes true, unlike the other eyes here.
                    foreach (float x in new[] { -0.12f, 0.12f })
                    {
                        Ball(f, "Stalk", new Vector3(x * 0.9f, 0.1f, -0.03f), new Vector3(0.035f, 0.14f, 0.035f), s);
                        Eye(f, new Vector3(x, 0.19f, 0.01f), 0.11f, 0.08f, true);
                    }
                    Mouth(f, 0.06f);
                }},
                // Pupils get a small random offset.
                ["googly"] = new Face { build = (f, s) =>
                {
                    // Each eye is a flat white ball with a black pupil 0.025 in front of it and
                    // 0.02 lower.
                    foreach (float x in new[] { -0.1f, 0.1f })
                    {
                        Ball(f, "White", new Vector3(x, 0f, 0.005f), new Vector3(0.12f, 0.12f, 0.05f), White);
                        // Random.Range draws a new offset in [-0.02, 0.02] each time this face is
                        // built, so two builds of the same face can differ. The draw also advances
                        // Unity's global random state.
                        Ball(f, "Pupil", new Vector3(x + UnityEngine.Random.Range(-0.02f, 0.02f), -0.02f, 0.03f), new Vector3(0.05f, 0.05f, 0.02f), Black);
                    }
                    Mouth(f, 0.07f);
                }},
                ["sleepy"] = new Face { build = (f, s) =>
                {
                    // Each lid is tinted s*0.92, a little darker than the skin, and placed 0.022
                    // above the eye centre and 0.012 in front. The mouth is the smallest in the
                    // catalog, at 0.035.
                    foreach (float x in new[] { -0.105f, 0.105f })
                    {
                        Eye(f, new Vector3(x, 0f, 0f), 0.1f, 0.06f, false);
                        Ball(f, "Lid", new Vector3(x, 0.022f, 0.012f), new Vector3(0.115f, 0.045f, 0.05f), s * 0.92f);
                    }
                    Mouth(f, 0.035f);
                }},
                ["angry"] = new Face { build = (f, s) =>
                {
                    // The brow angle is 20 when x > 0 and -20 otherwise, so the two brows mirror
                    // each other. The frown is a thin black box instead of a Mouth call.
                    foreach (float x in new[] { -0.105f, 0.105f })
                    {
                        Eye(f, new Vector3(x, -0.01f, 0f), 0.095f, 0.06f, false);
                        Box(f, "Brow", new Vector3(x, 0.06f, 0.02f), new Vector3(0.1f, 0.022f, 0.02f), Black, x > 0f ? 20f : -20f);
                    }
                    Box(f, "Frown", new Vector3(0f, -0.13f, -0.01f), new Vector3(0.07f, 0.012f, 0.012f), Black);
                }},
                ["happy"] = new Face { build = (f, s) =>
                {
                    // Two short boxes at ±0.022 around each eye position, passed 35 and -35, form
                    // a closed arc. The blush sits further out, at x*1.35, which is ±0.135.
                    foreach (float x in new[] { -0.1f, 0.1f })
                    {
                        Box(f, "ArcL", new Vector3(x - 0.022f, 0.005f, 0.01f), new Vector3(0.05f, 0.016f, 0.015f), Black, 35f);
                        Box(f, "ArcR", new Vector3(x + 0.022f, 0.005f, 0.01f), new Vector3(0.05f, 0.016f, 0.015f), Black, -35f);
                        Ball(f, "Blush", new Vector3(x * 1.35f, -0.06f, -0.01f), new Vector3(0.06f, 0.035f, 0.02f), new Color(1f, 0.5f, 0.6f));
                    }
                    Ball(f, "Smile", new Vector3(0f, -0.12f, -0.005f), new Vector3(0.09f, 0.04f, 0.02f), new Color(0.35f, 0.08f, 0.12f));
                }},
                // Worn on top of the default face.
                ["fangs"] = new Face { hideDefault = false, build = (f, s) =>
                {
                    // The fangs mirror at x ±0.03 below the mouth area. Their angles flip with x
                    // (-8 for right, 8 for left).
                    foreach (float x in new[] { -0.03f, 0.03f })
                        Box(f, "Fang", new Vector3(x, -0.135f, -0.015f), new Vector3(0.018f, 0.04f, 0.012f), White, x > 0f ? -8f : 8f);
                }},
                ["star_eyes"] = new Face { build = (f, s) =>
                {
                    // The star uses the same trick as the sheriff badge: two squares passed 45 and
                    // 0, the second 0.001 further forward, both passing true.
                    foreach (float x in new[] { -0.105f, 0.105f })
                    {
                        Eye(f, new Vector3(x, 0f, 0f), 0.1f, 0.075f, false);
                        Box(f, "Star", new Vector3(x, 0f, 0.025f), new Vector3(0.05f, 0.05f, 0.01f), new Color(1f, 0.9f, 0.3f), 45f, 0f, true);
                        Box(f, "Star2", new Vector3(x, 0f, 0.026f), new Vector3(0.05f, 0.05f, 0.01f), new Color(1f, 0.9f, 0.3f), 0f, 0f, true);
                    }
                    Mouth(f, 0.06f);
                }},
                ["robot"] = new Face { build = (f, s) =>
                {
                    // The robot face has no Eye or Mouth calls. The visor, the lit scan line that
                    // passes true, and the grille replace them.
                    Box(f, "Visor", new Vector3(0f, 0f, -0.005f), new Vector3(0.3f, 0.08f, 0.04f), new Color(0.12f, 0.12f, 0.16f));
                    Box(f, "Scan", new Vector3(0f, 0f, 0.018f), new Vector3(0.24f, 0.022f, 0.01f), new Color(1f, 0.15f, 0.1f), 0f, 0f, true);
                    Box(f, "Grille", new Vector3(0f, -0.125f, -0.01f), new Vector3(0.09f, 0.03f, 0.02f), new Color(0.6f, 0.62f, 0.7f));
                }},
                // Worn on top of the default face.
                ["mustache"] = new Face { hideDefault = false, build = (f, s) =>
                {
                    // The two moustache halves mirror at x ±0.045, just below the nose height, at
                    // y -0.095.
                    foreach (float x in new[] { -0.045f, 0.045f })
                        Ball(f, "Stache", new Vector3(x, -0.095f, -0.005f), new Vector3(0.085f, 0.03f, 0.03f), new Color(0.3f, 0.18f, 0.08f));
                }},
            };
            // Merges the other sets through the indexer, so a key already present is replaced
            // instead of throwing. Order matters: if a key appears in more than one source, the
            // last source wins, and RewardOutfits runs last. Faces are merged here, before the
            // wrap loop, so they get wrapped too.
            foreach (KeyValuePair<string, Outfit> kv in NewOutfits()) Outfits[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Face> kv in NewFaces()) Faces[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Outfit> kv in NewOutfits3()) Outfits[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Face> kv in NewFaces3()) Faces[kv.Key] = kv.Value;
            // Event rewards.
            foreach (KeyValuePair<string, Outfit> kv in RewardOutfits()) Outfits[kv.Key] = kv.Value;

            // Every face builder is wrapped so the parts it adds are lifted onto the face.
            foreach (Face face in Faces.Values)
            {
                // The current delegate is copied into a local declared inside the loop, so each
                // iteration captures its own original builder. Calling face.build inside the new
                // lambda would call the wrapper itself forever. Faces whose build is null are left
                // as they are. Assigning through the foreach variable changes the stored Face,
                // which requires Face to be a class.
                Action<Transform, Color> build = face.build;
                if (build != null)
                    face.build = (f, s) =>
                    {
                        // cur records f's child count before the original builder runs.
                        // LiftOntoFace then receives f and that count, so the builder's own
                        // additions are what it handles.
                        int cur = f.childCount;
                        build(f, s);
                        LiftOntoFace(f, cur);
                    };
            }
        }

        /// <summary>
        /// Assigned only in the static constructor. Only faces present when the wrap loop runs are
        /// wrapped; a face added later through the indexer keeps its raw builder.
        /// </summary>
        public static readonly Dictionary<string, Face> Faces;

        /// <summary>
        /// Created empty by its initializer, before the static constructor body runs. It maps a
        /// string to a Texture2D, and nothing in this constructor reads or fills it.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    }
}
