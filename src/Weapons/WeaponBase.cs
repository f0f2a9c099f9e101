/*
 * Serves as the shared base for player weapons. Init caches the controller, camera and hands, and
 * fetches the energy and cloak components from the controller; subclasses override the input hooks
 * the weapon system calls. Equip state and a time-based cooldown are tracked here, with subclasses
 * setting lastUse whenever a use should start the cooldown. Helpers supply a camera-forward aim
 * ray and a shot origin that follows the third-person body's muzzle when one exists. Further
 * helpers provide an aim query that tries a sphere cast before a thin ray, and an energy spend
 * that plays a deny sound on failure.
 */
using UnityEngine;

namespace AlienGame.Weapons
{
    public abstract class WeaponBase : MonoBehaviour
    {
        protected Player.PlayerController pc;
        protected Camera cam;
        protected Player.FirstPersonHands hands;
        protected Player.PlayerEnergy energy;
        protected Player.Cloak cloak;

        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract string Description { get; }
        public abstract Color Color { get; }
        public virtual string Icon => DisplayName.Substring(0, 1);
        public virtual float Cooldown => 0.5f;
        public bool IsEquipped { get; private set; }
        /// <summary>
        /// Starting at −10 makes Ready true from the start for any cooldown of 10 seconds or less.
        /// </summary>
        protected float lastUse = -10f;
        Player.LocalBody body;
        public bool Ready => Time.time - lastUse >= Cooldown;
        /// <summary>
        /// Gives the fraction of the cooldown elapsed, clamped to 0–1; the 0.01 floor avoids
        /// dividing by a zero cooldown. With a 0.9 s cooldown, 0.45 s after use this is 0.5.
        /// </summary>
        public float CooldownProgress => Mathf.Clamp01((Time.time - lastUse) / Mathf.Max(0.01f, Cooldown));
        public virtual string AimHint => null;

        public virtual void Init(Player.PlayerController controller, Camera camera, Player.FirstPersonHands h)
        {
            pc = controller; cam = camera; hands = h;
            energy = controller.GetComponent<Player.PlayerEnergy>();
            cloak = controller.GetComponent<Player.Cloak>();
        }

        public virtual void OnEquip()
        {
            IsEquipped = true;
            hands.SetWeapon(Id);
            hands.SetGadgetColor(Color);
        }

        public virtual void OnUnequip()
        {
            IsEquipped = false;
            hands.SetLeftPose(Player.FirstPersonHands.LeftPose.Down);
        }

        public virtual void FireDown() { }
        public virtual void FireHeld(float dt) { }
        public virtual void FireUp() { }
        public virtual void AltFireDown() { }
        public virtual void Tick(float dt) { }
        public virtual void Scroll(float delta) { }
        public virtual void Cancel() { }

        protected Ray AimRay => new(cam.transform.position, cam.transform.forward);
        protected Vector3 ShotOrigin(float side = 0.18f, float down = 0.14f)
        {
            if (Player.CameraMode.Instance && Player.CameraMode.Instance.ThirdPerson)
            {
                // The LocalBody is looked up lazily and cached for later shots.
                if (!body) body = pc.GetComponentInChildren<Player.LocalBody>();
                if (body && body.Muzzle) return body.Muzzle.position;
            }
            // First-person origin: from the camera, side units right, down units down and 0.5
            // forward.
            return cam.transform.position + cam.transform.right * side - cam.transform.up * down + cam.transform.forward * 0.5f;
        }

        protected bool Aim(out RaycastHit hit, float range)
            => Physics.Raycast(AimRay, out hit, range, Core.Layers.AimMask, QueryTriggerInteraction.Ignore);

        protected T AimFor<T>(float range, float radius, out RaycastHit hit) where T : class
        {
            // The sphere cast makes aiming forgiving. If it first hits something without T, such
            // as a wall beside the target, a thin ray is tried instead, and a total miss leaves
            // hit at its default value.
            if (Physics.SphereCast(AimRay, radius, out hit, range, Core.Layers.AimMask, QueryTriggerInteraction.Ignore))
            {
                var t = hit.collider.GetComponentInParent<T>();
                if (t != null) return t;
            }
            if (Physics.Raycast(AimRay, out hit, range, Core.Layers.AimMask, QueryTriggerInteraction.Ignore))
                return hit.collider.GetComponentInParent<T>();
            return null;
        }

        protected bool Spend(float amount)
        {
            if (!energy.TrySpend(amount))
            {
                Audio.AudioManager.PlayUI("ui_deny", 0.5f);
                return false;
            }
            return true;
        }
    }
}
