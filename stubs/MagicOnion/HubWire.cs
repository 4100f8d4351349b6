// Stand-in for MagicOnion's hub wire format, shared by the client stand-in and the server stand-in:
// one gRPC duplex call per hub; each frame is a MessagePack HubMessage.
using System;
using System.Reflection;
using System.Threading.Channels;
using System.Threading.Tasks;
using Grpc.Core;
using MessagePack;

namespace MagicOnion.Internal
{
    /// <summary>A call (Id > 0), its answer (same Id), or a broadcast (Id 0). Body holds one MessagePack blob per argument, or the result.</summary>
    [MessagePackObject]
    public class HubMessage
    {
        [Key(0)] public int Id;
        [Key(1)] public string Method;
        [Key(2)] public byte[][] Body;
        [Key(3)] public string Error;
    }

    public static class HubWire
    {
        static readonly Marshaller<byte[]> _bytes = Marshallers.Create(b => b, b => b);

        /// <summary>The duplex method of a hub interface: service = interface name, method "Connect".</summary>
        public static Method<byte[], byte[]> MethodFor(Type hub)
        {
            return new Method<byte[], byte[]>(MethodType.DuplexStreaming, hub.Name, "Connect", _bytes, _bytes);
        }

        public static HubMessage Read(byte[] frame)
        {
            return MessagePackSerializer.Deserialize<HubMessage>(frame);
        }

        public static HubMessage Message(int id, MethodInfo method, object[] args)
        {
            var parameters = method.GetParameters();
            var body = new byte[parameters.Length][];
            for (int i = 0; i < body.Length; i++)
            {
                body[i] = MessagePackSerializer.Serialize(parameters[i].ParameterType, args[i]);
            }
            return new HubMessage { Id = id, Method = method.Name, Body = body };
        }

        /// <summary>Calls the message's method of iface on target with the decoded arguments; returns what it returns.</summary>
        public static object Call(object target, Type iface, HubMessage message, out MethodInfo method)
        {
            method = iface.GetMethod(message.Method) ?? throw new MissingMethodException(iface.Name, message.Method);
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = MessagePackSerializer.Deserialize(parameters[i].ParameterType, message.Body[i]);
            }
            return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        /// <summary>Runs a call on the hub implementation and builds its answer (the result, or the error).</summary>
        public static async Task<HubMessage> AnswerAsync(object hub, Type iface, HubMessage request)
        {
            var answer = new HubMessage { Id = request.Id, Body = Array.Empty<byte[]>() };
            try
            {
                var task = (Task)Call(hub, iface, request, out var method);
                await task;
                if (method.ReturnType.IsGenericType)
                {
                    var type = method.ReturnType.GetGenericArguments()[0];
                    answer.Body = new[] { MessagePackSerializer.Serialize(type, method.ReturnType.GetProperty("Result").GetValue(task)) };
                }
            }
            catch (Exception ex)
            {
                answer.Error = ex.Message;
            }
            return answer;
        }
    }

    /// <summary>Queues outgoing messages so one writer writes them to the stream in order.</summary>
    public class HubOutbox
    {
        readonly Channel<HubMessage> _queue = Channel.CreateUnbounded<HubMessage>(new UnboundedChannelOptions { SingleReader = true });

        public void Send(HubMessage message)
        {
            _queue.Writer.TryWrite(message);
        }

        public void Complete()
        {
            _queue.Writer.TryComplete();
        }

        /// <summary>Writes until Complete has been called and the queue is empty.</summary>
        public async Task PumpAsync(IAsyncStreamWriter<byte[]> stream)
        {
            await foreach (var message in _queue.Reader.ReadAllAsync())
            {
                await stream.WriteAsync(MessagePackSerializer.Serialize(message));
            }
        }
    }

    /// <summary>Implements an interface by handing every call to a delegate.</summary>
    public class HubProxy : DispatchProxy
    {
        Func<MethodInfo, object[], object> _handler;

        public static T Create<T>(Func<MethodInfo, object[], object> handler)
        {
            var proxy = DispatchProxy.Create<T, HubProxy>();
            ((HubProxy)(object)proxy)._handler = handler;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            return _handler(targetMethod, args);
        }
    }
}
