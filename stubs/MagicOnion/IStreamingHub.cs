// Stand-in for MagicOnion (StreamingHub contracts): the hub interface base. Only what Gii's code and the server use.
namespace MagicOnion
{
    /// <summary>A hub: one duplex stream whose calls and broadcasts are the interface's methods.</summary>
    public interface IStreamingHub<TSelf, TReceiver>
    {
    }
}
