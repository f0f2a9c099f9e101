/*
 * Holds the static mission catalog that the level-select globe and briefing screens read.
 * MissionInfo is a plain serializable record. MissionCatalog keeps three groups: the ten-mission
 * main chain in All, the standalone Moon mission, and the bonus missions in SideB. Get and
 * GetByScene search All, then SideB, then Moon. IsUnlocked checks a mission against SaveData:
 * main-chain missions and Moon need their required mission completed, while side-B missions need
 * that mission's best score to rank S. LatLongToUnitVector turns a mission's coordinates into a
 * globe pin position.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Save;

namespace AlienGame.Missions
{
    // Data for the level-select globe and briefing screens.
    [System.Serializable]
    public class MissionInfo
    {
        /// <summary>
        /// Get matches this key with plain string equality, so it is case-sensitive. IsUnlocked
        /// passes it to the save as the key for completion records.
        /// </summary>
        public string id;            // "m01_suburb"
        /// <summary>
        /// Side-B missions reuse the number of the main mission they follow, so number is not
        /// unique. For example, Detroit and m01_suburb are both 1, and only Code tells them apart.
        /// </summary>
        public int number;
        public string title;
        public string location;      // human-readable
        /// <summary>
        /// GetByScene needs an exact match, and it returns the first mission found in its search
        /// order.
        /// </summary>
        public string sceneName;
        /// <summary>
        /// This is in degrees and is read together with longitude by LatLongToUnitVector. Moon sets
        /// neither field, so both stay at 0.
        /// </summary>
        public float latitude;       // for placing the globe pin
        public float longitude;
        [TextArea] public string briefing;
        public string[] objectivePreview;
        /// <summary>
        /// In IsUnlocked, a null or empty value means the mission is open from the start. For a
        /// side-B mission, this is the main mission whose rank is checked.
        /// </summary>
        public string requires;      // previous mission id, null for first
        public string rewardWeapon;  // gun.id unlocked on completion, or null
        public bool implemented;
        /// <summary>
        /// Summit, Moon and every side-B entry override this default green.
        /// </summary>
        public Color pinColor = new Color(0.4f, 1f, 0.5f);
        // Display code such as "1B"; falls back to the mission number.
        public string code;
        /// <summary>
        /// Detroit has code "1B" and shows "1B". m03_farm leaves code null, so it falls back to
        /// number 3 and shows "3".
        /// </summary>
        public string Code => string.IsNullOrEmpty(code) ? number.ToString() : code;
    }

    public static class MissionCatalog
    {
        // Weapons the player starts with in every mission.
        public static readonly string[] StartingWeapons = { "tractor", "stun", "hypno", "decoy" };

        /// <summary>
        /// The list order follows the chain: each entry's requires names the entry before it, and
        /// m01_suburb requires nothing. Moon and the side-B missions are not in this list, so code
        /// that loops over All sees only these ten.
        /// </summary>
        public static readonly List<MissionInfo> All = new List<MissionInfo>
        {
            new MissionInfo { id="m01_suburb", number=1, title="Welcome Wagon",
                location="Maple Grove, Ohio", sceneName="Mission01_Suburb",
                latitude=40f, longitude=-83f, implemented=true,
                briefing="Our scouts report a typical human dwelling. Infiltrate the Hendersons' house at night, collect specimens and test the primitive human 'Wi-Fi'. Stay unseen - if they call the authorities, abort and beam out.",
                objectivePreview=new[]{ "Abduct the family dog", "Hack the Wi-Fi router", "Steal the TV remote", "Bonus: make Dad mow the lawn at midnight" },
                requires=null, rewardWeapon="shrink" },
            new MissionInfo { id="m02_blockparty", number=2, title="Block Party Crasher",
                location="Sunnyvale, California", sceneName="Mission02_BlockParty",
                latitude=37.4f, longitude=-122f, implemented=true,
                briefing="A whole cul-de-sac gathered around burning meat discs at dusk. Swap their food for goo, take the clown, and hijack the karaoke. Careful: the grown-ups carry phones, and the kids notice EVERYTHING.",
                objectivePreview=new[]{ "Swap the BBQ burgers for goo-burgers", "Abduct Bozo the party clown", "Hijack the karaoke machine", "Bonus: tractor-beam Barb onto the karaoke stage", "Bonus: bounce 3 times in the bounce castle without being spotted" },
                requires="m01_suburb", rewardWeapon="gravity" },
            new MissionInfo { id="m03_farm", number=3, title="Moo-ving Day",
                location="Dodge County, Kansas", sceneName="Mission03_Farm",
                latitude=38.5f, longitude=-98f, implemented=true,
                briefing="A classic. Collect bovines, plough our signature into the wheat and grab the prize hog from the barn. Farmer Earl sleeps with one eye open - and the phone is in the farmhouse.",
                objectivePreview=new[]{ "Abduct 3 cows", "Plough a crop circle", "Steal the farm-fresh eggs", "Abduct the prize hog", "Bonus: make Earl ride his tractor in circles" },
                requires="m02_blockparty", rewardWeapon="emp" },
            new MissionInfo { id="m04_diner", number=4, title="Earth Fuel",
                location="Route 66, Arizona", sceneName="Mission04_Diner",
                latitude=35.2f, longitude=-111.6f, implemented=true,
                briefing="Sample the fuels humans run on: coffee, gasoline and milkshakes. Security cameras watch the diner - splice the tape in the back office to loop them. The sheriff patrols the lot.",
                objectivePreview=new[]{ "Splice the security tape", "Collect 3 fuel samples", "Abduct the jukebox", "Bonus: pump gas into a cactus" },
                requires="m03_farm", rewardWeapon=null },
            new MissionInfo { id="m05_mall", number=5, title="Retail Therapy",
                location="Toronto, Canada", sceneName="Mission05_Mall",
                latitude=43.7f, longitude=-79.4f, implemented=true,
                briefing="A temple of commerce, closed for the night. Three guards and five sweeping cameras - loop the camera grid from the security office, then go shopping.",
                objectivePreview=new[]{ "Loop the security cameras", "Abduct Mallory the Moose", "Steal the giant pretzel", "Abduct the massage chair", "Steal the box of left socks" },
                requires="m04_diner", rewardWeapon=null },
            new MissionInfo { id="m06_tv", number=6, title="We Interrupt This Program",
                location="London, UK", sceneName="Mission06_TV",
                latitude=51.5f, longitude=-0.1f, implemented=true,
                briefing="Hijack the evening news and tell the humans the truth: we are adorable.",
                objectivePreview=new[]{ "Hijack the live broadcast", "Abduct the news anchor", "Read the alien news live from the anchor chair", "Steal the golden telly award", "Abduct the teleprompter" },
                requires="m05_mall", rewardWeapon=null },
            new MissionInfo { id="m07_observatory", number=7, title="Cover-Up",
                location="Atacama Desert, Chile", sceneName="Mission07_Observatory",
                latitude=-24.6f, longitude=-70.4f, implemented=true,
                briefing="Their telescopes have spotted the mothership. Align and steal the lens, erase the photos and take the scientist. The lab corridor is crossed by lasers: crouch under the high ones, jump the low ones.",
                objectivePreview=new[]{ "Align the telescope rings", "Steal the telescope lens", "Delete 2 UFO photos", "Abduct Dr. Vega" },
                requires="m06_tv", rewardWeapon=null },
            new MissionInfo { id="m08_police", number=8, title="Jailbreak",
                location="Tokyo, Japan", sceneName="Mission08_Police",
                latitude=35.7f, longitude=139.7f, implemented=true,
                briefing="Agent Zorp was captured. Crack the cell keypad, beam Zorp out and steal the case files from the laser-guarded evidence room. Watch out for Kuma the K9.",
                objectivePreview=new[]{ "Crack the cell keypad", "Beam Agent Zorp to safety", "Steal 2 case files", "Hypnotize the desk sergeant", "Steal the chief's donut trophy" },
                requires="m07_observatory", rewardWeapon=null },
            new MissionInfo { id="m09_base", number=9, title="Area 51 (Again)",
                location="Nevada, USA", sceneName="Mission09_Base",
                latitude=37.2f, longitude=-115.8f, implemented=true,
                briefing="The humans' military is the last line of defense. Sabotage radar and steal the launch codes.",
                objectivePreview=new[]{ "Sabotage the radar", "Steal the launch codes", "Abduct General Hawk", "Rescue the captured saucer", "Steal the autopsy tape", "Hypnotize 2 soldiers" },
                requires="m08_police", rewardWeapon=null },
            new MissionInfo { id="m10_summit", number=10, title="Take Me To Your Leaders",
                location="Geneva, Switzerland", sceneName="Mission10_Summit",
                latitude=46.2f, longitude=6.1f, implemented=true,
                briefing="All of Earth's leaders in one room. Hypnotize them all, broadcast the surrender and Earth is ours. This is it, commander.",
                objectivePreview=new[]{ "Hypnotize all 5 world leaders", "Broadcast the surrender", "Steal the Golden Pen of Peace", "Steal the peace treaty", "Abduct the head of security", "Abduct the giant globe" },
                requires="m09_base", rewardWeapon=null, pinColor=new Color(1f, 0.4f, 0.9f) },
        };

        // ---- M11 OVERLORD (after campaign completion) ----
        public static readonly MissionInfo Moon = new MissionInfo
        {
            id = "m11_moon", number = 11, title = "Dark Side of the Moon",
            location = "The Moon (Mare Tranquillitatis)", sceneName = "Mission11_Moon", implemented = true,
            requires = "m10_summit", rewardWeapon = null, pinColor = new Color(0.8f, 0.8f, 1f),
            briefing = "Overlord Gorgax, the tyrant of the Andromeda fleet, wants Earth for himself. He's waiting on the Moon. Take the Disintegrator and show him whose lawn this is. He is VERY dangerous.",
            objectivePreview = new[]{ "Defeat Overlord Gorgax", "Melt his shield pylons when he raises his shield", "Bonus: destroy 10 of his drones", "Bonus: win with over half your health left" } };

        // SIDE B - bonus missions. They sit outside the main chain (All) and are unlocked by
        // rank, see IsUnlocked.
        public static readonly MissionInfo Detroit = new MissionInfo
        {
            id = "m01b_detroit", number = 1, code = "1B", title = "Motor City Mischief",
            location = "Detroit, Michigan", sceneName = "Mission01B_Detroit", implemented = true,
            latitude = 42.33f, longitude = -83.05f, requires = "m01_suburb",
            pinColor = new Color(1f, 0.5f, 0.15f),
            briefing = "Our S-rank performance in Ohio got noticed: a lively Detroit neighbourhood is up late tonight. Classic cars, streetball under the lights and the best square pizza on the planet. Borrow a '69 muscle car, snag a pizza and leave our mark on the alley wall. Grandma Pearl watches from her porch - and she has a phone.",
            rewardWeapon = null,
            objectivePreview = new[]{ "Hotwire Uncle Ray's '69 muscle car", "Steal the Detroit-style square pizza", "Hypnotize both streetball players", "Abduct Biscuit the dog", "Bonus: get a neighbour to paint an alien mural", "Bonus: abduct the muscle car" } };

        /// <summary>
        /// Like every side-B entry, this one requires the main mission with the same number.
        /// Hollywood therefore stays locked until m02_blockparty's best score ranks S.
        /// </summary>
        public static readonly MissionInfo Hollywood = new MissionInfo
        {
            id = "m02b_hollywood", number = 2, code = "2B", title = "Lights, Camera, Abduction!",
            location = "Hollywood, California", sceneName = "Mission02B_Hollywood", implemented = true,
            latitude = 34.10f, longitude = -118.33f, requires = "m02_blockparty",
            pinColor = new Color(1f, 0.85f, 0.2f),
            briefing = "Our block-party antics went viral, and Cosmic Pictures is shooting a cheesy alien-invasion B-movie on its backlot tonight. Their 'alien' is a man named Gary in a rubber suit. Re-light the set, get the director to yell ACTION, fly their saucer into the shot and give the picture a REAL star. Stay out of frame - and away from studio security.",
            rewardWeapon = null,
            objectivePreview = new[]{ "Re-gel the Stage 7 lighting board", "Get Director Vance to yell ACTION! from the camera crane", "Beam the prop saucer into the rolling shot", "Abduct Gary in the rubber alien suit", "Take Gary's mark on the western set", "Steal Chad Starling's golden award", "Bonus: make the scream queen scream", "Bonus: abduct Rexy the T-rex" } };

        /// <summary>
        /// Its requires is m03_farm, so the rank check in IsUnlocked reads the farm mission's save
        /// record.
        /// </summary>
        public static readonly MissionInfo Rodeo = new MissionInfo
        {
            id = "m03b_rodeo", number = 3, code = "3B", title = "Rodeo Roundup",
            location = "Fort Worth, Texas", sceneName = "Mission03B_Rodeo", implemented = true,
            latitude = 32.75f, longitude = -97.33f, requires = "m03_farm",
            pinColor = new Color(0.95f, 0.55f, 0.25f),
            briefing = "Kansas was a warm-up. The biggest county fair in Texas is running late into the night: a floodlit rodeo arena, a prize longhorn, a pie contest and a Ferris wheel full of sweethearts. Swap the pies, ride the barrels, rustle the livestock. Yee-haw, commander.",
            rewardWeapon = null,
            objectivePreview = new[]{ "Swap the contest pies for alien goo pies", "Steer a hypnotized rodeo clown through the barrel race", "Abduct Big Tex Jr., the bull ride and the giant pumpkin", "Rig the Bottle Bash" } };

        /// <summary>
        /// Its requires is m04_diner, so the rank check in IsUnlocked reads the diner mission's
        /// save record.
        /// </summary>
        public static readonly MissionInfo Vegas = new MissionInfo
        {
            id = "m04b_vegas", number = 4, code = "4B", title = "Viva Lost Wages",
            location = "Las Vegas, Nevada", sceneName = "Mission04B_Vegas", implemented = true,
            latitude = 36.17f, longitude = -115.14f, requires = "m04_diner",
            pinColor = new Color(1f, 0.3f, 0.75f),
            briefing = "Up Route 66 lies a desert city that never sleeps, full of neon, chance and humans who will believe anything at 3 AM. Rig the Lucky Comet casino, crack its vault and marry off the local Elvis. Lucky Lou the neon cowboy is wired to 50,000 volts, so bring an EMP. The pit boss and casino security are watching, and every gambler has a phone.",
            rewardWeapon = null,
            objectivePreview = new[]{ "Make the fountain dance to alien music", "Abduct Lucky Lou, the giant neon cowboy", "Marry Elvis to a slot machine", "Rig the slots to hit the jackpot", "Steal the high roller's lucky dice", "Crack the vault and beam up the money cart", "Bonus: win at roulette with a Gravity Well", "Bonus: make the whole casino floor stop and stare" } };

        /// <summary>
        /// Its requires is m05_mall, so the rank check in IsUnlocked reads the mall mission's save
        /// record.
        /// </summary>
        public static readonly MissionInfo Hockey = new MissionInfo
        {
            id = "m05b_hockey", number = 5, code = "5B", title = "Power Play",
            location = "Montreal, Canada", sceneName = "Mission05B_Hockey", implemented = true,
            latitude = 45.50f, longitude = -73.57f, requires = "m05_mall",
            pinColor = new Color(0.45f, 0.75f, 1f),
            briefing = "Canadians worship a sport played on frozen water with sticks. Tomorrow is the championship game, and tonight the Cup sits in the arena's Hall of Fame, guarded by security, the ice crew and a very proud beaver mascot. Steal the Cup, hijack the jumbotron, dress the home team as aliens, beat the goalie robot, and take the Zamboni for a joyride across the ice. Time for a power play.",
            rewardWeapon = null,
            objectivePreview = new[]{ "Steal the championship Cup", "Hijack the jumbotron", "Swap the team's jerseys for alien ones", "Score 3 goals past the goalie robot (Tractor Beam)", "Hijack the Zamboni and draw an alien face on the ice", "Abduct Gaston the Beaver", "Bonus: make the organist play the alien anthem", "Bonus: shrink the star goalie" } };

        /// <summary>
        /// IsSideB uses Contains, and MissionInfo does not override Equals, so membership depends
        /// on object identity. A mission counts as side B only if this exact instance is in the
        /// list. A different MissionInfo with the same id would be treated as a main-chain mission.
        /// </summary>
        public static readonly List<MissionInfo> SideB = new List<MissionInfo> { Detroit, Hollywood, Rodeo, Vegas, Hockey };
        public const string DetroitUnlockRank = "S";
        public const string SideBUnlockRank = "S";     // the required main mission needs an S

        /// <summary>
        /// A null mission returns false, so IsUnlocked sends it down the main-chain path.
        /// </summary>
        public static bool IsSideB(MissionInfo m) => m != null && SideB.Contains(m);

        /// <summary>
        /// The search order is All, SideB, then Moon, and the first id match wins. An unknown or
        /// null id falls through every check and returns null.
        /// </summary>
        public static MissionInfo Get(string id)
        {
            // The main chain is searched first, so a side-B or Moon entry sharing an id with a
            // main mission would never be found.
            foreach (var m in All) if (m.id == id) return m;
            // Bonus missions are searched second because they sit outside All.
            foreach (var m in SideB) if (m.id == id) return m;
            // Moon belongs to neither list, so it needs its own check at the end.
            return id == Moon.id ? Moon : null;
        }

        /// <summary>
        /// This mirrors Get but matches sceneName, using the same order and the same null result
        /// when nothing matches.
        /// </summary>
        public static MissionInfo GetByScene(string sceneName)
        {
            // Main-chain scenes are checked first, so a scene name shared with another entry
            // resolves to the main mission.
            foreach (var m in All) if (m.sceneName == sceneName) return m;
            // Side-B scenes are checked only after every main-chain scene has failed to match.
            foreach (var m in SideB) if (m.sceneName == sceneName) return m;
            // Moon is checked last because it belongs to neither list; an unknown scene name
            // returns null.
            return sceneName == Moon.sceneName ? Moon : null;
        }

        /// <summary>
        /// Both m and save must be non-null. The side-B path calls save methods, and the main path
        /// reads m.requires.
        /// </summary>
        public static bool IsUnlocked(MissionInfo m, SaveData save)
        {
            // Side-B missions take this separate path; they never fall through to the plain
            // completion check at the end.
            if (IsSideB(m))
            {
                // Replaying a completed bonus mission is never locked.
                if (save.IsCompleted(m.id)) return true;
                // Side B unlocks by rank: the mission it follows must be completed with its
                // best score ranked S.
                var req = save.GetRecord(m.requires, false);
                // A missing record or an uncompleted mission keeps the bonus mission locked.
                // Otherwise Scoring.RankFor turns the stored best score into a rank string, which
                // must equal "S" exactly. A completed requirement with any other rank stays
                // locked, and a later S score is needed to open it.
                return req != null && req.completed && AlienGame.Missions.Scoring.RankFor(req.bestScore) == SideBUnlockRank;
            }
            // m01_suburb has no requirement, so it is always open. Moon requires m10_summit, so
            // finishing the campaign unlocks it. Every other main mission opens when the mission
            // before it is completed, whatever its rank.
            return string.IsNullOrEmpty(m.requires) || save.IsCompleted(m.requires);
        }

        // Lat/long -> a point on a unit sphere (for placing pins on a spinning globe).
        public static Vector3 LatLongToUnitVector(float latDeg, float lonDeg)
        {
            // Mathf trig functions take radians, so both angles are converted from degrees first.
            float lat = latDeg * Mathf.Deg2Rad, lon = lonDeg * Mathf.Deg2Rad;
            // Latitude sets the height (y = sin lat), and longitude turns the point around the
            // vertical axis. The result always has length 1, because cos²lat·(sin²lon + cos²lon) +
            // sin²lat = 1. At lat 0, lon 0 the point is (0, 0, -1), and lat 90 gives the top of
            // the sphere, (0, 1, 0). For Maple Grove (40, -83) this gives about (-0.760, 0.643,
            // -0.093).
            return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), -Mathf.Cos(lat) * Mathf.Cos(lon));
        }
    }
}
