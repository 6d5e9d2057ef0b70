// Stand-in for the network layer's transport types (ExitGames.Client.Photon): send options and received events.
namespace ExitGames.Client.Photon;

public struct SendOptions
{
    public static readonly SendOptions SendReliable = new() { Reliability = true };

    public bool Reliability;
}

public class EventData
{
    public byte Code { get; set; }
    public object CustomData { get; set; }
    // Actor number of the peer that raised the event.
    public int Sender { get; set; }
}
