/*
 * Tests the Gadget Shop from the title screen and from the hub's ShopTerminal by driving clicks,
 * keys and mouse state, then reading the save file. It also calls ShopCatalog.Unlocked, UnlockText
 * and TryBuy directly on SaveData built by the Save helper. The UI tests read the file right after
 * each purchase, so buying writes the save at once. The catalog tests run on in-memory SaveData
 * without starting a TestGame.
 */
using System.Linq;
using AlienGame.Hub;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.Shop;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>The Gadget Shop from the title and the hub terminal, and the purchase rules it rests on.</summary>
    public class ShopTests
    {
        /// <summary>Presses a shop card as a mouse click does: the press selects it, the release clicks it.</summary>
        static void Card(TestGame game, string id)
        {
            // Selects the card before invoking its click, as a press then release would, then runs
            // one frame so the shop can react.
            var card = GameObject.Find("Card_" + id);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(card);
            card.GetComponent<Button>().onClick.Invoke();
            game.Wait(1);
        }

        /// <summary>
        /// Builds a fresh SaveData with these credits and, for each (mission, score) pair, a
        /// completed record with that best score.
        /// </summary>
        static SaveData Save(int credits, params (string mission, int score)[] done)
        {
            var s = SaveSystem.CreateNew();
            s.credits = credits;
            foreach (var (mission, score) in done)
            {
                var r = s.GetRecord(mission, true);
                r.completed = true;
                r.bestScore = score;
            }
            return s;
        }

        [Fact]
        public void TitleShopBuysTheSelectedGadgetAndSaves()
        {
            using var game = new TestGame(s => s.credits = 8000);
            game.Do("click GADGET SHOP");
            string ui = game.Ui();
            Assert.Contains("INTERSTELLAR GADGET EMPORIUM", ui);
            Assert.Contains("8,000 ¢", ui);
            game.Do("click BUY");   // EMP Pulse, the first card, is selected on opening
            var save = SaveSystem.Load();
            // The EMP price shows in the numbers: 8000 minus 7500 leaves 500.
            Assert.Equal(500, save.credits);
            Assert.Contains("emp", save.unlockedWeapons);
            Assert.Contains("[OWNED] (off)", game.Ui());

            // Selecting shrink previews it, and with 500 credits left the button reads NOT ENOUGH
            // CREDITS.
            Card(game, "shrink");
            Assert.Contains("[NOT ENOUGH CREDITS] (off)", game.Ui());
            game.Do("click BACK");
            Assert.Contains("[GADGET SHOP]", game.Ui());
        }

        [Fact]
        public void AMouseClickHeldOnAnotherCardOnlyPreviewsIt()
        {
            using var game = new TestGame(s => s.credits = 20000);
            game.Do("click GADGET SHOP");
            game.Wait(30);   // past the opening guard
            var card = GameObject.Find("Card_shrink");
            // The press focuses the card, and the button stays down a few frames before the release clicks it.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(card);
            // The left button is held for three frames before the click arrives and released after
            // it, and no purchase follows: credits stay at 20000 and BUY is still offered.
            game.Mouse(3, MouseButton.Left);
            card.GetComponent<Button>().onClick.Invoke();
            game.Mouse(1);
            Assert.Equal(20000, SaveSystem.Load().credits);
            Assert.Contains("[BUY]", game.Ui());
        }

        [Fact]
        public void ArrowKeysPreviewTheFocusedCardAndEnterBuysIt()
        {
            using var game = new TestGame(s => s.credits = 20000);
            game.Do("click GADGET SHOP");
            game.Wait(30);
            // RightArrow moves focus off the first card; the shop names the focused card in its
            // Buy label, and Enter buys that card.
            game.Do("key RightArrow");
            string id = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name.Substring("Card_".Length);
            Assert.NotEqual("emp", id);
            Assert.Contains("Buy " + ShopCatalog.Get(id).name, game.Ui());
            game.Do("key Enter");
            Assert.Contains(id, SaveSystem.Load().unlockedWeapons);
        }

        [Fact]
        public void HubTerminalPurchaseIsEquippedWhenTheShopCloses()
        {
            using var hub = new HubGame(s => s.credits = 20000);
            var terminal = HubGame.Find<ShopTerminal>();
            // Use aims at the terminal and presses E; while the shop is open the terminal refuses
            // another interaction.
            hub.Game.Use(terminal);
            Assert.False(terminal.CanInteract(hub.Interactor));
            hub.Game.Wait(1);
            Card(hub.Game, "shrink");
            hub.Game.Do("click BUY");
            hub.Game.Do("click SUIT UPGRADES");
            hub.Game.Do("click BUY");   // Plasma Tank, the first upgrade
            var save = SaveSystem.Load();
            // Shrink costs 10000 and the Plasma Tank, stored as energy_tank, costs 4500, both
            // taken from 20000.
            Assert.Equal(20000 - 10000 - 4500, save.credits);
            Assert.Contains("shrink", save.unlockedWeapons);
            Assert.Equal(new[] { "energy_tank" }, save.upgrades.ToArray());

            // The bought gadget is in the save but not yet in the player's WeaponSystem; it is
            // added once BACK closes the shop and a frame runs.
            Assert.False(PlayerController.Instance.GetComponent<WeaponSystem>().Has("shrink"));
            hub.Game.Do("click BACK");
            hub.Game.Wait(1);
            Assert.True(PlayerController.Instance.GetComponent<WeaponSystem>().Has("shrink"));
            Assert.True(terminal.CanInteract(hub.Interactor));
        }

        [Fact]
        public void SRankItemsStayHiddenUntilTheirMissionIsClearedWithAnS()
        {
            var etherwarp = ShopCatalog.Get("etherwarp");
            // Etherwarp needs a completed m05b_hockey record with a best of at least 7500: credits
            // alone, a best of 7499, or 7500 on a record not marked completed all leave it locked.
            Assert.False(ShopCatalog.Unlocked(Save(200000), etherwarp));
            Assert.False(ShopCatalog.Unlocked(Save(200000, ("m05b_hockey", 7499)), etherwarp));
            var s = Save(200000, ("m05b_hockey", 7500));
            s.GetRecord("m05b_hockey").completed = false;
            Assert.False(ShopCatalog.Unlocked(s, etherwarp));
            Assert.Equal("Get an S rank on Level 5B to unlock", ShopCatalog.UnlockText(etherwarp));

            var locked = Save(200000, ("m05b_hockey", 6000));
            // TryBuy refuses the locked item and leaves credits at 200000, while on the unlocked
            // save it takes the price and leaves 100000.
            Assert.False(ShopCatalog.TryBuy(locked, etherwarp));
            Assert.Equal(200000, locked.credits);
            var open = Save(200000, ("m05b_hockey", 7500));
            Assert.True(ShopCatalog.TryBuy(open, etherwarp));
            Assert.Equal(100000, open.credits);
        }

        [Fact]
        public void RefusedPurchasesLeaveTheSaveUntouched()
        {
            var item = ShopCatalog.Get("regen");
            // One credit short is refused with no change, and the exact price succeeds and leaves
            // 0.
            var poor = Save(item.price - 1);
            Assert.False(ShopCatalog.TryBuy(poor, item));
            Assert.Equal(item.price - 1, poor.credits);
            Assert.Empty(poor.upgrades);

            var exact = Save(item.price);
            Assert.True(ShopCatalog.TryBuy(exact, item));
            Assert.Equal(0, exact.credits);
            Assert.False(ShopCatalog.TryBuy(exact, item));   // already owned
            exact.credits = 99999;
            // With 99999 credits a second purchase is still refused and takes nothing.
            Assert.False(ShopCatalog.TryBuy(exact, item));
            Assert.Equal(99999, exact.credits);
            // Regen is an upgrade: it is stored once in upgrades and never in unlockedWeapons.
            Assert.Equal(new[] { "regen" }, exact.upgrades.ToArray());
            Assert.DoesNotContain("regen", exact.unlockedWeapons);
        }
    }
}
