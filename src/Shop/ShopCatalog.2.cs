/*
 * Holds the fixed list of shop items and the purchase logic that records buys in a SaveData.
 * Gadgets and upgrades are stored in different places. A gadget's id goes into the save's unlocked
 * weapons, so it is owned the same way as any other weapon, while an upgrade's id goes into the
 * upgrades list. Owns reads whichever list matches the item's category, and TryBuy checks Owns and
 * the credit balance before it deducts the price and records the id. Writing the changed SaveData
 * to disk is left to the caller.
 */
using System.Collections.Generic;
using AlienGame.Save;
using UnityEngine;

namespace AlienGame.Shop
{
    /// <summary>
    /// All purchasable things: new contraptions and upgrades to the alien's
    /// abilities. Same prices for everyone - earn credits, cash in.
    /// </summary>
    public static class ShopCatalog
    {
        /// <summary>
        /// Ids are the keys kept in the save, so they must stay unique and unchanged: Get returns
        /// the first match, and a renamed id would leave saves that own the old id without the
        /// item. The category decides which save list a purchase lands in. The effects named in
        /// each description are not applied here, since this class's methods read only id, category
        /// and price.
        /// </summary>
        public static readonly List<ShopItem> Items = new List<ShopItem>
        {
            // ---- Gadgets (new contraptions) ----
            new ShopItem { id = "emp", category = ShopCategory.Gadget, name = "EMP Pulse", icon = "EM", price = 7500,
                color = new Color(0.4f, 0.7f, 1f),
                description = "Blast an electromagnetic pulse that knocks out lights and phones nearby for 30 seconds. No lights, no calls to the cops." },
            new ShopItem { id = "shrink", category = ShopCategory.Gadget, name = "Shrink Ray", icon = "SH", price = 10000,
                color = new Color(1f, 0.55f, 0.3f),
                description = "Shrink a human to action-figure size. Tiny humans are slow, squeaky, can't reach the phone, and weigh nothing in the beam." },
            new ShopItem { id = "gravity", category = ShopCategory.Gadget, name = "Gravity Well", icon = "GW", price = 14000,
                color = new Color(0.75f, 0.45f, 1f),
                description = "Throw a mini black hole that sucks in props and people, then drops them in a dazed heap." },

            // ---- Ability upgrades ----
            new ShopItem { id = "energy_tank", category = ShopCategory.Upgrade, name = "Plasma Tank", icon = "+E", price = 4500,
                color = new Color(0.4f, 1f, 0.5f),
                description = "+40% maximum energy." },
            new ShopItem { id = "regen", category = ShopCategory.Upgrade, name = "Fusion Heart", icon = "RG", price = 5500,
                color = new Color(0.5f, 1f, 0.8f),
                description = "Energy regenerates 60% faster." },
            new ShopItem { id = "quiet_feet", category = ShopCategory.Upgrade, name = "Silent Suction Cups", icon = "QF", price = 3500,
                color = new Color(0.7f, 0.9f, 1f),
                description = "Footsteps make 40% less noise." },
            new ShopItem { id = "cloak_eff", category = ShopCategory.Upgrade, name = "Cloak Capacitor", icon = "CL", price = 6000,
                color = new Color(0.3f, 0.9f, 1f),
                description = "Cloak drains 40% less energy." },
            new ShopItem { id = "stun_long", category = ShopCategory.Upgrade, name = "Nap Amplifier", icon = "ZZ", price = 3000,
                color = new Color(0.5f, 0.8f, 1f),
                description = "Stunned humans stay asleep 60% longer." },
            new ShopItem { id = "hypno_fast", category = ShopCategory.Upgrade, name = "Spiral Focus Lens", icon = "@", price = 4000,
                color = new Color(1f, 0.5f, 1f),
                description = "Hypnotize twice as fast, and minions obey for longer." },
            new ShopItem { id = "beam_strong", category = ShopCategory.Upgrade, name = "Graviton Coils", icon = "TB", price = 3500,
                color = new Color(0.45f, 1f, 0.55f),
                description = "Tractor beam uses 40% less energy and throws much farther." },

            // ---- More ability upgrades ----
            new ShopItem { id = "jump_jets", category = ShopCategory.Upgrade, name = "Jump Jets", icon = "JJ", price = 4000,
                color = new Color(0.6f, 0.85f, 1f),
                description = "Jump 30% higher. Rooftops, fences, bouncy castles: all yours." },
            new ShopItem { id = "sprint_boost", category = ShopCategory.Upgrade, name = "Afterburner Boots", icon = "AB", price = 5000,
                color = new Color(1f, 0.6f, 0.3f),
                description = "Sprint 20% faster. Outrun cops, dogs and angry dads." },
            new ShopItem { id = "hover_tank", category = ShopCategory.Upgrade, name = "Hover Capacitor", icon = "HV", price = 3000,
                color = new Color(0.6f, 1f, 0.9f),
                description = "Hovering costs 40% less energy, so you float down gently for longer." },
            new ShopItem { id = "beam_range", category = ShopCategory.Upgrade, name = "Long-Range Emitter", icon = "LR", price = 4500,
                color = new Color(0.4f, 1f, 0.6f),
                description = "Tractor beam reaches 50% farther." },
            new ShopItem { id = "stun_eff", category = ShopCategory.Upgrade, name = "Efficient Zapper", icon = "EZ", price = 3500,
                color = new Color(0.5f, 0.85f, 1f),
                description = "Stun Ray shots cost 40% less energy." },
            new ShopItem { id = "hypno_range", category = ShopCategory.Upgrade, name = "Hypno Amplifier", icon = "HA", price = 4500,
                color = new Color(1f, 0.55f, 1f),
                description = "Hypno Ray works from 60% farther away." },
            new ShopItem { id = "shrink_long", category = ShopCategory.Upgrade, name = "Lasting Shrink", icon = "LS", price = 4000,
                color = new Color(1f, 0.65f, 0.35f),
                description = "Shrunken humans stay tiny 60% longer." },
            new ShopItem { id = "decoy_cheap", category = ShopCategory.Upgrade, name = "Pocket Projector", icon = "PP", price = 2500,
                color = new Color(1f, 0.85f, 0.4f),
                description = "Hologram Decoys cost half the energy." },
            new ShopItem { id = "mega_tank", category = ShopCategory.Upgrade, name = "Mega Plasma Tank", icon = "++", price = 9000,
                color = new Color(0.3f, 1f, 0.45f),
                description = "Another +40% maximum energy (stacks with the Plasma Tank)." },
            new ShopItem { id = "laser_overclock", category = ShopCategory.Upgrade, name = "Disintegrator Overclock", icon = "OC", price = 12000,
                color = new Color(1f, 0.3f, 0.25f),
                description = "Disintegrator Laser deals 50% more damage and drains 25% less energy. (Needs the laser, earned by beating level 10.)" },
        };

