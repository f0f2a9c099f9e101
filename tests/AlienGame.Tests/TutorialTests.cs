/*
 * Walks the holodeck tutorial by placing a trigger zone before the scene loads, checking the step
 * list and its counter, completing one step by moving the player into the zone, then toggling the
 * view and leaving through the pause menu.
 */
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.Tutorial;
using UnityEngine;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>The holodeck tutorial: its steps, a step done in a placed zone, the view toggle and leaving.</summary>
    public class TutorialTests
    {
        [Fact]
        public void HolodeckListsStepsCompletesAZoneStepAndLeavesThroughPause()
        {
            using var game = new TestGame();
            // The callback is keyed by scene name, so the zone is only added when Tutorial loads;
            // it sits at z = 8 with a 2 by 1 by 2 box collider.
            Level.Place(s =>
            {
                if (s != "Tutorial") return;
                Level.Obj<TutorialZone>("MoveGoal", z =>
                {
                    z.id = "move_goal";
                    z.transform.position = new Vector3(0, 0, 8);
                    z.gameObject.AddComponent<BoxCollider>().size = new Vector3(2, 1, 2);
                });
            });
            game.Do("click TUTORIAL");
            game.WaitUntil(() => game.Scene() == "Tutorial" && !game.Game.IsTransitioning);
            game.Wait(2);
            string ui = game.Ui();
            Assert.Contains("HOLODECK TRAINING", ui);
            Assert.Contains("(0/22)", ui);
            Assert.Contains("Earthling Pistol", ui);

            // Moving the player onto the zone's position puts it inside that collider, which moves
            // the counter from 0/22 to 1/22 and bolds the next step, SPRINT.
            PlayerController.Instance.transform.position = new Vector3(0, 0, 8);
            game.Wait(2);
            ui = game.Ui();
            Assert.Contains("(1/22)", ui);
            Assert.Contains("<b>SPRINT</b>", ui);

            game.Do("key V");
            Assert.True(game.Game.Save.settings.thirdPerson);
            game.Do("key Escape");
            game.Do("click MAIN MENU");
            game.WaitUntil(() => game.Scene() == "Title");
            // Third person was on after V, and this asserts it is off again once the tutorial has
            // been left for the title.
            Assert.False(game.Game.Save.settings.thirdPerson);
        }
    }
}
