/*
 * A cosmetics catalogue and shop: a fixed list of wearable items, a palette of skin colours,
 * purchase checks against a save record, and attaching an item's prefab to a transform. The static
 * constructor fills both catalogues once, before any member is used. Each skin colour carries its
 * finish in the alpha channel: `C` writes the finish there, and `FinishOf` reads it back for
 * pricing and for choosing a texture. Purchases subtract from `save.credits` and record the bought
 * id in `save.ownedCosmetics`. Skins and items share that one owned-id collection, and skin ids
 * get a "skin_" prefix.
 */
using System;
using System.Collections.Generic;
using AlienGame.Save;
using UnityEngine;
namespace AlienGame.Net {
  /// <summary>
  /// Static, so `Items` and `SkinColors` are process-wide and shared by every caller. Nothing here
  /// removes entries after the static constructor runs.
  /// </summary>
  public static class Cosmetics {
    /// <summary>
    /// The numeric value of each member is stored in a colour's alpha, so the order matters. Plain
    /// is 0 and Zebra is 8. Reordering members changes the finish of every encoded skin. A member
    /// added after Zebra would get index 9, which `FinishOf` rejects and reads back as Plain.
    /// </summary>
    public enum SkinFinish { Plain, Metallic, Glow, Galaxy, Scales, Holo, Lava, Leopard, Zebra }
    /// <summary>
    /// The catalogue in insertion order, as listed in the static constructor. `Get` searches it
    /// front to back. The list is public and mutable, so callers can change it after construction.
    /// </summary>
    public static readonly List<CosmeticItem> Items = new();
    /// <summary>
    /// The price of every Plain skin. `SkinPriceOf` also returns it as the fallback for a name that
    /// matches no entry in `SkinColors`.
    /// </summary>
    public const int SkinPrice = 50;
    /// <summary>
    /// Pairs a display name with a colour whose alpha is not opacity but an encoded `SkinFinish`.
    /// The field is readonly and is assigned only in the static constructor. Entry 0 is special:
    /// `OwnsSkin` treats it as owned by everyone.
    /// </summary>
    public static readonly (string, Color)[] SkinColors;
    /// <summary>
    /// Inverts the encoding in `C`. Alpha falls by 0.05 per finish step, so one minus alpha,
    /// divided by 0.05, gives the enum index.
    /// </summary>
    public static SkinFinish FinishOf(Color c) {
      // Rounding absorbs float error and snaps nearby alphas to the nearest step. Example:
      // Metallic is stored as alpha 0.95, giving about 1.0, which rounds to 1. An alpha of 0.73
      // gives 5.4, which rounds to 5, which is Holo.
      int i = Mathf.RoundToInt((1f - c.a) / 0.05f);
      // Plain itself, an alpha of 1 (index 0), alphas below 0.575 (index 9 or more), and alphas
      // above 1.025 (negative index) all come back as Plain. Any colour not built by `C` therefore
      // reads as a plain skin unless its alpha happens to fall in that band.
      return (i >= 1 && i <= 8) ? (SkinFinish)i : SkinFinish.Plain;
    }
    /// <summary>
    /// Only the six patterned finishes map to a texture name. Plain, Metallic and Glow fall to the
    /// default arm and return null, so callers must handle a null texture name. Note that the Holo
    /// member maps to "holographic", not to its own lower-cased name.
    /// </summary>
    public static string FinishTexture(SkinFinish f) => f switch {
      SkinFinish.Galaxy => "galaxy",
      SkinFinish.Scales => "scales",
      SkinFinish.Holo => "holographic",
      SkinFinish.Lava => "lava",
      SkinFinish.Leopard => "leopard",
      SkinFinish.Zebra => "zebra",
      _ => null,
    };
    /// <summary>
    /// Builds a palette colour from a six-digit RGB hex string. It then overwrites the alpha with
    /// the finish code, so the returned colour carries both the RGB and the finish.
    /// </summary>
    static Color C(string hex, SkinFinish finish = SkinFinish.Plain) {
      // The "#" prefix is added here, so the table entries omit it. The boolean result of the
      // parse is discarded.
      ColorUtility.TryParseHtmlString("#" + hex, out var c);
      // The alpha encoding step. Plain gives 1.0, Metallic gives 0.95, Glow gives 0.9, and so on
      // down to Zebra at 0.6. Example: Lava (6) gives 1 - 0.3 = 0.7, which `FinishOf` reads back
      // as (0.3 / 0.05) = 6. Any alpha parsed from the hex string is replaced.
      c.a = 1f - 0.05f * (int)finish;
      return c;
    }
    /// <summary>
    /// Runs once, before the first access to any static member. It fills `Items` first and then
    /// assigns `SkinColors`, so both catalogues are complete by the time any method can read them.
    /// </summary>
    static Cosmetics() {
      // Each entry needs a distinct `id`, because `Get` returns the first match and ownership is
      // stored by id. Display names may repeat across slots: "Pirate Captain" is both a hat here
      // and an outfit further down, each with its own id. No item id in this list starts with
      // "skin_", so item ids cannot collide with ids made by `SkinId`.
      Items.Add(new CosmeticItem { id = "party_hat", slot = CosmeticSlot.Hat, name = "Party Hat", price = 800 });
      Items.Add(new CosmeticItem { id = "beanie", slot = CosmeticSlot.Hat, name = "Cozy Beanie", price = 1000 });
      Items.Add(new CosmeticItem { id = "traffic_cone", slot = CosmeticSlot.Hat, name = "Traffic Cone", price = 1200 });
      Items.Add(new CosmeticItem { id = "tinfoil_hat", slot = CosmeticSlot.Hat, name = "Tinfoil Hat", price = 1400 });
      Items.Add(new CosmeticItem { id = "propeller_cap", slot = CosmeticSlot.Hat, name = "Propeller Cap", price = 1800 });
      Items.Add(new CosmeticItem { id = "chef_hat", slot = CosmeticSlot.Hat, name = "Chef's Toque", price = 1800 });
      Items.Add(new CosmeticItem { id = "cowboy_hat", slot = CosmeticSlot.Hat, name = "Space Cowboy", price = 2200 });
      Items.Add(new CosmeticItem { id = "flower_crown", slot = CosmeticSlot.Hat, name = "Flower Crown", price = 2200 });
      Items.Add(new CosmeticItem { id = "pirate_hat", slot = CosmeticSlot.Hat, name = "Pirate Captain", price = 2600 });
      Items.Add(new CosmeticItem { id = "viking_helmet", slot = CosmeticSlot.Hat, name = "Viking Helmet", price = 3000 });
      Items.Add(new CosmeticItem { id = "top_hat", slot = CosmeticSlot.Hat, name = "Fancy Top Hat", price = 3600 });
      Items.Add(new CosmeticItem { id = "crown", slot = CosmeticSlot.Hat, name = "Royal Crown", price = 6000 });
      // Entries are not grouped strictly by slot or price. Hats, glasses, outfits and faces appear
      // in several separate runs, and `Items` keeps exactly this order.
      Items.Add(new CosmeticItem { id = "nerd_glasses", slot = CosmeticSlot.Glasses, name = "Nerd Specs", price = 700 });
      Items.Add(new CosmeticItem { id = "3d_glasses", slot = CosmeticSlot.Glasses, name = "3D Glasses", price = 900 });
      Items.Add(new CosmeticItem { id = "heart_glasses", slot = CosmeticSlot.Glasses, name = "Heart Glasses", price = 1200 });
      Items.Add(new CosmeticItem { id = "star_glasses", slot = CosmeticSlot.Glasses, name = "Superstar Shades", price = 1400 });
      Items.Add(new CosmeticItem { id = "shades", slot = CosmeticSlot.Glasses, name = "Aviators", price = 1800 });
      Items.Add(new CosmeticItem { id = "ski_goggles", slot = CosmeticSlot.Glasses, name = "Ski Goggles", price = 1800 });
      Items.Add(new CosmeticItem { id = "monocle", slot = CosmeticSlot.Glasses, name = "Distinguished Monocle", price = 2400 });
      Items.Add(new CosmeticItem { id = "visor", slot = CosmeticSlot.Glasses, name = "Cyber Visor", price = 3200 });
      Items.Add(new CosmeticItem { id = "baseball_cap", slot = CosmeticSlot.Hat, name = "Ball Cap", price = 700 });
      Items.Add(new CosmeticItem { id = "bucket_hat", slot = CosmeticSlot.Hat, name = "Bucket Hat", price = 900 });
      Items.Add(new CosmeticItem { id = "fez", slot = CosmeticSlot.Hat, name = "Dapper Fez", price = 1100 });
      Items.Add(new CosmeticItem { id = "bunny_ears", slot = CosmeticSlot.Hat, name = "Bunny Ears", price = 1300 });
      Items.Add(new CosmeticItem { id = "santa_hat", slot = CosmeticSlot.Hat, name = "Santa Hat", price = 1500 });
      Items.Add(new CosmeticItem { id = "graduation_cap", slot = CosmeticSlot.Hat, name = "Graduation Cap", price = 1600 });
      Items.Add(new CosmeticItem { id = "devil_horns", slot = CosmeticSlot.Hat, name = "Devil Horns", price = 1800 });
      Items.Add(new CosmeticItem { id = "halo", slot = CosmeticSlot.Hat, name = "Angel Halo", price = 1800 });
      Items.Add(new CosmeticItem { id = "sombrero", slot = CosmeticSlot.Hat, name = "Grande Sombrero", price = 2400 });
      Items.Add(new CosmeticItem { id = "unicorn_horn", slot = CosmeticSlot.Hat, name = "Unicorn Horn", price = 2600 });
      Items.Add(new CosmeticItem { id = "wizard_hat", slot = CosmeticSlot.Hat, name = "Wizard Hat", price = 2800 });
      Items.Add(new CosmeticItem { id = "ufo_hat", slot = CosmeticSlot.Hat, name = "Mini UFO", price = 3400 });
      Items.Add(new CosmeticItem { id = "knight_helmet", slot = CosmeticSlot.Hat, name = "Knight Helmet", price = 4000 });
      Items.Add(new CosmeticItem { id = "fishbowl_helmet", slot = CosmeticSlot.Hat, name = "Fishbowl Helmet", price = 4500 });
      Items.Add(new CosmeticItem { id = "clown_nose", slot = CosmeticSlot.Glasses, name = "Clown Nose", price = 500 });
      Items.Add(new CosmeticItem { id = "eye_patch", slot = CosmeticSlot.Glasses, name = "Pirate Eye Patch", price = 800 });
      Items.Add(new CosmeticItem { id = "round_specs", slot = CosmeticSlot.Glasses, name = "Wizard Specs", price = 1000 });
      Items.Add(new CosmeticItem { id = "sleep_mask", slot = CosmeticSlot.Glasses, name = "Sleep Mask", price = 1000 });
      Items.Add(new CosmeticItem { id = "groucho", slot = CosmeticSlot.Glasses, name = "Disguise Glasses", price = 1300 });
      Items.Add(new CosmeticItem { id = "cat_eye", slot = CosmeticSlot.Glasses, name = "Cat-Eye Glasses", price = 1500 });
      Items.Add(new CosmeticItem { id = "domino_mask", slot = CosmeticSlot.Glasses, name = "Hero Mask", price = 1700 });
      Items.Add(new CosmeticItem { id = "ninja_mask", slot = CosmeticSlot.Glasses, name = "Ninja Mask", price = 2000 });
      Items.Add(new CosmeticItem { id = "scuba_mask", slot = CosmeticSlot.Glasses, name = "Scuba Mask", price = 2200 });
      Items.Add(new CosmeticItem { id = "masquerade", slot = CosmeticSlot.Glasses, name = "Masquerade Mask", price = 2800 });
      Items.Add(new CosmeticItem { id = "steampunk_goggles", slot = CosmeticSlot.Glasses, name = "Steampunk Goggles", price = 3000 });
      Items.Add(new CosmeticItem { id = "pajamas", slot = CosmeticSlot.Outfit, name = "Starry Pajamas", price = 1200 });
      Items.Add(new CosmeticItem { id = "ugly_sweater", slot = CosmeticSlot.Outfit, name = "Ugly Holiday Sweater", price = 1200 });
      Items.Add(new CosmeticItem { id = "golfer", slot = CosmeticSlot.Outfit, name = "Golf Pro", price = 1300 });
      Items.Add(new CosmeticItem { id = "referee", slot = CosmeticSlot.Outfit, name = "Referee", price = 1400 });
      Items.Add(new CosmeticItem { id = "prisoner", slot = CosmeticSlot.Outfit, name = "Jailbird Jumpsuit", price = 1500 });
      Items.Add(new CosmeticItem { id = "clown", slot = CosmeticSlot.Outfit, name = "Circus Clown", price = 1500 });
      Items.Add(new CosmeticItem { id = "doctor", slot = CosmeticSlot.Outfit, name = "Dr. Probe", price = 1600 });
      Items.Add(new CosmeticItem { id = "hippie", slot = CosmeticSlot.Outfit, name = "Tie-Dye Hippie", price = 1700 });
      Items.Add(new CosmeticItem { id = "hawaiian", slot = CosmeticSlot.Outfit, name = "Beach Vacation", price = 1800 });
      Items.Add(new CosmeticItem { id = "lumberjack", slot = CosmeticSlot.Outfit, name = "Lumberjack Flannel", price = 1800 });
      Items.Add(new CosmeticItem { id = "cow", slot = CosmeticSlot.Outfit, name = "Cow Onesie", price = 1900 });
      Items.Add(new CosmeticItem { id = "chef", slot = CosmeticSlot.Outfit, name = "Head Chef", price = 2000 });
      Items.Add(new CosmeticItem { id = "safari", slot = CosmeticSlot.Outfit, name = "Safari Explorer", price = 2000 });
      Items.Add(new CosmeticItem { id = "camo", slot = CosmeticSlot.Outfit, name = "Army Camo", price = 2200 });
      Items.Add(new CosmeticItem { id = "hotdog", slot = CosmeticSlot.Outfit, name = "Hot Dog", price = 2200 });
      Items.Add(new CosmeticItem { id = "sheriff", slot = CosmeticSlot.Outfit, name = "Denim Sheriff", price = 2400 });
      Items.Add(new CosmeticItem { id = "lab_coat", slot = CosmeticSlot.Outfit, name = "Mad Scientist", price = 2600 });
      Items.Add(new CosmeticItem { id = "scuba", slot = CosmeticSlot.Outfit, name = "Scuba Diver", price = 2600 });
      Items.Add(new CosmeticItem { id = "firefighter", slot = CosmeticSlot.Outfit, name = "Firefighter", price = 2800 });
      Items.Add(new CosmeticItem { id = "ninja", slot = CosmeticSlot.Outfit, name = "Shadow Ninja", price = 3000 });
      Items.Add(new CosmeticItem { id = "mummy", slot = CosmeticSlot.Outfit, name = "Mummy Wrap", price = 3200 });
      Items.Add(new CosmeticItem { id = "astronaut", slot = CosmeticSlot.Outfit, name = "Astronaut (ironic)", price = 3400 });
      Items.Add(new CosmeticItem { id = "turtle", slot = CosmeticSlot.Outfit, name = "Sewer Turtle", price = 3600 });
      Items.Add(new CosmeticItem { id = "mobster", slot = CosmeticSlot.Outfit, name = "Pinstripe Mob Boss", price = 3800 });
      Items.Add(new CosmeticItem { id = "tuxedo", slot = CosmeticSlot.Outfit, name = "Secret Agent Tux", price = 4000 });
      Items.Add(new CosmeticItem { id = "pirate", slot = CosmeticSlot.Outfit, name = "Pirate Captain", price = 4200 });
      Items.Add(new CosmeticItem { id = "disco", slot = CosmeticSlot.Outfit, name = "Disco Fever", price = 4500 });
      Items.Add(new CosmeticItem { id = "rockstar", slot = CosmeticSlot.Outfit, name = "Leopard Rock Star", price = 4500 });
      Items.Add(new CosmeticItem { id = "vampire", slot = CosmeticSlot.Outfit, name = "Count Alienula", price = 5000 });
      Items.Add(new CosmeticItem { id = "wizard", slot = CosmeticSlot.Outfit, name = "Grand Wizard", price = 5200 });
      Items.Add(new CosmeticItem { id = "superhero", slot = CosmeticSlot.Outfit, name = "Captain Cosmos", price = 5500 });
      Items.Add(new CosmeticItem { id = "space_marine", slot = CosmeticSlot.Outfit, name = "Space Marine", price = 5500 });
      Items.Add(new CosmeticItem { id = "knight", slot = CosmeticSlot.Outfit, name = "Chainmail Knight", price = 6000 });
      Items.Add(new CosmeticItem { id = "royal", slot = CosmeticSlot.Outfit, name = "Galactic Emperor", price = 8000 });
      Items.Add(new CosmeticItem { id = "galaxy", slot = CosmeticSlot.Outfit, name = "Nebula Bodysuit", price = 9000 });
      // Face-slot entries sit in the same list as all other slots. Any per-slot view has to filter
      // on `slot`, because nothing here indexes by slot.
      Items.Add(new CosmeticItem { id = "happy", slot = CosmeticSlot.Face, name = "Big Smile", price = 600 });
      Items.Add(new CosmeticItem { id = "sleepy", slot = CosmeticSlot.Face, name = "Sleepy Head", price = 700 });
      Items.Add(new CosmeticItem { id = "mustache", slot = CosmeticSlot.Face, name = "Fancy Mustache", price = 900 });
      Items.Add(new CosmeticItem { id = "angry", slot = CosmeticSlot.Face, name = "Grumpy", price = 900 });
      Items.Add(new CosmeticItem { id = "googly", slot = CosmeticSlot.Face, name = "Googly Eyes", price = 1200 });
      Items.Add(new CosmeticItem { id = "fangs", slot = CosmeticSlot.Face, name = "Vampire Fangs", price = 1400 });
      Items.Add(new CosmeticItem { id = "cyclops", slot = CosmeticSlot.Face, name = "Cyclops", price = 1800 });
      Items.Add(new CosmeticItem { id = "star_eyes", slot = CosmeticSlot.Face, name = "Star Struck", price = 2000 });
      Items.Add(new CosmeticItem { id = "three_eyes", slot = CosmeticSlot.Face, name = "Three Eyes", price = 2400 });
      Items.Add(new CosmeticItem { id = "bug_eyes", slot = CosmeticSlot.Face, name = "Bug Eyes", price = 3000 });
      Items.Add(new CosmeticItem { id = "robot", slot = CosmeticSlot.Face, name = "Robo-Visor", price = 3600 });
      Items.Add(new CosmeticItem { id = "cat_ears", slot = CosmeticSlot.Hat, name = "Kitty Ears", price = 800 });
      Items.Add(new CosmeticItem { id = "beret", slot = CosmeticSlot.Hat, name = "Artiste Beret", price = 900 });
      Items.Add(new CosmeticItem { id = "hard_hat", slot = CosmeticSlot.Hat, name = "Hard Hat", price = 1000 });
      Items.Add(new CosmeticItem { id = "bowler_hat", slot = CosmeticSlot.Hat, name = "Bowler Hat", price = 1100 });
      Items.Add(new CosmeticItem { id = "headphones", slot = CosmeticSlot.Hat, name = "DJ Headphones", price = 1200 });
      Items.Add(new CosmeticItem { id = "arrow_head", slot = CosmeticSlot.Hat, name = "Arrow Through Head", price = 1200 });
      Items.Add(new CosmeticItem { id = "lamp_shade", slot = CosmeticSlot.Hat, name = "Party Lamp Shade", price = 1300 });
      Items.Add(new CosmeticItem { id = "antlers", slot = CosmeticSlot.Hat, name = "Reindeer Antlers", price = 1400 });
      Items.Add(new CosmeticItem { id = "pith_helmet", slot = CosmeticSlot.Hat, name = "Pith Helmet", price = 1400 });
      Items.Add(new CosmeticItem { id = "deerstalker", slot = CosmeticSlot.Hat, name = "Detective Deerstalker", price = 1500 });
      Items.Add(new CosmeticItem { id = "cheese_hat", slot = CosmeticSlot.Hat, name = "Cheesehead", price = 1500 });
      Items.Add(new CosmeticItem { id = "captain_hat", slot = CosmeticSlot.Hat, name = "Ship Captain", price = 1600 });
      Items.Add(new CosmeticItem { id = "mohawk", slot = CosmeticSlot.Hat, name = "Punk Mohawk", price = 1600 });
      Items.Add(new CosmeticItem { id = "ushanka", slot = CosmeticSlot.Hat, name = "Fuzzy Ushanka", price = 1700 });
      Items.Add(new CosmeticItem { id = "heli_beanie", slot = CosmeticSlot.Hat, name = "Heli Beanie", price = 1800 });
      Items.Add(new CosmeticItem { id = "firefighter_helmet", slot = CosmeticSlot.Hat, name = "Fire Chief Helmet", price = 1800 });
      Items.Add(new CosmeticItem { id = "mushroom_cap", slot = CosmeticSlot.Hat, name = "Toadstool Cap", price = 1900 });
      Items.Add(new CosmeticItem { id = "pizza_hat", slot = CosmeticSlot.Hat, name = "Pizza Slice", price = 1900 });
      Items.Add(new CosmeticItem { id = "frog_hat", slot = CosmeticSlot.Hat, name = "Froggy Hood", price = 2000 });
      Items.Add(new CosmeticItem { id = "chicken_hat", slot = CosmeticSlot.Hat, name = "Chicken Hood", price = 2000 });
      Items.Add(new CosmeticItem { id = "laurel_wreath", slot = CosmeticSlot.Hat, name = "Golden Laurels", price = 2100 });
      Items.Add(new CosmeticItem { id = "tiara", slot = CosmeticSlot.Hat, name = "Sparkle Tiara", price = 2200 });
      Items.Add(new CosmeticItem { id = "pompadour", slot = CosmeticSlot.Hat, name = "Rock 'n' Roll Quiff", price = 2200 });
      Items.Add(new CosmeticItem { id = "clown_wig", slot = CosmeticSlot.Hat, name = "Rainbow Clown Wig", price = 2300 });
      Items.Add(new CosmeticItem { id = "shark_hat", slot = CosmeticSlot.Hat, name = "Shark Attack", price = 2400 });
      Items.Add(new CosmeticItem { id = "rubber_duck", slot = CosmeticSlot.Hat, name = "Rubber Ducky", price = 2400 });
      Items.Add(new CosmeticItem { id = "satellite_dish", slot = CosmeticSlot.Hat, name = "Signal Dish", price = 2500 });
      Items.Add(new CosmeticItem { id = "potted_plant", slot = CosmeticSlot.Hat, name = "Potted Sunflower", price = 2500 });
      Items.Add(new CosmeticItem { id = "burger_hat", slot = CosmeticSlot.Hat, name = "Double Cheeseburger", price = 2600 });
      Items.Add(new CosmeticItem { id = "jester_hat", slot = CosmeticSlot.Hat, name = "Court Jester", price = 2600 });
      Items.Add(new CosmeticItem { id = "bicorne", slot = CosmeticSlot.Hat, name = "Admiral Bicorne", price = 2800 });
      Items.Add(new CosmeticItem { id = "octopus_hat", slot = CosmeticSlot.Hat, name = "Octo-Hat", price = 2800 });
      Items.Add(new CosmeticItem { id = "football_helmet", slot = CosmeticSlot.Hat, name = "Football Helmet", price = 3000 });
      Items.Add(new CosmeticItem { id = "ice_cream_hat", slot = CosmeticSlot.Hat, name = "Triple Scoop", price = 3000 });
      Items.Add(new CosmeticItem { id = "birthday_cake", slot = CosmeticSlot.Hat, name = "Birthday Cake", price = 3200 });
      Items.Add(new CosmeticItem { id = "planet_hat", slot = CosmeticSlot.Hat, name = "Ringed Planet", price = 3400 });
      Items.Add(new CosmeticItem { id = "centurion_helmet", slot = CosmeticSlot.Hat, name = "Centurion Helmet", price = 3800 });
      Items.Add(new CosmeticItem { id = "samurai_kabuto", slot = CosmeticSlot.Hat, name = "Samurai Kabuto", price = 4200 });
      Items.Add(new CosmeticItem { id = "astronaut_helmet", slot = CosmeticSlot.Hat, name = "Astronaut Helmet", price = 4500 });
      Items.Add(new CosmeticItem { id = "disco_ball", slot = CosmeticSlot.Hat, name = "Disco Ball", price = 5000 });
      Items.Add(new CosmeticItem { id = "big_brain", slot = CosmeticSlot.Hat, name = "Galaxy Brain", price = 7500 });
      Items.Add(new CosmeticItem { id = "galactic_crown", slot = CosmeticSlot.Hat, name = "Crown of the Cosmos", price = 12000 });
      Items.Add(new CosmeticItem { id = "pig_snout", slot = CosmeticSlot.Glasses, name = "Piggy Snout", price = 500 });
      Items.Add(new CosmeticItem { id = "cat_whiskers", slot = CosmeticSlot.Glasses, name = "Kitty Whiskers", price = 500 });
      Items.Add(new CosmeticItem { id = "duck_bill", slot = CosmeticSlot.Glasses, name = "Duck Bill", price = 700 });
      Items.Add(new CosmeticItem { id = "rose_teeth", slot = CosmeticSlot.Glasses, name = "Rose Between Teeth", price = 800 });
      Items.Add(new CosmeticItem { id = "party_blower", slot = CosmeticSlot.Glasses, name = "Party Blower", price = 800 });
      Items.Add(new CosmeticItem { id = "round_shades", slot = CosmeticSlot.Glasses, name = "Groovy Round Shades", price = 900 });
      Items.Add(new CosmeticItem { id = "pince_nez", slot = CosmeticSlot.Glasses, name = "Pince-Nez", price = 1000 });
      Items.Add(new CosmeticItem { id = "shutter_shades", slot = CosmeticSlot.Glasses, name = "Shutter Shades", price = 1100 });
      Items.Add(new CosmeticItem { id = "bubble_pipe", slot = CosmeticSlot.Glasses, name = "Bubble Pipe", price = 1100 });
      Items.Add(new CosmeticItem { id = "swim_goggles", slot = CosmeticSlot.Glasses, name = "Swim Goggles", price = 1200 });
      Items.Add(new CosmeticItem { id = "bandana", slot = CosmeticSlot.Glasses, name = "Outlaw Bandana", price = 1200 });
      Items.Add(new CosmeticItem { id = "pixel_shades", slot = CosmeticSlot.Glasses, name = "Deal-With-It Shades", price = 1400 });
      Items.Add(new CosmeticItem { id = "safety_goggles", slot = CosmeticSlot.Glasses, name = "Lab Safety Goggles", price = 1400 });
      Items.Add(new CosmeticItem { id = "sport_shades", slot = CosmeticSlot.Glasses, name = "Pro Sport Shades", price = 1500 });
      Items.Add(new CosmeticItem { id = "hypno_specs", slot = CosmeticSlot.Glasses, name = "Hypno Specs", price = 1600 });
      Items.Add(new CosmeticItem { id = "butterfly_mask", slot = CosmeticSlot.Glasses, name = "Butterfly Mask", price = 1700 });
      Items.Add(new CosmeticItem { id = "binocular_specs", slot = CosmeticSlot.Glasses, name = "Binocu-Specs", price = 1800 });
      Items.Add(new CosmeticItem { id = "phantom_mask", slot = CosmeticSlot.Glasses, name = "Phantom Mask", price = 1900 });
      Items.Add(new CosmeticItem { id = "wizard_beard", slot = CosmeticSlot.Glasses, name = "Wizard Beard", price = 2000 });
      Items.Add(new CosmeticItem { id = "cyclops_visor", slot = CosmeticSlot.Glasses, name = "Optic Blast Visor", price = 2200 });
      Items.Add(new CosmeticItem { id = "hockey_mask", slot = CosmeticSlot.Glasses, name = "Goalie Mask", price = 2200 });
      Items.Add(new CosmeticItem { id = "kitsune", slot = CosmeticSlot.Glasses, name = "Kitsune Mask", price = 2400 });
      Items.Add(new CosmeticItem { id = "skull_mask", slot = CosmeticSlot.Glasses, name = "Skull Mask", price = 2400 });
      Items.Add(new CosmeticItem { id = "luchador", slot = CosmeticSlot.Glasses, name = "Luchador Mask", price = 2600 });
      Items.Add(new CosmeticItem { id = "tiki_mask", slot = CosmeticSlot.Glasses, name = "Tiki Mask", price = 2600 });
      Items.Add(new CosmeticItem { id = "scouter", slot = CosmeticSlot.Glasses, name = "Power Scouter", price = 2800 });
      Items.Add(new CosmeticItem { id = "gas_mask", slot = CosmeticSlot.Glasses, name = "Gas Mask", price = 2800 });
      Items.Add(new CosmeticItem { id = "welding_mask", slot = CosmeticSlot.Glasses, name = "Welding Mask", price = 3000 });
      Items.Add(new CosmeticItem { id = "plague_doctor", slot = CosmeticSlot.Glasses, name = "Plague Doctor", price = 3200 });
      Items.Add(new CosmeticItem { id = "oni_mask", slot = CosmeticSlot.Glasses, name = "Oni Mask", price = 3400 });
      Items.Add(new CosmeticItem { id = "night_vision", slot = CosmeticSlot.Glasses, name = "Night-Vision Goggles", price = 3600 });
      Items.Add(new CosmeticItem { id = "vr_headset", slot = CosmeticSlot.Glasses, name = "VR Headset", price = 4000 });
      Items.Add(new CosmeticItem { id = "karate", slot = CosmeticSlot.Outfit, name = "Karate Gi", price = 1200 });
      Items.Add(new CosmeticItem { id = "sailor", slot = CosmeticSlot.Outfit, name = "Sailor Stripes", price = 1300 });
      Items.Add(new CosmeticItem { id = "farmer", slot = CosmeticSlot.Outfit, name = "Country Farmer", price = 1300 });
      Items.Add(new CosmeticItem { id = "cozy_sweater", slot = CosmeticSlot.Outfit, name = "Cozy Cable Knit", price = 1400 });
      Items.Add(new CosmeticItem { id = "lifeguard", slot = CosmeticSlot.Outfit, name = "Lifeguard", price = 1500 });
      Items.Add(new CosmeticItem { id = "hockey", slot = CosmeticSlot.Outfit, name = "Hockey Jersey", price = 1600 });
      Items.Add(new CosmeticItem { id = "dalmatian", slot = CosmeticSlot.Outfit, name = "Dalmatian Onesie", price = 1700 });
      Items.Add(new CosmeticItem { id = "candy_cane", slot = CosmeticSlot.Outfit, name = "Candy Cane", price = 1700 });
      Items.Add(new CosmeticItem { id = "watermelon", slot = CosmeticSlot.Outfit, name = "Watermelon", price = 1800 });
      Items.Add(new CosmeticItem { id = "strawberry", slot = CosmeticSlot.Outfit, name = "Strawberry", price = 1800 });
      Items.Add(new CosmeticItem { id = "banana", slot = CosmeticSlot.Outfit, name = "Top Banana", price = 1900 });
      Items.Add(new CosmeticItem { id = "zebra", slot = CosmeticSlot.Outfit, name = "Zebra Onesie", price = 1900 });
      Items.Add(new CosmeticItem { id = "giraffe", slot = CosmeticSlot.Outfit, name = "Giraffe Onesie", price = 1900 });
      Items.Add(new CosmeticItem { id = "penguin", slot = CosmeticSlot.Outfit, name = "Penguin Suit", price = 2000 });
      Items.Add(new CosmeticItem { id = "gingerbread", slot = CosmeticSlot.Outfit, name = "Gingerbread Pal", price = 2000 });
      Items.Add(new CosmeticItem { id = "bee", slot = CosmeticSlot.Outfit, name = "Busy Bee", price = 2100 });
      Items.Add(new CosmeticItem { id = "mall_cop", slot = CosmeticSlot.Outfit, name = "Mall Cop", price = 2200 });
      Items.Add(new CosmeticItem { id = "kilt", slot = CosmeticSlot.Outfit, name = "Highland Kilt", price = 2300 });
      Items.Add(new CosmeticItem { id = "tiger", slot = CosmeticSlot.Outfit, name = "Tiger Stripes", price = 2400 });
      Items.Add(new CosmeticItem { id = "rainbow", slot = CosmeticSlot.Outfit, name = "Over the Rainbow", price = 2400 });
      Items.Add(new CosmeticItem { id = "arctic", slot = CosmeticSlot.Outfit, name = "Arctic Explorer", price = 2600 });
      Items.Add(new CosmeticItem { id = "skeleton", slot = CosmeticSlot.Outfit, name = "Spooky Skeleton", price = 2600 });
      Items.Add(new CosmeticItem { id = "jester", slot = CosmeticSlot.Outfit, name = "Harlequin Jester", price = 2800 });
      Items.Add(new CosmeticItem { id = "hazmat", slot = CosmeticSlot.Outfit, name = "Hazmat Suit", price = 2800 });
      Items.Add(new CosmeticItem { id = "party_animal", slot = CosmeticSlot.Outfit, name = "Party Animal", price = 3000 });
      Items.Add(new CosmeticItem { id = "marching_band", slot = CosmeticSlot.Outfit, name = "Marching Band", price = 3200 });
      Items.Add(new CosmeticItem { id = "dino", slot = CosmeticSlot.Outfit, name = "Dino Onesie", price = 3400 });
      Items.Add(new CosmeticItem { id = "raver", slot = CosmeticSlot.Outfit, name = "Neon Raver", price = 3600 });
      Items.Add(new CosmeticItem { id = "robot_suit", slot = CosmeticSlot.Outfit, name = "Tin Can Robot", price = 4000 });
      Items.Add(new CosmeticItem { id = "cyborg", slot = CosmeticSlot.Outfit, name = "Circuit Cyborg", price = 4500 });
      Items.Add(new CosmeticItem { id = "thunder_hero", slot = CosmeticSlot.Outfit, name = "Thunder Hero", price = 5500 });
      Items.Add(new CosmeticItem { id = "holo", slot = CosmeticSlot.Outfit, name = "Holo Popstar", price = 6000 });
      Items.Add(new CosmeticItem { id = "lava_golem", slot = CosmeticSlot.Outfit, name = "Magma Golem", price = 7000 });
      Items.Add(new CosmeticItem { id = "elvis", slot = CosmeticSlot.Outfit, name = "The King (of Mars)", price = 10000 });
      Items.Add(new CosmeticItem { id = "beady_eyes", slot = CosmeticSlot.Face, name = "Beady Eyes", price = 600 });
      Items.Add(new CosmeticItem { id = "wink", slot = CosmeticSlot.Face, name = "Cheeky Wink", price = 800 });
      Items.Add(new CosmeticItem { id = "buck_teeth", slot = CosmeticSlot.Face, name = "Buck Teeth", price = 900 });
      Items.Add(new CosmeticItem { id = "shocked", slot = CosmeticSlot.Face, name = "Totally Shocked", price = 1000 });
      Items.Add(new CosmeticItem { id = "silly", slot = CosmeticSlot.Face, name = "Silly Tongue", price = 1100 });
      Items.Add(new CosmeticItem { id = "crying", slot = CosmeticSlot.Face, name = "Waterworks", price = 1200 });
      Items.Add(new CosmeticItem { id = "knocked_out", slot = CosmeticSlot.Face, name = "Knocked Out", price = 1300 });
      Items.Add(new CosmeticItem { id = "lumber_beard", slot = CosmeticSlot.Face, name = "Lumberjack Beard", price = 1400 });
      Items.Add(new CosmeticItem { id = "heart_eyes", slot = CosmeticSlot.Face, name = "Heart Eyes", price = 1600 });
      Items.Add(new CosmeticItem { id = "kawaii", slot = CosmeticSlot.Face, name = "Kawaii Sparkle", price = 1800 });
      Items.Add(new CosmeticItem { id = "clown_paint", slot = CosmeticSlot.Face, name = "Clown Paint", price = 1800 });
      Items.Add(new CosmeticItem { id = "pixel_face", slot = CosmeticSlot.Face, name = "8-Bit Face", price = 2000 });
      Items.Add(new CosmeticItem { id = "evil_grin", slot = CosmeticSlot.Face, name = "Evil Grin", price = 2200 });
      Items.Add(new CosmeticItem { id = "zombie", slot = CosmeticSlot.Face, name = "Zombie", price = 2400 });
      Items.Add(new CosmeticItem { id = "money_eyes", slot = CosmeticSlot.Face, name = "Money Eyes", price = 2600 });
      Items.Add(new CosmeticItem { id = "spider_eyes", slot = CosmeticSlot.Face, name = "Spider Eyes", price = 3000 });
      Items.Add(new CosmeticItem { id = "laser_eyes", slot = CosmeticSlot.Face, name = "Laser Eyes", price = 4000 });

      // Array order matters. Index 0 ("Classic Green") is free via `OwnsSkin`, so moving another
      // entry to the front changes which skin everyone owns. Names should stay unique:
      // `SkinPriceOf` uses the first match, and equal names map to the same `SkinId`.
      SkinColors = new[] {
        ("Classic Green", C("73E659")),
        ("Mint", C("8CFFBF")),
        ("Sky Blue", C("66BFFF")),
        ("Grape", C("B373FF")),
        ("Bubblegum", C("FF8CD9")),
        ("Tangerine", C("FF9940")),
        ("Lemon", C("FFEB59")),
        ("Ruby", C("F24D59")),
        ("Teal", C("33CCBF")),
        ("Lavender", C("CCBFFF")),
        ("Lime", C("BFFF33")),
        ("Moonlight", C("D9E6F2")),
        ("Forest", C("2E8B3A")),
        ("Swamp", C("6B8E23")),
        ("Pickle", C("8DB600")),
        ("Seafoam", C("71EEB8")),
        ("Jade", C("00A86B")),
        ("Emerald", C("2ECC71")),
        ("Toxic", C("A6FF00")),
        ("Slime", C("7CFC00")),
        ("Ocean", C("1E90FF")),
        ("Navy", C("2C3E8F")),
        ("Ice", C("BFEFFF")),
        ("Cyan", C("00E5FF")),
        ("Cobalt", C("0047AB")),
        ("Periwinkle", C("9AA8FF")),
        ("Ultraviolet", C("7B2CBF")),
        ("Plum", C("8E4585")),
        ("Magenta", C("FF2FD0")),
        ("Orchid", C("DA70D6")),
        ("Hot Pink", C("FF4FA0")),
        ("Flamingo", C("FC8EAC")),
        ("Coral", C("FF7F66")),
        ("Salmon", C("FA8072")),
        ("Cherry", C("D2042D")),
        ("Lava", C("FF4500")),
        ("Pumpkin", C("FF7518")),
        ("Mango", C("FFB347")),
        ("Honey", C("FFC30B")),
        ("Banana", C("FFE135")),
        ("Gold", C("FFD700")),
        ("Bronze", C("CD7F32")),
        ("Copper", C("D9822B")),
        ("Chocolate", C("7B3F00")),
        ("Caramel", C("C68E5A")),
        ("Sand", C("E6CC99")),
        ("Peach", C("FFCBA4")),
        ("Cream", C("FFF5D6")),
        ("Silver", C("C0C6CF")),
        ("Steel", C("71849B")),
        ("Charcoal", C("3B3F48")),
        ("Midnight", C("1B1E3C")),
        ("Ghost", C("F4F7FF")),
        ("Nebula", C("5D3FD3")),
        ("Galaxy", C("2B1B5A")),
        ("Martian Red", C("C1440E")),
        ("Olive", C("8A9A3B")),
        ("Turquoise", C("30D5C8")),
        ("Indigo", C("4B3FA8")),
        ("Mauve", C("C38BC4")),
        ("Brick", C("B5523B")),
        ("Blush", C("F7B2C4")),
        ("Pistachio", C("A8D88C")),
        ("Butterscotch", C("E3A857")),
        ("Denim", C("4F6D9A")),
        ("Ash", C("A9AFB8")),
        ("Chrome", C("D8DEE8", SkinFinish.Metallic)),
        ("Gold Leaf", C("FFC93C", SkinFinish.Metallic)),
        ("Rose Gold", C("E8A29A", SkinFinish.Metallic)),
        ("Gunmetal", C("5A6170", SkinFinish.Metallic)),
        ("Emerald Metal", C("2FBF71", SkinFinish.Metallic)),
        ("Cobalt Metal", C("3D6BFF", SkinFinish.Metallic)),
        ("Neon Green", C("6DFF4A", SkinFinish.Glow)),
        ("Neon Pink", C("FF4FD8", SkinFinish.Glow)),
        ("Neon Blue", C("4AD8FF", SkinFinish.Glow)),
        ("Radioactive", C("D4FF2A", SkinFinish.Glow)),
        ("Ember", C("FF6A1F", SkinFinish.Glow)),
        ("Ghostly", C("DDE8FF", SkinFinish.Glow)),
        ("Cosmic", C("FFFFFF", SkinFinish.Galaxy)),
        ("Reptile", C("6FCB4A", SkinFinish.Scales)),
        ("Holographic", C("FFFFFF", SkinFinish.Holo)),
        ("Molten", C("FFFFFF", SkinFinish.Lava)),
        ("Leopard Print", C("FFFFFF", SkinFinish.Leopard)),
        ("Zebra Print", C("FFFFFF", SkinFinish.Zebra)),
      };
    }