        /// <summary>
        /// List.Find returns null when no item has this exact, case-sensitive id, for example a
        /// stale id read from an older save, so the result can be null.
        /// </summary>
        public static ShopItem Get(string id)
            => Items.Find(i => i.id == id);

        /// <summary>
        /// Any category other than Gadget counts as an upgrade. A gadget counts as owned whenever
        /// its id is among the unlocked weapons, so a weapon unlocked another way, such as a
        /// starting weapon, also reads as bought. A null item throws, because its category is read
        /// first.
        /// </summary>
        public static bool Owns(SaveData save, ShopItem item)
            => item.category == ShopCategory.Gadget ? save.HasWeapon(item.id) : save.HasUpgrade(item.id);

        /// <summary>Tries to buy; returns false if you already own it or can't afford it.</summary>
        public static bool TryBuy(SaveData save, ShopItem item)
        {
            // Ownership is checked first, so a repeat purchase never charges. An exact balance is
            // enough: with 5000 credits, the 4500 Plasma Tank passes and leaves 500, while the
            // 7500 EMP Pulse fails and leaves the credits untouched.
            if (Owns(save, item) || save.credits < item.price) return false;
            save.credits -= item.price;
            // Gadgets go through UnlockWeapon, which skips empty or duplicate ids. Upgrades are
            // appended directly and rely on the Owns check above to prevent duplicates.
            if (item.category == ShopCategory.Gadget)
                save.UnlockWeapon(item.id);
            else
                save.upgrades.Add(item.id);
            // True means the in-memory SaveData has already been changed, with both the credits
            // and the owned id updated.
            return true;
        }
    }
}
