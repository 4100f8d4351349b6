// Stand-in for Cysharp YetAnotherHttpHandler: an HTTP/2 handler for gRPC; hands every request on to .NET's
// SocketsHttpHandler, with normal certificate validation.
using System.Net.Http;

namespace Cysharp.Net.Http
{
    public class YetAnotherHttpHandler : DelegatingHandler
    {
        public YetAnotherHttpHandler() : base(new SocketsHttpHandler())
        {
        }
    }
}
