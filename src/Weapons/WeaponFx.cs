/*
 * Plays weapon effects reported over the network, picking each by its FxKind. Stun bolts and gust
 * visuals are skipped when the source is the local client. Decoy, gravity and EMP spawn with their
 * final flag set to false. For a stun bolt, the start point becomes the source player's avatar
 * muzzle when one is found. Then a standalone line object is built and passed to BoltFader.
 */
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Weapons
{
    public static class WeaponFx
    {
        public static void Play(FxKind kind, Vector3 pos, Vector3 vel, int entityId, ulong sourceClient)
        {
            switch (kind)
            {
                case FxKind.StunBolt:
                    if (sourceClient == Net.Net.LocalClientId) break;
                    foreach (var p in Net.Net.Players)
                        if (p && p.OwnerClientId == sourceClient && p.Avatar) { vel = p.Avatar.MuzzlePoint; break; }
                    Bolt(vel, pos);
                    Audio.AudioManager.PlayLocal("zap", vel, 0.7f);
                    break;
                case FxKind.Decoy: DecoyInstance.Spawn(pos, vel, false); break;
                case FxKind.Gravity: GravityInstance.Spawn(pos, vel, false); break;
                case FxKind.Emp: EmpInstance.Spawn(pos, false); break;
                case FxKind.Gust:
                    // The blower's owner has already shown its own leaves.
                    if (sourceClient != Net.Net.LocalClientId) GustInstance.Visual(pos, vel);
                    break;
            }
        }

        static void Bolt(Vector3 from, Vector3 to)
        {
            var go = new GameObject("RemoteBolt");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 10;
            lr.widthMultiplier = 0.06f;
            // Uses the same material settings as StunRay's local bolt, so remote and local bolts
            // match.
            var mat = Core.MaterialLibrary.BeamInstance(new Color(0.6f, 1.6f, 3.0f, 1f), 1f, 0, 2f);
            mat.SetFloat("_BandSharpness", 0); mat.SetFloat("_VerticalFade", 0);
            lr.sharedMaterial = mat;
            go.AddComponent<BoltFader>().Init(lr, from, to);
        }
    }
}
