/*
 * Routes damage for the mower's parts: each weak point forwards hits to the boss as weak-point
 * hits when the boss reports its kind and index exposed, and otherwise as plain boss damage. It
 * also supplies a label and health fraction for display. The objective watches the same boss on
 * the server and judges once, when its milestone reaches 4, whether the first and last wheel
 * losses fell within the window.
 */
using System;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using AlienGame.Weapons;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AlienGame.Boss.Mower
{
    /// <summary>
    /// One damageable part of the mower. While the boss reports it as exposed, hits go to
    /// the boss as weak-point hits; otherwise they are passed on as ordinary boss damage.
    /// </summary>
    public class MowerWeakPoint : MonoBehaviour, IDamageable, IHealthDisplay
    {
        public enum Kind { Grille, Tank, Engine, Wheel }
        public Kind kind;
        public int index;
        public MowerBoss boss;
        [Tooltip("Renderers that pulse when this is exposed (wheels: the hubcap)")]
        public Transform glowTarget;
        /// <summary>
        /// 1610 plus 10 per kind plus index; Tank index 2 gives 1622. Ids stay distinct while index
        /// is 0 to 9.
        /// </summary>
        public int DamageId => 1610 + (int)kind * 10 + index;
        public bool Exposed => boss && boss.IsExposed(kind, index);
        /// <summary>
        /// Unexposed parts still count as damageable whenever the boss itself does.
        /// </summary>
        public bool CanTakeDamage => boss && (Exposed || boss.CanTakeDamage);
        private void Awake() => Damageables.Register(this);
        private void OnDestroy() => Damageables.Unregister(this);
        public void TakeDamage(float amount)
        {
            if (!boss) return;
            if (Exposed) boss.WeakPointHit(this, amount);
            else boss.TakeDamage(amount);
        }
        public Vector3 AimPoint
        {
            get
            {
                var col = GetComponent<Collider>();
                // Aims at the collider's bounds centre, or the transform when there is no
                // collider.
                return col ? col.bounds.center : transform.position;
            }
        }
        public string HealthName => kind switch
        {
            Kind.Grille => Exposed ? "RADIATOR - WEAK POINT!" : "RADIATOR (shut)",
            Kind.Tank => Exposed ? "WEED-KILLER TANK - WEAK POINT!" : "WEED-KILLER TANK",
            Kind.Engine => "ENGINE - WEAK POINT!",
            _ => Exposed ? "WHEEL" : "WHEEL (armoured)",
        };
        public float HealthFraction
        {
            get
            {
                if (!boss) return 0f;
                // An exposed wheel shows its own fraction; everything else shows boss health, with
                // 0 instead of dividing when MaxHealth is 0.
                return kind == Kind.Wheel && Exposed ? boss.WheelFractionShown(index)
                    : boss.MaxHealth > 0f ? boss.Health / boss.MaxHealth : 0f;
            }
        }
        public bool ShowHealth => boss && !boss.Dead && Exposed;
    }

    /// <summary>Timed bonus: lose every wheel within the window.</summary>
    public class MowerWheelRushObjective : Objective
    {
        public MowerBoss boss;
        public float seconds = 25f;
        private bool judged;
        private void Update()
        {
            // Judged only on the server, and only once.
            if (judged || !Net.Net.IsServer || !boss) return;
            if (boss.Milestone < 4) return;
            judged = true;
            // A negative FirstWheelLostAt means no wheel was lost, so it fails. First at 10 s and
            // last at 30 s is a 20 s gap, which completes under 25 s.
            if (boss.FirstWheelLostAt >= 0f && boss.LastWheelLostAt - boss.FirstWheelLostAt <= seconds) Complete();
            else Fail();
        }
        public override string DisplayText => (Completed || Failed) ? description : description;
    }
}
