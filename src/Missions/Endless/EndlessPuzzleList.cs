using UnityEngine;

namespace AlienGame.Missions.Endless
{
    /// <summary>
    /// The puzzle pool the puzzle stage draws from. Kept out of EndlessFloors so the rotation is
    /// easy to grow, and so the friendly names live in one place instead of leaking into HUD
    /// strings at random.
    /// </summary>
    public static class EndlessPuzzleList
    {
        /// <summary>
        /// These strings are matched exactly by NameOf below. A new entry without a case there
        /// shows its raw class name.
        /// </summary>
        public static readonly string[] Classes =
        {
            "QuickShellGame", "QuickCodeCrack", "QuickArrowSays", "QuickZapReflex",
            "QuickMathLock", "QuickOddOneOut",
            // Genuinely new rules, not clones of the above (1.8.7).
            "QuickPathTrace", "QuickBalance", "QuickColorMix", "QuickRotateTiles",
            "QuickCountAliens", "QuickConnectWires", "QuickLaserBounce", "QuickMirrorMatch",
        };

        /// <summary>
        /// Unknown names fall through to the class name itself, so the HUD never gets an empty
        /// string.
        /// </summary>
        public static string NameOf(string className) => className switch
        {
            "QuickShellGame"   => "pod shuffle",
            "QuickCodeCrack"   => "code crack",
            "QuickArrowSays"   => "dance-off",
            "QuickZapReflex"   => "photo zapper",
            "QuickMathLock"    => "math lock",
            "QuickOddOneOut"   => "impostor scan",
            "QuickPathTrace"   => "laser floor",
            "QuickBalance"     => "cow seesaw",
            "QuickColorMix"    => "paint shop",
            "QuickRotateTiles" => "selfie restore",
            "QuickCountAliens" => "headcount",
            "QuickConnectWires"=> "patch bay",
            "QuickLaserBounce" => "laser relay",
            "QuickMirrorMatch" => "mirror glyph",
            _                  => className,
        };
    }
}
