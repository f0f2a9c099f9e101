/*
 * Splits shop items into gadgets and upgrades.
 */
namespace AlienGame.Shop
{
    public enum ShopCategory
    {
        Gadget,
        Upgrade
    }
}
