namespace AlienGame.Net
{
    public class CosmeticItem
    {
        /// <summary>
        /// Id "cap" as a Hat loads "Hat_cap".
        /// </summary>
        public string id;
        /// <summary>
        /// Any slot other than Hat yields a "Glasses_" file prefix.
        /// </summary>
        public CosmeticSlot slot; // Hat or Glasses

        public string name;       // Display name
        public int price;

        // Returns filename for this cosmetic
        public string FileName => (slot == CosmeticSlot.Hat ? "Hat_" : "Glasses_") + id;
    }
}
