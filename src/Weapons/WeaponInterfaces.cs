/*
 * Interfaces weapon code uses to act on targets: beam pickup, damage with a health readout,
 * hypnosis with follow-up commands, stunning and abduction notice. IBeamable exposes a begin call,
 * a per-tick update taking a hold point and time step, and an end call taking a release velocity.
 */
using UnityEngine;

namespace AlienGame.Weapons
{
    public interface IAbductionListener
    {
        void OnAbductionStart();
    }

    public interface IBeamable
    {
        /// <summary>
        /// Declared as a property so a MonoBehaviour's inherited transform can implement it.
        /// </summary>
        Transform transform { get; }
        bool CanBeam { get; }
        float BeamMass { get; }
        void BeginBeam();
        void BeamTick(Vector3 holdPoint, float dt);
        void EndBeam(Vector3 releaseVelocity);
    }

    public interface IDamageable
    {
        int DamageId { get; }
        bool CanTakeDamage { get; }
        void TakeDamage(float amount);
    }

    public interface IHealthDisplay
    {
        string HealthName { get; }
        float HealthFraction { get; }
        bool ShowHealth { get; }
    }

    public interface IHypnotizable
    {
        Transform transform { get; }
        bool CanHypnotize { get; }
        void Hypnotize(float seconds);
        bool IsHypnotized { get; }
        void Command(Vector3 point, AlienGame.Missions.HypnoTask task);
    }

    public interface IStunnable
    {
        void Stun(float seconds, Vector3 hitPoint, Vector3 direction);
    }
}
