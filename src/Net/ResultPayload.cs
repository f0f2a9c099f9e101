using Unity.Collections;
using Unity.Netcode;

namespace AlienGame.Net
{
    /// <summary>
    /// Per-client mission result so everyone sees their own score, completion and
    /// breakdown at the end of a mission.
    /// </summary>
    public struct ResultPayload : INetworkSerializable
    {
        public bool success;
        public FixedString128Bytes missionId;
        public FixedString512Bytes failReason;
        public int objectivePoints, bonusPoints, specimenPoints, speedPoints,
                   stealthPoints, pacifistPoints, total;
        /// <summary>
        /// Ghost is above hidden, and hidden above loud.
        /// </summary>
        public byte stealth;                 // 0 loud, 1 hidden, 2 ghost
        public int bonusDone, bonusTotal;    // route/style bonuses completed vs available
        public int timesSpotted, playerCount;
        public float timeSeconds;
        public int damageDealt, clearPercent;   // dungeon: damage the crew dealt, share of the rooms cleared

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref success);
            // Fixed-size strings keep the payload a value type; text longer than the capacity does
            // not fit.
            s.SerializeValue(ref missionId);
            s.SerializeValue(ref failReason);
            s.SerializeValue(ref objectivePoints);
            s.SerializeValue(ref bonusPoints);
            s.SerializeValue(ref specimenPoints);
            s.SerializeValue(ref speedPoints);
            s.SerializeValue(ref stealthPoints);
            s.SerializeValue(ref pacifistPoints);
            s.SerializeValue(ref total);
            s.SerializeValue(ref stealth);
            s.SerializeValue(ref bonusDone);
            s.SerializeValue(ref bonusTotal);
            s.SerializeValue(ref timesSpotted);
            s.SerializeValue(ref playerCount);
            s.SerializeValue(ref timeSeconds);
            s.SerializeValue(ref damageDealt);
            s.SerializeValue(ref clearPercent);
        }
    }
}
