namespace AlienGame.Net
{
    /// <summary>
    /// A world object whose use is decided by the host: GameActions.InteractEntity runs it
    /// directly offline or on the host, and a remote client's use reaches it through
    /// NetPlayer.InteractEntityRpc.
    /// </summary>
    public interface IServerInteractable
    {
        /// <summary>Runs on the host; byClient is the client id of the player who used it.</summary>
        void InteractServer(ulong byClient);
    }
}
