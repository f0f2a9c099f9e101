using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Missions.Planets;
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// s15b WEATHER BUOY console: when its minigame station is solved, every listed gust zone is
    /// switched off for good (visuals and streaks too), the sun takes on a calm colour and
    /// intensity, and the console screen glows green. Attach to the weather-buoy console object.
    /// </summary>
    public class WeatherCalm : MonoBehaviour
    {
        public MinigameStation station;
        public HazardZone[] gusts;
        public Light sun;
        public Color calmSunColor = new Color(0.85f, 0.8f, 1f);
        public float calmSunIntensity = 1.1f;
        public Renderer screen;

        private bool calm;

        private void Update()
        {
            // calm latches, so the calming runs once per peer after the station reports solved.
            if (calm || !station || !station.IsSolved) return;
            calm = true;
            if (gusts != null)
                foreach (var z in gusts)
                {
                    if (!z) continue;
                    // GustFx also treats a disabled zone as Off. The streaks are stopped here too
                    // so they end this frame.
                    z.enabled = false;
                    // Null visual arrays are treated as empty.
                    foreach (var g in z.activeVisuals ?? new GameObject[0]) if (g) g.SetActive(false);
                    foreach (var g in z.warnVisuals ?? new GameObject[0]) if (g) g.SetActive(false);
                    var fx = z.GetComponent<GustFx>();
                    if (fx && fx.streaks) { var em = fx.streaks.emission; em.enabled = false; }
                }
            if (sun) { sun.color = calmSunColor; sun.intensity = calmSunIntensity; }
            // renderer.material gives this renderer its own material copy, so only this screen
            // turns green.
            if (screen) screen.material.SetColor("_EmissionColor", new Color(0.3f, 1.6f, 0.5f));
            // The toast comes from the server only, while every peer applies the calm locally.
            if (Net.Net.IsServer) Toasts.All("The winds die down: no more gusts on the bridges!");
        }
    }
}
