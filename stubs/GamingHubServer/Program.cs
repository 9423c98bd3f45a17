// Stand-in for the game's MagicOnion server, which the first commit does not hold: serves
// IGamingHub on 127.0.0.1 with rooms of players, and broadcasts joins, moves and leaves to the room.
// Start: dotnet run --project stubs/GamingHubServer -- PORT
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assets.Script;
using Grpc.Core;
using MagicOnion;

namespace GamingHubServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = Start(args.Length > 0 ? int.Parse(args[0]) : 5000);
            Console.WriteLine($"Gaming hub stand-in listening on 127.0.0.1:{server.Ports.First().BoundPort}; Ctrl+C stops it");
            server.ShutdownTask.Wait();
        }

        /// <summary>Starts a server with rooms of its own; port 0 takes a free one.</summary>
        public static Server Start(int port)
        {
            var rooms = new Dictionary<string, List<GamingHub>>();
            var server = new Server
            {
                Services = { ServerServiceDefinition.CreateBuilder().AddMethod(HubStream.MethodFor(typeof(IGamingHub)), (requests, responses, context) => Serve(rooms, requests, responses, context)).Build() },
                Ports = { new ServerPort("127.0.0.1", port, ServerCredentials.Insecure) }
            };
            server.Start();
            return server;
        }

        /// <summary>Answers one connection's hub calls in order; its end leaves the room.</summary>
        private static async Task Serve(Dictionary<string, List<GamingHub>> rooms, IAsyncStreamReader<byte[]> requests, IServerStreamWriter<byte[]> responses, ServerCallContext context)
        {
            Console.WriteLine($"Connection from {context.Peer}");
            await context.WriteResponseHeadersAsync(new Metadata { { "hub", typeof(IGamingHub).Name } });
            var stream = new HubStream(responses);
            var hub = new GamingHub(rooms, HubStream.Proxy<IGamingHubReceiver>((method, args) => stream.Send(0, method.Name, HubStream.Pack(method, args))));
            try
            {
                while (await requests.MoveNext())
                {
                    var (id, name, data) = HubStream.Read(requests.Current);
                    var method = typeof(IGamingHub).GetMethod(name);
                    try
                    {
                        var task = (Task)method.Invoke(hub, HubStream.Unpack(method, data));
                        await task;
                        var type = HubStream.ResultType(method);
                        var result = type == null ? new byte[0][] : new[] { MessagePack.MessagePackSerializer.Serialize(type, task.GetType().GetProperty("Result").GetValue(task)) };
                        await stream.Send(id, null, result);
                    }
                    catch (Exception ex)
                    {
                        await stream.Send(id, ex.GetBaseException().Message, null);
                    }
                }
            }
            finally
            {
                await hub.LeaveAsync();
            }
        }
    }

    /// <summary>One connection's side of the hub.</summary>
    public class GamingHub : IGamingHub
    {
        private readonly Dictionary<string, List<GamingHub>> myRooms;
        private readonly IGamingHubReceiver myReceiver;
        private List<GamingHub> myRoom;
        private Player myPlayer;

        public GamingHub(Dictionary<string, List<GamingHub>> rooms, IGamingHubReceiver receiver)
        {
            myRooms = rooms;
            myReceiver = receiver;
        }

        public Task<Player[]> JoinAsync(string roomName, string userName)
        {
            lock (myRooms)
            {
                if (!myRooms.TryGetValue(roomName, out myRoom))
                {
                    myRoom = myRooms[roomName] = new List<GamingHub>();
                }
                myPlayer = new Player { Name = userName, RotationW = 1f };
                myRoom.Add(this);
                Console.WriteLine($"Player [{userName}] joins room [{roomName}]");
                Broadcast(receiver => receiver.OnJoin(myPlayer));
                return Task.FromResult(myRoom.Select(hub => hub.myPlayer).ToArray());
            }
        }

        public Task LeaveAsync()
        {
            lock (myRooms)
            {
                if (myRoom != null)
                {
                    Console.WriteLine($"Player [{myPlayer.Name}] leaves");
                    Broadcast(receiver => receiver.OnLeave(myPlayer));
                    myRoom.Remove(this);
                    myRoom = null;
                }
                return Task.CompletedTask;
            }
        }

        public Task MoveAsync(float positionX, float positionY, float positionZ, float rotationX, float rotationY, float rotationZ, float rotationW)
        {
            lock (myRooms)
            {
                myPlayer = new Player { Name = myPlayer.Name, PositionX = positionX, PositionY = positionY, PositionZ = positionZ, RotationX = rotationX, RotationY = rotationY, RotationZ = rotationZ, RotationW = rotationW };
                Broadcast(receiver => receiver.OnMove(myPlayer));
                return Task.CompletedTask;
            }
        }

        public Task DisposeAsync() => Task.CompletedTask;

        public Task WaitForDisconnect() => Task.CompletedTask;

        private void Broadcast(Action<IGamingHubReceiver> call)
        {
            foreach (var hub in myRoom)
            {
                call(hub.myReceiver);
            }
        }
    }
}
