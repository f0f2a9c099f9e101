using UnityEngine;

namespace AlienGame.Net
{
    public class CosmeticItem
    {
        public string id, name;
        /// <summary>
        /// Any slot other than Hat maps to a Glasses_ file name.
        /// </summary>
        public CosmeticSlot slot;
        public int price;
        /// <summary>What the file in Resources/CrewAppearance is called (without extension).</summary>
        public string FileName => (slot == CosmeticSlot.Hat ? "Hat_" : "Glasses_") + id;
    }
}
