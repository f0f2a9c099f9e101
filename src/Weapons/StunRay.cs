/*
 * Runs a hitscan weapon that spends energy to stun whatever IStunnable the camera aim finds,
 * pushes a plain rigidbody it hits instead, and draws a short jittering bolt. Init builds the bolt
 * LineRenderer once. Tick refreshes the aim hint each frame while equipped. FireDown checks
 * cooldown and energy, then finds the target with the same aim query as Tick. It sends the stun
 * through a network action, emits noise, sound and recoil, and starts the bolt coroutine. The
 * bolt's end is fixed when it fires, but its start follows the shot origin each frame.
 */
using UnityEngine;

namespace AlienGame.Weapons
{
    public class StunRay : WeaponBase
    {
        public float range = 22f;
        public float energyCost = 22f;
        public float stunSeconds = 14f;

        LineRenderer bolt;
        /// <summary>
        /// Rebuilt from scratch in every Tick, so it is null whenever the ray is unequipped or
        /// nothing stunnable is under the aim.
        /// </summary>
        string aimHint;

        public override string Id => "stun";
        public override string DisplayName => "Stun Ray";
        public override string Description => "Zap a human to knock them out cold. They'll wake up confused.";
        public override Color Color => new(0.4f, 0.85f, 1f);
        public override string Icon => "SR";
        public override float Cooldown => 0.9f;
        public override string AimHint => aimHint;

        public override void Init(Player.PlayerController controller, Camera camera, Player.FirstPersonHands h)
        {
            base.Init(controller, camera, h);
            var go = new GameObject("StunBolt");
            go.transform.SetParent(transform, false);
            bolt = go.AddComponent<LineRenderer>();
            // Ten points leave eight inner points for BoltFx to jitter, while the two ends stay
            // exactly on the line.
            bolt.positionCount = 10;
            bolt.widthMultiplier = 0.06f;
            var mat = Core.MaterialLibrary.BeamInstance(new Color(0.6f, 1.6f, 3.0f, 1f), 1f, 0, 2f);
            mat.SetFloat("_BandSharpness", 0);
            mat.SetFloat("_VerticalFade", 0);
            bolt.sharedMaterial = mat;
            bolt.enabled = false;
        }

        public override void Tick(float dt)
        {
            aimHint = null;
            if (!IsEquipped) return;
            if (AimFor<IStunnable>(range, 0.2f, out _) != null) aimHint = "Stun";
        }

        public override void FireDown()
        {
            if (!Ready) return;
            // Cooldown is checked before energy, so a press during cooldown costs nothing, and
            // lastUse is set only after energy was actually spent.
            if (!Spend(energyCost)) return;
            lastUse = Time.time;
            if (cloak) cloak.Break();
            Core.Rumble.Pulse(0.25f, 0.6f, 0.12f);

            Vector3 end;
            var target = AimFor<IStunnable>(range, 0.2f, out var hit);
            // A miss still needs an endpoint, so the bolt runs to full range along the view.
            if (hit.collider) end = hit.point;
            else end = cam.transform.position + cam.transform.forward * range;

            // A stunnable target wins; otherwise any rigidbody that was hit gets a 6-unit impulse
            // along the view at the hit point.
            if (target != null) Net.GameActions.Stun(target, end, cam.transform.forward, stunSeconds);
            else if (hit.rigidbody) hit.rigidbody.AddForceAtPosition(cam.transform.forward * 6f, hit.point, ForceMode.Impulse);

            Stealth.NoiseSystem.Emit(pc.transform.position, 3.5f, Stealth.NoiseKind.Weapon, pc.gameObject, true);
            // Impact noise is only raised where something was actually struck.
            if (hit.collider) Stealth.NoiseSystem.Emit(end, 3f, Stealth.NoiseKind.Impact);
            Audio.AudioManager.Play2D("zap", 0.7f, 0.08f);
            if (hit.collider) Audio.AudioManager.Play("zap_hit", end, 0.6f, 0.06f, 30f);
            hands.AddRecoil(new Vector3(0, 0.015f, -0.06f), 1f);
            pc.AddLookKick(1.2f, Random.Range(-0.3f, 0.3f));

            StartCoroutine(BoltFx(end));
        }

        System.Collections.IEnumerator BoltFx(Vector3 end)
        {
            bolt.enabled = true;
            float t = 0;
            while (t < 0.12f)
            {
                t += Time.deltaTime;
                var start = ShotOrigin(0.18f, 0.14f);
                for (int i = 0; i < bolt.positionCount; i++)
                {
                    // p runs from 0 to 1 across the points; with 10 points, index 3 gives 3/9,
                    // about 0.33 of the way.
                    float p = i / (float)(bolt.positionCount - 1);
                    var pt = Vector3.Lerp(start, end, p);
                    if (i > 0 && i < bolt.positionCount - 1) pt += Random.insideUnitSphere * 0.12f;
                    bolt.SetPosition(i, pt);
                }
                // Width shrinks from 0.08 to 0.01 over the loop's roughly 0.12 seconds, replacing
                // the 0.06 set in Init.
                bolt.widthMultiplier = Mathf.Lerp(0.08f, 0.01f, t / 0.12f);
                yield return null;
            }
            bolt.enabled = false;
        }
    }
}
