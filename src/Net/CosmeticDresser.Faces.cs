using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>
    /// Face decoration library: each face builds its decorations under the face anchor.
    /// </summary>
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// Builds a fresh dictionary on every call, so callers never share Face instances. Keys are
        /// the face ids, matched case-sensitively. Each entry's build gets f, which is handed to
        /// every Ball/Box/Eye/Mouth call, and s, which only "evil_grin" reads.
        /// </summary>
        static Dictionary<string, Face> NewFaces()
        {
            // Entries use index initializers, so a repeated key silently replaces the earlier face
            // instead of throwing as Add would. Keep ids unique.
            return new Dictionary<string, Face>
            {
                // Plain little dots for eyes and a tiny smile.
                ["beady_eyes"] = new Face
                {
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.08f, 0.08f })
                            Ball(f, "Bead", new Vector3(side, 0f, 0f),
                                 new Vector3(0.035f, 0.035f, 0.02f), Black);
                        // Tiny little smile, two tilted bars meeting at the center.
                        Box(f, "SmileL", new Vector3(-0.012f, -0.105f, -0.008f), new Vector3(0.03f, 0.01f, 0.012f), Black, -20f, 0f);
                        Box(f, "SmileR", new Vector3(0.012f, -0.105f, -0.008f), new Vector3(0.03f, 0.01f, 0.012f), Black, 20f, 0f);
                    }
                },

                // Left eye open; right one winks shut. Smiling mouth.
                ["wink"] = new Face
                {
                    build = (f, s) =>
                    {
                        Eye(f, new Vector3(-0.105f, 0f, 0f), 0.1f, 0.065f);
                        // Two bars rolled +25° and -25° form a chevron centred at x 0.105,
                        // mirroring the open eye at -0.105.
                        Box(f, "WinkL", new Vector3(0.085f, 0f, 0.01f),
                            new Vector3(0.05f, 0.016f, 0.015f), Black, zRoll: 25f);
                        Box(f, "WinkR", new Vector3(0.125f, 0f, 0.01f),
                            new Vector3(0.05f, 0.016f, 0.015f), Black, zRoll: -25f);
                        Ball(f, "Smile", new Vector3(0f, -0.115f, -0.008f),
                             new Vector3(0.09f, 0.035f, 0.02f), new Color(0.35f, 0.08f, 0.12f));
                        // Tongue poking out to the right.
                        Ball(f, "Tongue", new Vector3(0.025f, -0.13f, 0f),
                             new Vector3(0.035f, 0.03f, 0.015f), new Color(1f, 0.45f, 0.55f));
                    }
                },

                // Two chunky front teeth, worn over the default face.
                ["buck_teeth"] = new Face
                {
                    hideDefault = false,
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.012f, 0.012f })
                            Box(f, "Tooth", new Vector3(side, -0.13f, -0.012f),
                                new Vector3(0.022f, 0.035f, 0.01f), White);
                        // A few freckles under each eye, 3 a side.
                        for (int i = 0; i < 6; i++)
                        {
                            int row = i % 2;
                            // Worked values, as (x, y): i=0 (-0.10,-0.07), i=1 (-0.125,-0.085),
                            // i=2 (-0.15,-0.07), i=3 (0.10,-0.085), i=4 (0.125,-0.07), i=5
                            // (0.15,-0.085). Row comes from i%2 while the side flips at i=3, so
                            // the right side's high/low pattern is not a mirror of the left's.
                            float side = (i < 3 ? -1f : 1f) * (0.10f + (i % 3) * 0.025f);
                            Ball(f, "Freckle", new Vector3(side, -0.07f - row * 0.015f, -0.02f),
                                 new Vector3(0.012f, 0.012f, 0.008f), new Color(0.55f, 0.35f, 0.15f));
                        }
                    }
                },

                // Wide eyes (white behind so the pupil reads) and a tiny (O) mouth.
                ["shocked"] = new Face
                {
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.105f, 0.105f })
                        {
                            // Across these faces a detail meant to sit on top of another has the
                            // larger z, as here with the pupil at 0.03 over the white at 0.005.
                            // Keep that order when moving pieces.
                            Ball(f, "White", new Vector3(side, 0.01f, 0.005f),
                                 new Vector3(0.14f, 0.15f, 0.05f), White);
                            Ball(f, "Pupil", new Vector3(side, 0.01f, 0.03f),
                                 new Vector3(0.035f, 0.035f, 0.02f), Black);
                            // Raised brow, tilted so the two eyebrows slant apart.
                            Box(f, "Brow", new Vector3(side, 0.1f, 0.01f),
                                new Vector3(0.08f, 0.018f, 0.015f), Black, zRoll: side > 0f ? -12f : 12f);
                        }
                        // Upright o: taller than wide.
                        Ball(f, "OMouth", new Vector3(0f, -0.13f, -0.005f),
                             new Vector3(0.05f, 0.06f, 0.02f), new Color(0.3f, 0.06f, 0.1f));
                    }
                },

                // Round white eyes with the pupils drifted toward the middle,
                // and a tongue lolled out under a grin.
                ["silly"] = new Face
                {
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.1f, 0.1f })
                        {
                            // The pupils sit at side*0.6 = ±0.06, which is 0.04 inward of each
                            // white's centre.
                            Ball(f, "White", new Vector3(side, 0f, 0.005f),
                                 new Vector3(0.12f, 0.12f, 0.05f), White);
                            // Pupils pulled in toward the middle.
                            Ball(f, "Pupil", new Vector3(side * 0.6f, -0.005f, 0.03f),
                                 new Vector3(0.045f, 0.045f, 0.02f), Black);
                        }
                        // A grin with the tongue lolled out under it.
                        Ball(f, "Grin", new Vector3(0f, -0.11f, -0.006f),
                             new Vector3(0.1f, 0.03f, 0.02f), new Color(0.35f, 0.08f, 0.12f));
                        Ball(f, "Tongue", new Vector3(0f, -0.145f, 0.005f),
                             new Vector3(0.05f, 0.06f, 0.02f), new Color(1f, 0.45f, 0.55f));
                    }
                },

                // A tear running down under each eye + a frown.
                ["crying"] = new Face
                {
                    build = (f, s) =>
                    {
                        Color tear = new Color(0.45f, 0.8f, 1f);
                        foreach (float side in new[] { -0.105f, 0.105f })
                        {
                            // The tear and drop are placed at side*1.05 = ±0.11025, just outward
                            // of the eye centre. The drop at y -0.16 caps the streak centred at
                            // -0.09.
                            Eye(f, new Vector3(side, 0.005f, 0f), 0.1f, 0.07f);
                            // A glowing streak under the eye, capped by its own drop.
                            Box(f, "Tear", new Vector3(side * 1.05f, -0.09f, 0f),
                                new Vector3(0.03f, 0.12f, 0.015f), tear, emissive: true);
                            // This uses the float-size form of Ball, unlike the Vector3 sizes
                            // elsewhere.
                            Ball(f, "Drop", new Vector3(side * 1.05f, -0.16f, -0.005f),
                                 0.035f, tear, emissive: true);
                        }
                        // Frown: two tilted bars meeting in a V pointing down.
                        Box(f, "FrownL", new Vector3(-0.022f, -0.125f, -0.01f),
                            new Vector3(0.05f, 0.012f, 0.012f), Black, zRoll: 20f);
                        Box(f, "FrownR", new Vector3(0.022f, -0.125f, -0.01f),
                            new Vector3(0.05f, 0.012f, 0.012f), Black, zRoll: -20f);
                    }
                },

                // X-out eyes (two crossed tilted bars) like a cartoon knockout.
                ["knocked_out"] = new Face
                {
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.1f, 0.1f })
                        {
                            Box(f, "X1", new Vector3(side, 0f, 0.01f),
                                new Vector3(0.1f, 0.022f, 0.015f), Black, zRoll: 45f);
                            // The 0.001 deeper z keeps the two crossed bars' front faces from
                            // coinciding where they overlap.
                            Box(f, "X2", new Vector3(side, 0f, 0.011f),
                                new Vector3(0.1f, 0.022f, 0.015f), Black, zRoll: -45f);
                        }
                        // Tiny (O) mouth — and a star trio above the head,
                        // the classic stunned-cartoon shorthand.
                        Ball(f, "OMouth", new Vector3(0f, -0.12f, -0.008f),
                             new Vector3(0.04f, 0.03f, 0.02f), new Color(0.3f, 0.06f, 0.1f));
                        // The stars land at x -0.14, 0 and 0.14. The middle one is raised 0.03 to
                        // y 0.20, and the 45° roll turns each square into a diamond.
                        for (int i = 0; i < 3; i++)
                        {
                            Box(f, "Star",
                                new Vector3(-0.14f + i * 0.14f, 0.17f + (i == 1 ? 0.03f : 0f), -0.02f),
                                new Vector3(0.03f, 0.03f, 0.01f),
                                new Color(1f, 0.9f, 0.3f), zRoll: 45f, emissive: true);
                        }
                    }
                },

                // A beard and mustache worn over the default face.
                ["lumber_beard"] = new Face
                {
                    hideDefault = false,
                    build = (f, s) =>
                    {
                        Color whisker = new Color(0.45f, 0.25f, 0.1f);
                        // Mustache: two tufts under the nose.
                        foreach (float side in new[] { -0.045f, 0.045f })
                            Ball(f, "Stache", new Vector3(side, -0.095f, 0f),
                                 new Vector3(0.09f, 0.035f, 0.035f), whisker);
                        // Beard: a wide blob sitting under the chin and a narrower one hanging below it.
                        Ball(f, "Beard", new Vector3(0f, -0.17f, -0.03f),
                             new Vector3(0.24f, 0.13f, 0.1f), whisker);
                        // Color * float scales all four channels in Unity. whisker has alpha 1, so
                        // the tip comes out 10% darker with alpha 0.9.
                        Ball(f, "BeardTip", new Vector3(0f, -0.23f, -0.03f),
                             new Vector3(0.14f, 0.09f, 0.08f), whisker * 0.9f);
                        // Chops: short whisker tufts at the cheeks.
                        foreach (float side in new[] { -0.12f, 0.12f })
                            Ball(f, "Chop", new Vector3(side, -0.12f, -0.06f),
                                 new Vector3(0.08f, 0.12f, 0.08f), whisker);
                    }
                },

                // Two little hearts built from spheres + a rotated cube for the point.
                ["heart_eyes"] = new Face
                {
                    build = (f, s) =>
                    {
                        Color heart = new Color(1f, 0.2f, 0.35f);
                        foreach (float side in new[] { -0.1f, 0.1f })
                        {
                            // Two overlapping lobes for the bumped top of each heart.
                            foreach (int lobe in new[] { -1, 1 })
                                Ball(f, "HeartLobe",
                                     new Vector3(side + 0.022f * lobe, 0.015f, 0.01f),
                                     new Vector3(0.055f, 0.055f, 0.03f), heart, emissive: true);
                            // The tip cube is rolled 45° so a corner points down below the two
                            // lobes at y 0.015.
                            Box(f, "HeartTip", new Vector3(side, -0.012f, 0.008f),
                                new Vector3(0.055f, 0.055f, 0.028f), heart, zRoll: 45f, emissive: true);
                        }
                        Ball(f, "Smile", new Vector3(0f, -0.115f, -0.008f),
                             new Vector3(0.08f, 0.03f, 0.02f), new Color(0.35f, 0.08f, 0.12f));
                    }
                },

                // Big black eyes with a white shine + pink blush cheeks.
                ["kawaii"] = new Face
                {
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.105f, 0.105f })
                        {
                            Ball(f, "Eye", new Vector3(side, -0.005f, 0f),
                                 new Vector3(0.13f, 0.15f, 0.05f), Black);
                            // Two highlights: a big dot up-and-outside plus a small one
                            // down-and-inside.
                            Ball(f, "Shine", new Vector3(side - 0.025f, 0.035f, 0.026f),
                                 new Vector3(0.045f, 0.045f, 0.01f), White);
                            // Both shines shift by a fixed offset rather than by side, so both
                            // eyes catch the light from the same direction. The big shine lands at
                            // x -0.13 on the left eye and 0.08 on the right.
                            Ball(f, "Shine2", new Vector3(side + 0.025f, -0.035f, 0.026f),
                                 new Vector3(0.022f, 0.022f, 0.01f), White);
                            // Blush sits low and out from the eye.
                            Ball(f, "Blush", new Vector3(side * 1.35f, -0.07f, -0.01f),
                                 new Vector3(0.06f, 0.03f, 0.02f), new Color(1f, 0.5f, 0.6f), emissive: false);
                        }
                        // Two little tilted bars for the mouth, meeting at the midline.
                        Box(f, "MouthL", new Vector3(-0.01f, -0.11f, -0.008f),
                            new Vector3(0.024f, 0.009f, 0.012f), Black, zRoll: -30f);
                        Box(f, "MouthR", new Vector3(0.01f, -0.11f, -0.008f),
                            new Vector3(0.024f, 0.009f, 0.012f), Black, zRoll: 30f);
                    }
                },

                // Clown paint worn over the default face: a white mouth patch with a red
                // smile, blue diamonds above and below each eye, and red cheeks.
                ["clown_paint"] = new Face
                {
                    hideDefault = false,
                    build = (f, s) =>
                    {
                        Color diamond = new Color(0.2f, 0.45f, 1f);
                        Ball(f, "PaintMouth", new Vector3(0f, -0.115f, -0.018f),
                             new Vector3(0.15f, 0.06f, 0.02f), White);
                        // z -0.01 puts the red smile in front of the white patch at -0.018. The
                        // diamonds below sit at -0.012 and -0.015, and the cheeks at -0.03.
                        Ball(f, "RedSmile", new Vector3(0f, -0.12f, -0.01f),
                             new Vector3(0.12f, 0.03f, 0.02f), new Color(0.9f, 0.1f, 0.15f));
                        foreach (float side in new[] { -0.105f, 0.105f })
                        {
                            Box(f, "DiamondUp", new Vector3(side, 0.085f, -0.012f),
                                new Vector3(0.025f, 0.025f, 0.01f), diamond, zRoll: 45f);
                            Box(f, "DiamondDn", new Vector3(side, -0.07f, -0.015f),
                                new Vector3(0.025f, 0.025f, 0.01f), diamond, zRoll: 45f);
                            Ball(f, "Cheek", new Vector3(side * 1.4f, -0.06f, -0.03f),
                                 new Vector3(0.05f, 0.05f, 0.02f), new Color(1f, 0.3f, 0.35f));
                        }
                    }
                },

                // Square black eyes with a white shine and a blocky pixel-art mouth.
                ["pixel_face"] = new Face
                {
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.1f, 0.1f })
                        {
                            Box(f, "PixelEye", new Vector3(side, 0f, 0f),
                                new Vector3(0.07f, 0.09f, 0.03f), Black);
                            Box(f, "PixelShine", new Vector3(side - 0.015f, 0.022f, 0.016f),
                                new Vector3(0.022f, 0.022f, 0.005f), White);
                        }
                        // Flat mouth with a raised block at each end.
                        Box(f, "PixelMouth", new Vector3(0f, -0.125f, -0.01f),
                            new Vector3(0.06f, 0.022f, 0.015f), Black);
                        // The end blocks sit at ±0.042, raised 0.02 above the flat mouth at y
                        // -0.125, so the corners turn up.
                        foreach (float side in new[] { -0.042f, 0.042f })
                            Box(f, "PixelMouthEnd", new Vector3(side, -0.105f, -0.01f),
                                new Vector3(0.022f, 0.022f, 0.015f), Black);
                    }
                },

                // Heavily lidded, angry eyes with a wide grin full of teeth.
                ["evil_grin"] = new Face
                {
                    build = (f, s) =>
                    {
                        foreach (float side in new[] { -0.105f, 0.105f })
                        {
                            Eye(f, new Vector3(side, -0.01f, 0f), 0.095f, 0.05f);
                            // Heavy lid in the skin colour pressing down over the eye,
                            // angled so it reads as angry/squinting.
                            Box(f, "Lid", new Vector3(side, 0.035f, 0.02f),
                                new Vector3(0.13f, 0.04f, 0.03f), s * 0.85f,
                                zRoll: side > 0f ? 18f : -18f);
                            // Brow and the lid above flip the sign of their roll with side so the
                            // two eyes mirror. Dropping the ternary would tilt both the same way.
                            // The lid colour is s scaled by 0.85, so it follows whatever s the
                            // caller passes.
                            Box(f, "Brow", new Vector3(side, 0.07f, 0.02f),
                                new Vector3(0.11f, 0.022f, 0.02f), Black,
                                zRoll: side > 0f ? 25f : -25f);
                        }
                        Ball(f, "Grin", new Vector3(0f, -0.12f, -0.008f),
                             new Vector3(0.17f, 0.05f, 0.02f), new Color(0.2f, 0.04f, 0.06f));
                        // Teeth are little cubes spread across the grin.
                        for (int i = 0; i < 6; i++)
                        {
                            // Six teeth at -0.06, -0.036, -0.012, 0.012, 0.036, 0.06. That is
                            // symmetric about the midline, and with width 0.016 it leaves 0.008
                            // between teeth. Changing the count needs a new start offset to stay
                            // centred.
                            float side = -0.06f + i * 0.024f;
                            // y -0.11 is above the grin's centre (-0.12), and z 0 puts the teeth
                            // in front of the grin (-0.008).
                            Box(f, "Tooth", new Vector3(side, -0.11f, 0f),
                                new Vector3(0.016f, 0.02f, 0.008f), White, zRoll: 0f);
                        }
                    }
                },

                // Mismatched eyes (one big, one small), a stitched scar and a jagged mouth.
                ["zombie"] = new Face
                {
                    build = (f, s) =>
                    {
                        Color eyeWhite = new Color(0.95f, 0.95f, 0.85f);
                        Ball(f, "WhiteBig", new Vector3(-0.1f, 0.01f, 0.005f),
                             new Vector3(0.13f, 0.13f, 0.05f), eyeWhite);
                        Ball(f, "PupilBig", new Vector3(-0.09f, 0f, 0.03f),
                             new Vector3(0.02f, 0.02f, 0.02f), Black);
                        Ball(f, "WhiteSmall", new Vector3(0.1f, 0f, 0.005f),
                             new Vector3(0.08f, 0.08f, 0.04f), eyeWhite);
                        Ball(f, "PupilSmall", new Vector3(0.11f, -0.01f, 0.025f),
                             new Vector3(0.025f, 0.025f, 0.015f), Black);
                        // Scar across the right cheek, crossed by stitches.
                        Box(f, "Scar", new Vector3(0.13f, -0.07f, -0.02f),
                            new Vector3(0.1f, 0.01f, 0.01f), new Color(0.35f, 0.1f, 0.1f), zRoll: -30f);
                        // Stitch centres step by (+0.023, -0.013): (0.095,-0.05), (0.118,-0.063),
                        // (0.141,-0.076), (0.164,-0.089). That slope is about -29.5°, close to the
                        // scar's -30° roll, and the midpoint (0.1295,-0.0695) sits on the scar
                        // centre (0.13,-0.07). Moving the scar or changing its roll means moving
                        // these too. The jag mouth below uses x = -0.04 + i*0.02, which gives
                        // -0.04..0.04 around the midline.
                        for (int i = 0; i < 4; i++)
                            Box(f, "Stitch", new Vector3(0.095f + i * 0.023f, -0.05f - i * 0.013f, -0.018f),
                                new Vector3(0.008f, 0.03f, 0.01f), Black, zRoll: -30f);
                        // Zig-zag mouth: short bars alternating their tilt.
                        for (int i = 0; i < 5; i++)
                            Box(f, "Jag", new Vector3(-0.04f + i * 0.02f, -0.12f, -0.01f),
                                new Vector3(0.024f, 0.01f, 0.01f), Black, zRoll: i % 2 == 0 ? 35f : -35f);
                    }
                },

                // A glowing green dollar sign over each eye and a grin.
                ["money_eyes"] = new Face
                {
                    build = (f, s) =>
                    {
                        Color green = new Color(0.3f, 1f, 0.35f);
                        foreach (float side in new[] { -0.105f, 0.105f })
                        {
                            Eye(f, new Vector3(side, 0f, 0f), 0.1f, 0.07f);
                            Box(f, "DollarBar", new Vector3(side, 0f, 0.03f),
                                new Vector3(0.008f, 0.1f, 0.006f), green, emissive: true);
                            Box(f, "DollarTop", new Vector3(side, 0.025f, 0.031f),
                                new Vector3(0.05f, 0.012f, 0.006f), green, emissive: true);
                            Box(f, "DollarMid", new Vector3(side, 0f, 0.031f),
                                new Vector3(0.05f, 0.012f, 0.006f), green, zRoll: -25f, emissive: true);
                            Box(f, "DollarBot", new Vector3(side, -0.025f, 0.031f),
                                new Vector3(0.05f, 0.012f, 0.006f), green, emissive: true);
                            // DollarL/DollarR and DollarMid's roll are not flipped by side, so the
                            // glyph reads the same on both eyes. Mirroring them per side would
                            // reverse the S on one eye.
                            Box(f, "DollarL", new Vector3(side - 0.02f, 0.013f, 0.031f),
                                new Vector3(0.012f, 0.03f, 0.006f), green, emissive: true);
                            Box(f, "DollarR", new Vector3(side + 0.02f, -0.013f, 0.031f),
                                new Vector3(0.012f, 0.03f, 0.006f), green, emissive: true);
                        }
                        Ball(f, "Grin", new Vector3(0f, -0.115f, -0.008f),
                             new Vector3(0.1f, 0.035f, 0.02f), new Color(0.35f, 0.08f, 0.12f));
                    }
                },

                // Spider face: a pair of glowing eyes, six smaller ones above them,
                // two fangs and a small mouth.
                ["spider_eyes"] = new Face
                {
                    build = (f, s) =>
                    {
                        Color white = new Color(1f, 1f, 1f);
                        // Main pair of eyes.
                        Eye(f, new Vector3(-0.06f, 0f, 0.01f), 0.055f, 0.055f, true);
                        Eye(f, new Vector3(0.06f, 0f, 0.01f), 0.055f, 0.055f, true);
                        // Spider's own extra pairs of high eyes, up on the "forehead."
                        foreach (Vector3 eyeAt in new[] {
                            new Vector3(-0.15f, 0.02f, -0.03f), new Vector3(0.15f, 0.02f, -0.03f),
                            new Vector3(-0.1f, 0.08f, -0.01f), new Vector3(0.1f, 0.08f, -0.01f),
                            new Vector3(-0.035f, 0.1f, 0f), new Vector3(0.035f, 0.1f, 0f) })
                        {
                            Eye(f, eyeAt, 0.028f, 0.028f, true);
                        }
                        // Two little white fangs, plus a narrow mouth.
                        foreach (float side in new[] { -0.02f, 0.02f })
                            Box(f, "Fang", new Vector3(side, -0.13f, -0.01f),
                                new Vector3(0.014f, 0.035f, 0.01f), white, zRoll: side > 0f ? -10f : 10f);
                        Mouth(f, w: 0.06f);
                    }
                },

                // Glowing red eyes with rays shooting out of them.
                ["laser_eyes"] = new Face
                {
                    build = (f, s) =>
                    {
                        Color red = new Color(1f, 0.15f, 0.1f);
                        // Each eye gets four rays, centred 0.1 out from the eye along 45°, 135°,
                        // 225° and 315°. For i=0 the offset is (0.0707, 0.0707). The same angle
                        // goes to zRoll so the 0.05-long bar can lie along its radius. Change the
                        // angle formula in both places together.
                        foreach (float side in new[] { -0.105f, 0.105f })
                        {
                            Ball(f, "LaserEye", new Vector3(side, 0f, 0f), new Vector3(0.18f, 0.12f, 0.05f), red, emissive: true);
                            Ball(f, "LaserCore", new Vector3(side, 0f, 0.022f), new Vector3(0.08f, 0.05f, 0.01f), new Color(1f, 0.9f, 0.8f), emissive: true);
                            // Little "laser" beams shooting outward, not ending at the eye's edge.
                            for (int i = 0; i < 4; i++)
                                Box(f, "Ray", new Vector3(side, 0f, 0f) + Quaternion.Euler(0f, 0f, 45f + i * 90f) * new Vector3(0.1f, 0f, 0f),
                                    new Vector3(0.05f, 0.01f, 0.01f), red, zRoll: 45f + i * 90f, emissive: true);
                        }
                        // Smaller flat frown for a more severe mouth.
                        Box(f, "Grim", new Vector3(0f, -0.12f, -0.01f), new Vector3(0.07f, 0.012f, 0.012f), Black);
                    }
                },
            };
        }
    }
}
