namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// A room's task (lever, valve, target, puzzle...): the room counts the tasks not yet done, and
    /// completes the rest on the server when it is cleared.
    /// </summary>
    public interface IRoomTask
    {
        bool Done { get; }
        void CompleteServer();
    }
}
