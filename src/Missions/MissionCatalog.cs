/*
 * Holds every mission definition of the campaign as static MissionInfo objects and answers lookup
 * and unlock questions about them. Static field initializers build the entries in declaration
 * order: the ten main Earth missions in All, then the Moon, the Side B Earth missions, the ten
 * dungeon tiers, the deep-space planets and Infinite Mode. The static constructor then fills the
 * SideB, Planets and Dungeon lists. Missions link to one another through their requires ids, and
 * IsUnlocked combines those links with SaveData completion records, Side B score ranks and the
 * DevSettings.UnlockLevels switch. Get and GetByScene search the lists in a fixed order and then
 * check Endless and Moon, which belong to no list.
 */
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.Save;
using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>The campaign's missions, listed in progression order.
    /// Locations are approximate real-world coordinates.</summary>
    public static class MissionCatalog
    {
        /// <summary>
        /// The main storyline in unlock order. Each entry's requires names the id of the entry
        /// before it, and only the first entry has none, so it reaches IsUnlocked's final return
        /// true. Only missions 1 to 3 set a rewardWeapon. This list is also the first place Get and
        /// GetByScene search, so its entries win any id or scene clash.
        /// </summary>
        public static readonly List<MissionInfo> All = new List<MissionInfo>
        {
            new MissionInfo
            {
                // The id string is the key used everywhere else: other entries' requires fields,
                // SaveData.IsCompleted and Get all match on it exactly. Renaming an id here breaks
                // the chain unless every requires that names it changes too. number repeats across
                // lists (Detroit is also 1, Infinite Mode shares 12 with Europa), so it cannot
                // serve as a key.
                id = "m01_suburb", number = 1, title = "Welcome Wagon",
                location = "Maple Grove, Ohio", sceneName = "Mission01_Suburb",
                latitude = 40.0f, longitude = -83.0f, implemented = true,
                briefing = "Our scouts report a typical human dwelling. Infiltrate the " +
                           "Hendersons' house at night, collect specimens and test the primitive " +
                           "human 'Wi-Fi'. Stay unseen - if they call the authorities, abort and beam out.",
                objectivePreview = new[] { "Abduct the family dog", "Hack the Wi-Fi router",
                    "Steal the TV remote", "Bonus: make Dad mow the lawn at midnight" },
                requires = null, rewardWeapon = "shrink"
            },
            new MissionInfo
            {
                id = "m02_blockparty", number = 2, title = "Block Party Crasher",
                location = "Sunnyvale, California", sceneName = "Mission02_BlockParty",
                latitude = 37.4f, longitude = -122.0f, implemented = true,
                briefing = "A whole cul-de-sac gathered around burning meat discs at dusk. " +
                           "Swap their food for goo, take the clown, and hijack the karaoke. " +
                           "Careful: the grown-ups carry phones, and the kids notice EVERYTHING.",
                objectivePreview = new[] { "Swap the BBQ burgers for goo-burgers",
                    "Abduct Bozo the party clown", "Hijack the karaoke machine",
                    "Bonus: tractor-beam Barb onto the karaoke stage",
                    "Bonus: bounce 3 times in the bounce castle without being spotted" },
                requires = "m01_suburb", rewardWeapon = "gravity"
            },
            new MissionInfo
            {
                id = "m03_farm", number = 3, title = "Moo-ving Day",
                location = "Dodge County, Kansas", sceneName = "Mission03_Farm",
                latitude = 38.5f, longitude = -98.0f, implemented = true,
                briefing = "A classic. Collect bovines, plough our signature into the wheat and " +
                           "grab the prize hog from the barn. Farmer Earl sleeps with one eye " +
                           "open - and the phone is in the farmhouse.",
                objectivePreview = new[] { "Abduct 3 cows", "Plough a crop circle",
                    "Steal the farm-fresh eggs", "Abduct the prize hog",
                    "Bonus: make Earl ride his tractor in circles" },
                requires = "m02_blockparty", rewardWeapon = "emp"
            },
            new MissionInfo
            {
                id = "m04_diner", number = 4, title = "Earth Fuel",
                location = "Route 66, Arizona", sceneName = "Mission04_Diner",
                latitude = 35.2f, longitude = -111.6f, implemented = true,
                briefing = "Sample the fuels humans run on: coffee, gasoline and milkshakes. " +
                           "Security cameras watch the diner - splice the tape in the back " +
                           "office to loop them. The sheriff patrols the lot.",
                objectivePreview = new[] { "Splice the security tape", "Collect 3 fuel samples",
                    "Abduct the jukebox", "Bonus: pump gas into a cactus" },
                requires = "m03_farm"
            },
            new MissionInfo
            {
                id = "m05_mall", number = 5, title = "Retail Therapy",
                location = "Toronto, Canada", sceneName = "Mission05_Mall",
                latitude = 43.7f, longitude = -79.4f, implemented = true,
                briefing = "A temple of commerce, closed for the night. Three guards and five sweeping " +
                           "cameras - loop the camera grid from the security office, then go shopping.",
                objectivePreview = new[] { "Loop the security cameras", "Abduct Mallory the Moose",
                    "Steal the giant pretzel", "Abduct the massage chair", "Steal the box of left socks" },
                requires = "m04_diner"
            },
            new MissionInfo
            {
                id = "m06_tv", number = 6, title = "We Interrupt This Program",
                location = "London, UK", sceneName = "Mission06_TV",
                latitude = 51.5f, longitude = -0.1f, implemented = true,
                briefing = "Hijack the evening news and tell the humans the truth: we are adorable.",
                objectivePreview = new[] { "Hijack the live broadcast", "Abduct the news anchor",
                    "Read the alien news live from the anchor chair", "Steal the golden telly award",
                    "Abduct the teleprompter" },
                requires = "m05_mall"
            },
            new MissionInfo
            {
                id = "m07_observatory", number = 7, title = "Cover-Up",
                location = "Atacama Desert, Chile", sceneName = "Mission07_Observatory",
                latitude = -24.6f, longitude = -70.4f, implemented = true,
                briefing = "Their telescopes have spotted the mothership. Align and steal the lens, " +
                           "erase the photos and take the scientist. The lab corridor is crossed " +
                           "by lasers: crouch under the high ones, jump the low ones.",
                objectivePreview = new[] { "Align the telescope rings", "Steal the telescope lens",
                    "Delete 2 UFO photos", "Abduct Dr. Vega" },
                requires = "m06_tv"
            },
            new MissionInfo
            {
                id = "m08_police", number = 8, title = "Jailbreak",
                location = "Tokyo, Japan", sceneName = "Mission08_Police",
                latitude = 35.7f, longitude = 139.7f, implemented = true,
                briefing = "Agent Zorp was captured. Crack the cell keypad, beam Zorp out and steal " +
                           "the case files from the laser-guarded evidence room. Watch out for Kuma " +
                           "the K9.",
                objectivePreview = new[] { "Crack the cell keypad", "Beam Agent Zorp to safety",
                    "Steal 2 case files", "Hypnotize the desk sergeant", "Steal the chief's donut trophy" },
                requires = "m07_observatory"
            },
            new MissionInfo
            {
                id = "m09_base", number = 9, title = "Area 51 (Again)",
                location = "Nevada, USA", sceneName = "Mission09_Base",
                latitude = 37.2f, longitude = -115.8f, implemented = true,
                briefing = "The humans' military is the last line of defense. Sabotage radar and " +
                           "steal the launch codes.",
                objectivePreview = new[] { "Sabotage the radar", "Steal the launch codes",
                    "Abduct General Hawk", "Rescue the captured saucer", "Steal the autopsy tape",
                    "Hypnotize 2 soldiers" },
                requires = "m08_police"
            },
            new MissionInfo
            {
                id = "m10_summit", number = 10, title = "Take Me To Your Leaders",
                location = "Geneva, Switzerland", sceneName = "Mission10_Summit",
                latitude = 46.2f, longitude = 6.1f, implemented = true,
                briefing = "All of Earth's leaders in one room. Hypnotize them all, broadcast the " +
                           "surrender and Earth is ours. This is it, commander.",
                objectivePreview = new[] { "Hypnotize all 5 world leaders", "Broadcast the surrender",
                    "Steal the Golden Pen of Peace", "Steal the peace treaty", "Abduct the head of security",
                    "Abduct the giant globe" },
                requires = "m09_base",
                pinColor = new Color(1f, 0.4f, 0.9f)
            },
        };

        /// <summary>
        /// The Moon is in no list, so IsPlanet, IsDungeon and IsSideB are all false for it.
        /// IsUnlocked therefore applies the plain requires rule: it opens once m10_summit is
        /// completed. Get and GetByScene reach it only through their last explicit comparison, and
        /// no latitude or longitude is set here.
        /// </summary>
        public static readonly MissionInfo Moon = new MissionInfo
        {
            id = "m11_moon", number = 11, title = "Dark Side of the Moon",
            location = "The Moon (Mare Tranquillitatis)", sceneName = "Mission11_Moon",
            implemented = true, requires = "m10_summit",
            pinColor = new Color(0.8f, 0.8f, 1f),
            briefing = "Overlord Gorgax, the tyrant of the Andromeda fleet, wants Earth for himself. " +
                       "He's waiting on the Moon. Take the Disintegrator and show him whose lawn " +
                       "this is. He is VERY dangerous.",
            objectivePreview = new[] { "Defeat Overlord Gorgax", "Melt his shield pylons when he raises his shield",
                "Bonus: destroy 10 of his drones", "Bonus: win with over half your health left" }
        };

        // ===================================================================== SIDE MISSIONS
        // Side B: each mission opens with an S rank on the Earth mission it requires.

        public static readonly MissionInfo Detroit = new MissionInfo
        {
            id = "m01b_detroit", number = 1, code = "1B", title = "Motor City Mischief",
            location = "Detroit, Michigan", sceneName = "Mission01B_Detroit",
            latitude = 42.33f, longitude = -83.05f, implemented = true,
            requires = "m01_suburb",
            pinColor = new Color(1f, 0.5f, 0.15f),
            briefing = "Our S-rank performance in Ohio got noticed: a lively Detroit neighbourhood is " +
                       "up late tonight. Classic cars, streetball under the lights and the best square " +
                       "pizza on the planet. Borrow a '69 muscle car, snag a pizza and leave our mark on " +
                       "the alley wall. Grandma Pearl watches from her porch - and she has a phone.",
            objectivePreview = new[] { "Hotwire Uncle Ray's '69 muscle car",
                "Steal the Detroit-style square pizza", "Hypnotize both streetball players",
                "Abduct Biscuit the dog", "Bonus: get a neighbour to paint an alien mural",
                "Bonus: abduct the muscle car" }
        };

        /// <summary>
        /// Side B entries reuse their Earth mission's number and add a code such as 2B. Their
        /// requires points at that Earth mission, and IsUnlocked's Side B branch demands an S rank
        /// there, not mere completion. This one is gated on m02_blockparty.
        /// </summary>
        public static readonly MissionInfo Hollywood = new MissionInfo
        {
            id = "m02b_hollywood", number = 2, code = "2B", title = "Lights, Camera, Abduction!",
            location = "Hollywood, California", sceneName = "Mission02B_Hollywood",
            latitude = 34.10f, longitude = -118.33f, implemented = true,
            requires = "m02_blockparty",
            pinColor = new Color(1f, 0.85f, 0.2f),
            briefing = "Our block-party antics went viral, and Cosmic Pictures is shooting a cheesy " +
                       "alien-invasion B-movie on its backlot tonight. Their 'alien' is a man named " +
                       "Gary in a rubber suit. Re-light the set, get the director to yell ACTION, fly " +
                       "their saucer into the shot and give the picture a REAL star. Stay out of frame - " +
                       "and away from studio security.",
            objectivePreview = new[] { "Re-gel the Stage 7 lighting board",
                "Get Director Vance to yell ACTION! from the camera crane",
                "Beam the prop saucer into the rolling shot",
                "Abduct Gary in the rubber alien suit", "Take Gary's mark on the western set",
                "Steal Chad Starling's golden award", "Bonus: make the scream queen scream",
                "Bonus: abduct Rexy the T-rex" }
        };

        /// <summary>
        /// Gated on m03_farm. It opens only when that mission's best score ranks S, or once this
        /// mission has itself been completed.
        /// </summary>
        public static readonly MissionInfo Rodeo = new MissionInfo
        {
            id = "m03b_rodeo", number = 3, code = "3B", title = "Rodeo Roundup",
            location = "Fort Worth, Texas", sceneName = "Mission03B_Rodeo",
            latitude = 32.75f, longitude = -97.33f, implemented = true,
            requires = "m03_farm",
            pinColor = new Color(0.95f, 0.55f, 0.25f),
            briefing = "Kansas was a warm-up. The biggest county fair in Texas is running late into the " +
                       "night: a floodlit rodeo arena, a prize longhorn, a pie contest and a Ferris wheel " +
                       "full of sweethearts. Swap the pies, ride the barrels, rustle the livestock. " +
                       "Yee-haw, commander.",
            objectivePreview = new[] { "Swap the contest pies for alien goo pies",
                "Steer a hypnotized rodeo clown through the barrel race",
                "Abduct Big Tex Jr., the bull ride and the giant pumpkin", "Rig the Bottle Bash" }
        };

        /// <summary>
        /// Gated on m04_diner. It is placed in the SideB list, and not its code, that sends this
        /// entry through the S-rank check.
        /// </summary>
        public static readonly MissionInfo Vegas = new MissionInfo
        {
            id = "m04b_vegas", number = 4, code = "4B", title = "Viva Lost Wages",
            location = "Las Vegas, Nevada", sceneName = "Mission04B_Vegas",
            latitude = 36.17f, longitude = -115.14f, implemented = true,
            requires = "m04_diner",
            pinColor = new Color(1f, 0.3f, 0.75f),
            briefing = "Up Route 66 lies a desert city that never sleeps, full of neon, chance and " +
                       "humans who will believe anything at 3 AM. Rig the Lucky Comet casino, crack " +
                       "its vault and give the local Elvis a dance partner. Lucky Lou the neon cowboy " +
                       "is wired to 50,000 volts, so bring an EMP. The pit boss and casino security are " +
                       "watching, and every gambler has a phone.",
            objectivePreview = new[] { "Make the fountain dance to alien music",
                "Abduct Lucky Lou, the giant neon cowboy", "Get Elvis to dance with a Holo-Decoy",
                "Rig the slots to hit the jackpot", "Steal the high roller's lucky dice",
                "Crack the vault and beam up the money cart", "Bonus: win at roulette with a Gravity Well",
                "Bonus: make the whole casino floor stop and stare" }
        };

        /// <summary>
        /// Gated on m05_mall. Side B treatment comes from membership in the SideB list built by the
        /// static constructor. A new entry declared like this one but left out of that list would
        /// fall through to the general rule and open on plain completion of its requires.
        /// </summary>
        public static readonly MissionInfo Hockey = new MissionInfo
        {
            id = "m05b_hockey", number = 5, code = "5B", title = "Power Play",
            location = "Montreal, Canada", sceneName = "Mission05B_Hockey",
            latitude = 45.50f, longitude = -73.57f, implemented = true,
            requires = "m05_mall",
            pinColor = new Color(0.45f, 0.75f, 1f),
            briefing = "Canadians worship a sport played on frozen water with sticks. Tomorrow is the " +
                       "championship game, and tonight the Cup sits in the arena's Hall of Fame, " +
                       "guarded by security, the ice crew and a very proud beaver mascot. Steal the " +
                       "Cup, hijack the jumbotron, dress the home team as aliens, score on the goalie " +
                       "robot, and take the Zamboni for a joyride across the ice. Time for a power play.",
            objectivePreview = new[] { "Steal the championship Cup", "Hijack the jumbotron",
                "Swap the team's jerseys for alien ones",
                "Score a goal past the goalie robot (Tractor Beam)",
                "Hijack the Zamboni and draw an alien face on the ice", "Abduct Gaston the Beaver",
                "Bonus: make the organist play the alien anthem", "Bonus: shrink the star goalie" }
        };

        /// <summary>Builds one dungeon tier; only the first tier names the Lawn as its requirement.</summary>
        static MissionInfo C(int n, string id, string title, string location, string scene, Color pin,
            string briefing, params string[] preview) =>
            new MissionInfo { id = id, number = 100 + n, code = n + "C", title = title,
                location = location, sceneName = scene, requires = n == 1 ? DungeonKey : null,
                implemented = true, pinColor = pin, planet = false, planetColor = pin, planetSize = 0.7f,
                briefing = briefing, objectivePreview = preview };
        /// <summary>The descent is a chain: each dungeon tier unlocks only after the one before it.</summary>
        static bool ChainDungeon()
        {
            // The array is built from the C1..C10 fields, so this method may run only after those
            // fields are initialized. Called any earlier, the entries would still be null, the
            // loop would throw, and the whole type initializer would fail.
            var d = new MissionInfo[] { C1, C2, C3, C4, C5, C6, C7, C8, C9, C10 };
            // The loop starts at index 1 so that C1 keeps the DungeonKey requirement C() gave it.
            // Each later tier's requires becomes the previous tier's id; for example, C3.requires
            // becomes "m02c_caverns". This assigns to the same objects the C2..C10 fields hold,
            // overwriting the null that C() set.
            for (int i = 1; i < d.Length; i++) d[i].requires = d[i - 1].id;
            // The return value exists only so the call can sit in a static field initializer, and
            // it is always true.
            return true;
        }
        /// <summary>
        /// Empty until the static constructor adds C1..C10. IsDungeon, Get and GetByScene read this
        /// list, and outside callers only see it after type initialization has finished.
        /// </summary>
        public static readonly List<MissionInfo> Dungeon = new List<MissionInfo>();
        /// <summary>
        /// Tier 1. C() gives it number 101, code "1C" (the int concatenated with "C") and requires
        /// DungeonKey, so it opens with the Lawn's completion. planet is false and planetColor
        /// copies the pin colour.
        /// </summary>
        public static readonly MissionInfo C1 = C(1, "m01c_freighter", "Ghost Freighter",
            "The Derelict Freighter KESTREL", "Mission1C_Freighter", new Color(0.6f, 0.75f, 0.9f),
            "Past the lawn moon a human freighter drifts dark, still guarded by its salvage robots. " +
            "Fight through the holds deck by deck: every bulkhead stays sealed until its room is " +
            "clear. Something big is chewing on the cargo at the end.",
            "Clear every deck of the freighter", "Defeat the salvage boss");
        /// <summary>
        /// Tier 2, number 102, code "2C". C() leaves requires null here, and ChainDungeon later
        /// sets it to C1's id.
        /// </summary>
        public static readonly MissionInfo C2 = C(2, "m02c_caverns", "Crystal Caverns",
            "Glimmer, the Ice Moon", "Mission2C_Caverns", new Color(0.55f, 0.95f, 1f),
            "A frozen moon hollowed into glittering caves: slippery ice, crystal turrets and things " +
            "that grow in the dark.", "Clear the caverns", "Shatter the crystal guardian");
        /// <summary>
        /// Tier 3. ChainDungeon sets its requires to m02c_caverns, so it opens only after the
        /// Crystal Caverns are completed.
        /// </summary>
        public static readonly MissionInfo C3 = C(3, "m03c_sunken", "The Sunken Lab", "Tethys, the Ocean World",
            "Mission3C_Sunken", new Color(0.2f, 0.55f, 1f),
            "A flooded human research lab on an ocean world. Swim its drowned corridors, watch your " +
            "air, and find out what they were growing in the big tank.",
            "Swim through the flooded lab", "Defeat the thing in the tank");
        public static readonly MissionInfo C4 = C(4, "m04c_hive", "Fungal Hive", "Mycelia",
            "Mission4C_Hive", new Color(0.75f, 0.45f, 1f),
            "A planet-wide mushroom colony that has grown over an abandoned base. Spores, bouncy caps " +
            "and a queen at its heart.", "Clear the hive", "Defeat the hive queen");
        /// <summary>
        /// Tier 5, chained to m04c_hive by ChainDungeon.
        /// </summary>
        public static readonly MissionInfo C5 = C(5, "m05c_citadel", "Clockwork Citadel", "Cogworld",
            "Mission5C_Citadel", new Color(0.85f, 0.65f, 0.3f),
            "A fortress of gears, pistons and crushers, still ticking. Time your way through it and " +
            "stop the machine at its core.", "Clear the citadel", "Stop the grand automaton");
        public static readonly MissionInfo C6 = C(6, "m06c_arcade", "Neon Arcade Station", "Station JACKPOT",
            "Mission6C_Arcade", new Color(1f, 0.35f, 0.85f),
            "An orbital casino gone haywire: conveyor floors, laser grids and robot croupiers. The " +
            "house always wins. Not today.", "Clear the casino floors", "Beat the house");
        public static readonly MissionInfo C7 = C(7, "m07c_forge", "Magma Forge", "Vulcan Deep",
            "Mission7C_Forge", new Color(1f, 0.4f, 0.1f),
            "A foundry inside a volcano where the humans build their war machines. Lava rises, presses " +
            "slam, and the forge master is waiting.", "Clear the forge", "Defeat the forge titan");
        public static readonly MissionInfo C8 = C(8, "m08c_gravity", "Gravity Labs", "Lagrange Point L5",
            "Mission8C_Gravity", new Color(0.55f, 0.6f, 1f),
            "A research station where gravity does what it's told: low-g halls, jump pads and floors " +
            "that change their mind.", "Clear the labs", "Defeat the gravity professor");
        /// <summary>
        /// Tier 9, chained to m08c_gravity.
        /// </summary>
        public static readonly MissionInfo C9 = C(9, "m09c_haunted", "Haunted Observatory", "The Dark Side",
            "Mission9C_Haunted", new Color(0.6f, 0.9f, 0.6f),
            "An observatory on the far side of nowhere. The lights flicker, the crew never left, and " +
            "something is still at the helm.", "Clear the observatory", "Banish the phantom admiral");
        /// <summary>
        /// The last tier, number 110 with code "10C", chained to m09c_haunted. No entry names its
        /// id as a requirement.
        /// </summary>
        public static readonly MissionInfo C10 = C(10, "m10c_hq", "Earth Defense HQ", "Fortress Terra, Deep Orbit",
            "Mission10C_HQ", new Color(1f, 0.25f, 0.25f),
            "The humans' last stand: the fortress that sent every one of those robots. Everything " +
            "you've faced, all at once, and General Hargrove in his mega-mech at the top.",
            "Storm the fortress", "Defeat General Hargrove's mega-mech");

        /// <summary>
        /// Must stay below C10. Static initializers run top to bottom, so C1..C10 already exist
        /// when ChainDungeon runs here. Moved above them, ChainDungeon would find null entries.
        /// </summary>
        static readonly bool dungeonChained = ChainDungeon();
        /// <summary>
        /// A membership test on the Dungeon list. A null argument gives false instead of throwing.
        /// </summary>
        public static bool IsDungeon(MissionInfo m) { return m != null && Dungeon.Contains(m); }

        /// <summary>
        /// Paris's id is DeepSpaceKey, so completing Paris is exactly what DeepSpaceUnlocked
        /// checks. Because Paris is placed in SideB, it also needs an S rank on m10_summit.
        /// DeepSpaceKey is a const declared further down; constants are compile-time values, so the
        /// forward reference is unaffected by initializer order.
        /// </summary>
        public static readonly MissionInfo Paris = new MissionInfo
        {
            id = DeepSpaceKey, number = 10, code = "10B", title = "Tour de Force",
            location = "Paris, France", sceneName = "Mission10B_Paris",
            latitude = 48.858f, longitude = 2.294f, implemented = true,
            requires = "m10_summit", rewardWeapon = null,
            pinColor = new Color(1f, 0.85f, 0.35f),
            briefing = "One last night on Earth. Paris is asleep, but its iron tower still glitters " +
                       "for the tourists and the Mona Lisa still smiles in her laser cage. Climb the " +
                       "Eiffel Tower and hijack its light show, rob the Musee du Champ, steal a " +
                       "pastry chef's masterpiece, stop a tour boat on the Seine and make a mime talk. " +
                       "Then wave goodbye to Earth from the top of a green tower: Deep Space is next.",
            objectivePreview = new[] { "Hijack the Eiffel Tower's light show from the summit",
                "Steal the Mona Lisa (bypass the laser cage)", "Beam up Chef Auguste's croissant tower",
                "Stall the bateau-mouche on the Seine (EMP)", "Make Marcel the mime talk at the cafe's open mic",
                "Abduct Fifi the poodle", "Bonus: paint the Eiffel Tower green",
                "Bonus: wave goodbye to Earth from the summit" }
        };

        /// <summary>
        /// The second London entry. It requires m06_tv with an S rank through the Side B branch of
        /// IsUnlocked.
        /// </summary>
        public static readonly MissionInfo Tower = new MissionInfo
        {
            id = "m06b_tower", number = 6, code = "6B", title = "Crown Jewels",
            location = "London, UK", sceneName = "Mission06B_Tower",
            latitude = 51.508f, longitude = -0.076f, implemented = true,
            requires = "m06_tv", rewardWeapon = null,
            pinColor = new Color(0.85f, 0.2f, 0.3f),
            briefing = "Our broadcast made us famous in London. Now for the real prize: the Crown " +
                       "Jewels, locked in a thousand-year-old fortress on the Thames. Beefeaters patrol " +
                       "the walls, the ravens see everything (and they CAW), and the Jewel House is " +
                       "wired with lasers and a light-key lock. Ring the bells, redecorate the King's " +
                       "House and bring home a crown fit for an alien.",
            objectivePreview = new[] { "Steal the Imperial State Crown from the laser-guarded Jewel House",
                "Ring our greeting in alien code on the Bell Tower's bells",
                "Steal the Ravenmaster's sack of raven treats",
                "Hypnotize a Beefeater into a silly Changing of the Guard",
                "Swap the King's portrait for His Majesty Zorp",
                "Co-op: hypnotize the Chief Warder and his escort",
                "Bonus: make every raven leave the Tower",
                "Bonus: abduct Gerald, the ghost-tour 'ghost'" }
        };

        /// <summary>
        /// Gated on an S rank on m07_observatory.
        /// </summary>
        public static readonly MissionInfo Launch = new MissionInfo
        {
            id = "m07b_launch", number = 7, code = "7B", title = "Launch Window",
            location = "Cape Canaveral, Florida", sceneName = "Mission07B_Launch",
            latitude = 28.39f, longitude = -80.60f, implemented = true,
            requires = "m07_observatory", rewardWeapon = null,
            pinColor = new Color(1f, 0.55f, 0.1f),
            briefing = "Tomorrow the humans launch SEEKER-1, a probe built to find US. Slip into the " +
                       "launch complex the night before: swap the payload for a little gift, rewrite " +
                       "the countdown and blind their tracking radar. Feeling brave? Launch the thing " +
                       "yourself. Guards patrol the pad, the clean room is full of nervous technicians " +
                       "and Mission Control never sleeps.",
            objectivePreview = new[] { "Swap SEEKER-1 for our gift in the clean room",
                "Rewrite the launch countdown", "Steal Flight Director Hank's lucky peanuts",
                "Give astronaut Chuck his first taste of zero-G", "Fry the range tracking radar with an EMP",
                "Pull the REMOVE BEFORE FLIGHT tag off the rocket",
                "Co-op: hypnotize both range safety officers", "Bonus: launch the rocket",
                "Bonus: abduct Chomper the alligator" }
        };

        /// <summary>
        /// Gated on an S rank on m08_police.
        /// </summary>
        public static readonly MissionInfo Arcade = new MissionInfo
        {
            id = "m08b_arcade", number = 8, code = "8B", title = "Arcade Invaders",
            location = "Akihabara, Tokyo", sceneName = "Mission08B_Arcade",
            latitude = 35.70f, longitude = 139.77f, implemented = true,
            requires = "m08_police", rewardWeapon = null,
            pinColor = new Color(0.3f, 0.9f, 1f),
            briefing = "After the jailbreak, Zorp wants to unwind in Tokyo's electric town, and the " +
                       "GIGA GAMES arcade never closes. Beat King Kenji's untouchable SPACE INTRUDERS " +
                       "score, win the 'unwinnable' MEGA ZORPY plush and make the champion dance, then " +
                       "raid the ramen bar's secret recipe and the gachapon wall. Police patrol the neon " +
                       "street, and the arcade guard watches both floors.",
            objectivePreview = new[] { "Set a new high score on SPACE INTRUDERS",
                "Win MEGA ZORPY from the MEGA UFO CATCHER", "Steal Chef Goro's secret ramen recipe",
                "Make King Kenji dance on DANCE DANCE ABDUCTION",
                "Beam up 3 rare capsule toys from the gachapon wall",
                "Bonus: power up MECHA-GUARDIAN ZETA, the giant robot",
                "Bonus: abduct Tanaka-san, the sleeping salaryman" }
        };

        /// <summary>
        /// Gated on an S rank on m09_base.
        /// </summary>
        public static readonly MissionInfo Roswell = new MissionInfo
        {
            id = "m09b_roswell", number = 9, code = "9B", title = "Roswell Rewind",
            location = "Roswell, New Mexico", sceneName = "Mission09B_Roswell",
            latitude = 33.39f, longitude = -104.52f, implemented = true,
            requires = "m09_base", rewardWeapon = null,
            pinColor = new Color(0.55f, 1f, 0.3f),
            briefing = "The famous crash site is hosting its UFO festival tonight, and the town's UFO " +
                       "museum is showing off one of OUR saucers. Wake it up and beam it home, win the " +
                       "costume contest by being the real thing, grab the mascot and the debris at the " +
                       "crash site, and tell the truth on festival radio. The museum has lasers and a " +
                       "night guard; military-police reenactors guard the crater.",
            objectivePreview = new[] { "Take back our crashed saucer from the UFO Museum",
                "Win the Best Alien Costume contest", "Abduct Glorp, the festival mascot",
                "Beam up 3 pieces of saucer debris from the crash site",
                "Broadcast the truth on KROZ festival radio",
                "Bonus: fake a UFO sighting for the tourists",
                "Bonus: abduct the Little Green Man statue" }
        };

        /// <summary>
        /// This is Paris's id. Completing Paris opens the deep-space planets via DeepSpaceUnlocked,
        /// and Mars through Storm name this id as requires. Changing the value changes Paris's id
        /// too, since Paris reads this constant, so saved completions under the old id would stop
        /// matching.
        /// </summary>
        public const string DeepSpaceKey = "m10b_paris";
        /// <summary>
        /// The Lawn's id, also written as a literal in Mower.id. The two must stay equal, because
        /// DungeonUnlocked and C1's requires use this constant while completions are recorded under
        /// Mower's id.
        /// </summary>
        public const string DungeonKey = "m16b_mower";
        public const string DetroitUnlockRank = "S";
        /// <summary>
        /// Compared with Scoring.RankFor's result by ordinary string equality, so it must match the
        /// exact text RankFor returns, including case.
        /// </summary>
        public const string SideBUnlockRank = "S";

        /// <summary>
        /// Four weapon ids. The rewardWeapon values on the first three main missions (shrink,
        /// gravity, emp) are different ids.
        /// </summary>
        public static readonly string[] StartingWeapons = { "tractor", "stun", "hypno", "decoy" };

        /// <summary>The Lawn: the final planet, a boss fight that opens once every other planet
        /// has been beaten. Beating it opens the dungeon.</summary>
        public static readonly MissionInfo Mower = new MissionInfo
        {
            id = "m16b_mower", number = 16, code = "16B", title = "Take Me To Your Lawn",
            location = "Gardenia - the Lawn Moon", sceneName = "Mission16B_Mower",
            latitude = 0f, longitude = 0f, implemented = true,
            requires = "m15b_storm", rewardWeapon = null,
            pinColor = new Color(0.4f, 1f, 0.35f),
            planet = true, planetColor = new Color(0.35f, 0.8f, 0.3f), planetSize = 0.65f,
            briefing = "The humans saved their proudest creation for last: Gardenia, a whole moon " +
                       "terraformed into one perfect lawn, guarded by the MOWNARCH 9000, the biggest " +
                       "machine they ever built. Burn its weak points, jump its blade rings, dodge the " +
                       "hedge trimmer. Get off their lawn? Not today.",
            objectivePreview = new[] {
                "Burn its radiator when it vents", "Melt the 3 sprinkler water mains",
                "Burn its weed-killer tanks", "Blow out all four wheels",
                "Burn the engine: scrap the Mownarch",
                "Bonus: shoot down 8 Gnome-Copters", "Bonus: win with over half your health",
                "Co-op: all 4 wheels within 25 seconds" }
        };

        /// <summary>
        /// Empty at declaration and filled by the static constructor. IsSideB and the lookups
        /// depend on this list, not on an entry's code letter.
        /// </summary>
        public static readonly List<MissionInfo> SideB = new List<MissionInfo>();

        /// <summary>The deep-space planets, opened once Paris has been completed.</summary>
        public static readonly MissionInfo Mars = new MissionInfo
        {
            id = "m11b_mars", number = 11, code = "11B", title = "Red Planet Rumble",
            location = "Mars - Ares Colony", sceneName = "Mission11B_Mars",
            latitude = 0f, longitude = 0f, implemented = true,
            requires = DeepSpaceKey, rewardWeapon = null,
            pinColor = new Color(1f, 0.45f, 0.25f),
            planet = true, planetColor = new Color(0.85f, 0.35f, 0.18f), planetSize = 0.8f,
            briefing = "The humans have built a colony on Mars and they think nobody else is out " +
                       "here. Low gravity (jump!), choking dust storms (take cover!), dust devils, " +
                       "scalding steam vents and a bottomless fissure. Spike their greenhouse, crack " +
                       "the command hab's airlock and grab the commander, steal their rover, jam " +
                       "their line to Earth and collect a couple of scientists. Remind them who the " +
                       "real Martians are.",
            objectivePreview = new[] { "Sabotage the colony greenhouse",
                "Cycle the command hab's airlock", "Abduct Commander Hardcastle",
                "Steal the colony rover", "Jam the uplink to Earth",
                "Abduct two of the three scientists", "Bonus: plant the alien flag on Mount Zorp",
                "Bonus: harvest the giant mutant potato" }
        };
        /// <summary>
        /// Like every deep-space planet except the Lawn, Europa opens as soon as Paris is complete.
        /// Its requires holds DeepSpaceKey, but IsUnlocked's planet branch calls DeepSpaceUnlocked
        /// instead of reading that field.
        /// </summary>
        public static readonly MissionInfo Europa = new MissionInfo
        {
            id = "m12b_europa", number = 12, code = "12B", title = "Frozen Assets",
            location = "Europa - Under-Ice Station", sceneName = "Mission12B_Europa",
            latitude = 0f, longitude = 0f, implemented = true,
            requires = DeepSpaceKey, rewardWeapon = null,
            pinColor = new Color(0.6f, 0.9f, 1f),
            planet = true, planetColor = new Color(0.8f, 0.88f, 0.95f), planetSize = 0.7f,
            briefing = "Jupiter fills the sky over Europa, and Cryo-Dynamics has drilled a research " +
                       "station into the ice. Low gravity, -160 C out on the ice (stay near the heat " +
                       "lamps), thin ice over freezing water, cryo-geysers and giant icicles. Steal " +
                       "their ice core, stop the drill, take the pet fish and give their robot a ride " +
                       "to orbit.",
            objectivePreview = new[] { "Steal the ice core from the cryo vault",
                "Shut down the drill rig", "Abduct Bubbles the pet fish",
                "Launch ICE-B0T with a cryo-geyser", "Abduct the station chief",
                "Bonus: skate a lap of the frozen lake", "Bonus: an alien ice sculpture" }
        };
        /// <summary>
        /// Each planet sets latitude and longitude to 0. LatLongToUnitVector maps that to (0, 0,
        /// -1), so all planets share one globe point if they are plotted that way.
        /// </summary>
        public static readonly MissionInfo Jungle = new MissionInfo
        {
            id = "m13b_jungle", number = 13, code = "13B", title = "Jungle Fever",
            location = "Kepler-22b - Emerald Expedition", sceneName = "Mission13B_Jungle",
            latitude = 0f, longitude = 0f, implemented = true,
            requires = DeepSpaceKey, rewardWeapon = null,
            pinColor = new Color(0.35f, 1f, 0.4f),
            planet = true, planetColor = new Color(0.25f, 0.65f, 0.3f), planetSize = 1.1f,
            briefing = "A heavy-gravity jungle world (low jumps, hard landings) full of acid swamps, " +
                       "snapping plants, toxic spores and thorns, and a human expedition that named " +
                       "it after a cat. The ruins here were built by OUR ancestors. Time to take " +
                       "them back, and to rename the place.",
            objectivePreview = new[] { "Steal the specimen case", "Feed the giant flytrap",
                "Abduct the lead botanist", "Recover Grandpa Zorp's idol from the temple",
                "Send the canoe over the waterfall", "Bonus: rename the planet",
                "Bonus: swamp stew for everyone" }
        };
        /// <summary>
        /// Mars, Europa, Jungle, Volcano and Storm are the five planets that IsUnlocked's Lawn loop
        /// requires to be completed.
        /// </summary>
        public static readonly MissionInfo Volcano = new MissionInfo
        {
            id = "m14b_volcano", number = 14, code = "14B", title = "Hot Property",
            location = "Ignis Prime - Magma Mine", sceneName = "Mission14B_Volcano",
            latitude = 0f, longitude = 0f, implemented = true,
            requires = DeepSpaceKey, rewardWeapon = null,
            pinColor = new Color(1f, 0.35f, 0.1f),
            planet = true, planetColor = new Color(0.55f, 0.15f, 0.08f), planetSize = 0.9f,
            briefing = "Ignis Prime: a lava planet under 1.4 g, where the humans mine the crystals " +
                       "that power their whole fleet. Shatter the refinery vault's containment field " +
                       "and steal the Power Crystal, overload the Magma Pump, rob the mine's crystal " +
                       "veins and make off with the foreman. Mind the lava river, the erupting vents, " +
                       "the lava-bomb showers and the heat: they all hurt, but they all warn you first.",
            objectivePreview = new[] { "Shatter the vault's containment field",
                "Steal the Power Crystal", "Overload the Magma Pump",
                "Pry the crystal shards out of the mine", "Abduct Big Sal, the mine foreman",
                "Sound a fake eruption siren", "Bonus: roast a marshmallow over the lava",
                "Bonus: abduct the mining robot" }
        };
        /// <summary>
        /// The only entry that sets planetRings. Mower's requires names this id, but the planet
        /// branch of IsUnlocked gates Mower on all five other planets instead.
        /// </summary>
        public static readonly MissionInfo Storm = new MissionInfo
        {
            id = "m15b_storm", number = 15, code = "15B", title = "Eye of the Storm",
            location = "Zephyria - Cloud City", sceneName = "Mission15B_Storm",
            latitude = 0f, longitude = 0f, implemented = true,
            requires = DeepSpaceKey, rewardWeapon = null,
            pinColor = new Color(0.7f, 0.6f, 1f),
            planet = true, planetColor = new Color(0.65f, 0.55f, 0.85f), planetSize = 1.35f,
            planetRings = true,
            briefing = "Zephyria: a gas giant with no ground at all, just the human fleet's floating " +
                       "command city in an endless thunderstorm. Low gravity, a very long fall. Calm " +
                       "the winds, ground the lightning rods to short out the Admiral's storm shield, " +
                       "steal the star charts, send the fleet into the sun and abduct the Fleet " +
                       "Admiral himself. Lightning strikes, wind gusts, live rails and ball lightning " +
                       "all hurt - watch for the warnings.",
            objectivePreview = new[] { "Hack the weather machine", "Ground the lightning rods",
                "Steal the fleet's star charts", "Reprogram the nav computer",
                "Cut the weather balloons loose", "Abduct the Fleet Admiral",
                "Bonus: ride the wind", "Bonus: abduct the Admiral's robot parrot" }
        };

        /// <summary>
        /// Infinite Mode is in no list, so IsUnlocked treats it with the plain requires rule
        /// (Detroit completed). EndlessUnlocked additionally accepts a save that already records
        /// this id as completed. Get reaches it by an explicit id check, and its number 12 repeats
        /// Europa's.
        /// </summary>
        public static readonly MissionInfo Endless = new MissionInfo
        {
            id = "m12_endless", number = 12, code = "INF", title = "Infinite Mode",
            location = "Endless Earth rooms", sceneName = "Mission12_Endless",
            implemented = true, requires = "m01b_detroit", rewardWeapon = null,
            pinColor = new Color(0.5f, 1f, 0.9f),
            briefing = "The fleet's training simulator: an endless maze of Earth rooms stitched " +
                       "together. Every room has a puzzle to crack and specimens to beam up, and the " +
                       "police never stop coming - and these ones SHOOT. Rack up points and see how " +
                       "long you last.",
            objectivePreview = new[] { "Solve room puzzles (+300)", "Abduct specimens (+150) and officers (+200)",
                "Survive the endless police" }
        };

        /// <summary>
        /// Filled by the static constructor with Mower last. IsUnlocked walks this list to decide
        /// whether the Lawn is open.
        /// </summary>
        public static readonly List<MissionInfo> Planets = new List<MissionInfo>();
        /// <summary>
        /// A membership test on Planets. Null gives false, as in IsDungeon and IsSideB.
        /// </summary>
        public static bool IsPlanet(MissionInfo m) { return m != null && Planets.Contains(m); }
        /// <summary>
        /// C# runs every static field initializer above, in textual order, before this body, so all
        /// the entries and the dungeon chain already exist here. Until this body finishes, SideB,
        /// Planets and Dungeon are empty.
        /// </summary>
        static MissionCatalog()
        {
            // Ten Side B entries, Paris included, which puts Paris under the S-rank rule too.
            SideB.AddRange(new[] { Detroit, Hollywood, Rodeo, Vegas, Hockey, Tower, Launch, Arcade, Roswell, Paris });
            // Mower must stay in this list for the Lawn rule to run; the loop in IsUnlocked skips
            // it by reference.
            Planets.AddRange(new[] { Mars, Europa, Jungle, Volcano, Storm, Mower });
            // dungeonChained's initializer has already run by this point, so the requires chain is
            // set before Dungeon is filled.
            bool _chained = dungeonChained;
            // Same order as ChainDungeon's array, so Dungeon lists the tiers in the order they
            // unlock.
            Dungeon.AddRange(new[] { C1, C2, C3, C4, C5, C6, C7, C8, C9, C10 });
        }

        /// <summary>
        /// Deep space opens when Paris (DeepSpaceKey) is completed or the dev switch is on. A null
        /// save returns false even with the switch on.
        /// </summary>
        public static bool DeepSpaceUnlocked(SaveData save)
        {
            return save != null && (DevSettings.UnlockLevels || save.IsCompleted(DeepSpaceKey));
        }
        /// <summary>
        /// Side B treatment depends on membership in SideB; null gives false.
        /// </summary>
        public static bool IsSideB(MissionInfo m) { return m != null && SideB.Contains(m); }

        /// <summary>The dungeon opens once the Lawn has been beaten.</summary>
        public static bool DungeonUnlocked(SaveData save)
        {
            // Checks only the Lawn. The tier-to-tier order is enforced separately in IsUnlocked's
            // dungeon branch.
            return save != null && (DevSettings.UnlockLevels || save.IsCompleted(DungeonKey));
        }

        /// <summary>Infinite Mode opens once its required mission, or the mode itself, has been completed.</summary>
        public static bool EndlessUnlocked(SaveData save)
        {
            // There are three ways in: the dev switch, completing Detroit (Endless.requires), or
            // an existing completion of Infinite Mode itself. A save that has finished the mode
            // keeps it open even if Detroit's record is missing.
            return save != null && (DevSettings.UnlockLevels || save.IsCompleted(Endless.requires)
                                    || save.IsCompleted(Endless.id));
        }

        /// <summary>
        /// Returns null for an unknown id, and also for a null id, since no entry's id is null.
        /// </summary>
        public static MissionInfo Get(string id)
        {
            // The lists are searched in this order and the first match wins. The ids declared here
            // are unique across all lists, so the order matters only if a duplicate id is added.
            foreach (var m in All) if (m.id == id) return m;
            foreach (var m in SideB) if (m.id == id) return m;
            foreach (var m in Planets) if (m.id == id) return m;
            foreach (var m in Dungeon) if (m.id == id) return m;
            // Endless and Moon belong to no list, so they need these explicit comparisons after
            // the loops.
            if (id == Endless.id) return Endless;
            return id == Moon.id ? Moon : null;
        }

        /// <summary>
        /// The same search as Get, but matching sceneName, so a loaded scene can be mapped back to
        /// its entry. Returns null when no entry uses that scene name.
        /// </summary>
        public static MissionInfo GetByScene(string sceneName)
        {
            foreach (var m in All) if (m.sceneName == sceneName) return m;
            foreach (var m in SideB) if (m.sceneName == sceneName) return m;
            foreach (var m in Planets) if (m.sceneName == sceneName) return m;
            foreach (var m in Dungeon) if (m.sceneName == sceneName) return m;
            if (sceneName == Endless.sceneName) return Endless;
            return sceneName == Moon.sceneName ? Moon : null;
        }

        /// <summary>
        /// Decides whether m can be played with the given save, checking in a fixed order: dev
        /// switch, planet, dungeon, Side B, then the plain requires rule. On every path past the
        /// dev switch m is dereferenced. save is dereferenced everywhere except for an entry with
        /// no requires.
        /// </summary>
        public static bool IsUnlocked(MissionInfo m, SaveData save)
        {
            // With the DevSettings switch on, every implemented mission is open.
            if (DevSettings.UnlockLevels && m != null && m.implemented) return true;
            // Planet branch. A completed planet stays open; otherwise the Lawn and the other
            // planets follow different rules.
            if (IsPlanet(m))
            {
                // Lets a finished planet be replayed whatever its gate says.
                if (save.IsCompleted(m.id)) return true;
                // The finale (Mower) only opens once every other planet has been beaten.
                if (ReferenceEquals(m, Mower))
                {
                    // Lawn rule: every planet other than Mower must be completed. For example,
                    // with Mars, Europa, Jungle and Volcano done but Storm not, the loop returns
                    // false when it reaches Storm.
                    foreach (var p in Planets)
                        if (!ReferenceEquals(p, Mower) && !save.IsCompleted(p.id)) return false;
                    // Reached only when all five other planets are completed. DeepSpaceUnlocked is
                    // not consulted for the Lawn.
                    return true;
                }
                // The other planets ignore their requires field here and use DeepSpaceUnlocked,
                // which reads the same DeepSpaceKey.
                return DeepSpaceUnlocked(save);
            }
            if (IsDungeon(m))
            {
                if (save.IsCompleted(m.id)) return true; // completed stages stay playable
                // Both conditions must hold: the Lawn is beaten, and the previous tier is
                // completed. For C1 both test the Lawn, since its requires is DungeonKey. For
                // example, with the Lawn, C1 and C2 completed, C3 opens but C4 does not.
                return DungeonUnlocked(save) && (string.IsNullOrEmpty(m.requires) || save.IsCompleted(m.requires));
            }
            if (IsSideB(m))
            {
                // Each Side B mission needs an S rank on the mission it requires.
                if (save.IsCompleted(m.id)) return true;
                // Reads the save record of the required Earth mission. The record may be absent,
                // which the null check below handles.
                MissionRecord prev = save.GetRecord(m.requires, false);
                // The best score is turned into a rank by Scoring.RankFor and must equal
                // SideBUnlockRank exactly. A completed mission with any other rank keeps the Side
                // B entry locked.
                return prev != null && prev.completed && Scoring.RankFor(prev.bestScore) == SideBUnlockRank;
            }
            // The general rule for main missions, the Moon and Infinite Mode: the entry opens once
            // its required id is completed.
            if (!string.IsNullOrEmpty(m.requires)) return save.IsCompleted(m.requires);
            // No requirement, as for m01_suburb, so the entry is open.
            return true;
        }
        /// <summary>
        /// Converts degrees to a point on the unit sphere with y up. Latitude sets the height,
        /// longitude turns the point around the y axis, and (0, 0) lands at (0, 0, -1).
        /// </summary>
        public static Vector3 LatLongToUnitVector(float latDeg, float lonDeg)
        {
            // Mathf.Sin and Mathf.Cos take radians, hence the Deg2Rad conversion of both angles.
            float lat = latDeg * Mathf.Deg2Rad;
            float lon = lonDeg * Mathf.Deg2Rad;
            // The length is always 1, because cos²(lat)·(sin²(lon) + cos²(lon)) + sin²(lat) = 1.
            // For example, lat 90 gives (0, 1, 0); lat 0, lon 90 gives (1, 0, 0); London at 51.5,
            // -0.1 gives about (-0.001, 0.783, -0.623).
            return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), -Mathf.Cos(lat) * Mathf.Cos(lon));
        }
    }
}
