using System;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Missions;
using AlienGame.Hub;

namespace AlienGame.Save
{
    [Serializable]
    public class MissionRecord
    {
        public string missionId;
        public bool completed;
        public StealthRating bestRating;
        public int bonusObjectivesDone;
        public float bestTimeSeconds;
        public int bestScore;
    }

    [Serializable]
    public class GameSettings
    {
        public float mouseSensitivity = 1f;
        public bool invertY = false;
        public float masterVolume = 0.9f;
        public float musicVolume = 0.7f;
        public float sfxVolume = 0.9f;
        public bool devNoPolice = false;
        public bool devNoFlee = false;
        public bool devFreezeNPCs = false;
        public bool devFly = false;
        public bool devNoclip = false;
        public float dialogueVolume = 1f;
        public int voiceMode = 0;     // 0 = Push to talk, 1 = Voice active
        public bool headBob = true;

        // ---- Resolution & graphics quality ----
        public int resolutionWidth = 0;     // 0 = use the monitor's native resolution
        public int resolutionHeight = 0;
        public int windowMode = 0;          // 0 fullscreen window, 1 fullscreen, 2 windowed
        public bool simplifiedTextures = false;
        public float motionBlur = 0f;       // 0 (off) to 1 (maximum)
        public bool realisticLighting = false;
        public bool showFps = false;
        public bool thirdPerson = false;
        public float voiceVolume = 1f;      // how loud other players' voices are, for you
        public string voiceInputDevice = ""; // "" = the system's default microphone
        public string playerName = "";

        // ---- Controller ----
        public float controllerSensitivity = 1f;
        public bool controllerInvertY = false;
        public bool vibration = true;
        public float aimAssist = 0.5f;       // magnetism toward NPCs; 0 = off, 1 = strong

        // ---- Graphics / display ----
        public float fieldOfView = 80f;      // vertical FOV of the player camera, degrees
        public int qualityPreset = 2;        // 0 Low, 1 Medium, 2 High, 3 Ultra
        public bool vsync = true;
        public int frameRateCap = 144;       // 30-240; ignored while vsync is on
        public bool celShading = true;
        public bool outlines = true;
        public int shadowQuality = 2;        // 0 Off, 1 Low, 2 Medium, 3 High
        public int antiAliasing = 2;         // 0 Off, 1 FXAA, 2 MSAA 2x, 3 MSAA 4x
        public float renderScale = 1f;       // 0.5-1; resolution the game renders at
        public bool bloom = true;
        public bool vignette = true;
        public bool cameraBob = true;
    }

    /// <summary>
    /// JsonUtility writes only the public fields. A field added here is saved from then on.
    /// </summary>
    [Serializable]
    public class SaveData
    {
        public int version = 1;
        public List<MissionRecord> missions = new List<MissionRecord>();
        public List<string> unlockedWeapons = new List<string>();
        public GameSettings settings = new GameSettings();
        /// <summary>Set when the last mission completed unlocked a new shop item, so its reveal
        /// can be shown once; cleared afterwards.</summary>
        public string pendingUnlockReveal;

        // ---- Shop ----
        public int credits;                 // credit balance
        public int totalCreditsEarned;      // lifetime earnings
        public List<string> upgrades = new List<string>();  // owned ShopCatalog upgrade ids

        /// <summary>Colour picked for the alien's skin.</summary>
        public Color skinColor = new Color(0.45f, 0.9f, 0.35f, 1f);

        // ---- Earned trophies + the equipped hat / glasses ----
        public List<TrophyEntry> trophies = new List<TrophyEntry>();
        public string equippedHat = "";     // WearableCatalog id, "" = none
        public string equippedGlasses = "";
        public bool seenTutorial;

        // ---- Character creator ----
        /// <summary>WearableCatalog outfit id; "" = none.</summary>
        public string equippedOutfit = "";
        /// <summary>FaceCatalog id; "" = none.</summary>
        public string equippedFace = "";
        public List<string> ownedCosmetics = new List<string>();  // unlocked cosmetic ids

        // ---- Quick-join shortcut ----
        public string lastJoinCode = "";

        // ---- Campaign ----
        public bool campaignComplete;       // set once the campaign is finished

        // ---- Queries ----
        public bool HasUpgrade(string id) => upgrades.Contains(id);

        /// <summary>
        /// Linear search by mission id. With create set, a missing record is added with default
        /// values, so repeated calls return that same record.
        /// </summary>
        public MissionRecord GetRecord(string missionId, bool create = false)
        {
            foreach (var r in missions)
                if (r.missionId == missionId) return r;
            if (!create) return null;
            var nr = new MissionRecord { missionId = missionId };
            missions.Add(nr);
            return nr;
        }

        /// <summary>
        /// Never creates a record. An unplayed mission reads as not completed.
        /// </summary>
        public bool IsCompleted(string missionId)
        {
            var r = GetRecord(missionId);
            return r != null && r.completed;
        }

        public bool HasWeapon(string weaponId) => unlockedWeapons.Contains(weaponId);

        public void UnlockWeapon(string weaponId)
        {
            // Null or empty ids are ignored and duplicates are skipped, so each weapon is listed
            // at most once.
            if (!string.IsNullOrEmpty(weaponId) && !unlockedWeapons.Contains(weaponId))
                unlockedWeapons.Add(weaponId);
        }
    }

    public static class SaveSystem
    {
        public const string FileName = "alien_save.json";
        public static string Directory; // override for tests

        /// <summary>
        /// Directory left null falls back to Unity's persistent data path.
        /// </summary>
        public static string FilePath =>
            System.IO.Path.Combine(Directory ?? Application.persistentDataPath, FileName);

        /// <summary>
        /// Any failure gives a fresh save with only the starting weapons: a missing file, an
        /// unreadable one or bad JSON. A corrupt file stays on disk until the next Save overwrites
        /// it.
        /// </summary>
        public static SaveData Load()
        {
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    var json = System.IO.File.ReadAllText(FilePath);
                    var data = JsonUtility.FromJson<SaveData>(json);
                    if (data != null)
                    {
                        // An older or hand-edited file can have no settings block. This keeps
                        // later settings reads from hitting null.
                        if (data.settings == null) data.settings = new GameSettings();
                        return data;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Save] Failed to load save, starting fresh: " + e.Message);
            }
            return CreateNew();
        }

        public static SaveData CreateNew()
        {
            var d = new SaveData();
            foreach (var w in MissionCatalog.StartingWeapons) d.UnlockWeapon(w);
            return d;
        }

        public static void Save(SaveData data)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(FilePath);
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // The new data goes to a temp file first, so a failed write leaves the previous
                // save intact.
                var tmp = FilePath + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
                // File.Move throws when the target exists, so the old file is removed first. A
                // crash between delete and move leaves only the .tmp file, and Load won't read it.
                if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
                System.IO.File.Move(tmp, FilePath);
            }
            catch (Exception e)
            {
                // Errors are only logged, so callers can't tell that a save failed.
                Debug.LogError("[Save] Failed to save: " + e.Message);
            }
        }

        public static void Delete()
        {
            if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
        }
    }
}
