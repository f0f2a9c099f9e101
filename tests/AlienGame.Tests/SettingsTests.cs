/*
 * Drives the settings screen through Host commands (click, key, ui) and the Press helper. Each
 * test then checks live Unity state such as QualitySettings, AudioListener or components, and the
 * settings read back from the save file. Changes are on disk once BACK or Escape closes the
 * screen, and the reset and dev actions write at once. The dev tab tests pair TestGame with an
 * account server from AccountTests, so admin status follows the server's answer about the user.
 */
using System.IO;
using System.Linq;
using AlienGame.Core;
using AlienGame.Save;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>The settings screen's tabs as a player uses them: values change, apply and persist in the save.</summary>
    public class SettingsTests
    {
        /// <summary>Moves focus to the row with this label and presses a key on it, as a keyboard or pad user does.</summary>
        static void Press(TestGame game, string label, string key)
        {
            // Takes the first active Text whose content equals the label, then the first
            // Selectable under the label's parent, which is that row's control, so the key goes to
            // the right row.
            var text = Object.FindObjectsByType<Text>(FindObjectsSortMode.None).First(t => t.text == label && t.gameObject.activeInHierarchy);
            EventSystem.current.SetSelectedGameObject(text.transform.parent.GetComponentInChildren<Selectable>().gameObject);
            game.Do("key " + key);
        }

        /// <summary>
        /// Reads from disk, so it shows only what has been saved, not values still held in memory.
        /// </summary>
        static GameSettings Saved(TestGame game) => SaveSystem.Load().settings;

        [Fact]
        public void GraphicsChoicesApplyAndPersist()
        {
            // Seeding preset 0 gives the known starting values the arrow steps below count from.
            using var game = new TestGame(save => GraphicsApplier.ApplyPreset(save.settings, 0));
            game.Do("click SETTINGS");
            // V-Sync off sets vSyncCount to 0 and a frame cap of 144.
            game.Do("click V-Sync");
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.Equal(144, Application.targetFrameRate);
            game.Do("click Show FPS");
            Assert.True(game.Game.GetComponent<FpsCounter>().enabled);
            // Low, one step left is Custom (values kept), another is Ultra, which rewrites the rows it drives.
            Press(game, "Quality Preset", "LeftArrow");
            // One step left from Low keeps Low's render scale of 0.75.
            Assert.Equal(0.75f, game.Game.Save.settings.renderScale);
            Press(game, "Quality Preset", "LeftArrow");
            string ui = game.Ui();
            Assert.Contains("<  Ultra  >", ui);
            Assert.Contains("125%", ui);
            // Editing a preset-driven row turns the preset into Custom.
            game.Do("click Shadows");
            game.Do("click BACK");
            var s = Saved(game);
            Assert.False(s.vsync);
            Assert.True(s.showFps);
            // The saved render scale and anti-aliasing are the values Ultra wrote, while shadows
            // hold what the Shadows click left.
            Assert.Equal(4, s.qualityPreset);
            Assert.Equal(2, s.shadowQuality);
            Assert.Equal(3, s.antiAliasing);
            Assert.Equal(1.25f, s.renderScale);
        }

        [Fact]
        public void AudioVolumesAndVoiceSettingsPersist()
        {
            using var game = new TestGame();
            game.Do("click SETTINGS");
            game.Do("click AUDIO");
            Press(game, "Master", "LeftArrow");
            // One LeftArrow on Master lowers the volume to 0.8 and applies it to AudioListener at
            // once; the 3 is the number of decimal places compared.
            Assert.Equal(0.8f, AudioListener.volume, 3);
            Press(game, "Microphone", "RightArrow");
            Press(game, "Crew Voice Volume", "LeftArrow");
            // The microphone test row switches to a level meter display; the save checks below
            // cover only the volume and voice mode rows.
            Press(game, "Microphone Test", "RightArrow");
            Assert.Contains("<  Level meter  >", game.Ui());
            // Escape closes the screen and saves, as BACK does.
            game.Do("key Escape");
            var s = Saved(game);
            Assert.Equal(0.8f, s.masterVolume, 3);
            Assert.Equal(1, s.voiceMode);
            Assert.Equal(0.9f, s.voiceVolume, 3);
        }

        [Fact]
        public void ControlsButtonOpensControlsTabAndPadSettingsPersist()
        {
            using var game = new TestGame();
            // CONTROLS on the title opens the settings straight at the controls tab.
            game.Do("click CONTROLS");
            Assert.Contains("Mouse Sensitivity", game.Ui());
            game.Do("click Invert Y");
            // The controller sub-tab brings up pad rows; Vibration toggles off, and one LeftArrow
            // leaves aim assist at 0.4.
            game.Do("click XBOX CONTROLLER");
            string ui = game.Ui();
            Assert.Contains("Aim Assist", ui);
            Assert.Contains("Xbox Layout", ui);
            game.Do("click Vibration");
            Press(game, "Aim Assist", "LeftArrow");
            game.Do("click BACK");
            var s = Saved(game);
            Assert.True(s.invertY);
            Assert.False(s.vibration);
            Assert.Equal(0.4f, s.aimAssist, 3);
        }

        [Fact]
        public void GameplayTogglesPersistAndResetKeepsSettingsAndIdentity()
        {
            // Seeds progress alongside account and identity fields, so the reset can be shown to
            // clear the first and keep the second.
            using var game = new TestGame(save =>
            {
                save.credits = 5000;
                save.GetRecord("m01_suburb", true).completed = true;
                save.upgrades.Add("auto_switch");
                save.accountUser = "zib";
                save.installId = "0123456789abcdef0123456789abcdef";
                save.recentPlayers.Add("zorp");
            });
            game.Do("click SETTINGS");
            game.Do("click GAMEPLAY");
            game.Do("click Mission Guides");
            game.Do("click Camera View");
            // The reset takes effect without leaving the screen, and the Mission Guides and Camera
            // View toggles clicked just before it survive it.
            game.Do("click Reset Campaign Progress");
            Assert.Contains("Progress reset.", game.Ui());
            var save = SaveSystem.Load();
            Assert.Equal(0, save.credits);
            Assert.Empty(save.missions);
            Assert.Empty(save.upgrades);
            Assert.Equal("zib", save.accountUser);
            Assert.Equal("0123456789abcdef0123456789abcdef", save.installId);
            Assert.Equal(new[] { "zorp" }, save.recentPlayers);
            Assert.True(save.settings.missionGuides);
            Assert.True(save.settings.thirdPerson);
            game.Do("click BACK");
            string ui = game.Ui();
            // Back on the title, with no progress the button reads BEGIN again.
            Assert.Contains("[BEGIN INVASION]", ui);
            Assert.Contains("0 ¢", ui);
        }

        [Fact]
        public void AdminDevTabTogglesCheatsUnlocksAndFloorsCreditsAtZero()
        {
            // The server marks this user as admin, so the accountAdmin flag seeded in the save is
            // kept.
            using var server = AccountTests.StartServer();
            server.Admin = "zib";
            string token = AccountTests.Register(server, "zib");
            using var game = new TestGame(save =>
            {
                save.accountUser = "zib";
                save.accountToken = token;
                save.accountAdmin = true;
                save.credits = 1500;
            });
            game.Do("click SETTINGS");
            game.Do("click DEV");
            game.Do("click Disable police");
            Assert.True(Saved(game).devNoPolice);
            game.Do("click +1,000 credits");
            Assert.Equal(2500, SaveSystem.Load().credits);
            // Three -1,000 steps from 2500 would reach -500, but credits stop at 0.
            for (int i = 0; i < 3; i++) game.Do("click -1,000 credits");
            Assert.Equal(0, SaveSystem.Load().credits);
            Assert.Contains("(you have 0 ¢)", game.Ui());
            game.Do("click Unlock all gadgets");
            Assert.Contains("emp", SaveSystem.Load().unlockedWeapons);
            // After AccountTests.NextBeat the admin's cheat is still on, unlike the non-admin case
            // below.
            AccountTests.NextBeat(game);
            Assert.True(Saved(game).devNoPolice);
        }

        [Fact]
        public void NonAdminsHaveNoDevTabAndTheirCheatsForcedOff()
        {
            using (var server = AccountTests.StartServer())
            {
                string token = AccountTests.Register(server, "zib");
                using var game = new TestGame(save =>
                {
                    save.accountToken = token;
                    save.accountAdmin = true;
                    save.settings.devFly = save.settings.devNoclip = true;
                });
                // This user registers without admin, so the server's answer clears accountAdmin
                // and the cheats; up to 600 frames allows for the HTTP round trip.
                game.WaitUntil(() => !SaveSystem.Load().accountAdmin, 600);
                Assert.False(Saved(game).devFly || Saved(game).devNoclip);
                game.Do("click SETTINGS");
                Assert.DoesNotContain("[DEV]", game.Ui());
            }
            // Signed out with cheats left in the save: off from the start.
            using (var game = new TestGame(save => save.settings.devUnlockLevels = true))
                Assert.False(game.Game.Save.settings.devUnlockLevels || Saved(game).devUnlockLevels);
        }

        [Fact]
        public void TabKeysWrapEscapeClosesAndNavigationRestoresFocus()
        {
            using var game = new TestGame();
            game.Do("click SETTINGS");
            // Q from the opening tab wraps back to the tab holding Reset Campaign Progress; E then
            // returns to graphics and moves on to audio.
            game.Do("key Q");
            Assert.Contains("Reset Campaign Progress", game.Ui());
            game.Do("key E");
            Assert.Contains("Quality Preset", game.Ui());
            game.Do("key E");
            Assert.Contains("Crew Voice Volume", game.Ui());
            // With nothing selected, a navigation key puts focus back on a control inside the
            // SettingsMenu.
            EventSystem.current.SetSelectedGameObject(null);
            game.Do("key DownArrow");
            var selected = EventSystem.current.currentSelectedGameObject;
            Assert.True(selected && selected.GetComponentInParent<AlienGame.UI.SettingsMenu>());
            // Deleting the file first proves that Escape writes a new save, not that an old one
            // was left.
            File.Delete(game.SavePath);
            game.Do("key Escape");
            Assert.True(File.Exists(game.SavePath));
            Assert.Contains("[QUIT]", game.Ui());
        }

        [Fact]
        public void HandBobOffKeepsTheHandsStillWhileWalking()
        {
            using var game = new TestGame();
            game.Do("click SETTINGS");
            game.Do("click GAMEPLAY");
            game.Do("click Hand Bob");
            game.Do("click BACK");
            game.Do("click INVASION");
            // Waits for the hub scene, the end of the transition and a spawned player before the
            // hand position is read.
            game.WaitUntil(() => game.Scene() == "Hub_UFO" && !game.Game.IsTransitioning && AlienGame.Player.PlayerController.Instance);
            var pc = AlienGame.Player.PlayerController.Instance;
            var hand = pc.GetComponentInChildren<AlienGame.Player.FirstPersonHands>().right.root;
            float x = hand.localPosition.x;
            // Queues a keyboard state with W down and no release, so the player keeps walking.
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Keyboard.current,
                new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.W));
            game.WaitUntil(() => pc.MoveAmount > 0.2f);
            game.Wait(30);
            // With Hand Bob off, the right hand's local x matches its earlier value to four
            // decimals after 30 frames of walking.
            Assert.Equal(x, hand.localPosition.x, 4);
        }
    }
}
