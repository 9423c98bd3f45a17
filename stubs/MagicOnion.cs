// Stand-in for the MagicOnion client, which no registry serves: a small streaming hub over one
// Grpc.Core duplex call per connection, with MessagePack messages. HubStream is the one message
// form, shared with the game server stand-in in GamingHubServer/.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using MessagePack;

namespace MagicOnion
{
    public interface IStreamingHub<TSelf, TReceiver>
    {
        Task DisposeAsync();

        Task WaitForDisconnect();
    }

    /// <summary>
    /// One end of a hub connection. A message is (id, name, data): a call has its id, the method
    /// name and the arguments; its answer has the same id, no name (or the error) and the result;
    /// a receiver call has id 0.
    /// </summary>
    public class HubStream
    {
        private static readonly Marshaller<byte[]> ourBytes = Marshallers.Create(bytes => bytes, bytes => bytes);
        private readonly IAsyncStreamWriter<byte[]> myWriter;
        private readonly SemaphoreSlim myGate = new SemaphoreSlim(1);

        public HubStream(IAsyncStreamWriter<byte[]> writer)
        {
            myWriter = writer;
        }

        public static Method<byte[], byte[]> MethodFor(Type hub)
        {
            return new Method<byte[], byte[]>(MethodType.DuplexStreaming, hub.Name, "Connect", ourBytes, ourBytes);
        }

        /// <summary>Writes one message after those before it.</summary>
        public async Task Send(int id, string name, byte[][] data)
        {
            await myGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await myWriter.WriteAsync(MessagePackSerializer.Serialize((id, name, data))).ConfigureAwait(false);
            }
            finally
            {
                myGate.Release();
            }
        }

        public static (int Id, string Name, byte[][] Data) Read(byte[] message)
        {
            return MessagePackSerializer.Deserialize<(int, string, byte[][])>(message);
        }

        public static byte[][] Pack(MethodInfo method, object[] args)
        {
            return method.GetParameters().Select((parameter, i) => MessagePackSerializer.Serialize(parameter.ParameterType, args[i])).ToArray();
        }

        public static object[] Unpack(MethodInfo method, byte[][] data)
        {
            return method.GetParameters().Select((parameter, i) => MessagePackSerializer.Deserialize(parameter.ParameterType, data[i])).ToArray();
        }

        /// <summary>T of a method returning Task&lt;T&gt;, else null.</summary>
        public static Type ResultType(MethodInfo method)
        {
            return method.ReturnType.IsGenericType ? method.ReturnType.GetGenericArguments()[0] : null;
        }

        /// <summary>An object of interface T whose every call goes to handler.</summary>
        public static T Proxy<T>(Func<MethodInfo, object[], object> handler)
        {
            var proxy = DispatchProxy.Create<T, HubProxy>();
            (proxy as HubProxy).Handler = handler;
            return proxy;
        }

        public class HubProxy : DispatchProxy
        {
            public Func<MethodInfo, object[], object> Handler;

            protected override object Invoke(MethodInfo method, object[] args) => Handler(method, args);
        }
    }
}

namespace MagicOnion.Client
{
    public static class StreamingHubClient
    {
        /// <summary>
        /// Waits for the server's headers, so it fails when no server answers; receiver calls run
        /// through the caller's SynchronizationContext.
        /// </summary>
        public static async Task<THub> ConnectAsync<THub, TReceiver>(Channel channel, TReceiver receiver)
        {
            var context = SynchronizationContext.Current;
            var call = channel.CreateCallInvoker().AsyncDuplexStreamingCall(HubStream.MethodFor(typeof(THub)), null, new CallOptions());
            // A call that ends unanswered completes its headers empty, and then has its status.
            if ((await call.ResponseHeadersAsync.ConfigureAwait(false)).Count == 0)
            {
                throw new RpcException(call.GetStatus());
            }
            var stream = new HubStream(call.RequestStream);
            var pending = new ConcurrentDictionary<int, TaskCompletionSource<byte[][]>>();
            int lastId = 0;

            var reading = Task.Run(async () =>
            {
                try
                {
                    while (await call.ResponseStream.MoveNext(CancellationToken.None))
                    {
                        var (id, name, data) = HubStream.Read(call.ResponseStream.Current);
                        if (id == 0)
                        {
                            var method = typeof(TReceiver).GetMethod(name);
                            var args = HubStream.Unpack(method, data);
                            (context ?? new SynchronizationContext()).Post(_ => method.Invoke(receiver, args), null);
                        }
                        else if (pending.TryRemove(id, out var answer))
                        {
                            if (name == null)
                            {
                                answer.SetResult(data);
                            }
                            else
                            {
                                answer.SetException(new RpcException(new Status(StatusCode.Internal, name)));
                            }
                        }
                    }
                }
                finally
                {
                    foreach (var answer in pending.Values)
                    {
                        answer.TrySetException(new RpcException(new Status(StatusCode.Unavailable, "hub disconnected")));
                    }
                }
            });

            return HubStream.Proxy<THub>((method, args) =>
            {
                if (method.Name == "DisposeAsync")
                {
                    call.Dispose();
                    return Task.CompletedTask;
                }
                if (method.Name == "WaitForDisconnect")
                {
                    return reading;
                }
                int id = Interlocked.Increment(ref lastId);
                var answer = new TaskCompletionSource<byte[][]>(TaskCreationOptions.RunContinuationsAsynchronously);
                pending[id] = answer;
                stream.Send(id, method.Name, HubStream.Pack(method, args)).ContinueWith(
                    sent => answer.TrySetException(sent.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
                var type = HubStream.ResultType(method);
                return type == null ? answer.Task : typeof(StreamingHubClient).GetMethod(nameof(Result), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type).Invoke(null, new object[] { answer.Task });
            });
        }

        private static async Task<T> Result<T>(Task<byte[][]> answer)
        {
            return MessagePackSerializer.Deserialize<T>((await answer.ConfigureAwait(false))[0]);
        }
    }
}
