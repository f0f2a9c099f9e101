/*
 * Plain data record for one shop entry: id, category, name, description, integer price, color and
 * icon.
 */
using UnityEngine;

namespace AlienGame.Shop
{
    /// <summary>A shop entry definition.</summary>
    public class ShopItem
    {
        public string id;
        public ShopCategory category;
        public string name;
        public string description;
        public int price;
        public Color color;
        public string icon;
    }
}
