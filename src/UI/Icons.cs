/*
 * Resolves an icon id to a Sprite from Resources under Icons. If no Sprite asset exists, it wraps
 * a Texture2D at the same path in a sprite with a centred pivot, and it remembers the result for
 * each id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.UI
{
    // Tiny pixel-art icon lookup. Sprites are loaded from Resources/Icons and cached.
    public static class Icons
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (cache.TryGetValue(id, out var s)) return s;
            s = Resources.Load<Sprite>("Icons/" + id);
            if (s == null)
            {
                // Fallback: plain texture -> sprite.
                var t = Resources.Load<Texture2D>("Icons/" + id);
                if (t) s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            }
            // Misses are stored as null too, so Resources is searched only once for a missing
            // icon.
            cache[id] = s;
            return s;
        }
    }
}
