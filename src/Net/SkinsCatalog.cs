using UnityEngine;

namespace AlienGame.Net
{
    /// <summary>
    /// Named colours from the skin palette that outfit pieces reuse, so a trim matches the skin it
    /// is meant to sit beside.
    /// </summary>
    public static class SkinsCatalog
    {
        /// <summary>The bright blue of the starter look: the gem on the starter outfit's medallion.</summary>
        public static readonly Color BlueBright = new Color(0.24f, 0.6f, 1f);
    }
}
