/*
 * Defines eighteen more costumes for the partial CosmeticDresser class as a dictionary of Outfit
 * values keyed by name. Each entry sets base colours (main, dark, trim), a texture name with a
 * tile value and, for some, a tint, and each one carries an extras delegate taking t and h. That
 * delegate adds decorative pieces through the shared Ball, Box, Cyl, Fabric and Rot builders plus
 * a few composite helpers. Upper-body pieces are built against t. Pieces below the waist are built
 * against whatever On(h) returns, and arm pieces against On(Part(t, bone)), with a truth test in
 * front of each direct use. Entries are added through the indexer, so a repeated key would replace
 * the earlier entry instead of throwing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Net
{
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// Expression-bodied, so each call builds a new dictionary with new Outfit objects and new
        /// lambdas; the lambdas do nothing until extras is invoked with its two arguments.
        /// </summary>
        static Dictionary<string, Outfit> NewOutfits3() => new Dictionary<string, Outfit>
        {
            ["hoodie"] = new Outfit
            {
                main = new Color(0.85f, 0.28f, 0.32f), dark = new Color(0.22f, 0.30f, 0.50f), trim = White,
                tex = "fleece", tile = 0.3f, tint = new Color(0.90f, 0.30f, 0.35f), texDark = "denim", tileDark = 0.3f,
                extras = (t, h) =>
                {
                    // Same values as the entry's tint, so the hood, rim and pocket match the
                    // tinted fleece body; the 0.92 and 0.85 multiples below darken it, and Unity's
                    // Color-by-float multiply scales alpha too.
                    var col = new Color(0.90f, 0.30f, 0.35f);
                    // Over-hood (slipped back flat onto shoulders)
                    Fabric(Ball(t, "Hood", new Vector3(0, 0.50f, -0.12f), new Vector3(0.34f, 0.17f, 0.20f), col), "fleece", 1.5f, col);
                    // The rim sits 0.03 higher and 0.05 further forward than the hood and is
                    // slightly smaller (0.30 vs 0.34 wide), so it shows as a darker lip along the
                    // hood's front edge.
                    Fabric(Ball(t, "HoodRim", new Vector3(0, 0.53f, -0.07f), new Vector3(0.30f, 0.10f, 0.12f), col * 0.92f), "fleece", 1.5f, col * 0.92f);
                    // Kangaroo pocket, string ties with silver aglets
                    Fabric(Box(t, "Pocket", new Vector3(0, 0.10f, 0.195f), new Vector3(0.26f, 0.12f, 0.03f), col * 0.85f), "fleece", 1.5f, col * 0.85f);
                    // side is -1 then 1, which mirrors each x offset across the centre line; the z
                    // rotation 4f * side makes the two drawstrings splay in opposite directions.
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Each drawstring is centred at y 0.37, so its aglet below (y 0.30) hangs
                        // at the lower end; the aglet's x of 0.044 vs 0.04 follows the slight
                        // outward tilt.
                        Box(t, "Drawstring", new Vector3(0.04f * side, 0.37f, 0.19f), new Vector3(0.012f, 0.13f, 0.012f), White, z: 4f * side);
                        // Aglets take no rotation argument, unlike the drawstrings above them.
                        Box(t, "Aglet", new Vector3(0.044f * side, 0.30f, 0.192f), new Vector3(0.016f, 0.025f, 0.016f), Silver);
                    }
                    // Alien logo on the chest
                    Ball(t, "Logo", new Vector3(0, 0.24f, 0.19f), new Vector3(0.08f, 0.09f, 0.02f), new Color(0.45f, 0.90f, 0.35f));
                    // Eyes sit at z 0.20, 0.01 in front of the logo's 0.19, and 0.017 either side
                    // of centre; the same -1/1 pattern as the drawstrings mirrors them.
                    foreach (float side in new[] { -1f, 1f }) Ball(t, "LogoEye", new Vector3(0.017f * side, 0.236f, 0.20f), new Vector3(0.025f, 0.015f, 0.01f), Black);
                    // Ribbed hem
                    Box(t, "Hem", new Vector3(0, 0, 0.012f), new Vector3(0.42f, 0.05f, 0.40f), col * 0.85f);
                }
            },

            ["toga"] = new Outfit
            {
                main = new Color(0.97f, 0.96f, 0.92f), dark = new Color(0.55f, 0.35f, 0.15f), trim = Gold,
                tex = "linen", tile = 0.3f, tint = new Color(1f, 0.99f, 0.95f),
                extras = (t, h) =>
                {
                    // Slightly warmer than the entry's tint; it is shared by every draped piece so
                    // they match each other rather than the tinted body.
                    var fab = new Color(0.99f, 0.97f, 0.92f);
                    // Draped sashes from the left shoulder down
                    Fabric(Box(t, "Drape", new Vector3(-0.02f, 0.27f, 0.195f), new Vector3(0.13f, 0.58f, 0.03f), fab, -38f), "linen", 1.2f, fab);
                    // Mirrors the front drape onto the back (z -0.165 vs 0.195) with the angle
                    // flipped from -38 to 38, so the sash reads as one band running over the
                    // shoulder.
                    Fabric(Box(t, "DrapeBack", new Vector3(-0.02f, 0.27f, -0.165f), new Vector3(0.13f, 0.58f, 0.03f), fab, 38f), "linen", 1.2f, fab);
                    // Thick folded fold wrapped over the shoulder
                    Fabric(Ball(t, "ShoulderFold", new Vector3(-0.17f, 0.48f, 0.00f), new Vector3(0.17f, 0.12f, 0.30f), fab), "linen", 1.2f, fab);
                    // Four crease lines step 0.04 right and 0.05 up each time, from (-0.05, 0.20)
                    // at i = 0 to (0.07, 0.35) at i = 3. They share the drape's -38 tilt and sit
                    // at z 0.212, just in front of the drape's 0.195.
                    for (int i = 0; i < 4; i++)
                        Box(t, "Fold", new Vector3(-0.05f + i * 0.04f, 0.20f + i * 0.05f, 0.212f), new Vector3(0.012f, 0.20f, 0.01f), new Color(0.88f, 0.86f, 0.80f), z: -38f);
                    // Gold fringed hem cord
                    Box(t, "Cord", new Vector3(0, 0.03f, 0.012f), new Vector3(0.42f, 0.03f, 0.40f), Gold);
                    // Gold brooch at the shoulder clasp
                    Cyl(t, "Brooch", new Vector3(-0.16f, 0.45f, 0.12f), 0.07f, 0.015f, Gold, new Vector3(60f, 0f, 20f));
                    // Offset 0.005 up and 0.01 forward from the brooch centre so the glowing gem
                    // sits on its face.
                    Ball(t, "BroochGem", new Vector3(-0.16f, 0.455f, 0.13f), 0.03f, new Color(0.8f, 0.1f, 0.2f), emission: true);
                    // The skirt pieces are built only when this result tests true; otherwise the
                    // toga gets just its torso pieces.
                    var skirt = On(h);
                    if (skirt)
                    {
                        // The skirt hangs at y -0.12 from the On(h) result, below the gold cord at
                        // the waist.
                        Fabric(Cyl(skirt, "Skirt", new Vector3(0, -0.12f, 0), 0.46f, 0.34f, fab), "linen", 0.8f, fab);
                        // Its 0.475 radius argument is a little over the skirt's 0.46, so the gold
                        // band sits just outside the skirt at y -0.28.
                        Cyl(skirt, "Hem", new Vector3(0, -0.28f, 0), 0.475f, 0.03f, Gold);
                    }
                }
            },

            ["basketball"] = new Outfit
            {
                main = new Color(1f, 0.55f, 0.12f), dark = new Color(0.10f, 0.20f, 0.60f), trim = White,
                tex = "athletic_mesh", tile = 0.2f, tint = new Color(1f, 0.55f, 0.12f),
                extras = (t, h) =>
                {
                    // A slightly lighter navy than the entry's dark colour, reused for the trims,
                    // waistband and shorts fabric.
                    var nb = new Color(0.12f, 0.22f, 0.62f);
                    // s = -1 and 1 mirror the neck and arm trims; the neck trims also take 28 * s
                    // and -18 as rotations so they angle in to form a V.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // The neck trims sit 0.05 either side of centre at z 0.165, on the front
                        // of the jersey below the neck.
                        Box(t, "NeckTrim", new Vector3(0.05f * s, 0.43f, 0.165f), new Vector3(0.025f, 0.13f, 0.02f), nb, 28f * s, -18f);
                        // The arm trims sit 0.21 out to the sides at z 0, around the armholes,
                        // each tilted -20 * s.
                        Box(t, "ArmTrim", new Vector3(0.21f * s, 0.40f, 0), new Vector3(0.025f, 0.12f, 0.30f), nb, z: -20f * s);
                    }
                    // The front number is built against what Mirrored(t) returns, while the back
                    // number goes on t directly.
                    var f2 = Mirrored(t);
                    // The front digits 2 and 3 sit at x -0.045 and 0.045, so the pair spans the
                    // centre line and reads as 23.
                    Digit(f2, 2, new Vector3(-0.045f, 0.27f, 0.19f), 0.13f, White);
                    Digit(f2, 3, new Vector3(0.045f, 0.27f, 0.19f), 0.13f, White);
                    // The back digits use a larger 0.16 size and wider 0.055 spacing than the
                    // front's 0.13 and 0.045, at z -0.165.
                    Digit(t, 2, new Vector3(-0.055f, 0.27f, -0.165f), 0.16f, White);
                    Digit(t, 3, new Vector3(0.055f, 0.27f, -0.165f), 0.16f, White);
                    // The same centred box (0, y, 0.012) sized about 0.42 by 0.40 recurs as the
                    // waist band for several outfits here, so band-style trims line up from one
                    // costume to the next.
                    Box(t, "Waistband", new Vector3(0, 0.02f, 0.012f), new Vector3(0.42f, 0.05f, 0.40f), nb);
                    // The shorts and stripes are built only when this result tests true.
                    var sh = On(h);
                    if (sh)
                    {
                        // The cylinder is created white, but the Fabric call is given nb.
                        Fabric(Cyl(sh, "Shorts", new Vector3(0, -0.1f, 0), 0.46f, 0.26f, Color.white), "athletic_mesh", 0.6f, nb);
                        // One stripe per side at x ±0.23, at the shorts' edge, matching their y of
                        // -0.1 and their 0.26 length.
                        foreach (float s in new[] { -1f, 1f })
                            Box(sh, "ShortsStripe", new Vector3(0.23f * s, -0.1f, 0), new Vector3(0.012f, 0.26f, 0.06f), White);
                    }
                }
            },

            ["tracksuit"] = new Outfit
            {
                main = new Color(0.06f, 0.42f, 0.46f), dark = White, trim = White, tex = "tracksuit", tile = 0.5f,
                extras = (t, h) =>
                {
                    // The zip runs down the centre front at z 0.194; the pull below sits 0.006
                    // further forward at y 0.44, near the top.
                    Box(t, "Zip", new Vector3(0, 0.27f, 0.194f), new Vector3(0.016f, 0.44f, 0.012f), Silver);
                    Box(t, "ZipPull", new Vector3(0, 0.44f, 0.200f), new Vector3(0.025f, 0.04f, 0.012f), Silver);
                    // The collar cylinder is given the same "tracksuit" texture as the body, with
                    // white passed for both base and fabric colour.
                    Fabric(Cyl(t, "Collar", new Vector3(0, 0.51f, 0), 0.21f, 0.07f, Color.white), "tracksuit", 1f, Color.white);
                    // Two stripe rows at y 0.32 and 0.36, each mirrored by s. z = 0.185 - (y -
                    // 0.30) * 0.3 pulls the higher row back: 0.179 for y 0.32 and 0.167 for y
                    // 0.36.
                    foreach (float y in new[] { 0.32f, 0.36f })
                        foreach (float s in new[] { -1f, 1f })
                            Box(t, "ChestStripe", new Vector3(0.105f * s, y, 0.185f - (y - 0.30f) * 0.3f),
                                new Vector3(0.15f, 0.018f, 0.02f), White);
                    // Each cuff goes on one of four arm parts looked up by bone name; a part whose
                    // On result tests false is skipped, and the others still get cuffs.
                    foreach (var bone in new[] { "ArmUpper_L", "ArmUpper_R", "ArmLower_L", "ArmLower_R" })
                    {
                        var a = On(Part(t, bone));
                        // Lower-arm cuffs sit at y -0.2, further down the part, while upper-arm
                        // cuffs sit at -0.02, near its top.
                        if (a) Cyl(a, "Cuff", new Vector3(0, bone.Contains("Lower") ? -0.2f : -0.02f, 0), 0.135f, 0.035f, White);
                    }
                    // Chunky gold rope chain across the chest
                    for (int i = 0; i < 12; i++)
                    {
                        // The angle runs from -0.475π at i = 0 to 0.475π at i = 11, spread evenly
                        // across the 12 links.
                        float a = (i / 11f - 0.5f) * Mathf.PI * 0.95f;
                        // Sin sets x and cos sets height and depth, so the chain hangs in a U. At
                        // i = 0 the angle is about -1.49 rad, giving x ≈ -0.110, y ≈ 0.461, z ≈
                        // 0.126. Near the middle (i = 5, about -0.136 rad) it gives x ≈ -0.015, y
                        // ≈ 0.351, z ≈ 0.194.
                        Ball(t, "Chain", new Vector3(Mathf.Sin(a) * 0.11f, 0.47f - Mathf.Cos(a) * 0.12f, 0.12f + Mathf.Cos(a) * 0.075f),
                            0.022f, Gold);
                    }
                    // The medallion sits at y 0.34, just below the chain's lowest point of about
                    // 0.351, and the 80 degree x rotation turns the disc to face forward.
                    Cyl(t, "Medallion", new Vector3(0, 0.34f, 0.205f), 0.07f, 0.012f, Gold, new Vector3(80f, 0, 0));
                }
            },

            ["mechanic"] = new Outfit
            {
                main = new Color(0.25f, 0.37f, 0.50f), dark = new Color(0.15f, 0.15f, 0.17f), trim = new Color(1f, 0.6f, 0.1f),
                tex = "coveralls", tile = 0.4f, extras = (t, h) =>
                {
                    // Chest name patch, chest pocket with a pen clip
                    Ball(t, "NamePatch", new Vector3(0.1f, 0.34f, 0.18f), new Vector3(0.1f, 0.055f, 0.02f), White);
                    // Drawn 0.01 in front of the name patch (z 0.19 vs 0.18) so the red bar stays
                    // visible on the white oval.
                    Box(t, "NameText", new Vector3(0.1f, 0.34f, 0.19f), new Vector3(0.06f, 0.012f, 0.005f), Red);
                    // The pocket sits on the opposite side from the name patch (x -0.1 vs 0.1),
                    // and its colour is a darker blue than the main colour.
                    Box(t, "Pocket", new Vector3(-0.1f, 0.33f, 0.18f), new Vector3(0.09f, 0.08f, 0.02f), new Color(0.20f, 0.30f, 0.42f));
                    // The pen and screwdriver stick up from the pocket: their y of 0.38 and 0.39
                    // is above the pocket's 0.33, and they sit slightly in front of it.
                    Box(t, "Pen", new Vector3(-0.12f, 0.38f, 0.188f), new Vector3(0.012f, 0.06f, 0.012f), new Color(1f, 0.8f, 0.1f));
                    // Steel is used here and on the wrench below.
                    Box(t, "Screwdriver", new Vector3(-0.08f, 0.39f, 0.19f), new Vector3(0.01f, 0.08f, 0.01f), Steel);
                    // Zipper line
                    Box(t, "Zip", new Vector3(0, 0.25f, 0.192f), new Vector3(0.014f, 0.40f, 0.012f), Silver);
                    // Tool belt
                    Box(t, "Belt", new Vector3(0, 0.03f, 0.012f), new Vector3(0.42f, 0.05f, 0.40f), Black);
                    // The wrench and rag are built only when this result tests true.
                    var hh = On(h);
                    if (hh)
                    {
                        // Wrench hanging off the back belt loop
                        Box(hh, "WrenchHandle", new Vector3(0.21f, -0.05f, 0.06f), new Vector3(0.025f, 0.2f, 0.012f), Steel, 10f);
                        // The jaw is 0.11 above the handle's centre (0.06 vs -0.05), 0.01 further
                        // in, and shares its 10 degree tilt, so the two read as one tool.
                        Box(hh, "WrenchJaw", new Vector3(0.20f, 0.06f, 0.06f), new Vector3(0.06f, 0.04f, 0.014f), Steel, 10f);
                        // The rag hangs on the back (z -0.175), opposite the wrench's front-side z
                        // of 0.06, tilted -10.
                        Box(hh, "Rag", new Vector3(-0.08f, -0.10f, -0.175f), new Vector3(0.1f, 0.16f, 0.015f), new Color(0.85f, 0.15f, 0.15f), z: -10f);
                        // Two white bars at y -0.06 and -0.13 at z -0.184, just behind the rag's
                        // -0.175, with the same -10 tilt, so they lie on the rag's face.
                        foreach (float y in new[] { -0.06f, -0.13f })
                            Box(hh, "RagCheck", new Vector3(-0.08f, y, -0.184f), new Vector3(0.1f, 0.018f, 0.004f), White, z: -10f);
                    }
                }
            },

            ["ballerina"] = new Outfit
            {
                main = new Color(1f, 0.7f, 0.82f), dark = new Color(1f, 0.8f, 0.86f), trim = new Color(1f, 0.85f, 0.95f),
                tex = "fabric", tile = 0.2f, tint = new Color(1f, 0.72f, 0.84f),
                extras = (t, h) =>
                {
                    // Sequined bodice run
                    for (int i = 0; i < 9; i++)
                        Ball(t, "Sequin", new Vector3(-0.12f + i * 0.030f, 0.38f - Mathf.Abs(i - 4) * 0.012f, 0.180f), 0.020f,
                            i % 2 == 0 ? White : new Color(1f, 0.85f, 0.95f), emission: true);
                    // Satin sash and back bow
                    Box(t, "Ribbon", new Vector3(0, 0.07f, 0.012f), new Vector3(0.42f, 0.04f, 0.40f), new Color(0.95f, 0.45f, 0.65f));
                    // s mirrors the two bow loops and tails either side of the back at z about
                    // -0.20, all in the ribbon colour.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // The loops sit at the ribbon's height (y 0.07), 0.045 either side of
                        // centre.
                        Ball(t, "Bow", new Vector3(0.045f * s, 0.07f, -0.20f), new Vector3(0.08f, 0.05f, 0.03f), new Color(0.95f, 0.45f, 0.65f));
                        // The tails hang 0.09 below the loops (y -0.02), tilted 12 * s so they
                        // splay apart.
                        Box(t, "BowTail", new Vector3(0.03f * s, -0.02f, -0.205f), new Vector3(0.03f, 0.13f, 0.01f), new Color(0.95f, 0.45f, 0.65f), z: 12f * s);
                    }
                    // The tutu is built only when this result tests true.
                    var ht = On(h);
                    if (ht)
                    {
                        // Three-layer tulle tutu
                        for (int l = 0; l < 3; l++)
                        {
                            // The lerp factor is 0, 0.3 and 0.6 for layers 0 to 2, so each lower
                            // layer is closer to white.
                            var fab = Color.Lerp(new Color(1f, 0.78f, 0.88f), White, l * 0.30f);
                            // Per layer the ring drops 0.025 (y 0.03, 0.005, -0.02) and the radius
                            // argument shrinks 0.06 (0.78, 0.72, 0.66).
                            Fabric(Cyl(ht, "Tutu", new Vector3(0, 0.03f - l * 0.025f, 0), 0.78f - l * 0.06f, 0.04f, fab),
                                "tulle", 1f, fab);
                            // Sixteen frills per layer, 48 in all.
                            for (int i = 0; i < 16; i++)
                            {
                                // Adding l * 0.5 staggers each layer by half a frill step (11.25
                                // degrees for layer 1), so the layers' frills do not line up. The
                                // frill circle radius is 0.38, 0.35 and 0.32 for the three layers.
                                float a = (i + l * 0.5f) / 16f * Mathf.PI * 2f, rad = 0.38f - l * 0.03f;
                                // Each frill sits at the same height as its layer's ring, placed
                                // round it by sin and cos of its angle.
                                Ball(ht, "TutuFrill", new Vector3(Mathf.Sin(a) * rad, 0.025f - l * 0.025f, Mathf.Cos(a) * rad),
                                    new Vector3(0.08f, 0.04f, 0.08f), fab);
                            }
                        }
                    }
                }
            },

            ["bunny"] = new Outfit
            {
                main = new Color(1f, 0.78f, 0.86f), dark = White, trim = White, tex = "fleece", tile = 0.3f, tint = new Color(1f, 0.80f, 0.88f),
                extras = (t, h) =>
                {
                    // A cream oval on the front at z 0.125, sized like the belly panels used on
                    // the shark and dragon.
                    Fabric(Ball(t, "Belly", new Vector3(0, 0.17f, 0.125f), new Vector3(0.28f, 0.42f, 0.16f), Cream), "fleece", 1.2f, Cream);
                    var pink = new Color(1f, 0.80f, 0.88f);
                    // Same hood placement as the hoodie but a little smaller (0.32 vs 0.34 wide),
                    // in the pink that matches this entry's tint.
                    Fabric(Ball(t, "Hood", new Vector3(0, 0.5f, -0.12f), new Vector3(0.32f, 0.16f, 0.19f), pink), "fleece", 1.5f, pink);
                    // s mirrors the ears; each ear and its inner lining get the same Rot angles
                    // (-12, 0, 10 * s) so they stay aligned.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Rot is applied to the ball before Fabric, and the nested call uses its
                        // return value as the piece to texture.
                        Fabric(Rot(Ball(t, "FloppyEar", new Vector3(0.07f * s, 0.42f, -0.215f), new Vector3(0.09f, 0.3f, 0.04f), pink),
                            new Vector3(-12f, 0, 10f * s)), "fleece", 1.5f, pink);
                        // The inner ear is smaller and sits 0.025 further back (z -0.240 vs
                        // -0.215).
                        Rot(Ball(t, "EarInner", new Vector3(0.07f * s, 0.42f, -0.240f), new Vector3(0.05f, 0.22f, 0.02f),
                            new Color(1f, 0.6f, 0.72f)), new Vector3(-12f, 0, 10f * s));
                    }
                    // Cute little carrot on the chest
                    Box(t, "Carrot", new Vector3(0, 0.24f, 0.19f), new Vector3(0.04f, 0.11f, 0.02f), new Color(1f, 0.55f, 0.1f));
                    // A 45 degree rotated square at y 0.18, 0.06 below the carrot's centre, forms
                    // its point.
                    Box(t, "CarrotTip", new Vector3(0, 0.18f, 0.188f), new Vector3(0.025f, 0.025f, 0.02f), new Color(1f, 0.55f, 0.1f), z: 45f);
                    // z takes -1, 0 and 1 as a multiplier: the leaves sit at x -0.012, 0 and 0.012
                    // and tilt 20, 0 and -20 degrees, fanning out above the carrot at y 0.315.
                    foreach (float z in new[] { -1f, 0f, 1f })
                        Box(t, "CarrotLeaf", new Vector3(0.012f * z, 0.315f, 0.188f), new Vector3(0.012f, 0.05f, 0.01f),
                            new Color(0.3f, 0.75f, 0.3f), z: -20f * z);
                    // Cotton tail on rump
                    var rump = On(h);
                    // Only the tail depends on this result; the rest of the bunny is built either
                    // way.
                    if (rump) Fabric(Ball(rump, "CottonTail", new Vector3(0, 0.02f, -0.20f), 0.15f, White), "fleece", 1f, White);
                }
            },

            ["snowman"] = new Outfit
            {
                main = new Color(0.96f, 0.97f, 1f), dark = new Color(0.2f, 0.2f, 0.25f), trim = new Color(0.9f, 0.15f, 0.15f),
                tex = "snow", tile = 0.4f, extras = (t, h) =>
                {
                    // A large white ball (0.5 by 0.48 by 0.44) centred slightly forward at z 0.03
                    // gives the snowman body its round front.
                    Fabric(Ball(t, "Belly", new Vector3(0, 0.14f, 0.03f), new Vector3(0.5f, 0.48f, 0.44f), White), "snow", 1f, White);
                    // Coal buttons down the belly
                    for (int i = 0; i < 3; i++)
                        Ball(t, "Coal", new Vector3(0, 0.33f - i * 0.10f, 0.25f - Mathf.Abs(i - 1) * 0.015f - (i == 0 ? 0.02f : 0f)),
                            0.045f, new Color(0.1f, 0.1f, 0.12f));
                    // Knitted scarf (red and green stripes)
                    var red = new Color(0.85f, 0.12f, 0.15f);
                    // The red and green are alternated by index parity in both scarf loops below.
                    var green = new Color(0.15f, 0.55f, 0.25f);
                    // Four rings stacked 0.022 apart from y 0.46 to 0.526, alternating red, green,
                    // red, green.
                    for (int i = 0; i < 4; i++)
                        Cyl(t, "Scarf", new Vector3(0, 0.46f + i * 0.022f, 0), 0.24f, 0.022f, i % 2 == 0 ? red : green);
                    // Five tail pieces step 0.045 down and 0.012 forward (from y 0.42, z 0.16 to y
                    // 0.24, z 0.208), alternating red and green, each tilted 8.
                    for (int i = 0; i < 5; i++)
                        Box(t, "ScarfTail", new Vector3(0.09f, 0.42f - i * 0.045f, 0.16f + i * 0.012f), new Vector3(0.07f, 0.045f, 0.02f),
                            i % 2 == 0 ? red : green, z: 8f);
                    // Twig arms
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // s < 0 picks the left lower-arm part and s > 0 the right one; a side
                        // whose On result tests false gets no twig.
                        var lower = On(Part(t, s < 0 ? "ArmLower_L" : "ArmLower_R"));
                        if (lower)
                        {
                            // The twig hangs 0.18 down, offset 0.05 outward and tilted 35 * s.
                            Box(lower, "Twig", new Vector3(0.05f * s, -0.18f, 0), new Vector3(0.018f, 0.16f, 0.018f), Leather, z: 35f * s);
                            // The fork sits twice as far out (0.10 * s) at the same height and
                            // twice as tilted (70 * s), so it branches off the main twig.
                            Box(lower, "TwigFork", new Vector3(0.10f * s, -0.18f, 0), new Vector3(0.012f, 0.06f, 0.012f), Leather, z: 70f * s);
                        }
                    }
                }
            },

            ["shark"] = new Outfit
            {
                main = new Color(0.40f, 0.52f, 0.65f), dark = new Color(0.90f, 0.92f, 0.95f), trim = White,
                tex = "shark_skin", tile = 0.4f, extras = (t, h) =>
                {
                    // A lighter slate than the entry's main colour, used for the dorsal and tail
                    // fins and for both colour arguments of Tail.
                    var slate = new Color(0.45f, 0.57f, 0.70f);
                    // White belly panel
                    Ball(t, "Belly", new Vector3(0, 0.17f, 0.125f), new Vector3(0.28f, 0.44f, 0.16f), new Color(0.94f, 0.95f, 0.97f));
                    // Dorsal hood fin
                    Fabric(Box(t, "Fin", new Vector3(0, 0.36f, -0.20f), new Vector3(0.035f, 0.24f, 0.24f), slate, x: 45f), "shark_skin", 1f, Color.white);
                    // Gill slits
                    foreach (float s in new[] { -1f, 1f })
                        for (int i = 0; i < 3; i++)
                            Box(t, "Gill", new Vector3(0.16f * s, 0.33f - i * 0.04f, 0.12f), new Vector3(0.012f, 0.06f, 0.008f),
                                new Color(0.20f, 0.25f, 0.32f), z: 20f * s);
                    // Tail fin on rump
                    var rump = On(h);
                    // Tail receives rump whether or not it tests true; only the two fin boxes
                    // below are guarded by the check.
                    Tail(rump, new Vector3(0, 0, -0.16f), new Vector3(0, -0.15f, -1), 6, 0.12f, 0.05f, slate, slate, new Vector3(0, 0.06f, 0), 0.06f);
                    // The fins sit at z about -0.5, behind the rump.
                    if (rump)
                    {
                        // The upper fin is tilted -35 and the lower one 40, so together they form
                        // a forked tail end.
                        Fabric(Box(rump, "TailFinUp", new Vector3(0, 0.10f, -0.50f), new Vector3(0.025f, 0.20f, 0.09f), slate, x: -35f), "shark_skin", 1f, Color.white);
                        // The lower fin is shorter (0.14 vs 0.20) and sits 0.14 lower, making the
                        // fork uneven.
                        Fabric(Box(rump, "TailFinDown", new Vector3(0, -0.04f, -0.49f), new Vector3(0.025f, 0.14f, 0.08f), slate, x: 40f), "shark_skin", 1f, Color.white);
                    }
                }
            },

            ["pilot"] = new Outfit
            {
                main = new Color(0.45f, 0.27f, 0.13f), dark = new Color(0.25f, 0.20f, 0.15f), trim = Gold,
                tex = "leather", tile = 0.45f, extras = (t, h) =>
                {
                    // Collar gets a cream and a darker cream colour for the fleece collar.
                    Collar(t, 16, 0.15f, 0.48f, 0.09f, Cream, new Color(0.92f, 0.86f, 0.74f), 0.04f);
                    // Two cream lapels mirrored at x ±0.08 just below the collar at y 0.38.
                    foreach (float s in new[] { -1f, 1f })
                        Ball(t, "Lapel", new Vector3(0.08f * s, 0.38f, 0.18f), new Vector3(0.08f, 0.16f, 0.03f), Cream);
                    // The zip stops at y 0.22 with a 0.34 length, shorter than the tracksuit's,
                    // leaving room for the collar above.
                    Box(t, "Zip", new Vector3(0, 0.22f, 0.195f), new Vector3(0.014f, 0.34f, 0.012f), Silver);
                    // Pilot patch
                    Cyl(t, "Patch", new Vector3(-0.11f, 0.30f, 0.18f), 0.08f, 0.012f, new Color(0.15f, 0.25f, 0.6f), new Vector3(80f, 0, 0));
                    // A gold bar 0.01 in front of the left patch (z 0.19 vs 0.18) across its
                    // middle.
                    Box(t, "PatchWing", new Vector3(-0.11f, 0.30f, 0.19f), new Vector3(0.1f, 0.016f, 0.008f), Gold);
                    // The second patch mirrors the first at x 0.11, a little smaller (0.07) and
                    // red, and also turned 80 degrees to face forward.
                    Cyl(t, "Patch2", new Vector3(0.11f, 0.30f, 0.18f), 0.07f, 0.012f, new Color(0.85f, 0.15f, 0.15f), new Vector3(80f, 0, 0));
                    // The white mark sits 0.01 in front of the red patch, matching the wing bar's
                    // offset on the left patch.
                    Ball(t, "Patch2Star", new Vector3(0.11f, 0.30f, 0.19f), new Vector3(0.03f, 0.03f, 0.01f), White);
                    // Long flowing white scarf trailing behind
                    for (int i = 0; i < 7; i++)
                    {
                        // u runs 0 to 1 in steps of 1/6 over the seven pieces.
                        float u = i / 6f;
                        // As u goes 0 to 1 the pieces move out from x 0.12 to 0.24, down from y
                        // 0.50 to 0.42 and back from z 0.02 to -0.28. One angle goes from -15 to
                        // -25 and the other follows 15 * sin(6u), so the scarf ripples as it
                        // trails.
                        Box(t, "Scarf", new Vector3(0.12f + u * 0.12f, 0.50f - u * 0.08f, 0.02f - u * 0.30f),
                            new Vector3(0.08f, 0.02f, 0.08f), White, -15f - u * 10f,
                            15f * Mathf.Sin(u * 6f));
                    }
                    // The same waist box as the other belts, in a dark leather brown.
                    Box(t, "Belt", new Vector3(0, 0.03f, 0.012f), new Vector3(0.42f, 0.05f, 0.40f), new Color(0.30f, 0.18f, 0.08f));
                    // The buckle sits at z 0.225, in front of the belt's front face.
                    Box(t, "Buckle", new Vector3(0, 0.03f, 0.225f), new Vector3(0.06f, 0.05f, 0.015f), Silver);
                }
            },

            ["wrestler"] = new Outfit
            {
                main = new Color(0.85f, 0.10f, 0.15f), dark = new Color(0.08f, 0.08f, 0.1f), trim = Gold,
                tex = "fabric", tile = 0.2f, tint = new Color(0.88f, 0.12f, 0.16f),
                extras = (t, h) =>
                {
                    // s mirrors the two straps at x ±0.10; the trailing 0 and -8 are rotation
                    // angles, the first left at zero.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Strap", new Vector3(0.10f * s, 0.35f, 0.175f), new Vector3(0.05f, 0.25f, 0.02f),
                            new Color(0.88f, 0.12f, 0.16f), 0, -8f);
                    // Star motifs on the torso
                    Box(t, "SingletStar", new Vector3(0, 0.20f, 0.195f), new Vector3(0.06f, 0.06f, 0.012f), White, 45f);
                    // A second square at 0 degrees, 0.001 further forward than the 45 degree one
                    // above, so the two overlap into an eight-pointed star.
                    Box(t, "SingletStar2", new Vector3(0, 0.20f, 0.196f), new Vector3(0.06f, 0.06f, 0.012f), White);
                    // Black leather title belt on the waist
                    Box(t, "TitleStrap", new Vector3(0, 0.03f, 0.012f), new Vector3(0.43f, 0.08f, 0.41f), Black);
                    // Plate, inner plate and gem sit at z 0.215, 0.232 and 0.242, each in front of
                    // the last, so all three stay visible.
                    Ball(t, "TitlePlate", new Vector3(0, 0.035f, 0.215f), new Vector3(0.22f, 0.16f, 0.04f), Gold);
                    Ball(t, "TitleInner", new Vector3(0, 0.035f, 0.232f), new Vector3(0.15f, 0.10f, 0.02f), new Color(0.85f, 0.65f, 0.12f));
                    Ball(t, "TitleGem", new Vector3(0, 0.035f, 0.242f), 0.04f, new Color(0.2f, 0.5f, 1f), emission: true);
                    // s mirrors a side plate and gem either side of the centre plate at x ±0.15.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // The 80 degree x rotation turns the disc forward, and -30 * s angles each
                        // plate round the waist.
                        Cyl(t, "SidePlate", new Vector3(0.15f * s, 0.035f, 0.16f), 0.07f, 0.015f, Gold, new Vector3(80f, 0, -30f * s));
                        // The gem's x is 0.002 further out than its plate's and 0.01 further
                        // forward, so it rests on the plate's face.
                        Ball(t, "SideGem", new Vector3(0.152f * s, 0.035f, 0.17f), 0.022f, Red, emission: true);
                    }
                }
            },

            ["butterfly"] = new Outfit
            {
                main = new Color(0.12f, 0.10f, 0.10f), dark = new Color(1f, 0.55f, 0.1f), trim = new Color(1f, 0.6f, 0.15f),
                tex = "fabric", tile = 0.2f, tint = new Color(0.14f, 0.12f, 0.12f),
                extras = (t, h) =>
                {
                    // Per side s, the wings are built as two patterned layers with a black layer
                    // between them.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Both rotations share the -18 * s yaw; upper wings get a -25 * s tilt and
                        // lower wings 30 * s, so upper and lower wings angle in opposite
                        // directions.
                        var upY = new Vector3(0, -18f * s, -25f * s);
                        var dnY = new Vector3(0, -18f * s, 30f * s);
                        // The two patterned layers sit at z -0.214 and -0.234.
                        foreach (float z in new[] { -0.214f, -0.234f })
                        {
                            // Upper wings sit 0.27 out at y 0.47.
                            Fabric(Rot(Ball(t, "WingUp", new Vector3(0.27f * s, 0.47f, z), new Vector3(0.48f, 0.36f, 0.01f), Color.white), upY),
                                "butterfly_wing", 1.6f, Color.white);
                            // Lower wings sit 0.19 out at y 0.15, and 0.008 behind each upper
                            // layer's z.
                            Fabric(Rot(Ball(t, "WingLow", new Vector3(0.19f * s, 0.15f, z + 0.008f), new Vector3(0.30f, 0.30f, 0.01f), Color.white), dnY),
                                "butterfly_wing", 1.6f, Color.white);
                        }
                        // The black edge sits at z -0.224, between the two upper layers, and is
                        // larger (0.52 by 0.40 vs 0.48 by 0.36), so a black rim shows around each
                        // wing.
                        Rot(Ball(t, "WingEdge", new Vector3(0.27f * s, 0.47f, -0.224f), new Vector3(0.52f, 0.40f, 0.01f), Black), upY);
                        // The lower black edge at z -0.216 likewise sits between the lower layers
                        // (-0.206 and -0.226) and is 0.04 larger in each direction.
                        Rot(Ball(t, "WingEdgeLow", new Vector3(0.19f * s, 0.15f, -0.216f), new Vector3(0.34f, 0.34f, 0.01f), Black), dnY);
                    }
                    // A tall black oval between the wings at z -0.20, just in front of them.
                    Ball(t, "Thorax", new Vector3(0, 0.30f, -0.20f), new Vector3(0.06f, 0.30f, 0.06f), Black);
                    // Five white dots across the chest from x -0.08 to 0.08; y drops by 0.02 per
                    // step from the middle (0.42 at i = 2, 0.38 at the ends), forming an arc.
                    for (int i = 0; i < 5; i++)
                        Ball(t, "Dot", new Vector3(-0.08f + i * 0.04f, 0.42f - Mathf.Abs(i - 2) * 0.02f, 0.17f), 0.025f, White);
                }
            },

            ["steampunk"] = new Outfit
            {
                main = new Color(0.32f, 0.20f, 0.12f), dark = new Color(0.25f, 0.15f, 0.08f), trim = new Color(0.85f, 0.62f, 0.25f),
                tex = "gears", tile = 0.4f, extras = (t, h) =>
                {
                    // Used for the buttons, boiler bands, pipes and gear.
                    var brass = new Color(0.85f, 0.62f, 0.25f);
                    // Used only for the boiler body, setting it apart from the bands.
                    var copper = new Color(0.80f, 0.42f, 0.20f);
                    // Vest over an open cream shirt
                    Box(t, "Shirt", new Vector3(0, 0.36f, 0.17f), new Vector3(0.10f, 0.20f, 0.03f), Cream, x: -8f);
                    // The cravat and its tail share a dark red; the tail hangs 0.06 lower and
                    // slightly forward.
                    Ball(t, "Cravat", new Vector3(0, 0.42f, 0.18f), new Vector3(0.07f, 0.08f, 0.04f), new Color(0.55f, 0.1f, 0.15f));
                    Box(t, "CravatTail", new Vector3(0, 0.36f, 0.195f), new Vector3(0.05f, 0.08f, 0.015f), new Color(0.55f, 0.1f, 0.15f));
                    // Four buttons down one side of the front (x 0.05) from y 0.28 to 0.085, 0.065
                    // apart.
                    for (int i = 0; i < 4; i++)
                        Ball(t, "Button", new Vector3(0.05f, 0.28f - i * 0.065f, 0.20f), 0.024f, brass);
                    // Gold watch chain looping from the vest to a pocket watch
                    for (int i = 0; i < 8; i++)
                    {
                        // u runs 0 to 1 over the eight links.
                        float u = i / 7f;
                        // x moves from 0.05 to 0.14 while y sags by sin(uπ) * 0.05: 0.21 at both
                        // ends and about 0.161 for the two middle links (u ≈ 0.43 and 0.57), so
                        // the chain droops between button and watch.
                        Ball(t, "WatchChain", new Vector3(Mathf.Lerp(0.05f, 0.14f, u), 0.21f - Mathf.Sin(u * Mathf.PI) * 0.05f,
                            0.20f - u * 0.015f), 0.014f, Gold);
                    }
                    // At (0.15, 0.20), just past the chain's last link at x 0.14, y 0.21, turned
                    // 80 degrees to face forward.
                    Cyl(t, "PocketWatch", new Vector3(0.15f, 0.20f, 0.19f), 0.06f, 0.02f, Gold, new Vector3(80f, 0, 0));
                    // Brass and copper boiler canister on the back with gauge and pipes
                    Cyl(t, "Boiler", new Vector3(0, 0.27f, -0.24f), 0.16f, 0.30f, copper);
                    // Two bands at y 0.15 and 0.39, both within the boiler's span around y 0.27;
                    // their 0.17 radius argument is just over the boiler's 0.16.
                    foreach (float y in new[] { 0.15f, 0.39f })
                        Cyl(t, "BoilerBand", new Vector3(0, y, -0.24f), 0.17f, 0.025f, brass);
                    // At z -0.325, behind the boiler's centre of -0.24, turned 90 degrees to face
                    // backward.
                    Cyl(t, "Gauge", new Vector3(0, 0.30f, -0.325f), 0.07f, 0.02f, Cream, new Vector3(90f, 0, 0));
                    // The needle sits 0.012 further back than the gauge face (z -0.337) and is
                    // tilted -35.
                    Box(t, "GaugeNeedle", new Vector3(0.008f, 0.305f, -0.337f), new Vector3(0.005f, 0.03f, 0.004f), Red, z: -35f);
                    // s mirrors two pipes at x ±0.10 on top of the boiler.
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // The pipes stand at y 0.47, above the upper band at 0.39.
                        Cyl(t, "Pipe", new Vector3(0.10f * s, 0.47f, -0.22f), 0.035f, 0.14f, brass);
                        // Caps sit at y 0.55, above the pipes' centre, with a wider 0.05 radius
                        // argument.
                        Cyl(t, "PipeTop", new Vector3(0.10f * s, 0.55f, -0.22f), 0.05f, 0.025f, brass);
                    }
                    // Cog hanging off the back belt
                    Cyl(t, "Gear", new Vector3(-0.12f, 0.20f, -0.21f), 0.12f, 0.02f, brass, new Vector3(90f, 0, 0));
                    // Eight teeth at 45 degree steps round the gear.
                    for (int i = 0; i < 8; i++)
                    {
                        // z is both the tooth's angle and the amount its offset is rotated, so
                        // each tooth points outward from the gear centre.
                        float z = i * 45f;
                        // The offset (0, 0.065, 0) rotated about z places the tooth round the
                        // centre (-0.12, 0.20); for i = 4 (180 degrees) it lands at y 0.135,
                        // directly below.
                        Box(t, "GearTooth", new Vector3(-0.12f, 0.20f, -0.215f) + Quaternion.Euler(0, 0, z) * new Vector3(0, 0.065f, 0),
                            new Vector3(0.022f, 0.025f, 0.02f), brass, z);
                    }
                }
            },

            ["magician"] = new Outfit
            {
                main = new Color(0.08f, 0.08f, 0.11f), dark = new Color(0.03f, 0.03f, 0.05f), trim = new Color(0.75f, 0.4f, 1f),
                tex = "twill_black", tile = 0.3f, extras = (t, h) =>
                {
                    // Cape gets a purple colour, a length, the "wizard_stars" texture and a
                    // Vector2 of texture tiling.
                    Cape(t, new Color(0.45f, 0.2f, 0.75f), 0.82f, "wizard_stars", new Vector2(1.5f, 2.5f));
                    // White shirt front with bright bowtie and purple lapels
                    Box(t, "Shirt", new Vector3(0, 0.30f, 0.175f), new Vector3(0.13f, 0.30f, 0.03f), White);
                    // Bowtie gets only a purple colour.
                    Bowtie(t, new Color(0.55f, 0.20f, 0.85f));
                    // s mirrors the lapels; each tilts -22 * s and -8 about x so they angle in
                    // towards the bowtie.
                    foreach (float s in new[] { -1f, 1f })
                        Box(t, "Lapel", new Vector3(0.075f * s, 0.33f, 0.18f), new Vector3(0.05f, 0.24f, 0.02f),
                            new Color(0.45f, 0.2f, 0.75f), z: -22f * s, x: -8f);
                    // Wand in the right hand
                    Box(t, "Wand", new Vector3(0.15f, 0.08f, 0.17f), new Vector3(0.022f, 0.26f, 0.022f), Black, z: -25f);
                    // Set at the wand's upper end and sharing its -25 tilt.
                    Box(t, "WandTip", new Vector3(0.20f, 0.19f, 0.17f), new Vector3(0.024f, 0.05f, 0.024f), White, z: -25f);
                    // Three emissive sparkles cluster around (0.20 to 0.26, 0.20 to 0.27), just
                    // beyond the wand tip.
                    foreach (var p in new[] { new Vector3(0.24f, 0.24f, 0.15f), new Vector3(0.21f, 0.27f, 0.17f),
                                              new Vector3(0.26f, 0.20f, 0.18f) })
                        Ball(t, "Sparkle", p, 0.025f, new Color(1f, 0.9f, 0.4f), emission: true);
                    // Purple carnation in the lapel
                    Ball(t, "Carnation", new Vector3(-0.11f, 0.38f, 0.168f), 0.045f, new Color(0.75f, 0.4f, 1f));
                }
            },

            ["angel"] = new Outfit
            {
                main = new Color(0.98f, 0.97f, 0.94f), dark = Gold, trim = Gold, tex = "linen", tile = 0.3f,
                tint = new Color(1f, 1f, 0.97f), extras = Angel
            },

            ["samurai"] = new Outfit
            {
                main = new Color(0.70f, 0.12f, 0.14f), dark = new Color(0.12f, 0.10f, 0.12f), trim = Gold,
                tex = "lamellar", tile = 0.35f, extras = (t, h) =>
                {
                    // A near-black shared by the chest plate; the navy obi uses a separate colour.
                    var black = new Color(0.12f, 0.10f, 0.12f);
                    // Dark chest plate with a gold rim and crest
                    Box(t, "MunaIta", new Vector3(0, 0.39f, 0.155f), new Vector3(0.30f, 0.07f, 0.04f), black, x: -20f);
                    // The rim sits 0.035 above the plate, at its upper edge, with the same -20 x
                    // tilt.
                    Box(t, "MunaRim", new Vector3(0, 0.425f, 0.145f), new Vector3(0.30f, 0.012f, 0.04f), Gold, x: -20f);
                    // Tilted 84 degrees to face mostly forward on the chest at z 0.21.
                    Cyl(t, "Mon", new Vector3(0, 0.27f, 0.21f), 0.10f, 0.012f, Gold, new Vector3(84f, 0, 0));
                    // Three red petals at 0, 120 and 240 degrees, each 0.022 from the crest
                    // centre, set 0.008 in front of the disc.
                    for (int i = 0; i < 3; i++)
                        Ball(t, "MonPetal", new Vector3(0, 0.27f, 0.218f) + Quaternion.Euler(0, 0, i * 120f) * new Vector3(0, 0.022f, 0),
                            new Vector3(0.03f, 0.03f, 0.01f), Red);
                    // Armored shoulder plates (sode) with lamellar hanging
                    foreach (float s in new[] { -1f, 1f })
                        for (int i = 0; i < 3; i++)
                            Fabric(Box(t, "Sode", new Vector3((0.26f + i * 0.012f) * s, 0.47f - i * 0.07f, 0),
                                new Vector3(0.05f, 0.08f, 0.24f), Color.white, z: -18f * s), "lamellar", 1.5f, Color.white);
                    // Wide obi sash at the waist
                    Box(t, "Obi", new Vector3(0, 0.05f, 0.012f), new Vector3(0.43f, 0.06f, 0.41f), Navy);
                    // Kusazuri skirt panels under the armor base
                    var hip = On(h);
                    // The skirt panels are built only when this result tests true.
                    if (hip)
                        for (int i = 0; i < 6; i++)
                        {
                            // a is 30, 90, 150, 210, 270 and 330, so the six panels sit between
                            // the front, back and sides rather than on them.
                            float a = i * 60f + 30f;
                            // Rotating (0, -0.1, 0.21) by the yaw a puts each panel on a ring of
                            // radius 0.21 around the hip; for a = 90 it lands at (0.21, -0.1, 0).
                            var kz = Box(hip, "Kusazuri", Quaternion.Euler(0, a, 0) * new Vector3(0, -0.1f, 0.21f),
                                new Vector3(0.17f, 0.20f, 0.03f), Color.white);
                            // Rot is given the same yaw a so the panel faces the direction it was
                            // placed in, plus a -12 tilt so it flares outward.
                            Rot(kz, new Vector3(-12f, a, 0));
                            // Fabric is applied after Rot as a separate call, on the same panel
                            // returned by Box.
                            Fabric(kz, "lamellar", 1.2f, Color.white);
                        }
                }
            },

            ["dragon"] = new Outfit
            {
                main = new Color(0.70f, 0.10f, 0.12f), dark = new Color(0.35f, 0.05f, 0.06f), trim = new Color(1f, 0.7f, 0.2f),
                tex = "dragon_scales", tile = 0.3f, extras = (t, h) =>
                {
                    // A paler gold than the shared Gold, used for the spine spikes and tail
                    // spikes.
                    var gold = new Color(1f, 0.78f, 0.30f);
                    // Golden spiked scales down the spine and along the back of the tail
                    Ball(t, "Belly", new Vector3(0, 0.17f, 0.125f), new Vector3(0.27f, 0.42f, 0.16f), new Color(1f, 0.85f, 0.5f));
                    // Five plates rise 0.075 apart from y 0.03. z gets 0.008 * sin(i), with i
                    // taken as radians: 0.18, about 0.1867, 0.1873, 0.1811 and 0.1739, so the
                    // plates follow an uneven curve.
                    for (int i = 0; i < 5; i++)
                        Box(t, "BellyPlate", new Vector3(0, 0.03f + i * 0.075f, 0.18f + 0.008f * Mathf.Sin(i)),
                            new Vector3(0.17f, 0.012f, 0.012f), new Color(0.85f, 0.6f, 0.25f));
                    // Spine gets the pale gold, the integer 7 and five float arguments.
                    Spine(t, gold, 7, 0.6f, 0.02f, 0.09f, -0.165f, 45f);
                    // Leathery wings folded over the back
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // One tip point per side is shared by the main bone, the three finger
                        // bones and the claw, so they all meet.
                        var tip = new Vector3(0.40f * s, 0.64f, -0.27f);
                        // The membrane is centred at x 0.30 * s, short of the tip, and rotated -12
                        // * s and 22 * s so it sweeps up and out.
                        Rot(Ball(t, "WingMembrane", new Vector3(0.30f * s, 0.44f, -0.265f), new Vector3(0.40f, 0.36f, 0.012f),
                            new Color(0.95f, 0.55f, 0.20f)), new Vector3(0, -12f * s, 22f * s));
                        // The main bone runs from near the spine (x 0.07 * s) out to the tip.
                        Bone(t, new Vector3(0.07f * s, 0.46f, -0.22f), tip, 0.035f, new Color(0.65f, 0.08f, 0.10f));
                        // Three finger bones fan out from the tip to points at x 0.56, 0.42 and
                        // 0.22 (times s), lower down, at the membrane's outer edge.
                        foreach (var c in new[] { new Vector3(0.56f * s, 0.36f, -0.28f), new Vector3(0.42f * s, 0.24f, -0.28f),
                                                  new Vector3(0.22f * s, 0.25f, -0.26f) })
                            Bone(t, tip, c, 0.022f, new Color(0.65f, 0.08f, 0.10f));
                        // The claw sits 0.035 above the tip, tilted -20 * s.
                        Box(t, "WingClaw", tip + new Vector3(0, 0.035f, 0), new Vector3(0.025f, 0.06f, 0.025f), Cream, z: -20f * s);
                    }
                    // Long spiked tail
                    var rump = On(h);
                    // Like the shark's, Tail is given rump whether or not it tests true; only the
                    // spikes below are guarded.
                    Tail(rump, new Vector3(0, 0, -0.17f), new Vector3(0, -0.3f, -1), 9, 0.13f, 0.04f,
                        new Color(0.65f, 0.08f, 0.10f), new Color(0.65f, 0.08f, 0.10f), new Vector3(0, 0.07f, 0), 0.06f);
                    // Four spikes step 0.075 back from z -0.23 to -0.455, each 0.006 smaller than
                    // the last (0.05 down to 0.032), and all are tilted 45 about x.
                    if (rump)
                        for (int i = 0; i < 4; i++)
                            Box(rump, "TailSpike", new Vector3(0, 0.03f - i * 0.006f, -0.23f - i * 0.075f),
                                new Vector3(0.02f, 0.05f - i * 0.006f, 0.05f - i * 0.006f), gold, x: 45f);
                }
            },

            ["pharaoh_robe"] = new Outfit
            {
                main = new Color(0.97f, 0.95f, 0.88f), dark = new Color(1f, 0.78f, 0.25f), trim = new Color(0.15f, 0.35f, 0.85f),
                tex = "linen", tile = 0.3f, tint = new Color(1f, .98f, .9f), extras = (t, h) =>
                {
                    // gold, blue, red and teal feed the collar bands and the apron and staff trims
                    // below.
                    var gold = new Color(1f, 0.78f, 0.20f);
                    var blue = new Color(0.12f, 0.28f, 0.80f);
                    var red = new Color(0.85f, 0.25f, 0.15f);
                    var teal = new Color(0.2f, 0.75f, 0.7f);
                    // White linen cloak behind
                    Cape(t, new Color(0.98f, 0.96f, 0.9f), 0.85f, "linen", new Vector2(2f, 3f));
                    // Wide broad collar (menat) of gold, blue, red, teal bands
                    var pieces = new[] { gold, blue, red, teal, gold };
                    // Five bands, i = 0 to 4. The integer argument grows 18, 21, 24, 27, 30, the
                    // first float 0.13 to 0.242, the height 0.50 to 0.452 and the last float 0.05
                    // to 0.098. Each band therefore sits a little wider and lower than the one
                    // before. Even bands pair their colour with gold, and odd ones with a 0.9
                    // darker copy of their own colour.
                    for (int i = 0; i < pieces.Length; i++)
                        Collar(t, 18 + i * 3, 0.13f + i * 0.028f, 0.50f - i * 0.012f, 0.040f, pieces[i],
                            i % 2 == 0 ? gold : pieces[i] * 0.9f, 0.05f + i * 0.012f);
                    // Gold waist band and striped panel
                    Box(t, "Belt", new Vector3(0, 0.03f, 0.012f), new Vector3(0.43f, 0.06f, 0.41f), gold);
                    // Five strips from x -0.08 to 0.08, alternating gold, blue, gold, blue, gold
                    // below the belt.
                    for (int i = 0; i < 5; i++)
                        Box(t, "Apron", new Vector3(-0.08f + i * 0.04f, -0.08f, 0.21f), new Vector3(0.04f, 0.20f, 0.015f),
                            i % 2 == 0 ? gold : blue);
                    // Crook (heq) gold staff across the chest
                    Box(t, "Crook", new Vector3(-0.03f, 0.25f, 0.215f), new Vector3(0.02f, 0.30f, 0.02f), gold, z: -38f);
                    // The stripe is 0.011 in front of the crook and shares its -38 tilt, so it
                    // wraps the staff's middle.
                    Box(t, "CrookStripe", new Vector3(-0.03f, 0.25f, 0.226f), new Vector3(0.021f, 0.04f, 0.005f), blue, z: -38f);
                    // Flail (nekhakha) crossed beneath it
                    Box(t, "Flail", new Vector3(0.03f, 0.25f, 0.225f), new Vector3(0.02f, 0.30f, 0.02f), gold, z: 38f);
                    // Three tails from x -0.07, stepping 0.018 right and 0.01 up, tilted -60, -48
                    // and -36 so they fan.
                    for (int i = 0; i < 3; i++)
                        Box(t, "FlailTail", new Vector3(-0.07f + i * 0.018f, 0.36f + i * 0.01f, 0.23f), new Vector3(0.012f, 0.1f, 0.012f),
                            blue, z: -60f + i * 12f);
                    // A gold oval at (0.07, 0.40), at the top right of the crossed staffs.
                    Ball(t, "CrookHook", new Vector3(0.07f, 0.40f, 0.215f), new Vector3(0.06f, 0.04f, 0.03f), gold);
                }
            },
        };
    }
}
