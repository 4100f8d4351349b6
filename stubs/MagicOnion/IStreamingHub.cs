// Stand-in for MagicOnion (StreamingHub contracts): the hub interface base. Only what Gii's code and the server use.
using System.Threading.Tasks;

namespace MagicOnion
{
    /// <summary>A hub: one duplex stream whose calls and broadcasts are the interface's methods.</summary>
    public interface IStreamingHub<TSelf, TReceiver>
    {
        /// <summary>Ends the stream; the server treats it as a disconnect.</summary>
        Task DisposeAsync();
    }
}
