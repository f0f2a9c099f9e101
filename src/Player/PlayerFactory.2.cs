/*
 * Builds the local first-person player: Create spawns a GameObject at a position turned only
 * around Y, and BuildLocalRig attaches everything to it. The PlayerController is added before the
 * camera rig because the rig's height comes from its stand eye value. Any other scene camera
 * tagged MainCamera is destroyed before the new one is made, so one main camera is left. The main
 * camera draws every layer except FPHands. A hands-only overlay camera is stacked on it so the
 * viewmodel draws on top. Hands, optional weapons, HUD, body and camera mode are wired after the
 * cameras exist, and saved graphics settings are applied last.
 */
using AlienGame.Core;
using AlienGame.UI;
using AlienGame.Weapons;
using AlienGame.Stealth;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Player
{
    /// <summary>Builds a complete local player (first-person controller, camera rig, main and hands cameras).</summary>
    public static class PlayerFactory
    {
        public static PlayerController Create(Vector3 position, float yaw, bool withWeapons = true)
        {
            var go = new GameObject("Player");
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            return BuildLocalRig(go, withWeapons);
        }

        /// <summary>Attaches the complete local player rig (controller, camera rig, main + hands cameras, stealth logic) to an existing GameObject.</summary>
        public static PlayerController BuildLocalRig(GameObject go, bool withWeapons = true)
        {
            go.layer = Layers.Player;
            go.tag = "Player";
            // An existing CharacterController is reused, so BuildLocalRig can run on a prefab that
            // already has one.
            if (!go.GetComponent<CharacterController>()) go.AddComponent<CharacterController>();
            go.AddComponent<PlayerEnergy>();
            go.AddComponent<Cloak>();
            var pc = go.AddComponent<PlayerController>();

            // camera rig
            var rig = new GameObject("CameraRig").transform;
            rig.SetParent(go.transform, false);
            // The rig sits at standing eye height, read from the controller added just above.
            rig.localPosition = new Vector3(0f, pc.standEye, 0f);
            pc.cameraRig = rig;

            // destroy the scene's stand-in camera [if present]
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c.CompareTag("MainCamera") && !c.transform.IsChildOf(go.transform)) Object.Destroy(c.gameObject);

            var camObj = new GameObject("MainCamera", typeof(Camera), typeof(AudioListener));
            camObj.tag = "MainCamera";
            camObj.transform.SetParent(rig, false);
            var mainCam = camObj.GetComponent<Camera>();
            mainCam.nearClipPlane = 0.05f;
            mainCam.farClipPlane = 600f;
            // Uses the saved field of view, or 80 degrees when no GameManager exists.
            mainCam.fieldOfView = GameManager.Instance ? GameManager.Instance.Save.settings.fieldOfView : 80f;
            mainCam.cullingMask = ~(1 << Layers.FPHands);
            var mainData = mainCam.GetUniversalAdditionalCameraData();
            mainData.renderPostProcessing = true;
            mainData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            pc.mainCamera = mainCam;

            // Parented to the main camera so it follows its pose; it has no AudioListener, so the
            // main camera keeps the only one.
            var handsObj = new GameObject("HandsCamera", typeof(Camera));
            handsObj.transform.SetParent(camObj.transform, false);
            var handsCam = handsObj.GetComponent<Camera>();
            // The short 0.01 to 5 range fits hands held close to the eye.
            handsCam.nearClipPlane = 0.01f;
            handsCam.farClipPlane = 5f;
            handsCam.fieldOfView = 62f;
            handsCam.cullingMask = 1 << Layers.FPHands;
            var handsData = handsCam.GetUniversalAdditionalCameraData();
            handsData.renderType = CameraRenderType.Overlay;
            handsData.renderShadows = false;
            // As an overlay in the main camera's stack, the hands draw over the world with their
            // own fixed 62 degree field of view, whatever the main FOV is.
            mainData.cameraStack.Add(handsCam);

            // stealth: enemies detect the local player as anything on this body
            go.AddComponent<StealthTarget>();

            // interact: looking at something shows its hologram
            var interactor = go.AddComponent<PlayerInteractor>();
            // The camera is assigned before the hologram Init receives the same interactor and
            // camera.
            interactor.cam = mainCam;
            var holo = new GameObject("InteractHolograms").AddComponent<InteractHolograms>();
            holo.transform.SetParent(go.transform, false);
            holo.Init(interactor, mainCam);

            // hands & weapons
            var hands = HandBuilder.Build(handsObj.transform);
            hands.Init(pc);
            // Weapons need the controller, the main camera and the hands built just above.
            if (withWeapons) go.AddComponent<WeaponSystem>().Init(pc, mainCam, hands);

            // hud
            var hud = new GameObject("HUD").AddComponent<PlayerHUD>();
            hud.transform.SetParent(go.transform, false);
            hud.Init(pc);

            LocalBody.Build(pc);
            go.AddComponent<CameraMode>().Init(pc, mainCam, handsCam);
            go.AddComponent<PauseMenu>();

            // Runs after both cameras exist so the settings reach them.
            if (GameManager.Instance)
                GraphicsApplier.ApplyCameras(GameManager.Instance.Save.settings);
            return pc;
        }
    }
}
