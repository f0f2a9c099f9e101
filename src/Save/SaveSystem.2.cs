/*
 * Defines the serialised save record and its static JSON file store. SaveData holds progress,
 * cosmetics, settings and account fields, with helpers that find or create mission records and add
 * weapons without duplicates. Load reads the file at FilePath, replaces null settings and applies
 * a one-time guides migration. It falls back to CreateNew on a missing file, a null parse or any
 * exception. Save writes a temporary file and then moves it over the old one; Delete just removes
 * the file.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Core;

namespace AlienGame.Save
{
    [System.Serializable]
    public class SaveData
    {
        public int version = 1;
        public int credits;
        public int totalCreditsEarned;
        public int endlessBestFloor;
        /// <summary>A story unlock queued to be shown in the next mission's intel.</summary>
        public string pendingUnlockReveal;
        public bool campaignComplete;
        public bool seenTutorial;
        public bool accountAdmin;
        public List<MissionRecord> missions = new List<MissionRecord>();
        public List<string> unlockedWeapons = new List<string>();
        public GameSettings settings = new GameSettings();
        public List<string> upgrades = new List<string>();
        public Color skinColor = new Color(0.45f, 0.9f, 0.35f, 1f);
        public string equippedHat = "";
        public string equippedGlasses = "";
        public List<Hub.TrophyEntry> trophies = new List<Hub.TrophyEntry>();
        public string equippedOutfit = "";
        public string equippedFace = "";
        public List<string> ownedCosmetics = new List<string>();
        /// <summary>The last hosted/joined join code, offered back to the player.</summary>
        public string lastJoinCode = "";
        public string accountUser = "";
        public string accountToken = "";
        public string installId = "";
        public List<string> recentPlayers = new List<string>();

        public bool HasUpgrade(string id) => upgrades.Contains(id);

        /// <summary>
        /// Linear search that returns the first record with a matching id; with create set it
        /// appends a new record, so later lookups find that same instance.
        /// </summary>
        public MissionRecord GetRecord(string missionId, bool create = false)
        {
            foreach (var r in missions) if (r.missionId == missionId) return r;
            if (!create) return null;
            var rec = new MissionRecord { missionId = missionId };
            missions.Add(rec);
            return rec;
        }

        public bool IsCompleted(string missionId)
        {
            // Passes create as false, so asking about an unplayed mission never adds a record.
            var r = GetRecord(missionId);
            return r != null && r.completed;
        }

        public bool HasWeapon(string weaponId) => unlockedWeapons.Contains(weaponId);

        public void UnlockWeapon(string weaponId)
        {
            // Null or empty ids and repeats are ignored, so CreateNew can unlock the starting list
            // without duplicating entries.
            if (!string.IsNullOrEmpty(weaponId) && !unlockedWeapons.Contains(weaponId))
                unlockedWeapons.Add(weaponId);
        }
    }

    /// <summary>Local JSON save.</summary>
    public static class SaveSystem
    {
        public const string FileName = "alien_save.json";
        public static string Directory;
        /// <summary>
        /// Directory overrides the platform folder when set; with Directory null the path is
        /// persistentDataPath combined with alien_save.json.
        /// </summary>
        public static string FilePath =>
            Path.Combine(Directory ?? Application.persistentDataPath, FileName);

        /// <summary>True when Load found no existing save file.</summary>
        public static bool LastLoadWasNew { get; private set; }

        public static SaveData Load()
        {
            // Set from file existence before parsing, so a file that exists but fails to parse
            // still reports false while a fresh save is returned.
            LastLoadWasNew = !File.Exists(FilePath);
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var data = JsonUtility.FromJson<SaveData>(json);
                    if (data != null)
                    {
                        // Later code reads settings without null checks, so a parsed save must
                        // always carry one.
                        if (data.settings == null) data.settings = new GameSettings();
                        // One-shot migration: guided objectives now default off.
                        if (!data.settings.guidesDefaultOff)
                        {
                            data.settings.guidesDefaultOff = true;
                            data.settings.missionGuides = false;
                        }
                        return data;
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Save] Failed to load save, starting fresh: {e.Message}");
            }
            return CreateNew();
        }

        public static SaveData CreateNew()
        {
            var d = new SaveData();
            foreach (var w in Missions.MissionCatalog.StartingWeapons) d.UnlockWeapon(w);
            return d;
        }

        public static void Save(SaveData data)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // Writing to a .tmp file first leaves the existing save untouched if serialisation
                // or the write throws. The old file is deleted before the move because File.Move
                // throws when the destination exists.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (System.Exception e)
            {
                // Failures are logged and swallowed; callers get no signal that nothing was
                // written.
                Debug.LogError($"[Save] Failed to save: {e.Message}");
            }
        }

        public static void Delete()
        {
            // Only the file is removed; any SaveData already loaded in memory keeps its values.
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
