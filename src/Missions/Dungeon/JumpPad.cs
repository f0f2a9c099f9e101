using AlienGame.Audio;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Bounce pad: jumping from it throws the body along `launch` instead of
    /// the normal jump -- for gaps the long/air jump can't cross.
    /// </summary>
    public class JumpPad : MonoBehaviour
    {
        public Vector3 launch = new Vector3(0f, 12f, 0f);

        /// <summary>The launch velocity, consulted when jump is pressed on the pad.</summary>
        public Vector3 Launch(PlayerController pc)
        {
            // The sound plays on every call, so each consult of the pad plays it again.
            AudioManager.PlayLocal("launch", transform.position, 0.7f, 30f);
            return launch;
        }
    }
}
