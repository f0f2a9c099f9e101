/*
 * Adds every cosmetic item, skin colour, weapon and shop upgrade to a save's owned lists, skipping
 * anything already there. Each method returns how many entries it newly added, so a caller can
 * report the count.
 */
using AlienGame.Net;
using AlienGame.Save;
using AlienGame.Shop;

namespace AlienGame.Core
{
    /// <summary>Grant the complete wardrobe, arsenal and gear catalogue —
    /// the shop and wardrobe show them as already owned, so a god can just
    /// put anything on.</summary>
    public static class DevUnlocks
    {
        /// <summary>
        /// Skin colours are stored as ids built by Cosmetics.SkinId from their names, in the same
        /// owned list as regular item ids.
        /// </summary>
        public static int AllCosmetics(SaveData save)
        {
            int n = 0;
            foreach (var item in Cosmetics.Items)
                if (!save.ownedCosmetics.Contains(item.id))
                {
                    save.ownedCosmetics.Add(item.id);
                    n++;
                }
            foreach (var (name, _) in Cosmetics.SkinColors)
            {
                string id = Cosmetics.SkinId(name);
                if (!save.ownedCosmetics.Contains(id))
                {
                    save.ownedCosmetics.Add(id);
                    n++;
                }
            }
            return n;
        }

        public static int AllGadgets(SaveData save)
        {
            int n = 0;
            // This local helper updates the shared counter n, so a weapon that is already owned is
            // neither added again nor counted.
            void Weapon(string id)
            {
                if (!save.HasWeapon(id))
                {
                    save.UnlockWeapon(id);
                    n++;
                }
            }
            foreach (string id in Missions.MissionCatalog.StartingWeapons) Weapon(id);
            Weapon("laser");
            Weapon("pistol");
            // Gadget entries unlock as weapons; every other category is recorded as an upgrade id.
            foreach (var it in ShopCatalog.Items)
            {
                if (it.category == ShopCategory.Gadget) Weapon(it.id);
                else if (!save.HasUpgrade(it.id))
                {
                    save.upgrades.Add(it.id);
                    n++;
                }
            }
            // auto_switch is added explicitly; the HasUpgrade check stops it from being added or
            // counted twice if the catalogue loop already supplied it.
            if (!save.HasUpgrade("auto_switch"))
            {
                save.upgrades.Add("auto_switch");
                n++;
            }
            return n;
        }
    }
}
