// Stand-in for MagicOnion.Client (StreamingHubClient): connects a hub over one gRPC duplex call.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using MagicOnion.Internal;
using MessagePack;

namespace MagicOnion.Client
{
    public static class StreamingHubClient
    {
        /// <summary>Opens the hub's stream; broadcasts reach the receiver on the SynchronizationContext current here.</summary>
        public static async Task<THub> ConnectAsync<THub, TReceiver>(ChannelBase channel, TReceiver receiver)
            where THub : IStreamingHub<THub, TReceiver>
        {
            var call = channel.CreateCallInvoker().AsyncDuplexStreamingCall(HubWire.MethodFor(typeof(THub)), null, new CallOptions());
            var connection = new HubConnection(call, typeof(TReceiver), receiver, SynchronizationContext.Current);
            try
            {
                await call.ResponseHeadersAsync;
            }
            catch
            {
                call.Dispose();
                throw;
            }
            connection.Start();
            return HubProxy.Create<THub>(connection.Invoke);
        }
    }

    class HubConnection
    {
        static readonly MethodInfo _resultOf = typeof(HubConnection).GetMethod(nameof(ResultOf), BindingFlags.NonPublic | BindingFlags.Static);
        readonly AsyncDuplexStreamingCall<byte[], byte[]> _call;
        readonly Type _receiverType;
        readonly object _receiver;
        readonly SynchronizationContext _context;
        readonly HubOutbox _outbox = new HubOutbox();
        readonly ConcurrentDictionary<int, TaskCompletionSource<byte[][]>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<byte[][]>>();
        int _lastId;
        volatile bool _closed;

        public HubConnection(AsyncDuplexStreamingCall<byte[], byte[]> call, Type receiverType, object receiver, SynchronizationContext context)
        {
            _call = call;
            _receiverType = receiverType;
            _receiver = receiver;
            _context = context;
        }

        public void Start()
        {
            ReadAsync();
            WriteAsync();
        }

        /// <summary>Every hub method: sends the call and returns a task that ends with its own answer.</summary>
        public object Invoke(MethodInfo method, object[] args)
        {
            var answer = new TaskCompletionSource<byte[][]>(TaskCreationOptions.RunContinuationsAsynchronously);
            var id = Interlocked.Increment(ref _lastId);
            _pending[id] = answer;
            if (_closed)
            {
                Close();
            }
            else
            {
                _outbox.Send(HubWire.Message(id, method, args));
            }
            if (method.ReturnType == typeof(Task))
            {
                return answer.Task;
            }
            return _resultOf.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, new object[] { answer.Task });
        }

        static async Task<T> ResultOf<T>(Task<byte[][]> answer)
        {
            var body = await answer.ConfigureAwait(false);
            return MessagePackSerializer.Deserialize<T>(body[0]);
        }

        async void WriteAsync()
        {
            try
            {
                await _outbox.PumpAsync(_call.RequestStream);
                await _call.RequestStream.CompleteAsync();
            }
            catch (Exception)
            {
                Close();
            }
        }

        async Task ReadAsync()
        {
            try
            {
                while (await _call.ResponseStream.MoveNext(CancellationToken.None))
                {
                    var message = HubWire.Read(_call.ResponseStream.Current);
                    if (message.Id == 0)
                    {
                        Deliver(message);
                    }
                    else if (_pending.TryRemove(message.Id, out var answer))
                    {
                        if (message.Error != null)
                        {
                            answer.TrySetException(new RpcException(new Status(StatusCode.Unknown, message.Error)));
                        }
                        else
                        {
                            answer.TrySetResult(message.Body);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The stream broke (server gone, channel shut down): ends like a normal close.
            }
            Close();
        }

        void Deliver(HubMessage message)
        {
            SendOrPostCallback run = state =>
            {
                try
                {
                    HubWire.Call(_receiver, _receiverType, message, out _);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Error] " + _receiverType.Name + "." + message.Method + ": " + ex);
                }
            };
            if (_context != null)
            {
                _context.Post(run, null);
            }
            else
            {
                run(null);
            }
        }

        void Close()
        {
            _closed = true;
            _outbox.Complete();
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var answer))
                {
                    answer.TrySetException(new IOException("The hub connection has ended."));
                }
            }
            _call.Dispose();
        }
    }
}
