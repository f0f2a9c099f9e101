/*
 * Builds the local player on a GameObject. It adds movement, energy and cloak components, a
 * yaw-only body with a pitch rig, and a main camera that replaces every other MainCamera-tagged
 * one. It also adds an overlay hands camera stacked on the main camera, then interaction, hands,
 * optional weapons, HUD, body, camera-mode, pause, crew and spectator pieces. Most helpers get
 * their Init call with the controller or cameras right after being added.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using AlienGame.Core;
using AlienGame.Audio;
using AlienGame.Missions;
using AlienGame.Stealth;
using AlienGame.Weapons;
using AlienGame.UI;

namespace AlienGame.Player
{
    public static class PlayerFactory
    {
        public static PlayerController Create(Vector3 position, float yaw, bool withWeapons = true)
        {
            var go = new GameObject("Player");
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            return BuildLocalRig(go, withWeapons);
        }

        /// <summary>Adds the local-player rig (camera, hands, weapons, HUD) onto the given GameObject.</summary>
        public static PlayerController BuildLocalRig(GameObject go, bool withWeapons = true)
        {
            go.layer = 8; go.tag = "Player";
            // The check keeps an existing controller on a reused object instead of adding a second
            // one.
            if (!go.GetComponent<CharacterController>()) go.AddComponent<CharacterController>();
            // Added before PlayerController because that component's Awake runs inside
            // AddComponent and looks up PlayerEnergy at that point.
            go.AddComponent<PlayerEnergy>();
            go.AddComponent<Cloak>();
            var ctrl = go.AddComponent<PlayerController>();

            // Camera rig
            var rig = new GameObject("CameraRig").transform;
            rig.SetParent(go.transform, false);
            rig.localPosition = new Vector3(0, ctrl.standEye, 0);
            ctrl.cameraRig = rig;

            // Destroy is deferred to the end of the frame. Any MainCamera inside this player's own
            // hierarchy is kept.
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c.CompareTag("MainCamera") && !c.transform.IsChildOf(go.transform))
                    Object.Destroy(c.gameObject);
            var camGO = new GameObject("MainCamera", typeof(Camera), typeof(AudioListener));
            camGO.tag = "MainCamera";
            camGO.transform.SetParent(rig, false);
            var cam = camGO.GetComponent<Camera>();
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 600f;
            cam.fieldOfView = GameManager.Instance ? GameManager.Instance.Save.settings.fieldOfView : 80f;
            // The two masks split the scene: the main camera excludes the Viewmodel layer, and the
            // hands camera draws only that layer.
            cam.cullingMask = ~(1 << Layers.Viewmodel); // the viewmodel is drawn by the hands camera only
            var camData = cam.GetUniversalAdditionalCameraData();
            camData.renderPostProcessing = true;
            camData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            ctrl.mainCamera = cam;

            // Hands camera — overlay camera with lower clip & higher FOV, layer = our "Viewmodel"
            var handsGo = new GameObject("HandsCamera", typeof(Camera));
            handsGo.transform.SetParent(camGO.transform, false);
            var hands = handsGo.GetComponent<Camera>();
            hands.nearClipPlane = 0.01f;
            hands.farClipPlane = 5f;
            hands.fieldOfView = 62f;
            hands.cullingMask = 1 << Layers.Viewmodel;
            var handsData = hands.GetUniversalAdditionalCameraData();
            handsData.renderType = CameraRenderType.Overlay;
            handsData.renderShadows = false;
            // Stacking renders the hands overlay on top of the main camera's image every frame.
            camData.cameraStack.Add(hands);

            // Stealth target
            go.AddComponent<StealthTarget>();

            // Interactor
            var inter = go.AddComponent<PlayerInteractor>();
            inter.cam = cam;

            // Interact holograms
            var holo = new GameObject("InteractHolograms").AddComponent<InteractHolograms>();
            holo.transform.SetParent(go.transform, false);
            holo.Init(inter, cam);

            // Hands (the little arms visual) attached to the hand cam
            var hands2 = HandBuilder.Build(handsGo.transform);
            // The hands get the controller, and the weapon system gets both the camera and these
            // hands, so the hands must exist before weapons are added.
            hands2.Init(ctrl);

            if (withWeapons)
            {
                var weapons = go.AddComponent<WeaponSystem>();
                weapons.Init(ctrl, cam, hands2);
            }

            // HUD
            var hudGO = new GameObject("HUD").AddComponent<PlayerHUD>();
            hudGO.transform.SetParent(go.transform, false);
            hudGO.Init(ctrl);

            // Local body.
            LocalBody.Build(ctrl);
            // Camera mode.
            go.AddComponent<CameraMode>().Init(ctrl, cam, hands);
            // Pause / options.
            go.AddComponent<PauseMenu>();

            // Crew view: teammate markers and team panel.
            var crew = new GameObject("CrewView");
            crew.transform.SetParent(go.transform, false);
            crew.AddComponent<TeammateEsp>().Init(ctrl);
            crew.AddComponent<TeamPanel>().Init(ctrl);

            // Spectator view.
            go.AddComponent<Spectator>();

            // Apply the saved graphics settings to the new cameras right away.
            if (GameManager.Instance) GraphicsApplier.ApplyCameras(GameManager.Instance.Save.settings);
            return ctrl;
        }
    }
}
