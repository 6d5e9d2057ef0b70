using UnityEngine;

namespace TheLocust;

/// <summary>
/// Kinds of spot the map scan finds; the high ones (ceiling, perch, pit wall) are clung to.
/// </summary>
internal enum LurkNodeType
{
    DeepCover,
    DoorframePeek,
    CeilingAnchor,
    WallPerch,
    PitWall,
    Balcony,
    Alcove
}

/// <summary>
/// One classified spot: Pos is where the body goes, Floor the navmesh point under it.
/// </summary>
internal struct LurkNode
{
    public Vector3 Pos;
    public Vector3 Floor;
    public Vector3 Normal;
    public LurkNodeType Type;
    /// <summary>1 = hard dark, 0 = fully lit.</summary>
    public float Dark;
}
