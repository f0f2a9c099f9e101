/*
 * Holds the static facial-expression and reward-outfit presets for the cosmetic dresser, written
 * as data plus small build lambdas. NewFaces3 returns a fresh dictionary each call, keyed by face
 * id, whose builders place primitive parts on a face transform `fc` and tint some of them from the
 * skin colour `s`. RewardOutfits does the same for outfits, whose extras lambda adds regalia parts
 * to a body transform. Mirrored, Bone and Find are small transform helpers: a mirrored child, a
 * box stretched between two points, and a recursive lookup by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlienGame.Net
{
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// Creates a new child named COS_Mirror on every call, with X scale -1. Anything parented
        /// under it is reflected across the parent's local X axis, so one side's parts can be
        /// reused for the other side.
        /// </summary>
        static Transform Mirrored(Transform t) { var m = new GameObject("COS_Mirror").transform; m.SetParent(t, false); m.localScale = new Vector3(-1, 1, 1); return m; }
        /// <summary>
        /// Stretches a box of square cross-section `thick` from a to b. It is centred on their
        /// midpoint, and its length is the distance plus `thick`, so each end overhangs by thick/2.
        /// It is rotated in the XY plane only, so the Z part of b - a changes the length but not
        /// the angle. Example: a=(0,0,0), b=(0.3,0.4,0), thick=0.02 gives length 0.52 and angle
        /// atan2(0.4,0.3) ≈ 53.13°.
        /// </summary>
        static void Bone(Transform t, Vector3 a, Vector3 b, float thick, Color c)
        {
            var d = b - a; Box(t, "Bone", (a + b) * 0.5f, new Vector3(d.magnitude + thick, thick, thick), c, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each face id below must be unique. Entries
        /// that set hideDefault = false differ from the others only in that field; the others keep
        /// its initial value.
        /// </summary>
        static Dictionary<string, Face> NewFaces3()
        {
            var f = new Dictionary<string, Face>();

            f.Add("derp", new Face { build = (fc, s) =>
            {
                // Eyes are placed in pairs at ±x. The pupil offset x - sign(x)*0.03 moves both
                // pupils toward the centre: -0.1 → -0.07 and 0.1 → 0.07, which gives the
                // cross-eyed look.
                foreach (var x in new float[] { -0.1f, 0.1f })
                {
                    Ball(fc, "White", new Vector3(x, 0f, 0.005f), new Vector3(0.12f, 0.13f, 0.05f), White);
                    Ball(fc, "Pupil", new Vector3(x - Mathf.Sign(x) * 0.03f, -0.012f, 0.03f), new Vector3(0.042f, 0.042f, 0.02f), Black);
                }
                Ball(fc, "Grin", new Vector3(0.015f, -0.115f, -0.006f), new Vector3(0.08f, 0.025f, 0.02f), new Color(0.35f, 0.08f, 0.12f));
                Ball(fc, "Tongue", new Vector3(0.035f, -0.13f, 0f), new Vector3(0.03f, 0.035f, 0.015f), new Color(1f, 0.45f, 0.55f));
            } });

            // Every colour here is derived from the skin colour s: 92% for the nose, 60% of the
            // way to white for the shine, and 35% for the nostrils. The nostril x values ±0.018
            // are widened by 1.3, to ±0.0234.
            f.Add("big_nose", new Face { hideDefault = false, build = (fc, s) =>
            {
                Ball(fc, "Nose", new Vector3(0f, -0.06f, 0.035f), new Vector3(0.12f, 0.1f, 0.1f), s * 0.92f);
                Ball(fc, "NoseShine", new Vector3(-0.025f, -0.035f, 0.085f), new Vector3(0.022f, 0.016f, 0.01f), Color.Lerp(s, White, 0.6f));
                foreach (float x in new float[] { -0.018f, 0.018f })
                    Ball(fc, "Nostril", new Vector3(x * 1.3f, -0.1f, 0.05f), new Vector3(0.018f, 0.012f, 0.02f), s * 0.35f);
            } });

            f.Add("smug", new Face { build = (fc, s) =>
            {
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    Eye(fc, new Vector3(x, -0.01f, 0f), 0.095f, 0.055f, white: false);
                    Ball(fc, "Lid", new Vector3(x, 0.022f, 0.012f), new Vector3(0.2f, 0.07f, 0.055f), s * 0.92f);
                    // The lid line's tilt flips sign with the side (-6° right, +6° left), so the
                    // two lids mirror each other.
                    Box(fc, "LidLine", new Vector3(x, -0.008f, 0.03f), new Vector3(0.15f, 0.01f, 0.01f), Black, x > 0 ? -6f : 6f);
                }
                Box(fc, "Smirk", new Vector3(0.015f, -0.115f, -0.01f), new Vector3(0.07f, 0.012f, 0.012f), Black, 12f);
                Box(fc, "SmirkEnd", new Vector3(0.05f, -0.105f, -0.01f), new Vector3(0.02f, 0.012f, 0.012f), Black, 45f);
            } });

            f.Add("freckles", new Face { hideDefault = false, build = (fc, s) =>
            {
                var freckle = new Color(0.55f, 0.32f, 0.15f);
                // Here x is a ±1 side multiplier, not a position. Freckle i uses column i%4 and
                // row i/4, and odd i drop a further 0.008. For example, i=5 lands at x=±0.124,
                // y=-0.11, and 7 freckles fill a 4+3 grid per cheek.
                foreach (float x in new float[] { -1f, 1f })
                {
                    Ball(fc, "Rosy", new Vector3(0.15f * x, -0.085f, -0.02f), new Vector3(0.08f, 0.045f, 0.02f), new Color(1f, 0.55f, 0.6f));
                    for (int i = 0; i < 7; i++)
                        Ball(fc, "Freckle", new Vector3(x * (0.1f + (i % 4) * 0.024f), -0.08f - (i / 4) * 0.022f - (i % 2) * 0.008f, -0.015f), new Vector3(0.016f, 0.016f, 0.008f), freckle);
                }
            } });

            f.Add("unibrow", new Face { hideDefault = false, build = (fc, s) =>
            {
                var c = new Color(0.2f, 0.12f, 0.07f);
                // Eleven brow blobs run from x=-0.17 to +0.17 in steps of 0.034. Their height
                // follows 0.012·cos(9x). Only the centre blob (x≈0) has |x|<0.03, so it alone is
                // lowered 0.01: 0.097-0.01=0.087, against about 0.0855 at the ends.
                for (int i = 0; i < 11; i++)
                {
                    float x = -0.17f + i * 0.034f;
                    Ball(fc, "Brow", new Vector3(x, 0.085f + 0.012f * Mathf.Cos(x * 9f) - (Mathf.Abs(x) < 0.03f ? 0.01f : 0f), 0f),
                        new Vector3(0.05f, 0.032f, 0.02f), c);
                }
            } });

            f.Add("sus", new Face { build = (fc, s) =>
            {
                // The face is built asymmetric on purpose. The right eye is taller than the left
                // (0.04 vs 0.03), and the right brow is raised with an 18° tilt while the left
                // stays flat.
                Eye(fc, new Vector3(-0.105f, -0.005f, 0f), 0.09f, 0.03f, white: false);
                Eye(fc, new Vector3(0.105f, -0.005f, 0f), 0.09f, 0.04f, white: false);
                Box(fc, "BrowFlat", new Vector3(-0.105f, 0.04f, 0.02f), new Vector3(0.1f, 0.018f, 0.015f), Black, -5f);
                Box(fc, "BrowUp", new Vector3(0.105f, 0.075f, 0.02f), new Vector3(0.09f, 0.018f, 0.015f), Black, 18f);
                Box(fc, "Mouth", new Vector3(0.03f, -0.115f, -0.01f), new Vector3(0.05f, 0.012f, 0.012f), Black, -6f);
            } });

            f.Add("ghost_face", new Face { build = (fc, s) =>
            {
                foreach (float x in new float[] { -0.09f, 0.09f })
                    Ball(fc, "Hollow", new Vector3(x, 0.005f, 0f), new Vector3(0.1f, 0.14f, 0.04f), Black);
                Ball(fc, "OMouth", new Vector3(0f, -0.125f, -0.005f), new Vector3(0.06f, 0.08f, 0.02f), Black);
            } });

            f.Add("nervous", new Face { build = (fc, s) =>
            {
                foreach (float x in new float[] { -0.1f, 0.1f })
                {
                    Ball(fc, "White", new Vector3(x, 0.005f, 0.005f), new Vector3(0.12f, 0.13f, 0.05f), White);
                    // Both pupils shift the same +0.02, so the eyes look sideways together rather
                    // than crossing.
                    Ball(fc, "Pupil", new Vector3(x + 0.02f, 0f, 0.03f), new Vector3(0.025f, 0.025f, 0.015f), Black);
                    Box(fc, "Brow", new Vector3(x, 0.09f, 0f), new Vector3(0.08f, 0.016f, 0.014f), Black, x > 0 ? 18f : -18f);
                }
                // Six short boxes alternate between +35° and -35° along x=-0.05…0.05, forming a
                // zigzag mouth. The dizzy face uses the same layout at ±30°.
                for (int i = 0; i < 6; i++)
                    Box(fc, "Wobble", new Vector3(-0.05f + i * 0.02f, -0.12f, -0.01f), new Vector3(0.026f, 0.01f, 0.01f), Black, (i % 2 == 0) ? 35f : -35f);
                var sw = new Color(0.55f, 0.85f, 1f);
                Ball(fc, "Sweat", new Vector3(0.2f, 0.08f, -0.06f), new Vector3(0.035f, 0.05f, 0.02f), sw, emissive: true);
                // The 45° turn makes the square tip read as a diamond point above the drop,
                // sharing the drop's colour.
                Box(fc, "SweatTip", new Vector3(0.2f, 0.105f, -0.06f), new Vector3(0.024f, 0.024f, 0.02f), sw, 45f, 0f, true);
            } });

            f.Add("glam_lashes", new Face { hideDefault = false, build = (fc, s) =>
            {
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    // Five lashes per eye are spread at offsets (i-2)*0.03. The middle lash sits
                    // highest, and the outer ones drop 0.008 per step. The tilt -(i-2)*20 fans
                    // them from +40° (i=0) to -40° (i=4).
                    for (int i = 0; i < 5; i++)
                    {
                        float ox = x + (i - 2) * 0.03f;
                        Box(fc, "Lash", new Vector3(ox, 0.075f - Mathf.Abs(i - 2) * 0.008f, 0.02f), new Vector3(0.01f, 0.04f, 0.008f), Black, -(i - 2) * 20f);
                    }
                    Box(fc, "Liner", new Vector3(x, 0.062f, 0.018f), new Vector3(0.17f, 0.012f, 0.01f), Black);
                }
                Ball(fc, "Lips", new Vector3(0f, -0.11f, -0.004f), new Vector3(0.08f, 0.03f, 0.025f), new Color(0.9f, 0.1f, 0.3f));
                foreach (float x in new float[] { -0.015f, 0.015f })
                    Ball(fc, "LipTop", new Vector3(x, -0.1f, 0f), new Vector3(0.04f, 0.022f, 0.02f), new Color(0.95f, 0.15f, 0.35f));
                Ball(fc, "Mole", new Vector3(0.07f, -0.08f, -0.01f), 0.016f, new Color(0.25f, 0.15f, 0.1f), false);
            } });

            f.Add("dizzy", new Face { build = (fc, s) =>
            {
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    Ball(fc, "White", new Vector3(x, 0f, 0f), new Vector3(0.14f, 0.14f, 0.04f), White);
                    const int n = 16;
                    for (int i = 0; i < n; i++)
                    {
                        // Dividing by n-1 makes u reach exactly 1 on the last dot. The angle
                        // sweeps two full turns (4π), signed by the side so the two spirals wind
                        // in opposite directions. The radius grows from 0.008 to 0.058, so i=0
                        // sits at x+0.008 and i=15 at x+0.058, both at y=0.
                        float u = i / (float)(n - 1);
                        float ang = u * Mathf.PI * 4f * Mathf.Sign(x);
                        float rad = 0.008f + 0.05f * u;
                        Ball(fc, "Spiral", new Vector3(x + Mathf.Cos(ang) * rad, Mathf.Sin(ang) * rad, 0.025f), 0.016f, Black, false);
                    }
                }
                for (int i = 0; i < 6; i++)
                    Box(fc, "Wobble", new Vector3(-0.05f + i * 0.02f, -0.12f, -0.01f), new Vector3(0.026f, 0.01f, 0.01f), Black, (i % 2 == 0) ? 30f : -30f);
                // stars above
                for (int i = 0; i < 3; i++)
                    Box(fc, "Star", new Vector3(-0.12f + i * 0.12f, 0.17f + (i == 1 ? 0.02f : 0f), -0.02f), new Vector3(0.03f, 0.03f, 0.01f), new Color(0.6f, 0.9f, 1f), 45f, 0f, true);
            } });

            f.Add("puppy_eyes", new Face { build = (fc, s) =>
            {
                var tear = new Color(0.55f, 0.85f, 1f);
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    Ball(fc, "Eye", new Vector3(x, -0.005f, 0f), new Vector3(0.15f, 0.16f, 0.05f), Black);
                    Ball(fc, "Shine", new Vector3(x - 0.03f, 0.035f, 0.026f), new Vector3(0.05f, 0.05f, 0.01f), White);
                    Ball(fc, "Shine2", new Vector3(x + 0.025f, -0.02f, 0.026f), new Vector3(0.025f, 0.025f, 0.01f), White);
                    Ball(fc, "Shine3", new Vector3(x + 0f, -0.05f, 0.026f), new Vector3(0.012f, 0.012f, 0.01f), White);
                    Ball(fc, "Welling", new Vector3(x, -0.07f, 0.01f), new Vector3(0.12f, 0.025f, 0.02f), tear, emissive: true);
                    Box(fc, "Brow", new Vector3(x, 0.1f, 0f), new Vector3(0.07f, 0.014f, 0.012f), Black, x > 0 ? 20f : -20f);
                }
                Box(fc, "MouthL", new Vector3(-0.014f, -0.12f, -0.008f), new Vector3(0.03f, 0.009f, 0.012f), Black, 30f);
                Box(fc, "MouthR", new Vector3(0.014f, -0.12f, -0.008f), new Vector3(0.03f, 0.009f, 0.012f), Black, -30f);
            } });

            f.Add("snake_eyes", new Face { build = (fc, s) =>
            {
                var gold = new Color(1f, 0.85f, 0.15f);
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    Ball(fc, "Iris", new Vector3(x, 0f, 0f), new Vector3(0.15f, 0.11f, 0.05f), gold, emissive: true);
                    Ball(fc, "Slit", new Vector3(x, 0f, 0.026f), new Vector3(0.022f, 0.1f, 0.01f), Black);
                }
                // forked tongue
                Box(fc, "Tongue", new Vector3(0f, -0.15f, 0.01f), new Vector3(0.014f, 0.07f, 0.01f), new Color(0.85f, 0.1f, 0.2f));
                foreach (float x in new float[] { -1f, 1f })
                    Box(fc, "Fork", new Vector3(0.01f * x, -0.19f, 0.012f), new Vector3(0.01f, 0.03f, 0.01f), new Color(0.85f, 0.1f, 0.2f), 25f * x);
                Box(fc, "Mouth", new Vector3(0f, -0.115f, -0.01f), new Vector3(0.08f, 0.01f, 0.012f), Black);
            } });

            f.Add("gold_tooth", new Face { build = (fc, s) =>
            {
                foreach (float x in new float[] { -0.105f, 0.105f })
                    Eye(fc, new Vector3(x, 0f, 0f), 0.1f, 0.065f, white: false);
                Ball(fc, "Grin", new Vector3(0f, -0.12f, -0.008f), new Vector3(0.16f, 0.05f, 0.02f), new Color(0.25f, 0.05f, 0.08f));
                // Teeth run from x=-0.055 to 0.055 in 0.022 steps. Index 4, at x=0.033, is the
                // gold one, and the glint at x=0.035 is placed over it.
                for (int i = 0; i < 6; i++)
                    Box(fc, "Tooth", new Vector3(-0.055f + i * 0.022f, -0.108f, 0.002f), new Vector3(0.018f, 0.022f, 0.008f), i == 4 ? Gold : White);
                Ball(fc, "Glint", new Vector3(0.035f, -0.1f, 0.01f), 0.014f, new Color(1f, 1f, 0.8f), true);
            } });

            f.Add("pumpkin_face", new Face { build = (fc, s) =>
            {
                var glow = new Color(1f, 0.5f, 0.05f);
                var cut = new Color(0.95f, 0.42f, 0.05f);
                // Each eye stacks four boxes upward, with widths 0.11, 0.08, 0.05 and 0.02, making
                // a triangle that narrows toward the top. The nose uses two boxes narrowing upward
                // in the same way.
                foreach (float x in new float[] { -0.105f, 0.105f })
                    for (int i = 0; i < 4; i++)
                        Box(fc, "Eye", new Vector3(x, -0.035f + i * 0.022f, 0f), new Vector3(0.11f - i * 0.03f, 0.024f, 0.03f), glow, 0f, 0f, true);
                for (int i = 0; i < 2; i++)
                    Box(fc, "Nose", new Vector3(0f, -0.06f + i * 0.016f, -0.01f), new Vector3(0.04f - i * 0.022f, 0.018f, 0.02f), glow, 0f, 0f, true);
                Ball(fc, "Mouth", new Vector3(0f, -0.125f, -0.01f), new Vector3(0.18f, 0.055f, 0.02f), glow, true);
                // The teeth use the darker cut colour, drawn over the glowing mouth oval so they
                // read as uncut flesh.
                foreach (float x in new float[] { -0.045f, 0.045f })
                    Box(fc, "ToothTop", new Vector3(x, -0.105f, -0.002f), new Vector3(0.024f, 0.02f, 0.02f), cut);
                Box(fc, "ToothBottom", new Vector3(0f, -0.145f, -0.002f), new Vector3(0.026f, 0.02f, 0.02f), cut);
            } });

            f.Add("glitch", new Face { build = (fc, s) =>
            {
                var c1 = new Color(0.2f, 1f, 1f);
                var c2 = new Color(1f, 0.2f, 0.9f);
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    // Cyan and magenta copies are offset ±0.012 diagonally behind the black eye,
                    // giving a colour-split edge on opposite corners.
                    Box(fc, "EyeC", new Vector3(x - 0.012f, 0.004f, -0.002f), new Vector3(0.1f, 0.09f, 0.02f), c1, 0f, 0f, true);
                    Box(fc, "EyeM", new Vector3(x + 0.012f, -0.004f, 0f), new Vector3(0.1f, 0.09f, 0.02f), c2, 0f, 0f, true);
                    Box(fc, "Eye", new Vector3(x, 0f, 0.004f), new Vector3(0.085f, 0.075f, 0.02f), Black);
                }
                // random corrupted pixels
                for (int i = 0; i < 9; i++)
                {
                    // The positions and widths come from UnityEngine.Random at build time, so each
                    // build of this face lays out the pixels differently, and nothing here makes
                    // two builds match. The pixels alternate between the two glitch colours by
                    // index parity.
                    var p = new Vector3(UnityEngine.Random.Range(-0.17f, 0.17f), UnityEngine.Random.Range(-0.16f, 0.12f), -0.01f);
                    Box(fc, "Pixel", p, new Vector3(UnityEngine.Random.Range(0.02f, 0.06f), 0.012f, 0.008f), (i % 2 == 0) ? c1 : c2, 0f, 0f, true);
                }
                Box(fc, "Mouth", new Vector3(0f, -0.12f, -0.005f), new Vector3(0.07f, 0.016f, 0.012f), Black);
                Box(fc, "MouthGlitch", new Vector3(0.025f, -0.128f, -0.002f), new Vector3(0.05f, 0.01f, 0.01f), c1, 0f, 0f, true);
            } });

            f.Add("fire_eyes", new Face { build = (fc, s) =>
            {
                var orange = new Color(1f, 0.45f, 0.05f);
                var yel = new Color(1f, 0.9f, 0.3f);
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    Ball(fc, "Flame", new Vector3(x, 0f, 0f), new Vector3(0.14f, 0.11f, 0.04f), orange, true);
                    Ball(fc, "FlameCore", new Vector3(x, -0.005f, 0.02f), new Vector3(0.07f, 0.06f, 0.01f), yel, true);
                    // Three flame licks per eye: the middle one is raised 0.025 and is 0.03
                    // taller. The outer two tilt +20° (i=0) and -20° (i=2).
                    for (int i = 0; i < 3; i++) // flame licks above
                        Box(fc, "Lick", new Vector3(x + (i - 1) * 0.04f, 0.07f + (i == 1 ? 0.025f : 0f), -0.005f), new Vector3(0.03f, 0.06f + (i == 1 ? 0.03f : 0f), 0.015f), orange, (i - 1) * -20f, 0f, true);
                    Box(fc, "Brow", new Vector3(x, 0.07f, 0.03f), new Vector3(0.11f, 0.02f, 0.02f), Black, x > 0 ? 22f : -22f);
                }
                Box(fc, "Grim", new Vector3(0f, -0.12f, -0.01f), new Vector3(0.08f, 0.014f, 0.012f), Black);
            } });

            f.Add("galaxy_eyes", new Face { build = (fc, s) =>
            {
                var nebula = new Color(0.22f, 0.08f, 0.45f);
                foreach (float x in new float[] { -0.105f, 0.105f })
                {
                    Ball(fc, "Eye", new Vector3(x, 0f, 0f), new Vector3(0.2f, 0.14f, 0.05f), nebula);
                    Ball(fc, "Nebula", new Vector3(x + 0.02f, -0.01f, 0.02f), new Vector3(0.09f, 0.06f, 0.01f), new Color(0.85f, 0.3f, 0.9f), true);
                    for (int i = 0; i < 6; i++) // star speckle
                    {
                        // As with the glitch pixels, star positions, sizes and so their look vary
                        // on every build. Even indices are white and odd ones pale blue.
                        var p = new Vector3(x + UnityEngine.Random.Range(-0.07f, 0.07f), UnityEngine.Random.Range(-0.045f, 0.045f), 0.028f);
                        Ball(fc, "Star", p, UnityEngine.Random.Range(0.008f, 0.016f), i % 2 == 0 ? White : new Color(0.6f, 0.9f, 1f), true);
                    }
                }
                Ball(fc, "Smile", new Vector3(0f, -0.115f, -0.008f), new Vector3(0.07f, 0.025f, 0.02f), new Color(0.3f, 0.08f, 0.35f));
            } });
            return f;
        }

        /// <summary>
        /// Builds a new dictionary per call. Add throws on a duplicate id. The extras lambda
        /// receives the body transform t, onto which it adds the cape, chain, medallion, epaulettes
        /// and belt.
        /// </summary>
        static Dictionary<string, Outfit> RewardOutfits()
        {
            var o = new Dictionary<string, Outfit>();
            o.Add("lawn_lord", new Outfit { main = new Color(0.22f, 0.55f, 0.2f), dark = new Color(0.35f, 0.24f, 0.1f), trim = Gold, tex = "damask", tile = 0.3f, tint = new Color(0.32f, 0.72f, 0.28f), extras = (t, h) =>
            {
                var red = new Color(0.78f, 0.1f, 0.08f);
                var green = new Color(0.3f, 0.78f, 0.22f);
                Cape(t, red, 0.8f, "damask", new Vector2(2f, 2f));
                // heavy gold chain of office with a medallion
                const int N = 14;
                for (int i = 0; i < N; i++)
                {
                    // Fourteen links are spaced evenly around a ring of radius 0.14 in x and 0.12
                    // in z, offset 0.02 toward +z. Links with cos(a)>0 (the +z half, where the
                    // medallion sits) are lowered by up to 0.10, so the chain droops there. For
                    // example, i=0 gives (0, 0.35, 0.14), while i=7 gives (0, 0.45, -0.10).
                    float a = (i / (float)N) * Mathf.PI * 2f;
                    Ball(t, "Chain", new Vector3(Mathf.Sin(a) * 0.14f, 0.45f - Mathf.Max(0f, Mathf.Cos(a)) * 0.10f, Mathf.Cos(a) * 0.12f + 0.02f), 0.035f, Gold);
                }
                // The 90° X rotation turns the cylinder to face +z. The four blades at 45°, 135°,
                // 225° and 315° form an X over it, and the gem sits slightly further out at z=0.22
                // so it stays in front.
                Cyl(t, "Medallion", new Vector3(0f, 0.32f, 0.20f), 0.11f, 0.02f, Gold, new Vector3(90, 0, 0));
                for (int i = 0; i < 4; i++)
                    Box(t, "MedalBlade", new Vector3(0f, 0.32f, 0.212f), new Vector3(0.14f, 0.022f, 0.008f), Silver, 45f + i * 90f);
                Ball(t, "MedalGem", new Vector3(0f, 0.32f, 0.22f), 0.035f, red, true);
                // gold epaulettes with green grass tufts
                foreach (float x in new[] { -1f, 1f })
                {
                    Box(t, "Epaulette", new Vector3(0.19f * x, 0.46f, 0f), new Vector3(0.13f, 0.04f, 0.16f), Gold);
                    // Five tufts per shoulder step outward from 0.15 to 0.23 and cycle over three
                    // depths by i%3. Their tilt (i-2)*12° is multiplied by the side, so the two
                    // shoulders mirror each other.
                    for (int i = 0; i < 5; i++)
                        Box(t, "Grass", new Vector3((0.15f + i * 0.02f) * x, 0.50f, -0.05f + (i % 3) * 0.04f), new Vector3(0.015f, 0.08f, 0.012f), green, (i - 2) * 12f * x);
                }
                // belt with a gold buckle
                Box(t, "Belt", new Vector3(0f, 0.03f, 0.012f), new Vector3(0.42f, 0.05f, 0.40f), new Color(0.30f, 0.18f, 0.08f));
                Box(t, "Buckle", new Vector3(0f, 0.03f, 0.205f), new Vector3(0.08f, 0.06f, 0.02f), Gold);
                // Called last, after all the static parts of the outfit have been added to t.
                CosmeticFx.Regalia(t);
            } });
            return o;
        }

        /// <summary>
        /// Depth-first search that returns t itself or the first match in child order, or null if
        /// nothing matches. A name matches if it equals n or starts with n plus a dot, so "Head"
        /// finds "Head" and "Head.001" but not "Headband".
        /// </summary>
        static Transform Find(Transform t, string n)
        {
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            // Testing `if (x)` uses Unity's object truth check, which also treats a destroyed
            // transform as no match.
            foreach (Transform c in t) { var x = Find(c, n); if (x) return x; }
            return null;
        }
    }
}
