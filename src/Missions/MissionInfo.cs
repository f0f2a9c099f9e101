/*
 * Serializable record for one mission. MissionController looks it up by missionId through
 * MissionCatalog and uses its location, Code and title on the intro card and results screen.
 */
using UnityEngine;

namespace AlienGame.Missions
{
    [System.Serializable]
    public class MissionInfo
    {
        public string id;
        public int number;
        public string title;
        public string location;      // flavour city / locale name
        public string sceneName;
        public float latitude, longitude;
        [TextArea] public string briefing;
        public string[] objectivePreview;
        public Color pinColor = new Color(0.4f, 1f, 0.5f);
        public string requires;
        public string rewardWeapon;
        public bool implemented;
        /// <summary>Display code (e.g. "2A", "3B"); falls back to the mission number.</summary>
        public string code;
        /// <summary>
        /// An empty code falls back to the number, so number 3 shows as "3".
        /// </summary>
        public string Code => string.IsNullOrEmpty(code) ? number.ToString() : code;

        // === Deep Space star-map extensions ===
        [Tooltip("Deep Space missions (11B-16B): shown on the star map instead of the Earth globe")]
        public bool planet;
        [Tooltip("Deep Space star map: colour of the planet sphere")]
        public Color planetColor = new Color(0.8f, 0.5f, 0.3f);
        [Tooltip("Deep Space star map: relative planet size")]
        public float planetSize = 1f;
        [Tooltip("Deep Space star map: has rings")]
        public bool planetRings;
    }
}
