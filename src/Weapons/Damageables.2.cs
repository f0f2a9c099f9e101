/*
 * Keeps a static registry of damageable objects keyed by DamageId and routes damage through it. On
 * the server or in single-player, Apply hits the target directly; on clients it goes out through
 * the local player's DamageRpc, and ApplyFromClient resolves incoming ids against the registry.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Weapons
{
    public static class Damageables
    {
        static readonly Dictionary<int, IDamageable> all = new Dictionary<int, IDamageable>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { all.Clear(); }

        /// <summary>
        /// A duplicate id replaces the earlier entry.
        /// </summary>
        public static void Register(IDamageable d) { all[d.DamageId] = d; }
        public static void Unregister(IDamageable d)
        {
            // The entry is removed only if it is this same instance, so a stale object cannot
            // evict a newer one registered under its id.
            if (all.TryGetValue(d.DamageId, out var x) && x == d) all.Remove(d.DamageId);
        }
        public static IDamageable Get(int id) { return all.TryGetValue(id, out var d) ? d : null; }

        /// <summary>Applies damage directly on the server / in single-player; clients send it through DamageRpc.</summary>
        public static void Apply(IDamageable d, float amount)
        {
            if (d == null || amount <= 0 || !d.CanTakeDamage) return;
            // When neither server nor local player is present, the damage is dropped.
            if (Net.Net.IsServer) d.TakeDamage(amount);                 // SP and server-side
            else if (Net.Net.LocalPlayer) Net.Net.LocalPlayer.DamageRpc(d.DamageId, amount);
        }

        public static void ApplyFromClient(int id, float amount)
        {
            // Written as a negated comparison so NaN is rejected along with zero and negative
            // values.
            if (!(amount > 0f)) return;
            var d = Get(id);
            // Each incoming request is capped at 60 damage.
            if (d != null && d.CanTakeDamage) d.TakeDamage(Mathf.Min(amount, 60f));
        }
    }
}
