/*
 * Holds the cosmetic catalog of slot items, colour skins and earn-only rewards, along with the
 * ownership, pricing, purchase and prop-attach rules that read it. Static fields are built in
 * textual order. The static constructor then appends the second item catalog and the reward items
 * to Items, and rebuilds SkinColors so that base and second-catalog skins are sorted by finish
 * tier, with every reward and floor skin appended last. A skin's finish travels inside its
 * colour's alpha: C writes it and FinishOf reads it back, and that result picks the price tier in
 * SkinPriceOf and the texture name in FinishTexture. Ownership is a set of id strings in
 * SaveData.ownedCosmetics, with item ids stored as they are and skin names mapped through SkinId;
 * the buy and grant methods only change that SaveData in memory and debit credits. Attach
 * instantiates a prefab by file name under an anchor transform and hands it to the fitting and
 * effects helpers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AlienGame.Save;

namespace AlienGame.Net
{
    // Cosmetic catalog: slot items, paint skins and their prices, plus the
    // earn-only reward pieces.
    public static class Cosmetics
    {
        // Earn-only reward items; granted, never bought.
        private static readonly CosmeticItem[] Rewards = {
            new CosmeticItem { id = "mownarch_crown", slot = CosmeticSlot.Hat, name = "Mownarch's Crown", price = 50000 },
            new CosmeticItem { id = "gnome_beard", slot = CosmeticSlot.Glasses, name = "Gnome King Beard", price = 50000 },
            new CosmeticItem { id = "lawn_lord", slot = CosmeticSlot.Outfit, name = "Lawn Lord Regalia", price = 50000 },
        };
        /// <summary>
        /// Reward colour skins stay outside SkinColors until the static constructor appends them at
        /// its end. Their names feed rewardSkins, so TryBuySkin refuses them, and GrantMowerRewards
        /// adds their SkinId to the save. The finish argument to C is stored in alpha: Metallic
        /// gives alpha 0.95 and Glow gives 0.90.
        /// </summary>
        private static readonly (string name, Color color)[] RewardSkinColors = {
            ("Mownarch Red", C("D0221A", SkinFinish.Metallic)),
            ("Fresh Cut", C("9BFF3A", SkinFinish.Glow)),
        };
        /// <summary>
        /// Exposes the reward array read-only. The same three objects are also appended to Items by
        /// the static constructor, so Get can find them by id.
        /// </summary>
        public static IReadOnlyList<CosmeticItem> RewardItems { get { return Rewards; } }
        /// <summary>
        /// Names only, in declaration order. The sequence is lazy, so every enumeration runs a new
        /// Select over the array.
        /// </summary>
        public static IEnumerable<string> RewardSkinNames { get { return RewardSkinColors.Select(s => s.name); } }

        // Earn-only floor skins.
        private static readonly (string name, Color color)[] FloorSkinColors = {
            ("Deep Dive", C("2AE8FF", SkinFinish.Glow)),
            ("Sky Lobby", C("39E0C0", SkinFinish.Metallic)),
            ("Penthouse", C("FFD84A", SkinFinish.Glow)),
        };
        /// <summary>
        /// Floor skins share the reward rules: their names are in rewardSkins and they land at the
        /// end of SkinColors, but GrantMowerRewards does not add them. Within this class, OwnsSkin
        /// reports them owned only when the SkinId of the name is already present in
        /// ownedCosmetics.
        /// </summary>
        public static IEnumerable<string> FloorSkinNames { get { return FloorSkinColors.Select(s => s.name); } }
        /// <summary>
        /// Lookup set of reward item ids used by IsReward. It depends on Rewards being declared
        /// above it, because static field initializers run in textual order; moving this line above
        /// Rewards would pass a null array to Select and throw during type initialization.
        /// </summary>
        private static readonly HashSet<string> rewardIds =
            new HashSet<string>(Rewards.Select(r => r.id));
        /// <summary>
        /// Every reward and floor skin name, used by IsRewardSkin and through it by ListedSkin and
        /// TryBuySkin. The same ordering rule as rewardIds applies: both source arrays must be
        /// initialized above this line.
        /// </summary>
        private static readonly HashSet<string> rewardSkins =
            new HashSet<string>(RewardSkinColors.Concat(FloorSkinColors).Select(s => s.name));
        /// <summary>
        /// Reward skins followed by floor skins, recomputed on each access. The static constructor
        /// uses it to append them after the sorted purchasable skins.
        /// </summary>
        private static IEnumerable<(string name, Color color)> AllRewardSkins =>
            RewardSkinColors.Concat(FloorSkinColors);
        /// <summary>
        /// Membership is by id only, so any CosmeticItem instance whose id matches a reward counts,
        /// not just the objects in Rewards. A null item returns false rather than throwing.
        /// </summary>
        public static bool IsReward(CosmeticItem item) => item != null && rewardIds.Contains(item.id);
        /// <summary>
        /// Matches on display name, the same key that SkinColors, SkinPriceOf and SkinId use. Names
        /// are compared exactly, so a difference in case or spacing misses.
        /// </summary>
        public static bool IsRewardSkin(string name) => rewardSkins.Contains(name);
        // Wardrobe display filter: earnable-only items stay hidden until owned.
        public static bool Listed(SaveData save, CosmeticItem item) => !IsReward(item) || Owns(save, item);
        /// <summary>
        /// Skin counterpart of Listed: every purchasable name is listed, and a reward or floor skin
        /// appears only after OwnsSkin finds its SkinId in the save. For example, 'Deep Dive' stays
        /// hidden until ownedCosmetics holds 'skin_deep_dive'. Listed above returns true for a null
        /// item, because IsReward(null) is false and Owns is then never called.
        /// </summary>
        public static bool ListedSkin(SaveData save, string name) => !IsRewardSkin(name) || OwnsSkin(save, name);

        // Grant any reward cosmetics/skins not already owned (idempotent).
        // Caller persists. Returns true if something was granted.
        public static bool GrantMowerRewards(SaveData save)
        {
            // Set as soon as anything is added, so a second call on the same save returns false
            // and changes nothing.
            bool granted = false;
            // Item rewards are stored under their plain id, the same key that Owns and TryBuy
            // check.
            foreach (var r in Rewards)
                if (!save.ownedCosmetics.Contains(r.id)) { save.ownedCosmetics.Add(r.id); granted = true; }
            // Only RewardSkinColors are walked. FloorSkinColors entries are not added here, even
            // though the rest of the class treats them as rewards.
            foreach (var s in RewardSkinColors)
            {
                // Skin ownership uses the SkinId form, so 'Mownarch Red' is stored as
                // 'skin_mownarch_red'. Storing the bare name would leave OwnsSkin false.
                string id = SkinId(s.name);
                // The Contains check keeps repeated calls from adding duplicate ids.
                if (!save.ownedCosmetics.Contains(id)) { save.ownedCosmetics.Add(id); granted = true; }
            }
            // True tells the caller the save changed and needs persisting; nothing here writes it
            // out.
            return granted;
        }

        /// <summary>
        /// Read-only view of the second catalog. After the static constructor these same objects
        /// are also inside Items, so this is a subset view rather than a separate list of
        /// purchasable items.
        /// </summary>
        public static IReadOnlyList<CosmeticItem> Wardrobe6Items { get { return Wardrobe6; } }
        /// <summary>
        /// Names of the second catalog's skins in their declaration order. The same names also
        /// appear in SkinColors after the static constructor, but there they are regrouped by
        /// finish tier rather than kept together.
        /// </summary>
        public static IEnumerable<string> Wardrobe6SkinNames { get { return Skins6.Select(s => s.name); } }

        /// <summary>
        /// The full item list searched by Get. Only the base entries appear here; the static
        /// constructor appends Wardrobe6 and then Rewards, so any code reading Items sees all three
        /// groups in that order. The reward entries are present but refused by TryBuy. Prices are
        /// the credits TryBuy debits, and slot groups are interleaved rather than sorted.
        /// </summary>
        public static readonly List<CosmeticItem> Items = new List<CosmeticItem> {
            new CosmeticItem { id = "party_hat", slot = CosmeticSlot.Hat, name = "Party Hat", price = 800 },
            new CosmeticItem { id = "beanie", slot = CosmeticSlot.Hat, name = "Cozy Beanie", price = 1000 },
            new CosmeticItem { id = "traffic_cone", slot = CosmeticSlot.Hat, name = "Traffic Cone", price = 1200 },
            new CosmeticItem { id = "tinfoil_hat", slot = CosmeticSlot.Hat, name = "Tinfoil Hat", price = 1400 },
            new CosmeticItem { id = "propeller_cap", slot = CosmeticSlot.Hat, name = "Propeller Cap", price = 1800 },
            new CosmeticItem { id = "chef_hat", slot = CosmeticSlot.Hat, name = "Chef's Toque", price = 1800 },
            new CosmeticItem { id = "cowboy_hat", slot = CosmeticSlot.Hat, name = "Space Cowboy", price = 2200 },
            new CosmeticItem { id = "flower_crown", slot = CosmeticSlot.Hat, name = "Flower Crown", price = 2200 },
            new CosmeticItem { id = "pirate_hat", slot = CosmeticSlot.Hat, name = "Pirate Captain", price = 2600 },
            new CosmeticItem { id = "viking_helmet", slot = CosmeticSlot.Hat, name = "Viking Helmet", price = 3000 },
            new CosmeticItem { id = "top_hat", slot = CosmeticSlot.Hat, name = "Fancy Top Hat", price = 3600 },
            new CosmeticItem { id = "crown", slot = CosmeticSlot.Hat, name = "Royal Crown", price = 6000 },
            new CosmeticItem { id = "nerd_glasses", slot = CosmeticSlot.Glasses, name = "Nerd Specs", price = 700 },
            new CosmeticItem { id = "3d_glasses", slot = CosmeticSlot.Glasses, name = "3D Glasses", price = 900 },
            new CosmeticItem { id = "heart_glasses", slot = CosmeticSlot.Glasses, name = "Heart Glasses", price = 1200 },
            new CosmeticItem { id = "star_glasses", slot = CosmeticSlot.Glasses, name = "Superstar Shades", price = 1400 },
            new CosmeticItem { id = "shades", slot = CosmeticSlot.Glasses, name = "Aviators", price = 1800 },
            new CosmeticItem { id = "ski_goggles", slot = CosmeticSlot.Glasses, name = "Ski Goggles", price = 1800 },
            new CosmeticItem { id = "monocle", slot = CosmeticSlot.Glasses, name = "Distinguished Monocle", price = 2400 },
            new CosmeticItem { id = "visor", slot = CosmeticSlot.Glasses, name = "Cyber Visor", price = 3200 },
            new CosmeticItem { id = "baseball_cap", slot = CosmeticSlot.Hat, name = "Ball Cap", price = 700 },
            new CosmeticItem { id = "bucket_hat", slot = CosmeticSlot.Hat, name = "Bucket Hat", price = 900 },
            new CosmeticItem { id = "fez", slot = CosmeticSlot.Hat, name = "Dapper Fez", price = 1100 },
            new CosmeticItem { id = "bunny_ears", slot = CosmeticSlot.Hat, name = "Bunny Ears", price = 1300 },
            new CosmeticItem { id = "santa_hat", slot = CosmeticSlot.Hat, name = "Santa Hat", price = 1500 },
            new CosmeticItem { id = "graduation_cap", slot = CosmeticSlot.Hat, name = "Graduation Cap", price = 1600 },
            new CosmeticItem { id = "devil_horns", slot = CosmeticSlot.Hat, name = "Devil Horns", price = 1800 },
            new CosmeticItem { id = "halo", slot = CosmeticSlot.Hat, name = "Angel Halo", price = 1800 },
            new CosmeticItem { id = "sombrero", slot = CosmeticSlot.Hat, name = "Grande Sombrero", price = 2400 },
            new CosmeticItem { id = "unicorn_horn", slot = CosmeticSlot.Hat, name = "Unicorn Horn", price = 2600 },
            new CosmeticItem { id = "wizard_hat", slot = CosmeticSlot.Hat, name = "Wizard Hat", price = 2800 },
            new CosmeticItem { id = "ufo_hat", slot = CosmeticSlot.Hat, name = "Mini UFO", price = 3400 },
            new CosmeticItem { id = "knight_helmet", slot = CosmeticSlot.Hat, name = "Knight Helmet", price = 4000 },
            new CosmeticItem { id = "fishbowl_helmet", slot = CosmeticSlot.Hat, name = "Fishbowl Helmet", price = 4500 },
            new CosmeticItem { id = "clown_nose", slot = CosmeticSlot.Glasses, name = "Clown Nose", price = 500 },
            new CosmeticItem { id = "eye_patch", slot = CosmeticSlot.Glasses, name = "Pirate Eye Patch", price = 800 },
            new CosmeticItem { id = "round_specs", slot = CosmeticSlot.Glasses, name = "Wizard Specs", price = 1000 },
            new CosmeticItem { id = "sleep_mask", slot = CosmeticSlot.Glasses, name = "Sleep Mask", price = 1000 },
            new CosmeticItem { id = "groucho", slot = CosmeticSlot.Glasses, name = "Disguise Glasses", price = 1300 },
            new CosmeticItem { id = "cat_eye", slot = CosmeticSlot.Glasses, name = "Cat-Eye Glasses", price = 1500 },
            new CosmeticItem { id = "domino_mask", slot = CosmeticSlot.Glasses, name = "Hero Mask", price = 1700 },
            new CosmeticItem { id = "ninja_mask", slot = CosmeticSlot.Glasses, name = "Ninja Mask", price = 2000 },
            new CosmeticItem { id = "scuba_mask", slot = CosmeticSlot.Glasses, name = "Scuba Mask", price = 2200 },
            new CosmeticItem { id = "masquerade", slot = CosmeticSlot.Glasses, name = "Masquerade Mask", price = 2800 },
            new CosmeticItem { id = "steampunk_goggles", slot = CosmeticSlot.Glasses, name = "Steampunk Goggles", price = 3000 },
            new CosmeticItem { id = "pajamas", slot = CosmeticSlot.Outfit, name = "Starry Pajamas", price = 1200 },
            new CosmeticItem { id = "ugly_sweater", slot = CosmeticSlot.Outfit, name = "Ugly Holiday Sweater", price = 1200 },
            new CosmeticItem { id = "golfer", slot = CosmeticSlot.Outfit, name = "Golf Pro", price = 1300 },
            new CosmeticItem { id = "referee", slot = CosmeticSlot.Outfit, name = "Referee", price = 1400 },
            new CosmeticItem { id = "prisoner", slot = CosmeticSlot.Outfit, name = "Jailbird Jumpsuit", price = 1500 },
            new CosmeticItem { id = "clown", slot = CosmeticSlot.Outfit, name = "Circus Clown", price = 1500 },
            new CosmeticItem { id = "doctor", slot = CosmeticSlot.Outfit, name = "Dr. Probe", price = 1600 },
            new CosmeticItem { id = "hippie", slot = CosmeticSlot.Outfit, name = "Tie-Dye Hippie", price = 1700 },
            new CosmeticItem { id = "hawaiian", slot = CosmeticSlot.Outfit, name = "Beach Vacation", price = 1800 },
            new CosmeticItem { id = "lumberjack", slot = CosmeticSlot.Outfit, name = "Lumberjack Flannel", price = 1800 },
            new CosmeticItem { id = "cow", slot = CosmeticSlot.Outfit, name = "Cow Onesie", price = 1900 },
            new CosmeticItem { id = "chef", slot = CosmeticSlot.Outfit, name = "Head Chef", price = 2000 },
            new CosmeticItem { id = "safari", slot = CosmeticSlot.Outfit, name = "Safari Explorer", price = 2000 },
            new CosmeticItem { id = "camo", slot = CosmeticSlot.Outfit, name = "Army Camo", price = 2200 },
            new CosmeticItem { id = "hotdog", slot = CosmeticSlot.Outfit, name = "Hot Dog", price = 2200 },
            new CosmeticItem { id = "sheriff", slot = CosmeticSlot.Outfit, name = "Denim Sheriff", price = 2400 },
            new CosmeticItem { id = "lab_coat", slot = CosmeticSlot.Outfit, name = "Mad Scientist", price = 2600 },
            new CosmeticItem { id = "scuba", slot = CosmeticSlot.Outfit, name = "Scuba Diver", price = 2600 },
            new CosmeticItem { id = "firefighter", slot = CosmeticSlot.Outfit, name = "Firefighter", price = 2800 },
            new CosmeticItem { id = "ninja", slot = CosmeticSlot.Outfit, name = "Shadow Ninja", price = 3000 },
            new CosmeticItem { id = "mummy", slot = CosmeticSlot.Outfit, name = "Mummy Wrap", price = 3200 },
            new CosmeticItem { id = "astronaut", slot = CosmeticSlot.Outfit, name = "Astronaut (ironic)", price = 3400 },
            new CosmeticItem { id = "turtle", slot = CosmeticSlot.Outfit, name = "Sewer Turtle", price = 3600 },
            new CosmeticItem { id = "mobster", slot = CosmeticSlot.Outfit, name = "Pinstripe Mob Boss", price = 3800 },
            new CosmeticItem { id = "tuxedo", slot = CosmeticSlot.Outfit, name = "Secret Agent Tux", price = 4000 },
            new CosmeticItem { id = "pirate", slot = CosmeticSlot.Outfit, name = "Pirate Captain", price = 4200 },
            new CosmeticItem { id = "disco", slot = CosmeticSlot.Outfit, name = "Disco Fever", price = 4500 },
            new CosmeticItem { id = "rockstar", slot = CosmeticSlot.Outfit, name = "Leopard Rock Star", price = 4500 },
            new CosmeticItem { id = "vampire", slot = CosmeticSlot.Outfit, name = "Count Alienula", price = 5000 },
            new CosmeticItem { id = "wizard", slot = CosmeticSlot.Outfit, name = "Grand Wizard", price = 5200 },
            new CosmeticItem { id = "superhero", slot = CosmeticSlot.Outfit, name = "Captain Cosmos", price = 5500 },
            new CosmeticItem { id = "space_marine", slot = CosmeticSlot.Outfit, name = "Space Marine", price = 5500 },
            new CosmeticItem { id = "knight", slot = CosmeticSlot.Outfit, name = "Chainmail Knight", price = 6000 },
            new CosmeticItem { id = "royal", slot = CosmeticSlot.Outfit, name = "Galactic Emperor", price = 8000 },
            new CosmeticItem { id = "galaxy", slot = CosmeticSlot.Outfit, name = "Nebula Bodysuit", price = 9000 },
            new CosmeticItem { id = "happy", slot = CosmeticSlot.Face, name = "Big Smile", price = 600 },
            new CosmeticItem { id = "sleepy", slot = CosmeticSlot.Face, name = "Sleepy Head", price = 700 },
            new CosmeticItem { id = "mustache", slot = CosmeticSlot.Face, name = "Fancy Mustache", price = 900 },
            new CosmeticItem { id = "angry", slot = CosmeticSlot.Face, name = "Grumpy", price = 900 },
            new CosmeticItem { id = "googly", slot = CosmeticSlot.Face, name = "Googly Eyes", price = 1200 },
            new CosmeticItem { id = "fangs", slot = CosmeticSlot.Face, name = "Vampire Fangs", price = 1400 },
            new CosmeticItem { id = "cyclops", slot = CosmeticSlot.Face, name = "Cyclops", price = 1800 },
            new CosmeticItem { id = "star_eyes", slot = CosmeticSlot.Face, name = "Star Struck", price = 2000 },
            new CosmeticItem { id = "three_eyes", slot = CosmeticSlot.Face, name = "Three Eyes", price = 2400 },
            new CosmeticItem { id = "bug_eyes", slot = CosmeticSlot.Face, name = "Bug Eyes", price = 3000 },
            new CosmeticItem { id = "robot", slot = CosmeticSlot.Face, name = "Robo-Visor", price = 3600 },
            new CosmeticItem { id = "cat_ears", slot = CosmeticSlot.Hat, name = "Kitty Ears", price = 800 },
            new CosmeticItem { id = "beret", slot = CosmeticSlot.Hat, name = "Artiste Beret", price = 900 },
            new CosmeticItem { id = "hard_hat", slot = CosmeticSlot.Hat, name = "Hard Hat", price = 1000 },
            new CosmeticItem { id = "bowler_hat", slot = CosmeticSlot.Hat, name = "Bowler Hat", price = 1100 },
            new CosmeticItem { id = "headphones", slot = CosmeticSlot.Hat, name = "DJ Headphones", price = 1200 },
            new CosmeticItem { id = "arrow_head", slot = CosmeticSlot.Hat, name = "Arrow Through Head", price = 1200 },
            new CosmeticItem { id = "lamp_shade", slot = CosmeticSlot.Hat, name = "Party Lamp Shade", price = 1300 },
            new CosmeticItem { id = "antlers", slot = CosmeticSlot.Hat, name = "Reindeer Antlers", price = 1400 },
            new CosmeticItem { id = "pith_helmet", slot = CosmeticSlot.Hat, name = "Pith Helmet", price = 1400 },
            new CosmeticItem { id = "deerstalker", slot = CosmeticSlot.Hat, name = "Detective Deerstalker", price = 1500 },
            new CosmeticItem { id = "cheese_hat", slot = CosmeticSlot.Hat, name = "Cheesehead", price = 1500 },
            new CosmeticItem { id = "captain_hat", slot = CosmeticSlot.Hat, name = "Ship Captain", price = 1600 },
            new CosmeticItem { id = "mohawk", slot = CosmeticSlot.Hat, name = "Punk Mohawk", price = 1600 },
            new CosmeticItem { id = "ushanka", slot = CosmeticSlot.Hat, name = "Fuzzy Ushanka", price = 1700 },
            new CosmeticItem { id = "heli_beanie", slot = CosmeticSlot.Hat, name = "Heli Beanie", price = 1800 },
            new CosmeticItem { id = "firefighter_helmet", slot = CosmeticSlot.Hat, name = "Fire Chief Helmet", price = 1800 },
            new CosmeticItem { id = "mushroom_cap", slot = CosmeticSlot.Hat, name = "Toadstool Cap", price = 1900 },
            new CosmeticItem { id = "pizza_hat", slot = CosmeticSlot.Hat, name = "Pizza Slice", price = 1900 },
            new CosmeticItem { id = "frog_hat", slot = CosmeticSlot.Hat, name = "Froggy Hood", price = 2000 },
            new CosmeticItem { id = "chicken_hat", slot = CosmeticSlot.Hat, name = "Chicken Hood", price = 2000 },
            new CosmeticItem { id = "laurel_wreath", slot = CosmeticSlot.Hat, name = "Golden Laurels", price = 2100 },
            new CosmeticItem { id = "tiara", slot = CosmeticSlot.Hat, name = "Sparkle Tiara", price = 2200 },
            new CosmeticItem { id = "pompadour", slot = CosmeticSlot.Hat, name = "Rock 'n' Roll Quiff", price = 2200 },
            new CosmeticItem { id = "clown_wig", slot = CosmeticSlot.Hat, name = "Rainbow Clown Wig", price = 2300 },
            new CosmeticItem { id = "shark_hat", slot = CosmeticSlot.Hat, name = "Shark Attack", price = 2400 },
            new CosmeticItem { id = "rubber_duck", slot = CosmeticSlot.Hat, name = "Rubber Ducky", price = 2400 },
            new CosmeticItem { id = "satellite_dish", slot = CosmeticSlot.Hat, name = "Signal Dish", price = 2500 },
            new CosmeticItem { id = "potted_plant", slot = CosmeticSlot.Hat, name = "Potted Sunflower", price = 2500 },
            new CosmeticItem { id = "burger_hat", slot = CosmeticSlot.Hat, name = "Double Cheeseburger", price = 2600 },
            new CosmeticItem { id = "jester_hat", slot = CosmeticSlot.Hat, name = "Court Jester", price = 2600 },
            new CosmeticItem { id = "bicorne", slot = CosmeticSlot.Hat, name = "Admiral Bicorne", price = 2800 },
            new CosmeticItem { id = "octopus_hat", slot = CosmeticSlot.Hat, name = "Octo-Hat", price = 2800 },
            new CosmeticItem { id = "football_helmet", slot = CosmeticSlot.Hat, name = "Football Helmet", price = 3000 },
            new CosmeticItem { id = "ice_cream_hat", slot = CosmeticSlot.Hat, name = "Triple Scoop", price = 3000 },
            new CosmeticItem { id = "birthday_cake", slot = CosmeticSlot.Hat, name = "Birthday Cake", price = 3200 },
            new CosmeticItem { id = "planet_hat", slot = CosmeticSlot.Hat, name = "Ringed Planet", price = 3400 },
            new CosmeticItem { id = "centurion_helmet", slot = CosmeticSlot.Hat, name = "Centurion Helmet", price = 3800 },
            new CosmeticItem { id = "samurai_kabuto", slot = CosmeticSlot.Hat, name = "Samurai Kabuto", price = 4200 },
            new CosmeticItem { id = "astronaut_helmet", slot = CosmeticSlot.Hat, name = "Astronaut Helmet", price = 4500 },
            new CosmeticItem { id = "disco_ball", slot = CosmeticSlot.Hat, name = "Disco Ball", price = 5000 },
            new CosmeticItem { id = "big_brain", slot = CosmeticSlot.Hat, name = "Galaxy Brain", price = 7500 },
            new CosmeticItem { id = "galactic_crown", slot = CosmeticSlot.Hat, name = "Crown of the Cosmos", price = 12000 },
            new CosmeticItem { id = "strong_man_hair", slot = CosmeticSlot.Hat, name = "Strong Man Hair", price = 9999 },
            new CosmeticItem { id = "strong_man_hair_super", slot = CosmeticSlot.Hat, name = "Super Strong Man Hair", price = 9999 },
            new CosmeticItem { id = "pig_snout", slot = CosmeticSlot.Glasses, name = "Piggy Snout", price = 500 },
            new CosmeticItem { id = "cat_whiskers", slot = CosmeticSlot.Glasses, name = "Kitty Whiskers", price = 500 },
            new CosmeticItem { id = "duck_bill", slot = CosmeticSlot.Glasses, name = "Duck Bill", price = 700 },
            new CosmeticItem { id = "rose_teeth", slot = CosmeticSlot.Glasses, name = "Rose Between Teeth", price = 800 },
            new CosmeticItem { id = "party_blower", slot = CosmeticSlot.Glasses, name = "Party Blower", price = 800 },
            new CosmeticItem { id = "round_shades", slot = CosmeticSlot.Glasses, name = "Groovy Round Shades", price = 900 },
            new CosmeticItem { id = "pince_nez", slot = CosmeticSlot.Glasses, name = "Pince-Nez", price = 1000 },
            new CosmeticItem { id = "shutter_shades", slot = CosmeticSlot.Glasses, name = "Shutter Shades", price = 1100 },
            new CosmeticItem { id = "bubble_pipe", slot = CosmeticSlot.Glasses, name = "Bubble Pipe", price = 1100 },
            new CosmeticItem { id = "swim_goggles", slot = CosmeticSlot.Glasses, name = "Swim Goggles", price = 1200 },
            new CosmeticItem { id = "bandana", slot = CosmeticSlot.Glasses, name = "Outlaw Bandana", price = 1200 },
            new CosmeticItem { id = "pixel_shades", slot = CosmeticSlot.Glasses, name = "Deal-With-It Shades", price = 1400 },
            new CosmeticItem { id = "safety_goggles", slot = CosmeticSlot.Glasses, name = "Lab Safety Goggles", price = 1400 },
            new CosmeticItem { id = "sport_shades", slot = CosmeticSlot.Glasses, name = "Pro Sport Shades", price = 1500 },
            new CosmeticItem { id = "hypno_specs", slot = CosmeticSlot.Glasses, name = "Hypno Specs", price = 1600 },
            new CosmeticItem { id = "butterfly_mask", slot = CosmeticSlot.Glasses, name = "Butterfly Mask", price = 1700 },
            new CosmeticItem { id = "binocular_specs", slot = CosmeticSlot.Glasses, name = "Binocu-Specs", price = 1800 },
            new CosmeticItem { id = "phantom_mask", slot = CosmeticSlot.Glasses, name = "Phantom Mask", price = 1900 },
            new CosmeticItem { id = "wizard_beard", slot = CosmeticSlot.Glasses, name = "Wizard Beard", price = 2000 },
            new CosmeticItem { id = "cyclops_visor", slot = CosmeticSlot.Glasses, name = "Optic Blast Visor", price = 2200 },
            new CosmeticItem { id = "hockey_mask", slot = CosmeticSlot.Glasses, name = "Goalie Mask", price = 2200 },
            new CosmeticItem { id = "kitsune", slot = CosmeticSlot.Glasses, name = "Kitsune Mask", price = 2400 },
            new CosmeticItem { id = "skull_mask", slot = CosmeticSlot.Glasses, name = "Skull Mask", price = 2400 },
            new CosmeticItem { id = "luchador", slot = CosmeticSlot.Glasses, name = "Luchador Mask", price = 2600 },
            new CosmeticItem { id = "tiki_mask", slot = CosmeticSlot.Glasses, name = "Tiki Mask", price = 2600 },
            new CosmeticItem { id = "scouter", slot = CosmeticSlot.Glasses, name = "Power Scouter", price = 2800 },
            new CosmeticItem { id = "gas_mask", slot = CosmeticSlot.Glasses, name = "Gas Mask", price = 2800 },
            new CosmeticItem { id = "welding_mask", slot = CosmeticSlot.Glasses, name = "Welding Mask", price = 3000 },
            new CosmeticItem { id = "plague_doctor", slot = CosmeticSlot.Glasses, name = "Plague Doctor", price = 3200 },
            new CosmeticItem { id = "oni_mask", slot = CosmeticSlot.Glasses, name = "Oni Mask", price = 3400 },
            new CosmeticItem { id = "night_vision", slot = CosmeticSlot.Glasses, name = "Night-Vision Goggles", price = 3600 },
            new CosmeticItem { id = "vr_headset", slot = CosmeticSlot.Glasses, name = "VR Headset", price = 4000 },
            new CosmeticItem { id = "karate", slot = CosmeticSlot.Outfit, name = "Karate Gi", price = 1200 },
            new CosmeticItem { id = "sailor", slot = CosmeticSlot.Outfit, name = "Sailor Stripes", price = 1300 },
            new CosmeticItem { id = "farmer", slot = CosmeticSlot.Outfit, name = "Country Farmer", price = 1300 },
            new CosmeticItem { id = "cozy_sweater", slot = CosmeticSlot.Outfit, name = "Cozy Cable Knit", price = 1400 },
            new CosmeticItem { id = "lifeguard", slot = CosmeticSlot.Outfit, name = "Lifeguard", price = 1500 },
            new CosmeticItem { id = "hockey", slot = CosmeticSlot.Outfit, name = "Hockey Jersey", price = 1600 },
            new CosmeticItem { id = "dalmatian", slot = CosmeticSlot.Outfit, name = "Dalmatian Onesie", price = 1700 },
            new CosmeticItem { id = "candy_cane", slot = CosmeticSlot.Outfit, name = "Candy Cane", price = 1700 },
            new CosmeticItem { id = "watermelon", slot = CosmeticSlot.Outfit, name = "Watermelon", price = 1800 },
            new CosmeticItem { id = "strawberry", slot = CosmeticSlot.Outfit, name = "Strawberry", price = 1800 },
            new CosmeticItem { id = "banana", slot = CosmeticSlot.Outfit, name = "Top Banana", price = 1900 },
            new CosmeticItem { id = "zebra", slot = CosmeticSlot.Outfit, name = "Zebra Onesie", price = 1900 },
            new CosmeticItem { id = "giraffe", slot = CosmeticSlot.Outfit, name = "Giraffe Onesie", price = 1900 },
            new CosmeticItem { id = "penguin", slot = CosmeticSlot.Outfit, name = "Penguin Suit", price = 2000 },
            new CosmeticItem { id = "gingerbread", slot = CosmeticSlot.Outfit, name = "Gingerbread Pal", price = 2000 },
            new CosmeticItem { id = "bee", slot = CosmeticSlot.Outfit, name = "Busy Bee", price = 2100 },
            new CosmeticItem { id = "mall_cop", slot = CosmeticSlot.Outfit, name = "Mall Cop", price = 2200 },
            new CosmeticItem { id = "kilt", slot = CosmeticSlot.Outfit, name = "Highland Kilt", price = 2300 },
            new CosmeticItem { id = "tiger", slot = CosmeticSlot.Outfit, name = "Tiger Stripes", price = 2400 },
            new CosmeticItem { id = "rainbow", slot = CosmeticSlot.Outfit, name = "Over the Rainbow", price = 2400 },
            new CosmeticItem { id = "arctic", slot = CosmeticSlot.Outfit, name = "Arctic Explorer", price = 2600 },
            new CosmeticItem { id = "skeleton", slot = CosmeticSlot.Outfit, name = "Spooky Skeleton", price = 2600 },
            new CosmeticItem { id = "jester", slot = CosmeticSlot.Outfit, name = "Harlequin Jester", price = 2800 },
            new CosmeticItem { id = "hazmat", slot = CosmeticSlot.Outfit, name = "Hazmat Suit", price = 2800 },
            new CosmeticItem { id = "party_animal", slot = CosmeticSlot.Outfit, name = "Party Animal", price = 3000 },
            new CosmeticItem { id = "marching_band", slot = CosmeticSlot.Outfit, name = "Marching Band", price = 3200 },
            new CosmeticItem { id = "dino", slot = CosmeticSlot.Outfit, name = "Dino Onesie", price = 3400 },
            new CosmeticItem { id = "raver", slot = CosmeticSlot.Outfit, name = "Neon Raver", price = 3600 },
            new CosmeticItem { id = "robot_suit", slot = CosmeticSlot.Outfit, name = "Tin Can Robot", price = 4000 },
            new CosmeticItem { id = "cyborg", slot = CosmeticSlot.Outfit, name = "Circuit Cyborg", price = 4500 },
            new CosmeticItem { id = "thunder_hero", slot = CosmeticSlot.Outfit, name = "Thunder Hero", price = 5500 },
            new CosmeticItem { id = "holo", slot = CosmeticSlot.Outfit, name = "Holo Popstar", price = 6000 },
            new CosmeticItem { id = "lava_golem", slot = CosmeticSlot.Outfit, name = "Magma Golem", price = 7000 },
            new CosmeticItem { id = "elvis", slot = CosmeticSlot.Outfit, name = "The King (of Mars)", price = 10000 },
            new CosmeticItem { id = "strong_man_gi", slot = CosmeticSlot.Outfit, name = "Strong Man Gi", price = 9999 },
            new CosmeticItem { id = "strong_man_gi_blue", slot = CosmeticSlot.Outfit, name = "Strong Man Gi (Blue)", price = 9999 },
            new CosmeticItem { id = "beady_eyes", slot = CosmeticSlot.Face, name = "Beady Eyes", price = 600 },
            new CosmeticItem { id = "wink", slot = CosmeticSlot.Face, name = "Cheeky Wink", price = 800 },
            new CosmeticItem { id = "buck_teeth", slot = CosmeticSlot.Face, name = "Buck Teeth", price = 900 },
            new CosmeticItem { id = "shocked", slot = CosmeticSlot.Face, name = "Totally Shocked", price = 1000 },
            new CosmeticItem { id = "silly", slot = CosmeticSlot.Face, name = "Silly Tongue", price = 1100 },
            new CosmeticItem { id = "crying", slot = CosmeticSlot.Face, name = "Waterworks", price = 1200 },
            new CosmeticItem { id = "knocked_out", slot = CosmeticSlot.Face, name = "Knocked Out", price = 1300 },
            new CosmeticItem { id = "lumber_beard", slot = CosmeticSlot.Face, name = "Lumberjack Beard", price = 1400 },
            new CosmeticItem { id = "heart_eyes", slot = CosmeticSlot.Face, name = "Heart Eyes", price = 1600 },
            new CosmeticItem { id = "kawaii", slot = CosmeticSlot.Face, name = "Kawaii Sparkle", price = 1800 },
            new CosmeticItem { id = "clown_paint", slot = CosmeticSlot.Face, name = "Clown Paint", price = 1800 },
            new CosmeticItem { id = "pixel_face", slot = CosmeticSlot.Face, name = "8-Bit Face", price = 2000 },
            new CosmeticItem { id = "evil_grin", slot = CosmeticSlot.Face, name = "Evil Grin", price = 2200 },
            new CosmeticItem { id = "zombie", slot = CosmeticSlot.Face, name = "Zombie", price = 2400 },
            new CosmeticItem { id = "money_eyes", slot = CosmeticSlot.Face, name = "Money Eyes", price = 2600 },
            new CosmeticItem { id = "spider_eyes", slot = CosmeticSlot.Face, name = "Spider Eyes", price = 3000 },
            new CosmeticItem { id = "laser_eyes", slot = CosmeticSlot.Face, name = "Laser Eyes", price = 4000 }
        };

        /// <summary>
        /// Price of a plain-finish skin, and also the fallback SkinPriceOf returns for a name it
        /// does not find.
        /// </summary>
        public const int SkinPrice = 50;

        /// <summary>
        /// Purchasable skins. The initializer holds only the base list; the static constructor
        /// replaces the array, so at run time it also contains Skins6 and the reward skins. They
        /// are sorted plain, metallic, glow, then all pattern finishes, with reward skins last. The
        /// first entry is plain and stays first after the stable sort, which makes it the free
        /// default in OwnsSkin. Pattern entries use a white hex and differ only by finish.
        /// </summary>
        public static readonly (string name, Color color)[] SkinColors = {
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
            ("Zebra Print", C("FFFFFF", SkinFinish.Zebra))
        };

        // Wardrobe 6: the second catalog of slot items and skins.
        private static readonly CosmeticItem[] Wardrobe6 = new[] {
            new CosmeticItem { id = "fake_antennae", slot = CosmeticSlot.Hat, name = "Spare Antennae", price = 600 },
            new CosmeticItem { id = "trucker_cap", slot = CosmeticSlot.Hat, name = "Trucker Cap", price = 750 },
            new CosmeticItem { id = "ninja_headband", slot = CosmeticSlot.Hat, name = "Shinobi Headband", price = 900 },
            new CosmeticItem { id = "straw_hat", slot = CosmeticSlot.Hat, name = "Straw Sun Hat", price = 1100 },
            new CosmeticItem { id = "donut_hat", slot = CosmeticSlot.Hat, name = "Sprinkle Donut", price = 1300 },
            new CosmeticItem { id = "police_cap", slot = CosmeticSlot.Hat, name = "Space Cop Cap", price = 1500 },
            new CosmeticItem { id = "sushi_hat", slot = CosmeticSlot.Hat, name = "Salmon Nigiri", price = 1600 },
            new CosmeticItem { id = "afro", slot = CosmeticSlot.Hat, name = "Far-Out Afro", price = 1800 },
            new CosmeticItem { id = "miner_helmet", slot = CosmeticSlot.Hat, name = "Miner's Lamp Helmet", price = 1900 },
            new CosmeticItem { id = "witch_hat", slot = CosmeticSlot.Hat, name = "Crooked Witch Hat", price = 2100 },
            new CosmeticItem { id = "pumpkin_hat", slot = CosmeticSlot.Hat, name = "Jack-o'-Hat", price = 2200 },
            new CosmeticItem { id = "birds_nest", slot = CosmeticSlot.Hat, name = "Bird's Nest", price = 2400 },
            new CosmeticItem { id = "holey_top_hat", slot = CosmeticSlot.Hat, name = "Antenna-Hole Top Hat", price = 2800 },
            new CosmeticItem { id = "jellyfish_hat", slot = CosmeticSlot.Hat, name = "Jellyfish Bell", price = 3200 },
            new CosmeticItem { id = "rocket_hat", slot = CosmeticSlot.Hat, name = "Rocket Launch", price = 3800 },
            new CosmeticItem { id = "snow_globe", slot = CosmeticSlot.Hat, name = "Snow Globe", price = 4400 },
            new CosmeticItem { id = "pharaoh", slot = CosmeticSlot.Hat, name = "Pharaoh's Nemes", price = 6500 },
            new CosmeticItem { id = "pacifier", slot = CosmeticSlot.Glasses, name = "Binky", price = 400 },
            new CosmeticItem { id = "bubblegum", slot = CosmeticSlot.Glasses, name = "Bubblegum Bubble", price = 600 },
            new CosmeticItem { id = "kazoo", slot = CosmeticSlot.Glasses, name = "Party Kazoo", price = 700 },
            new CosmeticItem { id = "triangle_specs", slot = CosmeticSlot.Glasses, name = "Tri-Specs", price = 900 },
            new CosmeticItem { id = "surgical_mask", slot = CosmeticSlot.Glasses, name = "Surgeon Mask", price = 1000 },
            new CosmeticItem { id = "sunflower_specs", slot = CosmeticSlot.Glasses, name = "Flower Power Specs", price = 1200 },
            new CosmeticItem { id = "pineapple_shades", slot = CosmeticSlot.Glasses, name = "Pineapple Shades", price = 1300 },
            new CosmeticItem { id = "lightning_shades", slot = CosmeticSlot.Glasses, name = "Lightning Shades", price = 1400 },
            new CosmeticItem { id = "flame_shades", slot = CosmeticSlot.Glasses, name = "Hot Rod Flames", price = 1500 },
            new CosmeticItem { id = "opera_glasses", slot = CosmeticSlot.Glasses, name = "Opera Glasses", price = 1700 },
            new CosmeticItem { id = "jeweler_loupe", slot = CosmeticSlot.Glasses, name = "Jeweler's Loupe", price = 1800 },
            new CosmeticItem { id = "aviator_goggles", slot = CosmeticSlot.Glasses, name = "Flying Ace Goggles", price = 2200 },
            new CosmeticItem { id = "human_disguise", slot = CosmeticSlot.Glasses, name = "Totally Human Disguise", price = 3500 },
            new CosmeticItem { id = "diamond_shades", slot = CosmeticSlot.Glasses, name = "Diamond Bling Shades", price = 5000 },
            new CosmeticItem { id = "hoodie", slot = CosmeticSlot.Outfit, name = "Comfy Hoodie", price = 900 },
            new CosmeticItem { id = "basketball", slot = CosmeticSlot.Outfit, name = "Hoops Jersey", price = 1300 },
            new CosmeticItem { id = "toga", slot = CosmeticSlot.Outfit, name = "Roman Toga", price = 1400 },
            new CosmeticItem { id = "tracksuit", slot = CosmeticSlot.Outfit, name = "Retro Tracksuit", price = 1500 },
            new CosmeticItem { id = "mechanic", slot = CosmeticSlot.Outfit, name = "Grease Monkey", price = 1600 },
            new CosmeticItem { id = "ballerina", slot = CosmeticSlot.Outfit, name = "Prima Ballerina", price = 1800 },
            new CosmeticItem { id = "bunny", slot = CosmeticSlot.Outfit, name = "Bunny Onesie", price = 1900 },
            new CosmeticItem { id = "snowman", slot = CosmeticSlot.Outfit, name = "Frosty Snowman", price = 2300 },
            new CosmeticItem { id = "shark", slot = CosmeticSlot.Outfit, name = "Shark Suit", price = 2600 },
            new CosmeticItem { id = "pilot", slot = CosmeticSlot.Outfit, name = "Flying Ace Jacket", price = 2800 },
            new CosmeticItem { id = "wrestler", slot = CosmeticSlot.Outfit, name = "Title Belt Champ", price = 3000 },
            new CosmeticItem { id = "butterfly", slot = CosmeticSlot.Outfit, name = "Monarch Wings", price = 3300 },
            new CosmeticItem { id = "steampunk", slot = CosmeticSlot.Outfit, name = "Steampunk Inventor", price = 3800 },
            new CosmeticItem { id = "magician", slot = CosmeticSlot.Outfit, name = "Grand Magician", price = 4200 },
            new CosmeticItem { id = "angel", slot = CosmeticSlot.Outfit, name = "Heavenly Host", price = 4800 },
            new CosmeticItem { id = "samurai", slot = CosmeticSlot.Outfit, name = "Samurai Armour", price = 5200 },
            new CosmeticItem { id = "dragon", slot = CosmeticSlot.Outfit, name = "Dragon Onesie", price = 6800 },
            new CosmeticItem { id = "pharaoh_robe", slot = CosmeticSlot.Outfit, name = "Golden Pharaoh", price = 8500 },
            new CosmeticItem { id = "derp", slot = CosmeticSlot.Face, name = "Cross-Eyed", price = 500 },
            new CosmeticItem { id = "big_nose", slot = CosmeticSlot.Face, name = "Honker", price = 600 },
            new CosmeticItem { id = "smug", slot = CosmeticSlot.Face, name = "Smug", price = 700 },
            new CosmeticItem { id = "freckles", slot = CosmeticSlot.Face, name = "Freckled Cheeks", price = 700 },
            new CosmeticItem { id = "unibrow", slot = CosmeticSlot.Face, name = "Mega Unibrow", price = 800 },
            new CosmeticItem { id = "sus", slot = CosmeticSlot.Face, name = "Suspicious", price = 900 },
            new CosmeticItem { id = "ghost_face", slot = CosmeticSlot.Face, name = "Boo!", price = 1000 },
            new CosmeticItem { id = "nervous", slot = CosmeticSlot.Face, name = "Nervous Sweat", price = 1100 },
            new CosmeticItem { id = "glam_lashes", slot = CosmeticSlot.Face, name = "Glam Lashes", price = 1300 },
            new CosmeticItem { id = "dizzy", slot = CosmeticSlot.Face, name = "Dizzy Spirals", price = 1400 },
            new CosmeticItem { id = "puppy_eyes", slot = CosmeticSlot.Face, name = "Puppy Eyes", price = 1500 },
            new CosmeticItem { id = "snake_eyes", slot = CosmeticSlot.Face, name = "Snake Eyes", price = 1700 },
            new CosmeticItem { id = "gold_tooth", slot = CosmeticSlot.Face, name = "Gold Tooth Grin", price = 1900 },
            new CosmeticItem { id = "pumpkin_face", slot = CosmeticSlot.Face, name = "Jack-o'-Face", price = 2100 },
            new CosmeticItem { id = "glitch", slot = CosmeticSlot.Face, name = "Glitch Face", price = 2800 },
            new CosmeticItem { id = "fire_eyes", slot = CosmeticSlot.Face, name = "Blazing Eyes", price = 3200 },
            new CosmeticItem { id = "galaxy_eyes", slot = CosmeticSlot.Face, name = "Galaxy Eyes", price = 3600 }
        };

        /// <summary>
        /// Second catalog of skins, merged into SkinColors by the static constructor.
        /// Wardrobe6SkinNames still lists them in this declaration order.
        /// </summary>
        private static readonly (string name, Color color)[] Skins6 = {
            ("Sage", C("8FBC8F")),
            ("Mustard", C("E1AD01")),
            ("Rust", C("B7410E")),
            ("Burgundy", C("800020")),
            ("Petrol", C("1F5F6B")),
            ("Aquamarine", C("7FFFD4")),
            ("Sapphire", C("0F52BA")),
            ("Amethyst", C("9966CC")),
            ("Raspberry", C("E30B5C")),
            ("Apricot", C("FBCEB1")),
            ("Khaki", C("C3B091")),
            ("Mocha", C("6F4E37")),
            ("Slate", C("6D7B8D")),
            ("Obsidian", C("1A1A22")),
            ("Pearl", C("F0EAD6")),
            ("Lilac", C("C8A2C8")),
            ("Spearmint", C("45B08C")),
            ("Powder Blue", C("B0E0E6")),
            ("Tomato", C("FF6347")),
            ("Avocado", C("568203")),
            ("Titanium", C("878D96", SkinFinish.Metallic)),
            ("Brass", C("D4A84B", SkinFinish.Metallic)),
            ("Platinum", C("E5E4E2", SkinFinish.Metallic)),
            ("Ruby Metal", C("C0182E", SkinFinish.Metallic)),
            ("Purple Chrome", C("8A4FFF", SkinFinish.Metallic)),
            ("Neon Orange", C("FF8A1F", SkinFinish.Glow)),
            ("Neon Purple", C("B84FFF", SkinFinish.Glow)),
            ("Neon Yellow", C("F4FF3A", SkinFinish.Glow)),
            ("Neon Red", C("FF3B3B", SkinFinish.Glow)),
            ("Plasma", C("7AE8FF", SkinFinish.Glow)),
            ("Tiger Stripes", C("FFFFFF", SkinFinish.Tiger)),
            ("Dalmatian", C("FFFFFF", SkinFinish.Dalmatian)),
            ("Cow Print", C("FFFFFF", SkinFinish.Cow)),
            ("Giraffe", C("FFFFFF", SkinFinish.Giraffe)),
            ("Camouflage", C("FFFFFF", SkinFinish.Camo)),
            ("Tie-Dye", C("FFFFFF", SkinFinish.TieDye)),
            ("Circuit Board", C("FFFFFF", SkinFinish.Circuit)),
            ("Marble", C("FFFFFF", SkinFinish.Marble)),
            ("Poison Frog", C("FFFFFF", SkinFinish.PoisonFrog)),
            ("Aurora", C("FFFFFF", SkinFinish.Aurora)),
            ("Honeycomb", C("FFFFFF", SkinFinish.Honeycomb))
        };

        // Finish is encoded in the colour's alpha, in steps of 0.05.
        public enum SkinFinish { Plain, Metallic, Glow, Galaxy, Scales, Holo, Lava, Leopard, Zebra, Tiger,
            /// <summary>
            /// Values run from Plain = 0 to Honeycomb = 19. C writes alpha as 1 - 0.05 * value and
            /// FinishOf accepts only 1 through 19, so a member added after Honeycomb would get
            /// alpha 0 or less and read back as Plain. Inserting a member mid-list would shift the
            /// value of every later finish, and with it their price tier and texture.
            /// </summary>
            Dalmatian, Cow, Giraffe, Camo, TieDye, Circuit, Marble, PoisonFrog, Aurora, Honeycomb }

        /// <summary>
        /// Runs once, after every static field initializer above and before any static member is
        /// used, so Items and SkinColors are complete by the time callers read them.
        /// </summary>
        static Cosmetics()
        {
            // Append order matters to Get, because List.Find returns the first matching id. A base
            // entry would therefore win over a Wardrobe6 or reward entry with the same id.
            Items.AddRange(Wardrobe6);
            // Reward items join Items so that Get resolves them, while TryBuy rejects them through
            // IsReward.
            Items.AddRange(Rewards);
            // Merges base and second-catalog skins and sorts them into tiers by finish: Plain 0,
            // Metallic 1, Glow 2, any pattern finish 3. OrderBy is stable, so within a tier the
            // base list keeps its order ahead of Skins6; 'Chrome' follows every plain colour
            // including 'Sage', and 'Titanium' follows 'Chrome'. Reward and floor skins are
            // concatenated after sorting, so they stay at the end whatever their finish. The
            // reassignment is allowed because the field is readonly and this is the static
            // constructor.
            SkinColors = SkinColors.Concat(Skins6).OrderBy(s => FinishOf(s.Item2) == SkinFinish.Plain ? 0
                                : (FinishOf(s.Item2) == SkinFinish.Metallic ? 1
                                : (FinishOf(s.Item2) == SkinFinish.Glow ? 2 : 3)))
                                   .Concat(AllRewardSkins).ToArray();
        }

        /// <summary>
        /// Inverts the alpha encoding written by C back to a SkinFinish.
        /// </summary>
        public static SkinFinish FinishOf(Color c)
        {
            // Rounding absorbs float error. A Glow colour has alpha 0.90, so (1 - 0.90) / 0.05
            // comes out near 2 and rounds to 2.
            int a = Mathf.RoundToInt((1f - c.a) / 0.05f);
            // Values outside 1..19 fall back to Plain. An alpha of 1 gives 0 and an alpha of 0
            // gives 20, and both read as Plain.
            return (a > 0 && a <= 19) ? (SkinFinish)a : SkinFinish.Plain;
        }
        /// <summary>
        /// Maps a pattern finish to the name of its texture. The string can differ from the enum
        /// name: Holo gives 'holographic' and PoisonFrog gives 'poison_frog'.
        /// </summary>
        public static string FinishTexture(SkinFinish f)
        {
            switch (f)
            {
                case SkinFinish.Galaxy: return "galaxy";
                case SkinFinish.Scales: return "scales";
                case SkinFinish.Holo: return "holographic";
                case SkinFinish.Lava: return "lava";
                case SkinFinish.Leopard: return "leopard";
                case SkinFinish.Zebra: return "zebra";
                case SkinFinish.Tiger: return "tiger";
                case SkinFinish.Dalmatian: return "dalmatian";
                case SkinFinish.Cow: return "cow";
                case SkinFinish.Giraffe: return "giraffe";
                case SkinFinish.Camo: return "camo";
                case SkinFinish.TieDye: return "tiedye";
                case SkinFinish.Circuit: return "circuit";
                case SkinFinish.Marble: return "marble";
                case SkinFinish.PoisonFrog: return "poison_frog";
                case SkinFinish.Aurora: return "aurora";
                case SkinFinish.Honeycomb: return "honeycomb";
                // Plain, Metallic and Glow, plus any value not listed above, return null, so
                // callers get no texture name for them.
                default: return null;
            }
        }

        /// <summary>
        /// Builds a skin colour from a six-digit hex string and packs the finish into alpha.
        /// </summary>
        private static Color C(string hex, SkinFinish finish = SkinFinish.Plain)
        {
            Color c;
            // The hex tables omit '#', which is prepended here for the HTML colour string parser.
            ColorUtility.TryParseHtmlString("#" + hex, out c);
            // Overwrites whatever alpha was parsed: Plain stays 1, Metallic becomes 0.95, and
            // Honeycomb (19) becomes 0.05. FinishOf reverses this step.
            c.a = 1f - 0.05f * (int)finish;
            return c;
        }

        /// <summary>
        /// Turns a display name into the ownership key stored in ownedCosmetics.
        /// </summary>
        public static string SkinId(string name)
        {
            // Lower-cases the name and replaces spaces with underscores, so 'Neon Pink' becomes
            // 'skin_neon_pink'. Other characters are kept, so 'Tie-Dye' gives 'skin_tie-dye'. A
            // null name throws here.
            return "skin_" + name.ToLower().Replace(" ", "_");
        }

        /// <summary>
        /// True for the default skin, or when the save holds the name's SkinId.
        /// </summary>
        public static bool OwnsSkin(SaveData save, string name)
        {
            // SkinColors[0] is the first plain base colour after the static constructor's sort. It
            // counts as owned with nothing in the save, which gives every save one usable skin;
            // reordering SkinColors changes which skin is free.
            return name == SkinColors[0].name || save.ownedCosmetics.Contains(SkinId(name));
        }

        // Per-finish skin pricing: plain SkinPrice, metallic 400, glow 600,
        // special 900.
        public static int SkinPriceOf(string name)
        {
            // Linear search by name across the merged SkinColors, where the first match decides
            // the price.
            foreach (var s in SkinColors)
            {
                if (s.name != name) continue;
                // The price comes from the finish packed into the colour's alpha, not from a price
                // table: 'Mint' costs 50, 'Chrome' 400, 'Neon Pink' 600 and 'Cosmic' 900. Reward
                // skins also resolve here; 'Fresh Cut' reads as Glow at 600, although TryBuySkin
                // refuses it before any charge.
                switch (FinishOf(s.color))
                {
                    // Plain uses the shared constant, so changing SkinPrice moves plain skins and
                    // the not-found fallback together.
                    case SkinFinish.Plain: return SkinPrice;
                    case SkinFinish.Metallic: return 400;
                    case SkinFinish.Glow: return 600;
                    // Every pattern finish, from Galaxy through Honeycomb, shares this tier.
                    default: return 900;
                }
            }
            // A name not in SkinColors falls through to the plain price rather than failing.
            return SkinPrice;
        }

        /// <summary>
        /// Buys a skin by display name and returns true when the save ends up owning it.
        /// </summary>
        public static bool TryBuySkin(SaveData save, string name)
        {
            // Owned and default skins succeed without a charge, unlike TryBuy, which returns false
            // for an owned item. This check runs before the reward check, so an owned reward skin
            // also returns true.
            if (OwnsSkin(save, name)) return true;
            // Reward and floor skins cannot be bought at any price.
            if (IsRewardSkin(name)) return false;
            // The price is looked up only after both checks, so the search runs only for a real
            // purchase attempt.
            int price = SkinPriceOf(name);
            // For example, with 500 credits 'Chrome' at 400 passes and leaves 100, while 'Neon
            // Pink' at 600 fails and leaves credits unchanged.
            if (save.credits < price) return false;
            save.credits -= price;
            // Stored under SkinId so that OwnsSkin and ListedSkin see it. The change lives only in
            // this SaveData; nothing here writes it to storage.
            save.ownedCosmetics.Add(SkinId(name));
            return true;
        }

        /// <summary>
        /// Compared against item ids, not display names or prefab file names.
        /// </summary>
        public static bool KeepsAntennae(string hat)
        {
            // True only for these two hat ids; any other value, including null or an empty string,
            // returns false.
            return hat == "propeller_cap" || hat == "holey_top_hat";
        }

        /// <summary>
        /// Includes the Wardrobe6 and reward items, because the static constructor appended them.
        /// </summary>
        public static CosmeticItem Get(string id)
        {
            // List.Find scans in order and returns the first match, or null when no item has the
            // id, so callers must handle a missing entry.
            return Items.Find(i => i.id == id);
        }

        /// <summary>
        /// Item ownership is a plain id lookup, and a null save or item throws.
        /// </summary>
        public static bool Owns(SaveData save, CosmeticItem item)
        {
            return save.ownedCosmetics.Contains(item.id);
        }

        public static bool TryBuy(SaveData save, CosmeticItem item)
        {
            // All three refusals return false with nothing changed, so the result alone does not
            // tell an owned item apart from a shortfall or a reward. Reward items carry a 50000
            // price, but IsReward blocks them whatever the balance.
            if (Owns(save, item) || save.credits < item.price || IsReward(item)) return false;
            // For example, 1000 credits buying 'party_hat' at 800 leaves 200. Exactly 800 credits
            // also succeeds, because the check above is strictly less-than.
            save.credits -= item.price;
            // The id goes in as it is, the key that Owns and Listed read.
            save.ownedCosmetics.Add(item.id);
            return true;
        }

        /// <summary>
        /// Spawns a cosmetic prefab as a child of anchor and returns the instance, or null when
        /// nothing could be attached.
        /// </summary>
        public static GameObject Attach(string fileName, Transform anchor)
        {
            // The anchor test uses Unity's object truthiness, so a destroyed Transform also counts
            // as missing. A file name ending in '_' is rejected before any load is tried.
            if (!anchor || string.IsNullOrEmpty(fileName) || fileName.EndsWith("_")) return null;
            // Prefabs are loaded from a Resources folder under the 'Cosmetics/' subpath, and a
            // missing asset makes Load return null.
            GameObject prefab = Resources.Load<GameObject>("Cosmetics/" + fileName);
            // Stops here when the asset is missing, so nothing is instantiated and the caller gets
            // null.
            if (!prefab) return null;
            // Instantiating with a parent places the prop under the anchor in one step.
            GameObject prop = Object.Instantiate(prefab, anchor);
            // The local transform is reset so the prop starts exactly on the anchor at unit scale
            // before FitCached runs.
            prop.transform.localPosition = Vector3.zero;
            prop.transform.localRotation = Quaternion.identity;
            prop.transform.localScale = Vector3.one;
            // Removes colliders from the prop and its children. Object.Destroy is deferred to the
            // end of the frame, so the colliders still exist during the calls below.
            foreach (Collider col in prop.GetComponentsInChildren<Collider>()) Object.Destroy(col);
            // Fitting runs after the reset and collider removal, with the file name as its first
            // argument. The last argument is true only for file names starting with 'Hat_'.
            CosmeticFit.FitCached(fileName, prop, anchor, fileName.StartsWith("Hat_"));
            // Effects are hooked up last, on the fitted prop, with the same file name as the key.
            CosmeticFx.ForItem(fileName, prop);
            // The returned object stays parented to anchor, so destroying the anchor's GameObject
            // also destroys it.
            return prop;
        }
    }
}
