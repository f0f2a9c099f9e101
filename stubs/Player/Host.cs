// Stand-in for the Unity player: builds the scenes' root objects, runs frames and plays a person's commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlienGame.Missions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityPlayer
{
    /// <summary>
    /// Plays the Unity player for the game: loads it, calls its start methods in Unity's order, builds each
    /// scene's root components and runs frames. The console program and the tests drive the game through it.
    /// </summary>
    public sealed class Host
    {
        public const string FirstScene = "Title";

        Keyboard keyboard;
        readonly TextWriter output;

        public Host(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>True once the game has called Application.Quit.</summary>
        public bool Quit => PlayerLoop.QuitRequested;

        /// <summary>The code the game quit with.</summary>
        public int ExitCode => PlayerLoop.ExitCode;

        /// <summary>Loads the game and its first scene.</summary>
        public void Start()
        {
            PlayerLoop.SceneBuilder = BuildScene;
            PlayerLoop.BuildScenes = new[] { "Title", "Hub_UFO", "Tutorial", "Finale" }
                .Concat(MissionCatalog.All.Concat(MissionCatalog.SideB).Concat(MissionCatalog.Planets)
                    .Concat(MissionCatalog.Dungeon).Append(MissionCatalog.Moon).Append(MissionCatalog.Endless)
                    .Select(m => m.sceneName))
                .Distinct().ToArray();
            PlayerLoop.Boot(typeof(MissionController).Assembly, FirstScene);
            keyboard = Keyboard.current;
            Run(1);
        }

        /// <summary>Creates the root components that a scene holds and that need no level art.</summary>
        public static void BuildScene(string scene)
        {
            switch (scene)
            {
                case "Title":
                    Root<AlienGame.UI.MainMenu>("MainMenu");
                    Root<AlienGame.UI.TitleBackdrop>("TitleBackdrop");
                    break;
                case "Hub_UFO":
                    Root<AlienGame.Hub.HubController>("HubController");
                    break;
                case "Tutorial":
                    Root<AlienGame.Tutorial.TutorialDirector>("TutorialDirector");
                    break;
                case "Finale":
                    Root<FinaleDirector>("FinaleDirector");
                    break;
                default:
                    var mission = MissionCatalog.GetByScene(scene);
                    if (mission != null)
                    {
                        var go = new GameObject("MissionController");
                        go.SetActive(false);
                        go.AddComponent<MissionController>().missionId = mission.id;
                        go.SetActive(true);
                    }
                    break;
            }
        }

        static T Root<T>(string name) where T : Component
        {
            return new GameObject(name).AddComponent<T>();
        }

        /// <summary>Runs n frames, or fewer if the game quits.</summary>
        public void Run(int n)
        {
            for (int i = 0; i < n && !Quit; i++) PlayerLoop.Frame();
        }

        /// <summary>Plays one command line; returns false when the player should stop.</summary>
        public bool Command(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return true;
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "ui": PrintUi(); break;
                case "click": Click(arg); break;
                case "type": Type(arg); break;
                case "key": Key(arg); break;
                case "wait": Run(int.TryParse(arg, out int n) ? n : 1); break;
                case "scene": output.WriteLine(SceneManager.GetActiveScene().name); break;
                case "quit":
                    if (!Quit) Application.Quit();
                    return false;
                default: output.WriteLine("unknown command: " + verb); break;
            }
            return !Quit;
        }

        /// <summary>The active canvases, the topmost first.</summary>
        static IEnumerable<Canvas> Canvases()
        {
            return UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && (!c.transform.parent || !c.transform.parent.GetComponentInParent<Canvas>()))
                .OrderByDescending(c => c.sortingOrder);
        }

        static bool Shown(Component c)
        {
            var group = c.GetComponentInParent<CanvasGroup>();
            return c.gameObject.activeInHierarchy && (!group || group.alpha > 0f);
        }

        /// <summary>Prints the texts and buttons of the active canvases.</summary>
        public void PrintUi()
        {
            foreach (var canvas in Canvases())
            {
                output.WriteLine("== " + canvas.name);
                foreach (var text in canvas.GetComponentsInChildren<Text>())
                {
                    if (!text.enabled || !Shown(text) || string.IsNullOrWhiteSpace(text.text)) continue;
                    var button = text.GetComponentInParent<Button>();
                    string line = text.text.Replace("\n", " / ");
                    if (button) output.WriteLine(button.IsInteractable() ? "[" + line + "]" : "[" + line + "] (off)");
                    else output.WriteLine(line);
                }
                foreach (var field in canvas.GetComponentsInChildren<InputField>())
                    if (Shown(field)) output.WriteLine("<" + field.text + ">");
            }
        }

        /// <summary>Presses the interactable button, or other clickable control, whose text contains the label.</summary>
        public bool Click(string label)
        {
            foreach (var canvas in Canvases())
                foreach (var target in canvas.GetComponentsInChildren<MonoBehaviour>())
                {
                    if (!(target is UnityEngine.EventSystems.IPointerClickHandler handler) || !target.isActiveAndEnabled || !Shown(target)) continue;
                    if (target is Selectable selectable && !selectable.IsInteractable()) continue;
                    if (target.GetComponentsInChildren<Text>().Any(t => t.text != null && t.text.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        var events = UnityEngine.EventSystems.EventSystem.current;
                        if (events && target is Selectable) events.SetSelectedGameObject(target.gameObject);
                        PlayerLoop.Invoke(() => handler.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(events)));
                        Run(1);
                        return true;
                    }
                }
            output.WriteLine("no button: " + label);
            return false;
        }

        /// <summary>Fills the selected input field, or the first shown one.</summary>
        public bool Type(string text)
        {
            var sel = UnityEngine.EventSystems.EventSystem.current ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            var field = sel ? sel.GetComponent<InputField>() : null;
            if (!field) field = Canvases().SelectMany(c => c.GetComponentsInChildren<InputField>()).FirstOrDefault(Shown);
            if (!field)
            {
                output.WriteLine("no input field");
                return false;
            }
            PlayerLoop.Invoke(() =>
            {
                field.text = text;
                field.onEndEdit.Invoke(field.text);
            });
            Run(1);
            return true;
        }

        /// <summary>Holds a key down for one frame, then lets it go.</summary>
        public bool Key(string name)
        {
            if (!Enum.TryParse(name, true, out Key key))
            {
                output.WriteLine("no key: " + name);
                return false;
            }
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            Run(1);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            Run(1);
            return true;
        }
    }
}
