/*
 * Builds the table of named outfits that CosmeticDresser draws on. Each entry pairs a palette
 * (main, dark, trim, sometimes tint) and a texture name with a tiling value, plus an extras
 * callback that adds decorative pieces through the shared Box, Ball, Cyl and related helpers.
 * Nothing is built until something invokes extras with its two arguments. Every Ball, Box or Cyl
 * placed on the result of On(...) sits behind an if test on that result. Mirrored pairs use a loop
 * variable s that takes only -1 and 1, flipping x offsets and angle signs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;
using Random = UnityEngine.Random;

namespace AlienGame.Net
{
    public static partial class CosmeticDresser
    {
        /// <summary>
        /// Expression-bodied, so every call builds a new dictionary and new lambdas, and changing
        /// one returned table leaves later ones untouched. Keys use the indexer initializer, so a
        /// repeated key would replace the earlier entry instead of throwing. The default string
        /// comparer is ordinal and case-sensitive, so "Karate" would not find "karate".
        /// </summary>
        static Dictionary<string, Outfit> NewOutfits() => new Dictionary<string, Outfit>
        {
            ["strong_man_gi"] = new Outfit { main = new Color(1f, .5f, .1f), dark = new Color(.12f, .22f, .62f), trim = new Color(.14f, .26f, .7f), tex = "fabric", tile = .2f, tint = new Color(1, .52f, .12f), extras = (t, h) => {
                // This equals the entry's dark colour exactly, so the accents match the outfit's
                // dark tone.
                var navy = new Color(.12f, .22f, .62f);
                Box(t, "Undershirt",  new Vector3(0, .3f, .172f), new Vector3(.11f, .2f, .02f), navy, 0, -8);
                // With s = -1 the lapel sits at x -.06 with first angle +28, and with s = 1 at x
                // .06 with -28, so the pair mirror each other.
                for (int s = -1; s <= 1; s += 2) Box(t, "Lapel", new Vector3(.06f*s, .32f, .18f), new Vector3(.05f, .3f, .02f), new Color(1, .55f, .15f), -28f*s, -8);
                // A .41 by .39 footprint recurs in most belts and bands in this table, so resizing
                // the body means editing them together.
                Box(t, "Belt",        new Vector3(0, .06f, .012f), new Vector3(.41f, .06f, .39f), navy);
                // The knot's z of .222 lies past .207, which is the belt's centre z .012 plus half
                // of its .39 third size component.
                Ball(t, "Knot",       new Vector3(0, .06f, .222f), .055f, navy);
                // The tails hang below the knot at x ±.035 and tilt ±12 in opposite directions.
                for (int s = -1; s <= 1; s += 2) Box(t, "BeltTail", new Vector3(.035f*s, -.035f, .222f), new Vector3(.035f, .16f, .015f), navy, 12f*s);
                // Patch and Glyph share x, y and the 80-degree rotation. The glyph sits .008
                // further forward with half the radius, so it shows on top of the patch.
                Cyl(t, "Patch",  new Vector3(-.11f, .33f, .172f), .07f, .012f, White, new Vector3(80, 0, 0));
                Cyl(t, "Glyph",  new Vector3(-.11f, .33f, .18f), .035f, .008f, Black, new Vector3(80, 0, 0));
            }},
            ["strong_man_gi_blue"] = new Outfit { main = new Color(.12f, .24f, .66f), dark = new Color(1, .5f, .1f), trim = new Color(1, .55f, .12f), tex = "fabric", tile = .2f, tint = new Color(.14f, .26f, .72f), extras = (t, h) => {
                // This is the same orange as strong_man_gi's main colour. This entry is its
                // colour-swapped twin, with positions and sizes matching piece for piece, so
                // geometry edits usually belong in both.
                var orange = new Color(1, .5f, .1f);
                Box(t, "Undershirt",  new Vector3(0, .3f, .172f), new Vector3(.11f, .2f, .02f), orange, 0, -8);
                // The lapel colour is close to this entry's main and tint but is a distinct value.
                for (int s = -1; s <= 1; s += 2) Box(t, "Lapel", new Vector3(.06f*s, .32f, .18f), new Vector3(.05f, .3f, .02f), new Color(.16f, .28f, .72f), -28f*s, -8);
                Box(t, "Belt",        new Vector3(0, .06f, .012f), new Vector3(.41f, .06f, .39f), orange);
                Ball(t, "Knot",       new Vector3(0, .06f, .222f), .055f, orange);
                for (int s = -1; s <= 1; s += 2) Box(t, "BeltTail", new Vector3(.035f*s, -.035f, .222f), new Vector3(.035f, .16f, .015f), orange, 12f*s);
                Cyl(t, "Patch",  new Vector3(-.11f, .33f, .172f), .07f, .012f, White, new Vector3(80, 0, 0));
                Cyl(t, "Glyph",  new Vector3(-.11f, .33f, .18f), .035f, .008f, Black, new Vector3(80, 0, 0));
            }},
            ["karate"] = new Outfit { main = White, dark = new Color(.92f, .9f, .86f), trim = Black, tex = "fabric", tile = .2f, tint = new Color(.98f, .98f, .97f), extras = (t, h) => {
                // The karate lapels sit slightly closer in (x ±.05) and higher than the gi's (x
                // ±.06).
                for (int s = -1; s <= 1; s += 2) Box(t, "Lapel", new Vector3(.05f*s, .33f, .178f), new Vector3(.05f, .3f, .02f), new Color(.88f, .88f, .9f), -28f*s, -8);
                // This belt is .055 tall, against .06 on the gi entries.
                Box(t, "Belt",        new Vector3(0, .06f, .012f), new Vector3(.41f, .055f, .39f), Black);
                Ball(t, "Knot",       new Vector3(0, .06f, .222f), .055f, Black);
                // The tails are narrower apart (±.03) and shorter (.15) than the gi's.
                for (int s = -1; s <= 1; s += 2) Box(t, "BeltTail", new Vector3(.03f*s, -.03f, .222f), new Vector3(.035f, .15f, .015f), Black, 12f*s);
                // This uses the gi patch's spot and rotation but a smaller .06 radius and no glyph
                // on top.
                Cyl(t, "Emblem", new Vector3(-.11f, .33f, .172f), .06f, .012f, Red, new Vector3(80, 0, 0));
            }},
            ["sailor"] = new Outfit { main = White, dark = Navy, trim = White, tex = "breton", tile = .3f, extras = (t, h) => {
                // The collar is placed behind the body at z -.135 with a -12 second angle.
                Box(t, "SailorCollar", new Vector3(0, .4f, -.135f), new Vector3(.34f, .2f, .02f), Navy, 0, -12);
                // Two stripes at y .33 and .35 sit at z -.15, just past the collar's back face
                // (-.135 minus half of .02). They share the collar's -12 tilt.
                foreach (float y in new[] { .33f, .35f }) Box(t, "CollarStripe", new Vector3(0, y, -.15f), new Vector3(.3f, .01f, .01f), White, 0, -12);
                // The front V pieces mirror at x ±.065 with angles ±32 and a shared -18.
                for (int s = -1; s <= 1; s += 2) Box(t, "CollarV", new Vector3(.065f*s, .41f, .16f), new Vector3(.05f, .16f, .02f), Navy, 32f*s, -18);
                // The square kerchief is turned 45 degrees. Its knot sits above it at y .39.
                Box(t, "Kerchief", new Vector3(0, .33f, .19f), new Vector3(.08f, .08f, .02f), Red, 45, -6);
                Ball(t, "KerchiefKnot", new Vector3(0, .39f, .18f), .045f, Red);
            }},
            ["farmer"] = new Outfit { main = new Color(.9f, .3f, .3f), dark = new Color(.4f, .25f, .12f), trim = new Color(1, .85f, .3f), tex = "gingham", tile = .25f, extras = (t, h) => {
                // Each denim piece is made by Box and handed straight to Fabric with "denim", 1.5
                // and Color.white, so Box must return the object it creates.
                var denim = new Color(.25f, .38f, .62f);
                Fabric(Box(t, "Bib", new Vector3(0, .17f, .192f), new Vector3(.27f, .28f, .03f), denim), "denim", 1.5f, Color.white);
                Fabric(Box(t, "Waist", new Vector3(0, .02f, .012f), new Vector3(.41f, .13f, .39f), denim), "denim", 1.5f, Color.white);
                // Unity's Color times float scales all four channels, so denim * .8f gives (.2,
                // .304, .496) with alpha .8, not 1.
                Box(t, "BibPocket", new Vector3(0, .18f, .21f), new Vector3(.12f, .09f, .01f), denim * .8f);
                // Each side gets a front strap, a back strap and a button.
                for (int s = -1; s <= 1; s += 2) {
                    // The front strap and the button share x ±.09. The button's z of .212 puts it
                    // ahead of the strap's .172.
                    Fabric(Box(t, "Strap", new Vector3(.09f*s, .37f, .172f), new Vector3(.045f, .22f, .02f), denim, 0, -10), "denim", 1.5f, Color.white);
                    // Back straps sit closer in at x ±.07 and lean by -12*s on the first angle
                    // rather than the second.
                    Fabric(Box(t, "StrapBack", new Vector3(.07f*s, .3f, -.158f), new Vector3(.045f, .36f, .02f), denim, -12f*s, 0), "denim", 1.5f, Color.white);
                    Ball(t, "Button", new Vector3(.09f*s, .29f, .212f), .028f, Gold);
                }
                // The only unmirrored farmer piece; -.0f is zero.
                Box(t, "Hanky", new Vector3(.17f, -.0f, .13f), new Vector3(.06f, .08f, .01f), Red);
            }},
            ["cozy_sweater"] = new Outfit { main = new Color(.9f, .82f, .65f), dark = new Color(.45f, .3f, .2f), trim = new Color(.85f, .3f, .3f), tex = "knit_cable", tile = .35f, tint = new Color(.92f, .84f, .66f), extras = (t, h) => {
                // knit equals this entry's tint exactly.
                var knit = new Color(.92f, .84f, .66f);
                // The turtleneck cylinder at y .5 gets the knit_cable texture at tiling 1, while
                // the body uses .35.
                Fabric(Cyl(t, "Turtleneck", new Vector3(0, .5f, 0), .2f, .1f, knit), "knit_cable", 1f, knit);
                // Two red balls at x ±.016 form the top of a heart. The 45-degree box below them
                // at y .295 forms the point.
                for (int s = -1; s <= 1; s += 2) Ball(t, "Heart", new Vector3(.016f*s, .31f, .183f), .038f, new Color(.85f, .2f, .25f));
                Box(t, "HeartTip", new Vector3(0, .295f, .18f), new Vector3(.036f, .036f, .02f), new Color(.85f, .2f, .25f), 45, 0);
                // The hem uses the full-body footprint at y 0 with a finer .6 knit tiling.
                Fabric(Box(t, "Hem", new Vector3(0, 0, .012f), new Vector3(.41f, .06f, .39f), new Color(.85f, .76f, .6f)), "knit_cable", .6f, new Color(.85f, .76f, .6f));
            }},
            ["lifeguard"] = new Outfit { main = new Color(.9f, .12f, .12f), dark = new Color(1, .85f, .2f), trim = White, tex = "fabric", tile = .2f, tint = new Color(.92f, .13f, .13f), extras = (t, h) => {
                // CrossH (.1 by .03) and CrossV (.03 by .1) share one centre, forming a plus sign.
                Box(t, "CrossH", new Vector3(.08f, .32f, .178f), new Vector3(.1f, .03f, .02f), White);
                Box(t, "CrossV", new Vector3(.08f, .32f, .178f), new Vector3(.03f, .1f, .02f), White);
                // The front strap leans -40 and the back strap +40, with the same size and x.
                Box(t, "Strap", new Vector3(-.02f, .25f, .19f), new Vector3(.04f, .56f, .02f), Black, -40);
                Box(t, "StrapBack", new Vector3(-.02f, .25f, -.16f), new Vector3(.04f, .56f, .02f), Black, 40);
                // The can sits behind at z -.22 with the same 40 angle as the back strap.
                Box(t, "RescueCan", new Vector3(0, .2f, -.22f), new Vector3(.12f, .42f, .08f), new Color(1, .5f, .1f), 40);
                // The stripe is .124 wide against the can's .12, and its z of -.262 is just past
                // the can's back face at -.26.
                Box(t, "CanStripe",  new Vector3(0, .2f, -.262f), new Vector3(.124f, .04f, .01f), White, 40);
                // A 90-degree turn about z lays the whistle cylinder sideways.
                Cyl(t, "Whistle", new Vector3(-.08f, .38f, .19f), .03f, .06f, Silver, new Vector3(0, 0, 90));
            }},
            ["hockey"] = new Outfit { main = Red, dark = Black, trim = White, tex = "hockey_stripes", tile = .7f, extras = (t, h) => {
                // This Ball overload takes a Vector3 size, giving flattened ovoid pads rather than
                // spheres.
                for (int s = -1; s <= 1; s += 2) Ball(t, "ShoulderPad", new Vector3(.2f*s, .45f, 0), new Vector3(.22f, .13f, .26f), new Color(.8f, .08f, .15f));
                Box(t, "Laces", new Vector3(0, .44f, .15f), new Vector3(.07f, .07f, .02f), White, 0, -25);
                // Digits 4 and 2 sit .12 apart on the back at z -.165, each .15 in size.
                Digit(t, 4, new Vector3(-.06f, .27f, -.165f), .15f, White);
                Digit(t, 2, new Vector3(.06f, .27f, -.165f), .15f, White);
                // The crest disc tilts 85 degrees. The star is a small square turned 45 degrees,
                // .007 in front of it.
                Cyl(t, "Crest", new Vector3(0, .3f, .185f), .1f, .012f, Navy, new Vector3(85, 0, 0));
                Box(t, "CrestStar", new Vector3(0, .3f, .192f), new Vector3(.045f, .045f, .01f), White, 45);
            }},
            ["dalmatian"] = new Outfit { main = White, dark = Black, trim = Red, tex = "dalmatian", tile = .45f, extras = (t, h) => {
                // The collar is a thin cylinder (height .04) around the neck at y .49.
                Cyl(t, "DogCollar", new Vector3(0, .49f, .01f), .2f, .04f, Red);
                Cyl(t, "DogTag", new Vector3(0, .43f, .125f), .055f, .01f, Gold, new Vector3(75, 0, 0));
                // The result of On(h) is used as the parent for the tail pieces.
                var neck = On(h);
                // Tail receives neck before the if test below.
                Tail(neck, new Vector3(0, .02f, -.16f), new Vector3(0, .6f, -1), 5, .05f, .035f, White, White, new Vector3(0, .25f, 0), .06f);
                // The tail tip is added only when neck tests true.
                if (neck) Ball(neck, "TailTip", new Vector3(0, .25f, -.33f), .04f, Black);
            }},
            ["candy_cane"] = new Outfit { main = White, dark = Red, trim = new Color(.2f, .7f, .3f), tex = "candy_cane", tile = .35f, extras = (t, h) => {
                // Three mints stack at y .36, .26, .16. The third (i == 2) is pushed .01 further
                // forward.
                for (int i = 0; i < 3; i++) {
                    float y = .36f - i * .1f;
                    Cyl(t, "Mint", new Vector3(0, y, .19f + (i == 2 ? .01f : 0)), .06f, .015f, White, new Vector3(80, 0, 0));
                    // Swirls turn 45, 75 and 105 degrees, each .009 in front of its mint.
                    Box(t, "MintSwirl", new Vector3(0, y, .199f + (i == 2 ? .01f : 0)), new Vector3(.05f, .012f, .004f), Red, 45 + i * 30);
                }
                // The bowtie uses the same green as this entry's trim.
                Bowtie(t, new Color(.2f, .7f, .3f));
            }},
            ["watermelon"] = new Outfit { main = new Color(1, .3f, .38f), dark = new Color(.15f, .55f, .2f), trim = new Color(.4f, .85f, .3f), tex = "watermelon", tile = .35f, extras = (t, h) => {
                // wm equals this entry's dark colour.
                var wm = new Color(.15f, .55f, .2f);
                // Two stacked rings per band: a pale one and a green one, slightly wider and
                // offset. At the waist the green sits .05 lower (r .43 at y -.03 against .42 at
                // .02). At the neck it sits .03 higher (r .23 at .5 against .22 at .47).
                Cyl(t, "RindWhite", new Vector3(0, .02f, .012f), .42f, .06f, new Color(.88f, .97f, .78f));
                Cyl(t, "Rind", new Vector3(0, -.03f, .012f), .43f, .05f, wm);
                Cyl(t, "NeckWhite", new Vector3(0, .47f, 0), .22f, .04f, new Color(.88f, .97f, .78f));
                Cyl(t, "NeckRind", new Vector3(0, .5f, 0), .23f, .03f, wm);
            }},
            ["strawberry"] = new Outfit { main = Red, dark = new Color(.2f, .55f, .2f), trim = new Color(.3f, .8f, .3f), tex = "strawberry", tile = .3f, extras = (t, h) => {
                var leaf = new Color(.25f, .65f, .25f);
                // Eight leaves at a = 0, 45 … 315 degrees. Euler(0, a, 0) swings (0, .47, .15)
                // around the vertical axis, so each leaf sits .15 out at height .47. Rot then
                // applies -25 and the same a, so each leaf's turn follows its place in the ring.
                for (int i = 0; i < 8; i++) { float a = i / 8f * 360f; Rot(Ball(t, "Leaf", Quaternion.Euler(0, a, 0) * new Vector3(0, .47f, .15f), new Vector3(.09f, .025f, .16f), leaf), new Vector3(-25, a, 0)); }
                // The stem cylinder sits centred at y .5 inside the leaf ring.
                Cyl(t, "Stem", new Vector3(0, .5f, 0), .19f, .04f, new Color(.2f, .5f, .2f));
            }},
            ["banana"] = new Outfit { main = new Color(1, .85f, .25f), dark = new Color(.45f, .3f, .1f), trim = new Color(1, .95f, .5f), tex = "banana", tile = .5f, extras = (t, h) => {
                var skin = new Color(1, .88f, .3f);
                var white = new Color(1, .96f, .75f);
                // Four peels at a = 45, 135, 225, 315 lie on the diagonals, not on the axes.
                for (int i = 0; i < 4; i++) {
                    float a = 45 + i * 90f;
                    Rot(Box(t, "Peel", Quaternion.Euler(0, a, 0) * new Vector3(0, .36f, .2f), new Vector3(.13f, .3f, .02f), skin), new Vector3(-28, a, 0));
                    // The inner peel is smaller and .012 closer to the axis (.188 against .2),
                    // with the same rotation, so it lines the outer peel.
                    Rot(Box(t, "PeelInner", Quaternion.Euler(0, a, 0) * new Vector3(0, .36f, .188f), new Vector3(.11f, .27f, .01f), white), new Vector3(-28, a, 0));
                }
                // The brown tip is added only when On(h) tests true.
                var hand = On(h);
                if (hand) Ball(hand, "Tip", new Vector3(0, -.06f, 0), new Vector3(.1f, .06f, .1f), new Color(.35f, .22f, .08f));
            }},
            ["zebra"] = new Outfit { main = White, dark = Black, trim = White, tex = "zebra", tile = .5f, extras = (t, h) => {
                // u = i/7 runs 0 to 1. y goes from .58 down to .12, and z = -.17 - .04*sin(u*π)
                // bulges back most mid-row: at i = 3, u ≈ .43 gives z ≈ -.209. Even i are black,
                // so the top tuft is black and the last (i = 7) white.
                for (int i = 0; i < 8; i++) { float u = i / 7f; Box(t, "Mane", new Vector3(0, Mathf.Lerp(.58f, .12f, u), -.17f - .04f * Mathf.Sin(u * Mathf.PI)), new Vector3(.03f, .07f, .07f), i % 2 == 0 ? Black : White); }
                var tail = On(h);
                // The tail direction (0, -.4, -1) angles downward, unlike the dalmatian's upward
                // .6.
                Tail(tail, new Vector3(0, .02f, -.16f), new Vector3(0, -.4f, -1), 4, .035f, .03f, White, White, new Vector3(0, -.3f, 0), .06f);
                if (tail) Ball(tail, "TailTuft", new Vector3(0, -.12f, -.3f), new Vector3(.06f, .1f, .06f), Black);
            }},
            ["giraffe"] = new Outfit { main = new Color(.95f, .85f, .6f), dark = new Color(.4f, .25f, .12f), trim = new Color(.9f, .5f, .15f), tex = "giraffe", tile = .5f, extras = (t, h) => {
                // body equals this entry's main, so the tail blends with the torso.
                var body = new Color(.95f, .85f, .6f);
                // The same arc as the zebra mane, with range .6 to .15, slightly thinner pieces
                // and one brown colour.
                for (int i = 0; i < 8; i++) { float u = i / 7f; Box(t, "Mane", new Vector3(0, Mathf.Lerp(.6f, .15f, u), -.17f - .04f * Mathf.Sin(u * Mathf.PI)), new Vector3(.03f, .065f, .06f), new Color(.55f, .3f, .12f)); }
                var tail = On(h);
                Tail(tail, new Vector3(0, .02f, -.16f), new Vector3(0, -.4f, -1), 4, .03f, .025f, body, body, new Vector3(0, -.3f, 0), .06f);
                if (tail) Ball(tail, "TailTuft", new Vector3(0, -.12f, -.3f), new Vector3(.05f, .09f, .05f), new Color(.3f, .18f, .08f));
            }},
            ["penguin"] = new Outfit { main = new Color(.1f, .1f, .13f), dark = new Color(1, .55f, .1f), trim = White, tex = "fabric", tile = .2f, tint = new Color(.12f, .12f, .15f), extras = (t, h) => {
                // A large white ellipsoid across the front forms the belly.
                Ball(t, "Belly", new Vector3(0, .18f, .115f), new Vector3(.3f, .52f, .17f), White);
                Ball(t, "Bib", new Vector3(0, .42f, .12f), new Vector3(.2f, .07f, .07f), new Color(1, .8f, .3f));
                var hand = On(h);
                // The tail box is tilted 30 degrees about x and added only when On(h) tests true.
                if (hand) Rot(Box(hand, "PenguinTail", new Vector3(0, -.02f, -.17f), new Vector3(.15f, .04f, .1f), new Color(.1f, .1f, .13f)), new Vector3(30, 0, 0));
            }},
            ["gingerbread"] = new Outfit { main = new Color(.65f, .38f, .17f), dark = new Color(.45f, .25f, .1f), trim = White, tex = "gingerbread", tile = .4f, extras = (t, h) => {
                var dot = new Color[] { new Color(.9f, .15f, .2f), new Color(.2f, .75f, .3f), new Color(1, .85f, .2f) };
                // Gumdrops at y .36, .26, .16 take red, green, yellow from dot. The third moves
                // .012 forward.
                for (int i = 0; i < 3; i++) Ball(t, "Gumdrop", new Vector3(0, .36f - i * .1f, .192f + (i == 2 ? .012f : 0)), .05f, dot[i]);
                // x = -.16 + .04*i spans -.16 to .16 over nine steps. z = .205 - |x|*.3 gives .205
                // at the centre and .157 at the ends, curving the row. Angles alternate ±40 into a
                // zigzag. The top row narrows x by .7 and adds a -30 angle.
                for (int i = 0; i < 9; i++) { float x = -.16f + i * .04f; Box(t, "Icing", new Vector3(x, 0, .205f - Mathf.Abs(x) * .3f), new Vector3(.05f, .012f, .012f), White, i % 2 == 0 ? 40 : -40); Box(t, "IcingTop", new Vector3(x * .7f, .46f, .12f - Mathf.Abs(x) * .2f), new Vector3(.04f, .01f, .01f), White, i % 2 == 0 ? 40 : -40, -30); }
            }},
            ["bee"] = new Outfit { main = new Color(1, .8f, .1f), dark = Black, trim = new Color(1, .85f, .2f), tex = "bee_stripes", tile = .4f, extras = (t, h) => {
                var wing = new Color(.85f, .95f, 1f);
                // Per side, the upper wing (±.14, .4) turns (0, ∓25, ∓30). The lower wing (±.12,
                // .2) keeps the ∓25 but flips its last angle to ±35, so the two spread apart.
                for (int s = -1; s <= 1; s += 2) { Rot(Ball(t, "Wing", new Vector3(.14f*s, .4f, -.21f), new Vector3(.24f, .34f, .02f), wing), new Vector3(0, -25f*s, -30f*s)); Rot(Ball(t, "WingLow", new Vector3(.12f*s, .2f, -.2f), new Vector3(.16f, .2f, .02f), wing), new Vector3(0, -25f*s, 35f*s)); }
                // Collar is called with 12, .13, .48, .06, the main yellow and a lighter yellow,
                // and .04.
                Collar(t, 12, .13f, .48f, .06f, new Color(1, .8f, .1f), new Color(1, .88f, .3f), .04f);
                var hand = On(h);
                // The stinger is an elongated black ball tilted 25 degrees, added only when On(h)
                // tests true.
                if (hand) Rot(Ball(hand, "Stinger", new Vector3(0, -.04f, -.2f), new Vector3(.05f, .05f, .14f), Black), new Vector3(25, 0, 0));
            }},
            ["mall_cop"] = new Outfit { main = new Color(.55f, .68f, .88f), dark = Black, trim = Gold, tex = "fabric", tile = .2f, tint = new Color(.56f, .7f, .9f), extras = (t, h) => {
                Box(t, "Tie", new Vector3(0, .3f, .19f), new Vector3(.045f, .26f, .015f), Navy);
                // The knot sits at the top of the tie (y .44) and is tilted -25 on its second
                // angle.
                Box(t, "TieKnot", new Vector3(0, .44f, .155f), new Vector3(.05f, .04f, .03f), Navy, 0, -25);
                Box(t, "Badge", new Vector3(-.1f, .34f, .178f), new Vector3(.06f, .07f, .012f), Gold);
                // A square turned 45 degrees under the badge (y .305 against .34) gives the badge
                // a pointed bottom.
                Box(t, "BadgeTip", new Vector3(-.1f, .305f, .178f), new Vector3(.042f, .042f, .012f), Gold, 45);
                Box(t, "NameTag", new Vector3(.1f, .34f, .176f), new Vector3(.08f, .025f, .01f), Navy);
                Box(t, "Radio", new Vector3(.11f, .24f, .19f), new Vector3(.06f, .09f, .04f), Black);
                // The antenna sits at x .125, above the radio at .11, as a thin .012 cylinder.
                Cyl(t, "Antenna", new Vector3(.125f, .32f, .19f), .012f, .08f, Black);
                // Epaulettes at x ±.18 tilt ∓14.
                for (int s = -1; s <= 1; s += 2) Box(t, "Epaulette", new Vector3(.18f*s, .49f, 0), new Vector3(.12f, .02f, .08f), Navy, -14f*s);
                Box(t, "Belt", new Vector3(0, .02f, .012f), new Vector3(.41f, .06f, .39f), Black);
                Box(t, "Buckle", new Vector3(0, .02f, .225f), new Vector3(.07f, .05f, .02f), Silver);
                // Pouches mirror at x ±.17 on the belt line.
                for (int s = -1; s <= 1; s += 2) Box(t, "Pouch", new Vector3(.17f*s, 0, .15f), new Vector3(.06f, .08f, .05f), Black);
                // The flashlight hangs on the left side only, at x -.22.
                Cyl(t, "Flashlight", new Vector3(-.22f, -.04f, 0), .04f, .16f, Black);
            }},
            ["kilt"] = new Outfit { main = new Color(.95f, .93f, .88f), dark = new Color(.15f, .15f, .18f), trim = new Color(.2f, .55f, .3f), tex = "fabric", tile = .2f, tint = new Color(.96f, .94f, .88f), extras = (t, h) => {
                // The sash crosses the front at -35 and the back at +35. Box's colour and Fabric's
                // colour are both Color.white, with tartan at tiling .5.
                Fabric(Box(t, "Sash", new Vector3(-.02f, .27f, .188f), new Vector3(.08f, .52f, .02f), Color.white, -35), "tartan", .5f, Color.white);
                Fabric(Box(t, "SashBack", new Vector3(-.02f, .27f, -.158f), new Vector3(.08f, .52f, .02f), Color.white, 35), "tartan", .5f, Color.white);
                Ball(t, "Brooch", new Vector3(-.13f, .43f, .15f), .05f, Silver);
                // The gem sits .025 in front of the brooch. It passes true as the extra trailing
                // argument, like other glowing pieces here.
                Ball(t, "BroochGem", new Vector3(-.13f, .43f, .175f), .025f, new Color(.5f, .2f, .8f), true);
                // The kilt, sporran and belt go on On(h), and only when it tests true.
                var lap = On(h);
                if (lap) {
                    // The kilt is a wide cylinder (radius .45, height .3) hung at y -.09, with the
                    // same tartan settings as the sash.
                    Fabric(Cyl(lap, "Kilt", new Vector3(0, -.09f, 0), .45f, .3f, Color.white), "tartan", .5f, Color.white);
                    Box(lap, "Sporran", new Vector3(0, -.08f, .235f), new Vector3(.1f, .11f, .04f), Leather);
                    Ball(lap, "SporranFur", new Vector3(0, -.06f, .255f), new Vector3(.08f, .06f, .03f), White);
                    Box(lap, "KiltBelt", new Vector3(0, .04f, 0), new Vector3(.44f, .04f, .37f), Leather);
                }
            }},
            ["tiger"] = new Outfit { main = new Color(.95f, .55f, .15f), dark = new Color(.12f, .08f, .05f), trim = new Color(1, .6f, .15f), tex = "tiger", tile = .45f, extras = (t, h) => {
                // A pale ellipsoid across the chest forms the chest fur.
                Ball(t, "ChestFur", new Vector3(0, .2f, .12f), new Vector3(.22f, .38f, .13f), new Color(.98f, .94f, .85f));
                // Tail gets On(h) directly, with no if test, and takes both main and dark colours,
                // unlike the single-colour tails elsewhere.
                Tail(On(h), new Vector3(0, .02f, -.16f), new Vector3(0, -.6f, -1), 9, .055f, .04f, new Color(.95f, .55f, .15f), new Color(.12f, .08f, .05f), new Vector3(0, .22f, 0), .05f);
            }},
            ["rainbow"] = new Outfit { main = White, dark = White, trim = new Color(1, .9f, .3f), tex = "rainbow", tile = .6f, extras = (t, h) => {
                // Per side, three white balls of radius .13, .1, .1 cluster on the shoulder as
                // clouds.
                for (int s = -1; s <= 1; s += 2) { Ball(t, "Cloud", new Vector3(.2f*s, .47f, .02f), .13f, White); Ball(t, "Cloud", new Vector3(.27f*s, .43f, -.03f), .1f, White); Ball(t, "Cloud", new Vector3(.15f*s, .46f, -.07f), .1f, White); }
                // Star is a square turned 45 degrees, and Star2 an unturned one .001 further
                // forward; together they make an eight-pointed shape.
                Box(t, "Star", new Vector3(0, .32f, .19f), new Vector3(.07f, .07f, .015f), new Color(1, .9f, .3f), 45, 0, true);
                Box(t, "Star2", new Vector3(0, .32f, .191f), new Vector3(.07f, .07f, .015f), new Color(1, .9f, .3f), 0, 0, true);
            }},
            ["arctic"] = new Outfit { main = new Color(.9f, .92f, .95f), dark = new Color(.35f, .38f, .42f), trim = new Color(1, .5f, .1f), tex = "arctic_camo", tile = .45f, extras = (t, h) => {
                // Collar gets 14, and cream and tan colours.
                Collar(t, 14, .14f, .47f, .085f, new Color(.96f, .93f, .85f), new Color(.9f, .86f, .76f), .03f);
                Box(t, "Pack",    new Vector3(0, .27f, -.24f), new Vector3(.3f, .34f, .14f), new Color(1, .5f, .1f));
                // The bedroll sits on top of the pack (y .47, same z -.24), turned 90 degrees
                // about z so it lies across.
                Cyl(t, "Bedroll", new Vector3(0, .47f, -.24f), .12f, .34f, new Color(.25f, .45f, .7f), new Vector3(0, 0, 90));
                Box(t, "Belt",    new Vector3(0, .02f, .012f), new Vector3(.41f, .06f, .39f), new Color(.3f, .32f, .36f));
                Box(t, "Zip",     new Vector3(0, .25f, .19f), new Vector3(.015f, .4f, .01f), new Color(1, .5f, .1f));
            }},
            ["skeleton"] = new Outfit { main = new Color(.08f, .08f, .1f), dark = new Color(.05f, .05f, .06f), trim = White, tex = "fabric", tile = .2f, tint = new Color(.09f, .09f, .11f), extras = (t, h) => {
                // bone is shared by every skeleton piece.
                var bone = new Color(.95f, .94f, .88f);
                Box(t, "Sternum", new Vector3(0, .3f, .192f), new Vector3(.035f, .22f, .02f), bone);
                // Ribs run y .39, .33, .27, .21 with widths .13, .122, .114, .106. Each side is
                // mirrored at x ±.085 and angled ±14.
                for (int i = 0; i < 4; i++) { float y = .39f - i * .06f; for (int s = -1; s <= 1; s += 2) Box(t, "Rib", new Vector3(.085f*s, y, .175f), new Vector3(.13f - i * .008f, .025f, .02f), bone, 14f*s); }
                // Seven vertebrae step down .065 each. z follows -.165 - .03*sin(i/6*π), bowing
                // back most around i = 3.
                for (int i = 0; i < 7; i++) Box(t, "Vertebra", new Vector3(0, .46f - i * .065f, -.165f - .03f * Mathf.Sin(i / 6f * Mathf.PI)), new Vector3(.045f, .035f, .02f), bone);
                var hand = On(h);
                // Two pelvis ovals at x ±.08 go on On(h), only when it tests true.
                if (hand) for (int s = -1; s <= 1; s += 2) Ball(hand, "Pelvis", new Vector3(.08f*s, .02f, .15f), new Vector3(.12f, .08f, .03f), bone);
                foreach (var legName in new[] { "LegUpper_L", "LegUpper_R", "LegLower_L", "LegLower_R" }) {
                    // Each leg name goes through Part and then On. A bone is added only when that
                    // result tests true.
                    var leg = On(Part(t, legName));
                    if (leg) Box(leg, "LegBone", new Vector3(0, -.13f, .075f), new Vector3(.03f, .2f, .015f), bone);
                }
            }},
            ["jester"] = new Outfit { main = new Color(.5f, .2f, .8f), dark = new Color(.4f, .15f, .65f), trim = Gold, tex = "harlequin", tile = .35f, extras = (t, h) => {
                Collar(t, 12, .15f, .48f, .09f, new Color(.5f, .2f, .8f), new Color(.1f, .65f, .42f), .03f);
                // a takes 30, 90, 150, 210, 270, 330 degrees. At 150 and 210, cos ≈ -.866 is below
                // -.2, so those two are skipped and four bells remain, on a .2 by .17 ellipse.
                for (int i = 0; i < 6; i++) { float a = (i + .5f) / 6f * Mathf.PI * 2; if (Mathf.Cos(a) < -.2f) continue; Ball(t, "Bell", new Vector3(Mathf.Sin(a) * .2f, .4f, Mathf.Cos(a) * .17f), .04f, Gold); }
                // Pompoms at y .3, .2, .1. z = .2 - max(0, .1 - .1*i)*.2 gives .18 for the first
                // and .2 for the rest. Colours go gold, white, gold.
                for (int i = 0; i < 3; i++) Ball(t, "Pompom", new Vector3(0, .3f - i * .1f, .2f - Mathf.Max(0, .1f - i * .1f) * .2f), .055f, i % 2 == 0 ? Gold : White);
            }},
            ["hazmat"] = new Outfit { main = new Color(1, .85f, .1f), dark = Black, trim = Black, tex = "hazmat", tile = .4f, extras = (t, h) => {
                Cyl(t, "RadBadge", new Vector3(0, .3f, .19f), .13f, .012f, Black, new Vector3(85, 0, 0));
                // Three blades at a = 0, 120, 240. Euler(0, 0, a) rotates the .032 offset about z
                // around the badge centre, and each blade is turned by the same a.
                for (int i = 0; i < 3; i++) { float a = i * 120f; Box(t, "RadBlade", new Vector3(0, .3f, .198f) + Quaternion.Euler(0, 0, a) * new Vector3(0, .032f, 0), new Vector3(.04f, .04f, .008f), new Color(1, .85f, .1f), a); }
                // The small core sits .002 ahead of the blades, closing the centre.
                Ball(t, "RadCore", new Vector3(0, .3f, .2f), .018f, new Color(1, .85f, .1f), true);
                // The tank on the back (z -.25) has a black cap at y .46.
                Cyl(t, "Tank", new Vector3(0, .24f, -.25f), .15f, .4f, Silver);
                Cyl(t, "TankTop", new Vector3(0, .46f, -.25f), .06f, .05f, Black);
                Box(t, "Belt", new Vector3(0, .02f, .012f), new Vector3(.41f, .06f, .39f), Black);
                // The zip is offset to x .05, not centred.
                Box(t, "Zip", new Vector3(.05f, .25f, .188f), new Vector3(.02f, .42f, .012f), Black);
            }},
            ["party_animal"] = new Outfit { main = new Color(.12f, .1f, .25f), dark = new Color(.9f, .3f, .6f), trim = Gold, tex = "confetti", tile = .35f, extras = (t, h) => {
                var confetti = new Color[] { new Color(1, .3f, .5f), new Color(.3f, .8f, 1f), new Color(1, .85f, .2f), new Color(.45f, .95f, .45f) };
                // Streamers sit at x -.1, -.03, .04, .11. Front angles run 30, 12, -6, -24, and
                // back angles are the negatives. Back colours use (i+2)%4, so the order is 2, 3,
                // 0, 1 and no streamer matches the one in front of it.
                for (int i = 0; i < 4; i++) { Box(t, "Streamer", new Vector3(-.1f + i * .07f, .24f, .19f), new Vector3(.025f, .5f, .012f), confetti[i], 30f - i * 18f); Box(t, "StreamerBack", new Vector3(-.1f + i * .07f, .24f, -.16f), new Vector3(.025f, .5f, .012f), confetti[(i + 2) % 4], -30f + i * 18f); }
                Bowtie(t, new Color(1, .3f, .6f));
                Box(t, "Ribbon", new Vector3(.1f, .36f, .18f), new Vector3(.03f, .1f, .01f), new Color(.3f, .5f, 1f), 10);
                Cyl(t, "Medal", new Vector3(.11f, .29f, .19f), .07f, .012f, Gold, new Vector3(80, 0, 0));
                // The digit 1 is placed .002 in front of the medal, sharing its x and y.
                Digit(t, 1, new Vector3(.11f, .29f, .192f), .04f, new Color(.6f, .4f, .05f));
            }},
            ["marching_band"] = new Outfit { main = new Color(.75f, .08f, .12f), dark = Black, trim = Gold, tex = "fabric", tile = .2f, tint = new Color(.78f, .09f, .13f), extras = (t, h) => {
                // Braid rows sit at y .38, .305, .23, .155, each with a button at each end (x
                // ±.125).
                for (int i = 0; i < 4; i++) { float y = .38f - i * .075f; Box(t, "Braid", new Vector3(0, y, .188f), new Vector3(.24f, .016f, .015f), Gold); for (int s = -1; s <= 1; s += 2) Ball(t, "BraidButton", new Vector3(.125f*s, y, .183f), .028f, Gold); }
                for (int s = -1; s <= 1; s += 2) {
                    Box(t, "Epaulette", new Vector3(.21f*s, .5f, 0), new Vector3(.13f, .03f, .15f), Gold, -12f*s);
                    // Five fringe strands per side step x from .26 to .30, y from .45 to .418, and
                    // z from -.06 to .06, sharing the epaulette's ∓12 tilt.
                    for (int i = 0; i < 5; i++) Box(t, "Fringe", new Vector3((.26f + .01f*i)*s, .45f - .008f*i, -.06f + i * .03f), new Vector3(.012f, .07f, .012f), Gold, -12f*s);
                }
                Cyl(t, "HighCollar", new Vector3(0, .5f, 0), .2f, .06f, new Color(.75f, .08f, .12f));
                // The trim (radius .205) is just wider than the collar (.2) and sits near its top
                // at y .53.
                Cyl(t, "CollarTrim", new Vector3(0, .53f, 0), .205f, .012f, Gold);
                // The belts cross at ±35 about one centre. The plate at z .212 covers the
                // crossing.
                for (int s = -1; s <= 1; s += 2) Box(t, "CrossBelt", new Vector3(0, .2f, .2f), new Vector3(.04f, .34f, .012f), White, 35f*s);
                Box(t, "BeltPlate", new Vector3(0, .2f, .212f), new Vector3(.05f, .05f, .012f), Gold);
            }},
            ["dino"] = new Outfit { main = new Color(.35f, .75f, .3f), dark = new Color(.2f, .45f, .18f), trim = new Color(1, .55f, .15f), tex = "scales", tile = .15f, tint = new Color(.38f, .78f, .32f), extras = (t, h) => {
                Ball(t, "Belly", new Vector3(0, .17f, .11f), new Vector3(.27f, .42f, .14f), new Color(.95f, .9f, .55f));
                // Lines at y .05, .13, .21, .29. sin(i) in radians nudges z by 0, .0067, .0073,
                // .0011.
                for (int i = 0; i < 4; i++) Box(t, "BellyLine", new Vector3(0, .05f + i * .08f, .18f + .008f * Mathf.Sin(i)), new Vector3(.16f, .01f, .01f), new Color(.8f, .72f, .4f));
                // Spine gets the orange, 7, .6, .02, .09, -.165 and 45.
                Spine(t, new Color(1, .55f, .15f), 7, .6f, .02f, .09f, -.165f, 45);
                var hand = On(h);
                Tail(hand, new Vector3(0, 0, -.17f), new Vector3(0, -.25f, -1), 8, .13f, .04f, new Color(.35f, .75f, .3f), new Color(.35f, .75f, .3f), new Vector3(0, -.06f, 0), .06f);
                // Four spikes step y from .05 to -.04 and z from -.22 to -.445. Their second and
                // third sizes shrink by .006 each, from .05 to .032.
                if (hand) for (int i = 0; i < 4; i++) Box(hand, "TailSpike", new Vector3(0, .05f - i * .03f, -.22f - i * .075f), new Vector3(.02f, .05f - i * .006f, .05f - i * .006f), new Color(1, .55f, .15f), 0, 45);
            }},
            ["raver"] = new Outfit { main = new Color(.1f, .06f, .2f), dark = new Color(.95f, .25f, .85f), trim = new Color(.3f, 1f, 1f), tex = "neon_grid", tile = .4f, extras = (t, h) => {
                var glow = new Color[] { new Color(1, .25f, .85f), new Color(.3f, 1, 1), new Color(.6f, 1, .2f), new Color(1, .85f, .2f) };
                // beads sets the loop count and the angle step: 16 gives 22.5 degrees per bead.
                int beads = 16;
                for (int i = 0; i < beads; i++) {
                    float a = i / (float)beads * Mathf.PI * 2;
                    // Back beads (cos ≤ 0) stay at y .47 on a .12 by .11 ellipse. Front beads drop
                    // and move forward: at a = 0, y = .39 and z = .15. glow[i % 4] cycles the four
                    // colours.
                    Ball(t, "GlowBead", new Vector3(Mathf.Sin(a) * .12f, .47f - Mathf.Max(0, Mathf.Cos(a)) * .08f, Mathf.Cos(a) * .11f + Mathf.Max(0, Mathf.Cos(a)) * .04f), .025f, glow[i % 4], true);
                }
                // Two glow sticks cross at ±35. The second sits .005 further forward.
                Cyl(t, "GlowStick", new Vector3(0, .25f, .2f), .025f, .22f, glow[2], new Vector3(0, 0, 35), true);
                Cyl(t, "GlowStick", new Vector3(0, .25f, .205f), .025f, .22f, glow[0], new Vector3(0, 0, -35), true);
                foreach (var armName in new[] { "ArmLower_L", "ArmLower_R" }) {
                    var arm = On(Part(t, armName));
                    // A name ending in "L" picks glow[1], and any other glow[3]. default passes a
                    // zero rotation to keep the trailing true in place.
                    if (arm) Cyl(arm, "Bracelet", new Vector3(0, -.15f, 0), .13f, .03f, armName.EndsWith("L") ? glow[1] : glow[3], default, true);
                }
                foreach (var legName in new[] { "LegLower_L", "LegLower_R" }) {
                    var leg = On(Part(t, legName));
                    // Three bands at y -.06, -.11, -.16 with radii .17, .165, .16 alternate
                    // glow[0], glow[1], glow[0].
                    if (leg) for (int i = 0; i < 3; i++) Cyl(leg, "LegWarmer", new Vector3(0, -.06f - i * .05f, 0), .17f - i * .005f, .05f, i % 2 == 0 ? glow[0] : glow[1]);
                }
            }},
            ["robot_suit"] = new Outfit { main = new Color(.7f, .72f, .78f), dark = new Color(.4f, .42f, .48f), trim = new Color(.3f, .9f, 1f), tex = "metal_panels", tile = .4f, extras = (t, h) => {
                Box(t, "ChestPanel", new Vector3(0, .27f, .19f), new Vector3(.2f, .16f, .03f), new Color(.25f, .27f, .32f));
                var lights = new Color[] { new Color(1, .2f, .2f), new Color(.3f, 1, .4f), new Color(1, .85f, .2f) };
                // Lights sit at x -.06, -.02, .02 in red, green, yellow.
                for (int i = 0; i < 3; i++) Ball(t, "Light", new Vector3(-.06f + i * .04f, .31f, .207f), .025f, lights[i], true);
                Cyl(t, "Dial", new Vector3(.05f, .24f, .205f), .06f, .01f, White, new Vector3(90, 0, 0));
                // The needle is offset .005 right and .01 up from the dial centre, angled -30.
                Box(t, "Needle", new Vector3(.055f, .25f, .212f), new Vector3(.006f, .03f, .004f), Red, -30);
                // Per side: a shoulder bolt, a neck bolt and an exhaust, the first two turned 90
                // about z and the exhaust 90 about x.
                for (int s = -1; s <= 1; s += 2) {
                    Cyl(t, "ShoulderBolt", new Vector3(.24f*s, .44f, 0), .07f, .03f, Steel, new Vector3(0, 0, 90));
                    Cyl(t, "NeckBolt",     new Vector3(.085f*s, .52f, 0), .035f, .05f, Steel, new Vector3(0, 0, 90));
                    Cyl(t, "Exhaust",      new Vector3(.08f*s, .3f, -.2f), .06f, .1f, Steel, new Vector3(90, 0, 0));
                }
                // A dark vent below the chest panel, at y .15.
                Box(t, "Vent", new Vector3(0, .15f, .2f), new Vector3(.14f, .05f, .02f), new Color(.2f, .22f, .26f));
            }},
            ["cyborg"] = new Outfit { main = new Color(.1f, .35f, .25f), dark = new Color(.1f, .12f, .14f), trim = new Color(.3f, 1f, .6f), tex = "circuit", tile = .35f, extras = (t, h) => {
                var glow = new Color(.3f, 1f, .6f);
                Cyl(t, "CoreRing", new Vector3(0, .3f, .185f), .11f, .03f, Steel, new Vector3(85, 0, 0));
                // The core is .01 in front of its steel ring, smaller, and glowing.
                Cyl(t, "Core",     new Vector3(0, .3f, .195f), .075f, .02f, glow, new Vector3(85, 0, 0), true);
                // Both armour plates sit on the -x side only, tilted 18 and 35.
                Box(t, "ArmorPlate", new Vector3(-.2f, .47f, 0), new Vector3(.16f, .06f, .22f), Steel, 18);
                Box(t, "ArmorPlate2",new Vector3(-.24f, .4f, 0), new Vector3(.12f, .05f, .2f), new Color(.3f, .33f, .38f), 35);
                // Six balls at u = i/5 lerp from (-.04, .33, .195) to (-.16, .45, .13). Each gets
                // a sin(u*π)*.02 lift, greatest mid-way, and .01 extra z.
                for (int i = 0; i < 6; i++) { float u = i / 5f; Ball(t, "Cable", Vector3.Lerp(new Vector3(-.04f, .33f, .195f), new Vector3(-.16f, .45f, .13f), u) + new Vector3(0, Mathf.Sin(u * Mathf.PI) * .02f, .01f), .025f, Black); }
                // Six lights step down .07. z bows back by .03*sin(i/5*π), peaking between i = 2
                // and 3.
                for (int i = 0; i < 6; i++) Box(t, "SpineLight", new Vector3(0, .45f - i * .07f, -.165f - .03f * Mathf.Sin(i / 5f * Mathf.PI)), new Vector3(.05f, .03f, .02f), glow, 0, 0, true);
            }},
            ["thunder_hero"] = new Outfit { main = new Color(.4f, .15f, .75f), dark = new Color(1, .85f, .15f), trim = new Color(1, .85f, .15f), tex = "fabric", tile = .2f, tint = new Color(.42f, .16f, .78f), extras = (t, h) => {
                var gold = new Color(1, .9f, .2f);
                // Cape takes a gold colour and .8.
                Cape(t, new Color(1, .78f, .1f), .8f);
                // The bolt zigzags through angles -25, 20, -25 at y .36, .3, .24, with z stepping
                // forward .188, .192, .195 so later pieces overlap earlier ones.
                Box(t, "Bolt1", new Vector3(.02f, .36f, .188f), new Vector3(.04f, .1f, .015f), gold, -25, 0, true);
                Box(t, "Bolt2", new Vector3(0, .3f, .192f), new Vector3(.08f, .03f, .015f), gold, 20, 0, true);
                Box(t, "Bolt3", new Vector3(-.02f, .24f, .195f), new Vector3(.04f, .1f, .015f), gold, -25, 0, true);
                Box(t, "Belt", new Vector3(0, .03f, .012f), new Vector3(.41f, .06f, .39f), new Color(1, .78f, .1f));
                // The buckle reuses the purple main colour against the gold belt.
                Cyl(t, "Buckle", new Vector3(0, .03f, .225f), .07f, .015f, new Color(.4f, .15f, .75f), new Vector3(90, 0, 0));
            }},
            ["holo"] = new Outfit { main = new Color(.85f, .85f, 1f), dark = new Color(.85f, .85f, .95f), trim = new Color(1, .5f, 1f), tex = "holographic", tile = .5f, extras = (t, h) => {
                // Per side, a silver pad and a glowing gem on it at x ±.27.
                for (int s = -1; s <= 1; s += 2) { Ball(t, "ShoulderPad", new Vector3(.22f*s, .47f, 0), new Vector3(.22f, .12f, .24f), Silver); Ball(t, "PadGem", new Vector3(.27f*s, .5f, .06f), .04f, new Color(1, .5f, 1f), true); }
                // The same two-square star as rainbow, slightly larger and pink.
                Box(t, "Star", new Vector3(0, .3f, .19f), new Vector3(.08f, .08f, .015f), new Color(1, .5f, .95f), 45, 0, true);
                Box(t, "Star2", new Vector3(0, .3f, .191f), new Vector3(.08f, .08f, .015f), new Color(1, .5f, .95f), 0, 0, true);
                Box(t, "Belt", new Vector3(0, .03f, .012f), new Vector3(.41f, .05f, .39f), Silver);
                // Sparkles at x -.14 to .14. z = .225 - |i-2|*.01 puts the centre one furthest
                // forward, and colours alternate cyan and pink.
                for (int i = 0; i < 5; i++) Ball(t, "Sparkle", new Vector3(-.14f + i*.07f, .03f, .225f - Mathf.Abs(i-2)*.01f), .022f, i%2==0 ? new Color(.5f,1,1) : new Color(1,.6f,1), true);
            }},
            ["lava_golem"] = new Outfit { main = new Color(.25f, .12f, .08f), dark = new Color(.15f, .1f, .1f), trim = new Color(1, .4f, .05f), tex = "lava", tile = .5f, extras = (t, h) => {
                var rock = new Color(.22f, .18f, .17f);
                var ember = new Color(1, .45f, .05f);
                // rock * 1.2f scales alpha too, giving (.264, .216, .204, 1.2) for the smaller
                // boulder.
                for (int s = -1; s <= 1; s += 2) { Ball(t, "Boulder", new Vector3(.22f*s, .48f, 0), new Vector3(.2f, .16f, .22f), rock); Ball(t, "Boulder", new Vector3(.27f*s, .43f, -.07f), .12f, rock * 1.2f); Ball(t, "Ember", new Vector3(.25f*s, .53f, .04f), .04f, ember, true); }
                Ball(t, "Core", new Vector3(0, .28f, .17f), .11f, ember, true);
                // Four cracks at 45, 135, 225, 315 degrees sit .09 out from the core centre, each
                // turned to match its angle.
                for (int i = 0; i < 4; i++) { float a = i * 90 + 45; Box(t, "Crack", new Vector3(0, .28f, .2f) + Quaternion.Euler(0, 0, a) * new Vector3(0, .09f, 0), new Vector3(.02f, .08f, .01f), ember, a, 0, true); }
                // Positions and sizes come from UnityEngine.Random's global state, so they depend
                // on that state each time this lambda runs.
                for (int i = 0; i < 5; i++) Ball(t, "BackRock", new Vector3(Random.Range(-.12f,.12f), .15f + i*.08f, -.18f), Random.Range(.08f,.13f), rock);
            }},
            ["elvis"] = new Outfit { main = new Color(.96f, .95f, .92f), dark = new Color(.95f, .95f, .95f), trim = Gold, tex = "rhinestones", tile = .3f, extras = (t, h) => {
                // This Cape call adds a texture name and a Vector2 of (2, 3) beyond the colour and
                // .85.
                Cape(t, new Color(.98f, .97f, .94f), .85f, "rhinestones", new Vector2(2, 3));
                // Per side: a tall collar piece with a gold inset .014 in front, and a lapel, all
                // mirrored through s.
                for (int s = -1; s <= 1; s += 2) { Box(t, "HighCollar", new Vector3(.09f*s, .57f, -.05f), new Vector3(.14f, .2f, .025f), White, -22f*s, -12); Box(t, "CollarTrim", new Vector3(.09f*s, .57f, -.036f), new Vector3(.12f, .17f, .01f), Gold, -22f*s, -12); Box(t, "Lapel", new Vector3(.06f*s, .38f, .172f), new Vector3(.06f, .2f, .02f), White, -25f*s, -10); }
                Box(t, "Belt", new Vector3(0, .03f, .012f), new Vector3(.41f, .08f, .39f), Gold);
                Box(t, "Buckle", new Vector3(0, .03f, .228f), new Vector3(.15f, .1f, .025f), Gold);
                // A red centre gem and two smaller blue gems at x ±.05 sit just in front of the
                // buckle (z .228).
                Ball(t, "BuckleGem", new Vector3(0, .03f, .243f), .045f, new Color(1, .15f, .2f), true);
                for (int s = -1; s <= 1; s += 2) Ball(t, "BuckleGem2", new Vector3(.05f*s, .03f, .242f), .022f, new Color(.3f, .7f, 1), true);
                // Four studs run down the chest at .065 spacing from y .3.
                for (int i = 0; i < 4; i++) Ball(t, "Stud", new Vector3(0, .3f - i * .065f, .198f), .022f, Gold);
            }},
        };
    }
}
