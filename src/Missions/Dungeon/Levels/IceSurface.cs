using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A patch of ice. <see cref="IceSkating"/> slides you along it while
    /// <see cref="slippery"/> is on - a flag that can be flipped at runtime.
    /// </summary>
    public class IceSurface : MonoBehaviour
    {
        /// <summary>
        /// IceSkating reads this every frame, so a change takes effect at once. SetSlippery also
        /// keeps the sheet in step with it.
        /// </summary>
        public bool slippery = true;

        /// <summary>How fast your slide bends towards where you want to go (m/s per second): lower = slicker</summary>
        [Tooltip("How fast your slide bends towards where you want to go (m/s per second): lower = slicker")]
        public float traction = 3.2f;

        /// <summary>Optional: shown while slippery and hidden while not (set via SetSlippery), so toggling the flag also changes how it looks.</summary>
        public GameObject sheet;

        /// <summary>
        /// Writing slippery directly later leaves the sheet as it was.
        /// </summary>
        private void Start() { if (sheet) { sheet.SetActive(slippery); } }

        /// <summary>Turns the ice on or off, showing or hiding the sheet to match.</summary>
        public void SetSlippery(bool on)
        {
            slippery = on;
            if (sheet) { sheet.SetActive(on); }
        }
    }
}
