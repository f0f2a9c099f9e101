using System.Collections.Generic;
using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Stable ids for IDamageable so network RPCs can name a target by number.
    /// </summary>
    public static class Damageables
    {
        private static readonly Dictionary<int, IDamageable> all = new Dictionary<int, IDamageable>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => all.Clear();

        /// <summary>
        /// A later registration with the same id replaces the earlier one.
        /// </summary>
        public static void Register(IDamageable d) => all[d.DamageId] = d;

        public static void Unregister(IDamageable d)
        {
            // The entry is removed only if it is still this object, so unregistering a replaced
            // one keeps the newer entry.
            if (all.TryGetValue(d.DamageId, out var x) && x == d) all.Remove(d.DamageId);
        }

        public static IDamageable Get(int id) => all.TryGetValue(id, out var d) ? d : null;

        /// <summary>Applies damage directly on the server; otherwise asks the server through the local player.</summary>
        public static void Apply(IDamageable d, float amount)
        {
            if (d == null || amount <= 0 || !d.CanTakeDamage) return;
            if (Net.Net.IsServer) d.TakeDamage(amount);
            else if (Net.Net.LocalPlayer) Net.Net.LocalPlayer.DamageRpc(d.DamageId, amount);
        }

        public static void ApplyFromClient(int id, float amount)
        {
            // The negated comparison also rejects NaN.
            if (!(amount > 0)) return;
            var d = Get(id);
            if (d != null && d.CanTakeDamage)
                d.TakeDamage(Mathf.Min(amount, 60f));
        }
    }
}
