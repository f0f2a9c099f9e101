/*
 * Boss fight event kinds with a byte underlying type, one byte each.
 */
namespace AlienGame.Boss
{
    public enum BossEvent : byte
    {
        State,
        Orb,
        Shockwave,
        Beam,
        Meteor,
        DroneSpawn,
        DroneShot,
        DroneDie,
        Pickup,
        Defeated,
        PylonHp
    }
}
