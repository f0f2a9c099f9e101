using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Paris
{
    /// <summary>"THE ALIEN CHANSON": once the objective completes, the mime starts SINGING — the
    /// stage light comes on and the server runs his song line by line (via Say) while the crowd
    /// cheers. The objective itself is in MimeSpeechObjective; this just sells the payoff.</summary>
    public class MimeChanson : MonoBehaviour
    {
        public Objective objective;
        public NPCBrain mime;
        /// <summary>The little stage light to switch on.</summary>
        public Light stageLight;

        private static readonly string[] Song =
        {
            "I... I can TALK?!", "La la laaa... je suis un MARTIEN!", "Non, je ne regrette RIEN... sauf la Terre!",
            "Take me to your leaderrrr, mon amour...", "MERCI PARIS! Good night!"
        };
        private bool singing;
        private float t;
        private int verse;
        public List<NPCBrain> crowd = new List<NPCBrain>(); // the onlookers who cheer after each line

        private static readonly string[] Cheers = { "Bravo!", "He SPEAKS!", "Encore! Encore!", "Magnifique!", "Is this... performance art?" };

        private void Update()
        {
            // The light and sound fire on every machine once. Only the server sends the toast.
            if (!singing && objective && objective.Completed)
            {
                singing = true;
                if (stageLight) stageLight.enabled = true;
                AudioManager.PlayLocal("voice_babble", transform.position, 1f, 40f);
                if (Net.Net.IsServer) Toasts.All("Marcel the mime breaks 22 years of silence... with an ALIEN CHANSON!");
            }
            // Only the server runs the song. Because t starts at 0, the five lines play at 0, 3.2,
            // 6.4, 9.6 and 12.8 s, then it stops.
            if (!singing || !Net.Net.IsServer || verse >= Song.Length) return;
            t -= Time.deltaTime;
            if (t > 0f) return;
            t = 3.2f; // one line this often
            if (mime && mime.isActiveAndEnabled) mime.Say(Song[verse], 3f);
            // k advances only for NPCs that actually cheer and starts at the verse number, so
            // neighbours differ and the set shifts each verse. For example, verse 1 with three
            // idle NPCs gives "He SPEAKS!", "Encore! Encore!", "Magnifique!".
            int k = verse;
            foreach (var c in crowd)
                if (c && c.isActiveAndEnabled && c.State == BrainState.Routine)
                    c.Say(Cheers[(k++) % Cheers.Length], 2.5f);
            verse++;
        }
    }
}
