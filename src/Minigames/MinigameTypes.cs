/*
 * Two minigame enums: MinigameOutcome records how a play ended, as success, failure or abort, and
 * MinigameType names each puzzle that can be played, from Wi-Fi hacking to word ordering.
 */
namespace AlienGame.Minigames
{
    public enum MinigameOutcome
    {
        Success,
        Fail,
        Abort
    }

    public enum MinigameType
    {
        WifiHack,
        MemoryWipe,
        Probe,
        BurgerSwap,
        KaraokeHack,
        CropCircle,
        TapeSplice,
        CameraLoop,
        SignalTune,
        LensAlign,
        CodeBreaker,
        WireDefuse,
        ColorSort,
        GasPump,
        NewsRead,
        Sequence,
        LightsOut,
        SafeDial,
        SlidePuzzle,
        BreakerPanel,
        MemoryMatch,
        WordOrder
    }
}
