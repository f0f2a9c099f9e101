/*
 * Shows a modal, scrolling list of public games and refreshes it while open. Open parents a new
 * object under the given canvas, stores the close and join callbacks, and Build lays out the panel
 * and runs the first Load. Load awaits NetBootstrap.QueryPublicGames and hands the result to Show,
 * which rebuilds the rows only when the set of game ids and player counts changes, keeping gamepad
 * focus on the same row when it can. Update closes on the UI cancel input and starts a new Load
 * every 8 seconds of unscaled time. A row's Join button passes the game's id and name to onJoin.
 * Close destroys the browser and then calls onClose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>
    /// A simple in-game browser for PUBLIC games, so players can find each
    /// other. It keeps the list fresh while open. Joining a listed game passes
    /// the game's id, so there is no join code to type or read out.
    /// </summary>
    public class LobbyBrowser : MonoBehaviour
    {
        Action onClose;
        Action<string, string> onJoin;
        RectTransform list;
        Text status;
        Text header;
        /// <summary>
        /// Unscaled time after which Update starts another Load; it is set when each Load begins.
        /// </summary>
        float refreshAt;
        /// <summary>
        /// True while a query is awaited, so Refresh clicks and the Update timer never overlap
        /// requests.
        /// </summary>
        bool loading;
        /// <summary>
        /// Ids and player counts of the list last built. It starts null, so the first result always
        /// builds, even when that result is empty.
        /// </summary>
        string signature;

        public static LobbyBrowser Open(Transform canvas, Action onClose, Action<string, string> onJoin)
        {
            var go = new GameObject("LobbyBrowser", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var browser = go.AddComponent<LobbyBrowser>();
            browser.onClose = onClose;
            browser.onJoin = onJoin;
            browser.Build();
            return browser;
        }

        /// <summary>Update the little status line (used while a join is in flight).</summary>
        public void SetStatus(string text) { if (status) status.text = text; }

        void Build()
        {
            RectTransform root = UIFactory.Stretch((RectTransform)transform);

            Image dim = UIFactory.Image("Dim", root, new Color(0, 0, 0.03f, 0.75f));
            UIFactory.Stretch(dim.rectTransform);
            // The dim layer catches clicks so nothing behind the browser reacts while it is open.
            dim.raycastTarget = true;

            Image panel = UIFactory.Panel("Panel", root, new Color(0.05f, 0.05f, 0.13f, 0.97f));
            RectTransform pr = UIFactory.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200, 880));

            Text title = UIFactory.Text("Title", pr, "PUBLIC GAMES", 52, TextAnchor.MiddleLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(40, -24), new Vector2(700, 64), new Vector2(0, 1));

            header = UIFactory.Text("Header", pr, "", 24, TextAnchor.MiddleRight, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(header.rectTransform, new Vector2(1, 1), new Vector2(-40, -44), new Vector2(600, 36), new Vector2(1, 1));

            // The scrolling list.
            RectTransform view = UIFactory.Rect("View", pr);
            view.anchorMin = new Vector2(0, 0);
            view.anchorMax = new Vector2(1, 1);
            // The insets leave 110 units at the top for the title and header and 180 at the bottom
            // for the status line and buttons.
            view.offsetMin = new Vector2(40, 180);
            view.offsetMax = new Vector2(-40, -110);
            // A nearly invisible image gives the viewport a raycast target, so scroll and drag
            // work over empty space.
            view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);
            // Clips rows that are scrolled outside the viewport.
            view.gameObject.AddComponent<RectMask2D>();

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 40f;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = view;

            // The list is pinned to the top and stretched across, with a top pivot, so its height
            // grows downward as rows are added.
            list = UIFactory.Rect("List", view);
            list.anchorMin = new Vector2(0, 1);
            list.anchorMax = new Vector2(1, 1);
            list.pivot = new Vector2(0.5f, 1);
            list.offsetMin = list.offsetMax = Vector2.zero;
            VerticalLayoutGroup layout = list.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 10f;
            layout.childForceExpandHeight = false;
            // Row heights come from each row's LayoutElement; the ContentSizeFitter then sizes the
            // list to fit its rows, which gives ScrollRect its scroll range.
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            ContentSizeFitter fit = list.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = list;
            // Keeps the focused row on screen as D-pad navigation moves through
            // the rows.
            view.gameObject.AddComponent<ScrollToSelected>().scroll = scroll;

            status = UIFactory.Text("Status", pr, "", 24, TextAnchor.MiddleCenter, UIFactory.Warning);
            UIFactory.Place(status.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 126), new Vector2(1100, 40));

            // Footer buttons — Refresh and Back.
            Button refresh = UIFactory.Button("Refresh", pr, "REFRESH", () => { Load(); },
                new Color(0.2f, 0.45f, 0.8f, 0.95f), 28);
            UIFactory.Place(refresh.GetComponent<RectTransform>(), new Vector2(0.5f, 0f),
                new Vector2(-170, 34), new Vector2(300, 66), new Vector2(0.5f, 0f));
            Button back = UIFactory.Button("Back", pr, "BACK", Close, new Color(0.55f, 0.2f, 0.25f, 0.95f), 30);
            UIFactory.Place(back.GetComponent<RectTransform>(), new Vector2(0.5f, 0f),
                new Vector2(170, 34), new Vector2(300, 66), new Vector2(0.5f, 0f));

            // Focuses Refresh first so a gamepad can act before any rows exist.
            EventSystem.current?.SetSelectedGameObject(refresh.gameObject);

            status.text = "Scanning for public games...";
            Load();
        }

        async Task Load()
        {
            // A call made during a query is dropped; the query already running will refresh the
            // list.
            if (loading) return;
            loading = true;
            // The next refresh is scheduled before the await, so the interval counts from when a
            // query starts.
            refreshAt = Time.unscaledTime + 8f;
            List<NetBootstrap.PublicGame> games = await NetBootstrap.QueryPublicGames();
            loading = false;
            // The browser may be closed while the query runs; a destroyed component tests false,
            // so the result is then ignored.
            if (!this) return;

            // Null means the query failed. The old rows stay and only the status line reports the
            // error.
            if (games == null)
            {
                status.text = NetBootstrap.LastError ?? "Could not load public games.";
                return;
            }
            // Only the scanning or load-error messages are cleared, so other text, such as a join
            // status set through SetStatus, survives refreshes.
            if (status.text.StartsWith("Scanning") || status.text.StartsWith("Could not load"))
                status.text = "";
            Show(games);
        }

        void Show(List<NetBootstrap.PublicGame> games)
        {
            // Only rebuild the list when something actually changed, so the
            // highlighted row doesn't flicker every refresh.
            var sb = new StringBuilder();
            // For example, games "a" with 2 players and "b" with 1 give "a2|b1|". Names and max
            // players are not part of it, so changes to them alone do not rebuild the list.
            foreach (NetBootstrap.PublicGame g in games) sb.Append(g.id).Append(g.players).Append('|');
            string sig = sb.ToString();
            if (sig == signature) return;
            signature = sig;

            // Remember where the pad focus was so the rebuild doesn't lose it.
            GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // A focused Join button's parent is its row, named "Game_" plus the id, so this name
            // identifies the row across a rebuild.
            string selectedName = selected && selected.transform.parent ? selected.transform.parent.name : null;

            // Every old row and the empty-list message are removed before the new rows are built.
            foreach (Transform child in list) Destroy(child.gameObject);

            header.text = games.Count == 1 ? "1 game open" : games.Count + " games open";

            Button firstButton = null, sameButton = null;
            foreach (NetBootstrap.PublicGame game in games)
            {
                // Each Join lambda captures its own game, so it reports that row's id and name.
                NetBootstrap.PublicGame g = game;
                Image row = UIFactory.Panel("Game_" + g.id, list, new Color(1, 1, 1, 0.06f));
                RectTransform rr = row.rectTransform;
                rr.gameObject.AddComponent<LayoutElement>().preferredHeight = 90f;

                Text name = UIFactory.Text("Name", rr, g.name, 32, TextAnchor.MiddleLeft, Color.white);
                UIFactory.Place(name.rectTransform, new Vector2(0, 0.5f), new Vector2(28, 0), new Vector2(640, 50), new Vector2(0, 0.5f));

                // Indicator dots so you can see how full a lobby is at a glance.
                var dots = new StringBuilder();
                // A game with maxPlayers 4 and 2 players shows two green dots, two grey dots, and
                // "2/4".
                for (int i = 0; i < g.maxPlayers; i++)
                    dots.Append(i < g.players ? "<color=#7CFF8A>●</color>" : "<color=#555577>●</color>");
                Text count = UIFactory.Text("Count", rr, dots + "  " + g.players + "/" + g.maxPlayers, 28,
                    TextAnchor.MiddleRight, new Color(0.85f, 0.9f, 1f));
                UIFactory.Place(count.rectTransform, new Vector2(1, 0.5f), new Vector2(-230, 0), new Vector2(300, 50), new Vector2(1, 0.5f));

                Button join = UIFactory.Button("Join", rr, "JOIN",
                    () => onJoin?.Invoke(g.id, g.name), new Color(0.2f, 0.7f, 0.35f, 0.95f), 28);
                UIFactory.Place(join.GetComponent<RectTransform>(), new Vector2(1, 0.5f), new Vector2(-18, 0),
                    new Vector2(190, 64), new Vector2(1, 0.5f));

                // Keeps the first row's Join as the fallback focus.
                if (sameButton == null) sameButton = join;
                // Finds the Join button in the row that had focus before the rebuild, matched by
                // the row's name.
                if (row.name == selectedName) firstButton = join;
            }

            if (games.Count == 0)
            {
                Text empty = UIFactory.Text("Empty", list,
                    "No public games right now.\n<size=24>Host a public game and other players will see it here!</size>",
                    32, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.65f));
                // Gives the message a fixed height inside the list, since the layout group
                // controls child heights.
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 200f;
            }

            // Keep pad focus on a sensible row (the one you had, else the first).
            Button focus = firstButton != null ? firstButton
                         : (selected && selected.activeInHierarchy && !selected.transform.IsChildOf(list)) ? null
                         : sameButton;   // nothing focusable any more: park on the first row
            // Focus returns to the row that had it. If focus sat on a live object outside the
            // list, such as Refresh or Back, it stays there. Otherwise it moves to the first row,
            // and when there are no rows nothing is selected.
            if (focus) EventSystem.current?.SetSelectedGameObject(focus.gameObject);
        }

        void Update()
        {
            // The UI cancel input works like Back and stops the rest of this frame's checks.
            if (GameInput.UICancel.WasPressedThisFrame()) { Close(); return; }

            // Load is started without awaiting it; the loading flag keeps these timed calls from
            // piling up.
            if (!loading && Time.unscaledTime > refreshAt) Load();
        }

        void Close()
        {
            AudioManager.PlayUI("ui_back", 0.6f);
            // The callback is copied before Destroy, and Destroy in Unity takes effect at the end
            // of the frame, so the callback still runs after this object is gone from the caller's
            // view.
            Action back = onClose;
            Destroy(gameObject);
            back?.Invoke();
        }
    }
}
