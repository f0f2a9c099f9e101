/*
 * Completes this objective when the linked extraction zone raises Extracted.
 */
using UnityEngine;

namespace AlienGame.Missions
{
    public class ExtractObjective : Objective
    {
        public ExtractionZone zone;
        void Start()
        {
            if (zone) zone.Extracted += Complete;
        }

    }
}
