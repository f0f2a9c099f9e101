namespace AlienGame.Missions
{
    /// <summary>Complete when a HypnoTask finishes.</summary>
    public class TaskObjective : Objective
    {
        public HypnoTask task;

        /// <summary>
        /// Complete itself ignores repeats and does nothing on remote clients.
        /// </summary>
        void Start() { if (task) task.Finished += Complete; }
    }
}
