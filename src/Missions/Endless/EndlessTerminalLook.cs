using AlienGame.Core;
using AlienGame.UI;
using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Endless
{
    /// <summary>
    /// Swaps a stock terminal's live screen for a solved-green one and parks a big "CRACKED"
    /// over it, once the puzzle is solved. The cabinet itself is shared with the dungeon (which
    /// also uses TerminalPost), so this lives with the Endless code instead of editing it.
    /// </summary>
    public class EndlessTerminalLook : MonoBehaviour
    {
        MinigameStation station;
        bool shown;
        void Awake() { station = GetComponent<MinigameStation>(); }

        void Update()
        {
            // shown latches, so the swap runs once per terminal. Without a MinigameStation it
            // never runs.
            if (shown || !station || !station.IsSolved) return;
            shown = true;
            var green = new Color(0.3f, 1f, 0.4f);
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.name == "Screen") r.sharedMaterial = MaterialLibrary.Toon(green, 0f, green * 1.6f);
            // includeInactive is true, so markers that are currently hidden are switched off as
            // well.
            foreach (var m in GetComponentsInChildren<ObjectiveMarker>(true)) m.gameObject.SetActive(false);
            // A sign over the screen rather than re-stamping WorldText: the floating texts froze
            // once their few seconds were up, and this one has to stay.
            var sign = new GameObject("CrackedSign");
            sign.transform.SetParent(transform, false);
            sign.transform.localPosition = new Vector3(0f, 1.95f, 0f);
            // A bare TextMesh reads correctly from its -Z side. The half turn makes it read from
            // the terminal's forward side.
            sign.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var tm = sign.AddComponent<TextMesh>();
            tm.text = "CRACKED";
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // A large fontSize with a small characterSize keeps the glyphs sharp while the world
            // size stays small.
            tm.characterSize = 0.05f;
            tm.fontSize = 64;
            tm.color = green;
            // TextMesh defaults to Arial and paints on top of everything with its own material.
            if (UIFactory.Font) { tm.font = UIFactory.Font; sign.GetComponent<MeshRenderer>().sharedMaterial = UIFactory.Font.material; }
            DepthText.Apply(tm);
        }
    }
}