    /// <summary>
    /// Derives the owned-collection key from a display name by lower-casing and replacing spaces
    /// with underscores. Example: "Hot Pink" becomes "skin_hot_pink" and "Gold Leaf" becomes
    /// "skin_gold_leaf". Two names differing only in case or spacing would share one id.
    /// </summary>
    public static string SkinId(string name) => "skin_" + name.ToLower().Replace(" ", "_");
    /// <summary>
    /// The comparison to `SkinColors[0].Item1` is exact, so the free skin must be passed with its
    /// display name spelled as in the table. When that check succeeds, `save` is never read.
    /// </summary>
    public static bool OwnsSkin(SaveData save, string name) =>
      name == SkinColors[0].Item1 || save.ownedCosmetics.Contains(SkinId(name));
    /// <summary>
    /// Looks the name up in `SkinColors` and prices by the decoded finish. A name matching no entry
    /// gets the plain price.
    /// </summary>
    public static int SkinPriceOf(string name) {
      // A linear scan with exact string match, returning on the first hit. Example: "Ember" is
      // Glow and costs 600. "Molten" is Lava and falls to the default arm at 900. "Chrome" is
      // Metallic and costs 400.
      foreach (var (n, c) in SkinColors)
        if (n == name) return FinishOf(c) switch {
          SkinFinish.Plain => SkinPrice, SkinFinish.Metallic => 400,
          SkinFinish.Glow => 600, _ => 900, };
      // Reached only when no entry has this exact name. It returns the same 50 as a plain skin.
      return SkinPrice;
    }
    /// <summary>
    /// Returns true when the skin is owned after the call, either because it already was or because
    /// it was just bought. Returns false only when credits fall short. This differs from `TryBuy`,
    /// which reports false for an item already owned.
    /// </summary>
    public static bool TryBuySkin(SaveData save, string name) {
      // An owned skin, including the free first one, returns here before the price is computed, so
      // re-buying never charges twice.
      if (OwnsSkin(save, name)) return true;
      int p = SkinPriceOf(name);
      // Equality is enough to buy. With 400 credits, a 400-credit Metallic skin succeeds and
      // leaves a balance of zero.
      if (save.credits < p) return false;
      // Deducting and recording happen together after the credit check, so a failed purchase
      // changes neither field.
      save.credits -= p; save.ownedCosmetics.Add(SkinId(name));
      return true;
    }
    /// <summary>
    /// `List.Find` returns the first item whose id matches exactly, or null when none does. Callers
    /// passing the result to `Owns` or `TryBuy` should check for null first, since both read
    /// `item.id`.
    /// </summary>
    public static CosmeticItem Get(string id) => Items.Find(i => i.id == id);
    /// <summary>
    /// Ownership is membership of the item's id in `save.ownedCosmetics`. That is the same
    /// collection that holds the "skin_" ids.
    /// </summary>
    public static bool Owns(SaveData save, CosmeticItem item) => save.ownedCosmetics.Contains(item.id);
    /// <summary>
    /// Buys a catalogue item at its listed `price`. The return value means "a purchase happened
    /// now", not "the item is owned".
    /// </summary>
    public static bool TryBuy(SaveData save, CosmeticItem item) {
      // An already-owned item returns false without charging. A balance equal to the price is
      // enough to buy.
      if (Owns(save, item) || save.credits < item.price) return false;
      save.credits -= item.price; save.ownedCosmetics.Add(item.id); return true;
    }
    /// <summary>
    /// Instantiates the named prefab as a child of `anchor` and returns the new instance, or null
    /// when nothing was created. The caller holds the returned object. Nothing here tracks or
    /// removes earlier attachments on the same anchor.
    /// </summary>
    public static GameObject Attach(string fileName, Transform anchor) {
      // The Unity `!anchor` check also rejects an anchor that has been destroyed. A name ending in
      // "_" is refused before any load is tried.
      if (!anchor || string.IsNullOrEmpty(fileName) || fileName.EndsWith("_")) return null;
      // Looks under a "Cosmetics" folder inside a Resources directory, so `fileName` is a path
      // relative to that folder without an extension. `Resources.Load` returns null when nothing
      // matches, which is handled on the next line.
      var prefab = Resources.Load<GameObject>("Cosmetics/" + fileName);
      if (!prefab) return null;
      // Passing `anchor` as parent makes the instance a child immediately. Its transform is then
      // reset relative to that parent.
      var go = UnityEngine.Object.Instantiate(prefab, anchor);
      // Resetting position, rotation and scale to identity in local space puts the prefab's origin
      // exactly on the anchor. Any offset therefore has to be built into the prefab or the anchor,
      // because the prefab's root transform values are discarded.
      go.transform.localPosition = Vector3.zero;
      go.transform.localRotation = Quaternion.identity;
      go.transform.localScale = Vector3.one;
      // Removes colliders so the attached instance adds none to the anchor's hierarchy.
      // `GetComponentsInChildren` without `includeInactive` skips inactive children, so colliders
      // on those remain. `Destroy` takes effect at the end of the frame, not at once.
      foreach (var c in go.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
      // The instance is returned with its colliders marked for destruction. Code running later in
      // the same frame can still find them.
      return go;
    }
  }
}
