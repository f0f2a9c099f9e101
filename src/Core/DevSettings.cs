/*
 * Exposes each developer toggle from the current save's settings as a static bool, so gameplay
 * code can query it in one call.
 */
namespace AlienGame.Core
{
    /// <summary>God-mode read access for gameplay systems. Any missing pieces
    /// simply read false.</summary>
    public static class DevSettings
    {
        /// <summary>
        /// Resolves to null when no GameManager instance exists, and every flag below then reads
        /// false instead of throwing.
        /// </summary>
        static Save.GameSettings S => GameManager.Instance ? GameManager.Instance.Save.settings : null;
        public static bool NoPolice => S != null && S.devNoPolice;
        public static bool NoFlee => S != null && S.devNoFlee;
        public static bool FreezeNPCs => S != null && S.devFreezeNPCs;
        public static bool Fly => S != null && S.devFly;
        public static bool Noclip => S != null && S.devNoclip;
        public static bool UnlockLevels => S != null && S.devUnlockLevels;
    }
}
