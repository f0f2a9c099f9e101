using UnityEngine;
using UnityEngine.SceneManagement;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Save;

namespace AlienGame.Hub
{
    /// <summary>One pilfered curiosity on display in the trophy room.</summary>
    [System.Serializable]
    public class TrophyEntry
    {
        public string id;
        public string name;       // display name
        public string mission;    // which mission it was stolen on
    }

    public static class Trophies
    {
        /// <summary>Record a stolen curiosity on the persistent save once (idempotent).</summary>
        public static void Record(string id, string displayName)
        {
            var gm = GameManager.Instance;
            if (gm == null || string.IsNullOrEmpty(id)) return;
            var list = gm.Save.trophies;
            // Duplicate ids are ignored, so recording the same trophy again neither adds an entry
            // nor saves.
            if (list.Exists(t => t.id == id)) return;
            var mission = MissionCatalog.GetByScene(SceneManager.GetActiveScene().name);
            // The mission title is looked up from the active scene; scenes not in the catalog
            // store an empty string.
            list.Add(new TrophyEntry { id = id, name = displayName, mission = mission != null ? mission.title : "" });
            gm.SaveGame();
        }

        /// <summary>The curiosity's prefab, for display (kept loadable from Resources/Trophies).</summary>
        public static GameObject LoadModel(string id)
        {
            // Returns null if no prefab with this id exists under a Resources/Trophies folder.
            return Resources.Load<GameObject>("Trophies/" + id);
        }
    }
}
