using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// Indestructible holodeck boundary wall — takes no damage from any hit.
    /// </summary>
    public class HolodeckShield : MonoBehaviour, IDamageable
    {
        public int DamageId => -7001;
        /// <summary>
        /// Reports that it cannot take damage, and TakeDamage ignores every hit.
        /// </summary>
        public bool CanTakeDamage => false;
        public void TakeDamage(float amount) { }
    }
}
