/*
 * Runs GamingHubClient over loopback. In the first test it talks to a real MagicOnion server, and
 * a second hub client joined as "other" records every receiver callback it gets. In the second
 * test the port has no listener, and the client's private hub field is then replaced by a scripted
 * proxy. Pressing M for one frame toggles between joining and leaving. Engine.RunUntil keeps
 * stepping frames until its condition holds, giving up after 10.0 time units.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Assets.Script;
using Grpc.Core;
using MagicOnion;
using MagicOnion.Client;
using MoreMountains.TopDownEngine;
using UnityEngine;
using Xunit;

/// <summary>The multiplayer client on loopback, with the game server stand-in and with no hub.</summary>
public class MultiplayerTests
{
    public MultiplayerTests()
    {
        Engine.Reset();
    }

    /// <summary>
    /// Host and Port are set right after the component is added, before any frame is stepped.
    /// </summary>
    private static GamingHubClient AddClient(int port)
    {
        var client = JobTests.Add<GamingHubClient>("GamingHubClient");
        client.Host = "127.0.0.1";
        client.Port = port;
        return client;
    }

    /// <summary>
    /// Steps a frame so the destroy takes effect, then waits until Engine no longer reports busy
    /// before the test ends.
    /// </summary>
    private static void DestroyClient(GamingHubClient client)
    {
        Object.Destroy(client.gameObject);
        Engine.Step(0.05f);
        Assert.True(Engine.RunUntil(() => !Engine.Busy, 10.0));
    }

    [Fact]
    public async Task GamingHubClient_mirrors_another_player_and_reports_its_own_pose()
    {
        // Port 0 lets the OS pick a free port, and BoundPort reads it back.
        var server = GamingHubServer.Program.Start(0);
        int port = server.Ports.First().BoundPort;
        var calls = new ConcurrentQueue<(string Call, Player Player)>();
        // Every callback is queued as its method name plus its first argument cast to Player; the
        // proxy returns null.
        var receiver = HubStream.Proxy<IGamingHubReceiver>((method, args) => { calls.Enqueue((method.Name, (Player)args[0])); return null; });
        var other = await StreamingHubClient.ConnectAsync<IGamingHub, IGamingHubReceiver>(new Channel("127.0.0.1", port, ChannelCredentials.Insecure), receiver);
        await other.JoinAsync("A", "other");
        // The other player is already in room "A" at (1, 2, 3) before the client joins, so the
        // client must show existing players when it joins.
        await other.MoveAsync(1f, 2f, 3f, 0f, 0f, 0f, 1f);

        var player = JobTests.Add<Character>("Player");
        JobTests.Add<LevelManager>("LevelManager").Players.Add(player);
        var pose = new GameObject("t-pose").transform;
        pose.SetParent(player.transform);
        // The later OnMove check expects RotationY == 1, which matches this child's rotation,
        // while PositionZ == 9 comes from the player's own transform.
        pose.rotation = new Quaternion(0f, 1f, 0f, 0f);
        var client = AddClient(port);
        Assert.True(Engine.RunUntil(() => Engine.Log.Contains("... connected"), 10.0));
        Engine.Step(0.05f, KeyCode.M);
        Assert.True(Engine.RunUntil(() => Engine.Log.Contains("... joined"), 10.0));
        // The mirrored player appears as a GameObject named after that player.
        var cylinder = GameObject.Find("other");
        Assert.Equal(new Vector3(1f, 2f, 3f), cylinder.transform.position);

        await other.MoveAsync(4f, 5f, 6f, 0f, 0f, 0f, 1f);
        Assert.True(Engine.RunUntil(() => cylinder.transform.position.Equals(new Vector3(4f, 5f, 6f)), 10.0));
        player.transform.position = new Vector3(7f, 8f, 9f);
        Assert.True(Engine.RunUntil(() => calls.Any(call => call.Call == "OnMove" && call.Player.PositionZ == 9f && call.Player.RotationY == 1f), 10.0));

        // Leaving removes the mirror, and the other client receives OnLeave for a player not named
        // "other".
        Engine.Step(0.05f, KeyCode.M);
        Assert.True(Engine.RunUntil(() => Engine.Log.Contains("... leaved"), 10.0));
        Assert.Null(GameObject.Find("other"));
        Assert.True(Engine.RunUntil(() => calls.Any(call => call.Call == "OnLeave" && call.Player.Name != "other"), 10.0));

        DestroyClient(client);
        await other.DisposeAsync();
        await server.ShutdownAsync();
    }

    [Fact]
    public void GamingHubClient_without_a_hub_is_unable_to_join_and_after_a_failed_report_reports_on()
    {
        var player = JobTests.Add<Character>("Player");
        JobTests.Add<LevelManager>("LevelManager").Players.Add(player);
        new GameObject("t-pose").transform.SetParent(player.transform);
        // Nothing listens on port 1, so the connection fails and an RpcException line is logged.
        var client = AddClient(1);
        Assert.True(Engine.RunUntil(() => Engine.Log.Any(line => line.StartsWith("RpcException")), 10.0));
        Engine.Step(0.05f, KeyCode.M);
        Assert.Equal("... unable to join!", Engine.Log.Last());

        int moves = 0;
        // In the proxy, JoinAsync returns no players, the first MoveAsync fails with a cancelled
        // RpcException, and later moves succeed.
        typeof(GamingHubClient).GetField("myClient", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, HubStream.Proxy<IGamingHub>((method, args) =>
            method.Name == "JoinAsync" ? Task.FromResult(new Player[0]) : method.Name == "MoveAsync" && ++moves == 1 ? Task.FromException(new RpcException(Status.DefaultCancelled)) : Task.CompletedTask));
        Engine.Step(0.05f, KeyCode.M);
        // A second MoveAsync shows reporting goes on after a failure, and the failure's Cancelled
        // status is logged.
        Assert.True(Engine.RunUntil(() => moves > 1, 10.0));
        Assert.Contains(Engine.Log, line => line.Contains("Cancelled"));
        DestroyClient(client);
    }
}
