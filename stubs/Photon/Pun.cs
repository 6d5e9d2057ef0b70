// Stand-in for the network layer's room state and network views (Photon.Pun).
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    // Set by the host to play a room: offline and master by default, as in singleplayer.
    public static bool InRoom { get; set; }
    public static bool IsMasterClient { get; set; } = true;

    internal static void Reset()
    {
        InRoom = false;
        IsMasterClient = true;
        PhotonView.ResetIds();
    }
}

public class PhotonView : MonoBehaviour
{
    static int _lastId;

    // Each view gets a unique id unless the host sets one itself.
    public int ViewID { get; set; }

    void Awake()
    {
        if (ViewID == 0) ViewID = ++_lastId;
    }

    internal static void ResetIds() => _lastId = 0;
}
