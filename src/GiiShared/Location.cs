using System.Collections.Generic;
using MessagePack;

namespace GiiShared.Location
{
    /// <summary>A player's place, action (MoveSpeed carries the action number), name and avatar file name.</summary>
    [MessagePackObject]
    public struct Location
    {
        [Key(0)] public string PlayerId;
        [Key(1)] public float PositionX;
        [Key(2)] public float PositionY;
        [Key(3)] public float PositionZ;
        [Key(4)] public float RotationX;
        [Key(5)] public float RotationY;
        [Key(6)] public float RotationZ;
        [Key(7)] public int MoveSpeed;
        [Key(8)] public string Name;
        [Key(9)] public string Avatar;
    }

    /// <summary>An item's place and state (an ItemState number), matched across clients by Name.</summary>
    [MessagePackObject]
    public class ItemLocation
    {
        [Key(0)] public string PlayerId;
        [Key(1)] public string Name;
        [Key(2)] public float PositionX;
        [Key(3)] public float PositionY;
        [Key(4)] public float PositionZ;
        [Key(5)] public float RotationX;
        [Key(6)] public float RotationY;
        [Key(7)] public float RotationZ;
        [Key(8)] public int State;
    }

    [MessagePackObject]
    public class FaceAngle
    {
        [Key(0)] public string PlayerId;
        [Key(1)] public float Yaw;
        [Key(2)] public float Pitch;
    }

    public enum ItemState
    {
        Pickup,
        Release,
        Stoke,
        Repop
    }

    /// <summary>The room as the joining player finds it.</summary>
    [MessagePackObject]
    public class JoinResult
    {
        [Key(0)] public List<Location> ExistingPlayers;
        [Key(1)] public List<ItemLocation> ExistingItems;
    }
}
