/*
 * Covers cosmetics through the Wardrobe UI, reached from the title and from the hub terminal, and
 * through direct calls on Cosmetics. The UI tests seed credits through the game's setup callback
 * and reread the save after clicks, so a first click that only tries an item on leaves credits
 * unchanged while a second click buys it. The last two tests run against SaveSystem.CreateNew with
 * no game running.
 */
using AlienGame.Hub;
using AlienGame.Net;
using AlienGame.Save;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>The Wardrobe from the title and the hub terminal, and the cosmetic purchase rules.</summary>
    public class WardrobeTests
    {
        [Fact]
        public void FirstClickTriesOnSecondBuysAndEquipsThirdTakesOff()
        {
            using var game = new TestGame(s => s.credits = 1000);
            game.Do("click WARDROBE");
            Assert.Contains("ALIEN WARDROBE", game.Ui());
            game.Do("click Kitty Ears");
            string ui = game.Ui();
            Assert.Contains("click again to buy & equip", ui);
            Assert.Contains("[BUY & EQUIP]", ui);
            Assert.Equal(1000, SaveSystem.Load().credits);

            // Credits drop from 1000 to 200, so Kitty Ears costs 800, and it is both added to the
            // owned list and put in the hat slot.
            game.Do("click Kitty Ears");
            var save = SaveSystem.Load();
            Assert.Equal(200, save.credits);
            Assert.Contains("cat_ears", save.ownedCosmetics);
            Assert.Equal("cat_ears", save.equippedHat);
            Assert.Contains("EQUIPPED", game.Ui());

            game.Do("click Kitty Ears");
            // Unequipping clears the hat slot to an empty string but refunds nothing, so credits
            // stay at 200.
            game.Do("click UNEQUIP");
            save = SaveSystem.Load();
            Assert.Equal("", save.equippedHat);
            Assert.Equal(200, save.credits);
            Assert.Contains("1 / ", game.Ui());
        }

        [Fact]
        public void SkinSwatchIsTriedThenBoughtAndWorn()
        {
            using var game = new TestGame(s => s.credits = 100);
            game.Do("click WARDROBE");
            game.Do("click SKIN");
            game.Do("click Mint");
            // Mint costs 50: the first click only previews it, leaving 100, and the second buys
            // it, leaving 50.
            Assert.Contains("[BUY 50 ¢]", game.Ui());
            Assert.Equal(100, SaveSystem.Load().credits);
            game.Do("click Mint");
            var save = SaveSystem.Load();
            Assert.Equal(50, save.credits);
            Assert.Contains("skin_mint", save.ownedCosmetics);
            // Mint is SkinColors[1], and its colour is written straight into the save's skinColor.
            Assert.Equal(Cosmetics.SkinColors[1].color, save.skinColor);
            Assert.Contains("Now wearing this colour", game.Ui());
        }

        [Fact]
        public void HubWardrobeDressesTheLocalPlayer()
        {
            using var hub = new HubGame(s => s.credits = 5000);
            var terminal = HubGame.Find<WardrobeTerminal>();
            hub.Game.Use(terminal);
            hub.Game.Wait(1);
            hub.Game.Do("click GLASSES");
            // Takes the first glasses item priced at or under 5000 instead of naming one; the two
            // clicks below try it on, then buy and equip it.
            string name = Cosmetics.Items.Find(i => i.slot == CosmeticSlot.Glasses && i.price <= 5000).name;
            hub.Game.Do("click " + name);
            hub.Game.Do("click " + name);
            string id = SaveSystem.Load().equippedGlasses;
            Assert.Equal(Cosmetics.Items.Find(i => i.name == name).id, id);
            // The equipped id must also appear on the networked local player's Glasses value.
            Assert.Equal(id, Net.Net.LocalPlayer.Glasses.Value.ToString());
            hub.Game.Do("click DONE");
            // After DONE the terminal reports it can be used again.
            Assert.True(terminal.CanInteract(hub.Interactor));
        }

        [Fact]
        public void RewardCosmeticsAreNeitherListedNorSoldUntilGranted()
        {
            var save = SaveSystem.CreateNew();
            save.credits = 1000000;
            var crown = Cosmetics.Get("mownarch_crown");
            // The crown and the Fresh Cut skin are reward items: even with a million credits they
            // are neither listed nor sold, and nothing is charged.
            Assert.False(Cosmetics.Listed(save, crown));
            Assert.False(Cosmetics.TryBuy(save, crown));
            Assert.False(Cosmetics.TryBuySkin(save, "Fresh Cut"));
            Assert.Equal(1000000, save.credits);

            // The grant returns true once and false on repeat, after which both rewards are listed
            // and owned at no cost.
            Assert.True(Cosmetics.GrantMowerRewards(save));
            Assert.False(Cosmetics.GrantMowerRewards(save));
            Assert.True(Cosmetics.Listed(save, crown));
            Assert.True(Cosmetics.OwnsSkin(save, "Fresh Cut"));
            Assert.Equal(1000000, save.credits);
        }

        [Fact]
        public void SkinPurchasesChargeByFinishAndNeverTwice()
        {
            var save = SaveSystem.CreateNew();
            save.credits = 49;
            Assert.True(Cosmetics.TryBuySkin(save, Cosmetics.SkinColors[0].name));   // the free default
            // 49 is one short of Mint's 50, so the purchase fails and credits are untouched.
            Assert.False(Cosmetics.TryBuySkin(save, "Mint"));
            Assert.Equal(49, save.credits);
            save.credits = 50;
            Assert.True(Cosmetics.TryBuySkin(save, "Mint"));
            // Buying an owned skin again still returns true but charges nothing: credits go from
            // 50 to 0 once, and skin_mint appears in the owned list exactly once.
            Assert.True(Cosmetics.TryBuySkin(save, "Mint"));
            Assert.Equal(0, save.credits);
            Assert.Single(save.ownedCosmetics, "skin_mint");
        }
    }
}
