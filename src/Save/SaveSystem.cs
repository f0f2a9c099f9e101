using System;
using UnityEngine;
using AlienGame.Core;
using AlienGame.Missions;

namespace AlienGame.Save
{
    [Serializable]
    public class MissionRecord
    {
        public string missionId;
        public bool completed;
        public StealthRating bestRating;
        public int bonusObjectivesDone;
        public float bestTimeSeconds;
        /// <summary>
        /// ShopCatalog.Unlocked ranks this score to decide S-rank unlocks.
        /// </summary>
        public int bestScore;
    }

    /// <summary>Player-tweakable settings (saved alongside progress).</summary>
    [Serializable]
    public class GameSettings
    {
        /// <summary>
        /// These initializers are the values a fresh settings object starts with.
        /// </summary>
        public float mouseSensitivity = 1f;
        public float masterVolume = 0.9f;
        public float musicVolume = 0.7f;
        public float sfxVolume = 0.9f;
        public float dialogueVolume = 1f;
        public bool invertY;
        public bool headBob = true;
        public bool teammateMarkers = true;
        public float voiceVolume = 1f;
        public string voiceInputDevice = "";   // microphone; empty = default device
        public string playerName = "";         // display name
        public bool devNoPolice;               // dev toggle: player can't be detained/arrested
        public bool devNoFlee;                // dev toggle: fleeing NPCs walk instead of run
        public bool devFreezeNPCs;            // dev toggle: all minions/guards/cameras hold still
        public bool devFly;                   // dev toggle: free-fly camera
        public bool devNoclip;                // dev toggle: walk through anything
        public bool devUnlockLevels;          // dev toggle: mission select shows all stages
        public bool missionGuides;            // the guide rail / waypoint arrow / mini-map for missions
        public bool guidesDefaultOff;
        public int voiceMode;                  // 0 = open mic (voice activity), 1 = push-to-talk
        // Controller (gamepad) look/feel:
        public bool controllerInvertY;
        public float controllerSensitivity = 1f;
        public int resolutionWidth, resolutionHeight, windowMode;
        public bool simplifiedTextures;
        public float motionBlur;               // 0..1 (0 = off)
        public bool realisticLighting;
        public bool ultraGraphics;
        public int qualityPreset = 2;          // graphics preset index
        public bool showFps;                   // overlay fps + frame time
        public bool thirdPerson;               // orbit camera behind the alien

        public float aimAssist = 0.5f;          // 0..1
        public bool vibration = true;           // gamepad rumble (default ON)
        public float fieldOfView = 80f;         // camera field of view

        public bool vsync = true;
        public int frameRateCap = 144;
        public bool celShading = true;
        public bool outlines = true;
        public int shadowQuality = 2;
        public int antiAliasing = 2;
        public float renderScale = 1f;

        // Post FX toggles:
        public bool bloom = true;
        public bool vignette = true;
        public bool cameraBob = true;
    }
}
