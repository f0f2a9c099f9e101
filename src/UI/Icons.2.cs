using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.UI
{
    /// <summary>Loads UI icons from Resources/Icons/<id> on demand (works for any asset added later).</summary>
    public static class Icons
    {
        /// <summary>
        /// Misses are cached as null too, so a missing icon triggers only one load per id.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (cache.TryGetValue(id, out var s)) return s;
            s = Resources.Load<Sprite>("Icons/" + id);
            if (s == null)
            {
                // Auto-imported sprites may come out as Texture2D sub-assets
                var tex = Resources.Load<Texture2D>("Icons/" + id);
                if (tex) s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            cache[id] = s;
            return s;
        }
    }
}
