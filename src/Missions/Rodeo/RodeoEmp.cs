using UnityEngine;
using AlienGame.Stealth;
using AlienGame.Weapons;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// One place the rodeo props use to ask "is an EMP pop within r of me
    /// right now?" (the Ferris wheel motor, the bull). Checks every
    /// EmpInstance that exists this instant.
    /// </summary>
    public static class RodeoEmp
    {
        public static bool BlastNear(Vector3 p, float radius)
        {
            // Scans the whole scene on each call; callers poll every 0.2 s rather than per frame.
            foreach (var emp in Object.FindObjectsByType<EmpInstance>(FindObjectsSortMode.None))
            {
                if (!emp) continue;
                // Squared distance avoids a square root; the edge at exactly r counts as near.
                if ((emp.transform.position - p).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
    }
}
