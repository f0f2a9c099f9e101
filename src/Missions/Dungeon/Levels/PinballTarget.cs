/*
 * Provides a shootable drop target that counts as a room task. Damage is applied only on the
 * server, draining hp from toughness; at zero, CompleteServer marks it done and sets bit 2 of the
 * NetEntity flags, which is how other machines see Done. Every copy's Update reacts to Done with a
 * one-time sound, toast and lamp change, then tips the face down 80°.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A drop target: damage it until its toughness runs out and it flips down, completing the
    /// room task for everyone.
    /// </summary>
    public class PinballTarget : MonoBehaviour, IRoomTask, IDamageable, IHealthDisplay, IServerInteractable
    {
        [Tooltip("The panel that flips down when hit")] public Transform face;
        [Tooltip("Lamp above it (red -> green)")] public Renderer lamp;
        public float toughness = 90f;

        NetEntity entity;
        bool done;
        float hp;

        /// <summary>
        /// Also true once the entity's bit 2 is set, so copies that never tracked damage still
        /// flip.
        /// </summary>
        public bool Done => done || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position;
        /// <summary>
        /// Uses the 610000 offset plus the entity id, or the low 16 bits of the instance id when
        /// there is no entity.
        /// </summary>
        public int DamageId => 610000 + (entity ? entity.id : (GetInstanceID() & 0xffff));
        public bool CanTakeDamage => !Done;
        public string HealthName => "Drop Target";
        /// <summary>
        /// Reports 0 when toughness is not positive, avoiding a division by zero.
        /// </summary>
        public float HealthFraction => toughness > 0f ? Mathf.Clamp01(hp / toughness) : 0f;
        public bool ShowHealth => !Done;

        void Awake()
        {
            entity = GetComponent<NetEntity>();
            // hp is filled from toughness only here, so changing toughness later does not refill
            // it.
            hp = toughness;
            if (!face) face = transform.Find("Face");
        }
        void OnEnable() => Damageables.Register(this);
        void OnDisable() => Damageables.Unregister(this);
        public void InteractServer(ulong byClient) { }

        public void TakeDamage(float amount)
        {
            // Clients ignore hits and rely on the flag bit.
            if (Done || !AlienGame.Net.Net.IsServer) return;
            hp -= amount;
            if (hp <= 0f) CompleteServer();
        }

        public void CompleteServer()
        {
            // Repeated calls do nothing once done.
            if (Done) return;
            done = true;
            hp = 0f;
            if (entity) entity.flags |= 2;
        }

        float t;
        bool shown;
        void Update()
        {
            bool down = Done;
            // local FX the moment the flag is set
            if (down && !shown)
            {
                shown = true;
                AudioManager.PlayLocal("score_tick", transform.position, 1f, 40f);
                AudioManager.PlayLocal("power_on", transform.position, 0.7f, 40f);
                PlayerHUD.Instance?.ShowToast("DROP TARGET LIT! +1,000,000");
                if (lamp) lamp.sharedMaterial = MaterialLibrary.Toon(new Color(0.3f, 1f, 0.45f), 0f, new Color(0.5f, 2.2f, 0.7f));
            }
            float target = down ? 1f : 0f;
            // The face turns at 3 per second, reaching the 80° flip about 0.33s after the flag is
            // seen.
            if (Mathf.Approximately(t, target) || !face) return;
            t = Mathf.MoveTowards(t, target, Time.deltaTime * 3f);
            face.localRotation = Quaternion.Euler(-Mathf.SmoothStep(0f, 80f, t), 0f, 0f);
        }
    }
}
