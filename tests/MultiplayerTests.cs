using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Assets.Script;
using Grpc.Core;
using MagicOnion.Client;
using MoreMountains.TopDownEngine;
using UnityEngine;
using Xunit;

/// <summary>J9 against the game server stand-in on a free loopback port.</summary>
public class MultiplayerTests
{
    public MultiplayerTests()
    {
        Engine.Reset();
    }

    private class Recorder : IGamingHubReceiver
    {
        public readonly ConcurrentQueue<(string Call, Player Player)> Calls = new ConcurrentQueue<(string, Player)>();

        public void OnJoin(Player player) => Calls.Enqueue(("join", player));

        public void OnLeave(Player player) => Calls.Enqueue(("leave", player));

        public void OnMove(Player player) => Calls.Enqueue(("move", player));
    }

    private static GamingHubClient AddClient(int port)
    {
        var client = JobTests.Add<GamingHubClient>("GamingHubClient");
        client.Host = "127.0.0.1";
        client.Port = port;
        return client;
    }

    private static void DestroyClient(GamingHubClient client)
    {
        Object.Destroy(client.gameObject);
        Engine.Step(0.05f);
        Assert.True(Engine.RunUntil(() => !Engine.Busy, 10.0));
    }

    [Fact]
    public async Task GamingHubClient_mirrors_another_player_and_reports_its_own_pose()
    {
        var server = GamingHubServer.Program.Start(0);
        int port = server.Ports.First().BoundPort;
        var recorder = new Recorder();
        var other = await StreamingHubClient.ConnectAsync<IGamingHub, IGamingHubReceiver>(new Channel("127.0.0.1", port, ChannelCredentials.Insecure), recorder);
        await other.JoinAsync("A", "other");
        await other.MoveAsync(1f, 2f, 3f, 0f, 0f, 0f, 1f);

        var player = JobTests.Add<Character>("Player");
        JobTests.Add<LevelManager>("LevelManager").Players.Add(player);
        var pose = new GameObject("t-pose").transform;
        pose.SetParent(player.transform);
        pose.rotation = new Quaternion(0f, 1f, 0f, 0f);
        var client = AddClient(port);
        Assert.True(Engine.RunUntil(() => Engine.Log.Contains("... connected"), 10.0));
        Engine.Step(0.05f, KeyCode.M);
        Assert.True(Engine.RunUntil(() => Engine.Log.Contains("... joined"), 10.0));
        var cylinder = GameObject.Find("other");
        Assert.Equal(new Vector3(1f, 2f, 3f), cylinder.transform.position);

        await other.MoveAsync(4f, 5f, 6f, 0f, 0f, 0f, 1f);
        Assert.True(Engine.RunUntil(() => cylinder.transform.position.Equals(new Vector3(4f, 5f, 6f)), 10.0));
        player.transform.position = new Vector3(7f, 8f, 9f);
        Assert.True(Engine.RunUntil(() => recorder.Calls.Any(call => call.Call == "move" && call.Player.PositionZ == 9f && call.Player.RotationY == 1f), 10.0));

        Engine.Step(0.05f, KeyCode.M);
        Assert.True(Engine.RunUntil(() => Engine.Log.Contains("... leaved"), 10.0));
        Assert.Null(GameObject.Find("other"));
        Assert.True(Engine.RunUntil(() => recorder.Calls.Any(call => call.Call == "leave" && call.Player.Name != "other"), 10.0));

        DestroyClient(client);
        await other.DisposeAsync();
        await server.ShutdownAsync();
    }

    [Fact]
    public void GamingHubClient_without_a_hub_is_unable_to_join()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var client = AddClient(port);
        Assert.True(Engine.RunUntil(() => Engine.Log.Any(line => line.StartsWith("RpcException")), 10.0));
        Engine.Step(0.05f, KeyCode.M);
        Assert.Equal("... unable to join!", Engine.Log.Last());
        DestroyClient(client);
    }
}
