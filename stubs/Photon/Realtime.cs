// Stand-in for the network layer's event options (Photon.Realtime).
namespace Photon.Realtime;

public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

public class RaiseEventOptions
{
    public ReceiverGroup Receivers;
}
