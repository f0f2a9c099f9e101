using UnityEngine;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// A wedding at the Little Green Chapel: the Lucky Lady must rest at the altar and a
    /// hypnotized groom must stand beside it. A minister hints at what's missing; once both are
    /// there the couple is wed and the bells ring.
    /// </summary>
    public class WeddingObjective : Objective
    {
        [Tooltip("Horizontal distance from the altar that counts as 'at the altar'")]
        public float radius = 2.6f;
        public NPCBrain groom;
        public Rigidbody bride;
        public Transform altar;
        public NPCBrain minister;
        [Tooltip("Shown when the couple is wed (veil, JUST MARRIED sign, confetti, bells)")]
        public GameObject[] showOnWed;
        [Tooltip("Swings/spins while the bells ring")]
        public Transform[] bells;

        bool celebrated;
        bool brideHinted, groomHinted;

        /// <summary>
        /// Distance uses the bride's center of mass, with a 1.6 height window to the altar.
        /// </summary>
        public bool BrideAtAltar =>
            bride && bride.gameObject.activeInHierarchy && Flat(bride.worldCenterOfMass) < radius && Mathf.Abs(bride.position.y - altar.position.y) < 1.6f;
        public bool GroomAtAltar =>
            groom && groom.isActiveAndEnabled && groom.IsHypnotized && Flat(groom.transform.position) < radius;

        float Flat(Vector3 p) { Vector3 d = p - altar.position; d.y = 0f; return d.magnitude; }

        public override string DisplayText
        {
            get
            {
                if (Completed || !altar) return description;
                bool b = BrideAtAltar;
                // The groom counts here without hypnosis so players see he's in place before he's
                // ready.
                bool g = groom && groom.isActiveAndEnabled && Flat(groom.transform.position) < radius;
                if (!b && !g) return description;
                return description + " (" + (b ? "bride ready" : "bride missing") + ", " + (g ? "groom ready" : "groom missing") + ")";
            }
        }

        void Start()
        {
            if (showOnWed != null)
                foreach (GameObject g in showOnWed) if (g) g.SetActive(false);
        }

        void Update()
        {
            // Celebrate runs on every peer once Completed is seen, so the visuals and bells play
            // everywhere.
            if (Completed) { Celebrate(); return; }
            if (!altar || !Net.Net.IsServer) return;

            bool b = BrideAtAltar;
            bool g = GroomAtAltar;

            // the Lady only counts at the altar if she's actually RESTING there.
            // Flying brides don't marry.
            if (b && bride.linearVelocity.sqrMagnitude > 1.5f) b = false;

            // Each hint plays once per objective, even if the bride leaves and comes back.
            if (b && !g && !brideHinted)
            {
                brideHinted = true;
                if (minister) minister.Say("Dearly beloved... we are gathered here to... wait, where's the groom?", 4f);
                Toasts.All("The Lucky Lady is at the altar. Now bring her a hypnotized groom!");
            }
            if (g && !b && !groomHinted)
            {
                groomHinted = true;
                groom.Say("Uh-huh-huh... where's my lucky lady, baby?", 4f);
            }

            if (b && g)
            {
                Complete();
                groom.Say("Thank you... thank you very much. I DO!", 5f);
                if (minister) minister.Say("I now pronounce you man and SLOT MACHINE! You may kiss the... reels.", 5f);
                Toasts.All("Just married! The King wed the Lucky Lady at the Little Green Chapel!");
                Audio.AudioManager.Play("minigame_win", altar.position, 1f, 0.02f, 40f);
            }
        }

        float bellTimer;
        int bellNote;

        void Celebrate()
        {
            if (!celebrated)
            {
                celebrated = true;
                if (showOnWed != null)
                    foreach (GameObject g in showOnWed) if (g) g.SetActive(true);
                bellTimer = 0f;
            }
            // a little wedding-chimes jingle ringing over the altar for a while (not 'ding... ding'
            // forever): a short descending arpeggio, three times over
            if (bellNote < 12)
            {
                bellTimer -= Time.deltaTime;
                if (bellTimer <= 0f)
                {
                    // Each four-note phrase plays tone_4, 3, 2, 1 with 0.32 seconds between notes
                    // and 0.9 after the last; 12 notes makes three phrases.
                    bellTimer = (bellNote % 4 == 3) ? 0.9f : 0.32f;               // pause at the end of each phrase
                    if (altar)
                        Audio.AudioManager.PlayLocal("tone_" + (4 - bellNote % 4), altar.position + Vector3.up * 3f, 0.7f, 35f);
                    bellNote++;
                }
            }
            if (bells != null)
                for (int i = 0; i < bells.Length; i++)
                    if (bells[i])
                        bells[i].localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 6f + i * Mathf.PI) * (bellNote < 12 ? 25f : 4f));
        }
    }
}
