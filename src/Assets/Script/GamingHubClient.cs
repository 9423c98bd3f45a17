/*
 * A Unity component that connects to a MagicOnion streaming hub, lets the player join or leave a
 * room with the M key, and mirrors other players as cylinders. Start opens the gRPC channel and
 * the hub connection. Update then runs a small state machine that calls Join or Leave and, while
 * connected, sends the local player's position and rotation at most about once per 50 ms. Server
 * callbacks create, move and destroy entries in a name-keyed dictionary of remote objects, which
 * Leave also clears. OnDestroy leaves if joined, then disposes the hub client and shuts down the
 * channel, in that order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using MagicOnion.Client;
using UnityEngine;
using MoreMountains.TopDownEngine;

namespace Assets.Script
{
    public class GamingHubClient : MonoBehaviour, IGamingHubReceiver
    {
        /// <summary>
        /// Per-process identity made of the first 8 characters of a new GUID. Because it is static,
        /// every instance of this component shares it, and OnJoin and OnMove compare against it to
        /// skip our own broadcasts.
        /// </summary>
        private static readonly string ourPlayerName = System.Guid.NewGuid().ToString().Substring(0, 8);
        private static readonly System.TimeSpan ourReportInterval = System.TimeSpan.FromMilliseconds(50);
        private Channel myChannel;
        private IGamingHub myClient;

        /// <summary>
        /// Only players in this dictionary are ever moved or destroyed, so callbacks for unknown
        /// names are ignored.
        /// </summary>
        private readonly Dictionary<string, GameObject> myRemotePlayers = new Dictionary<string, GameObject>();

        private enum ConnectionState
        {
            Disconnected, Connecting, Connected, Disconnecting
        }

        /// <summary>
        /// The Connecting and Disconnecting states have no case in Update, so frames that run while
        /// a Join or Leave is still awaiting do nothing.
        /// </summary>
        private ConnectionState myConnectionState = ConnectionState.Disconnected;

        private GameObject myLocalPlayer;
        private GameObject myLocalPose;

        private System.DateTime myLastReport;
        /// <summary>
        /// Unity does not await the Task returned by Update, so a send can still be pending on the
        /// next frame; this flag stops sends from overlapping.
        /// </summary>
        private bool myIsReporting;

        public string Room = "A";
        public string Host = "203.0.113.10";
        public int Port = 5000;

        async void Start()
        {
            Debug.Log($"Connecting gaming hub at [{Host}:{Port}]...");
            myLastReport = System.DateTime.Now;

            // A failed connection is only logged, and myClient stays null, so a later Join returns
            // false.
            try
            {
                myChannel = new Channel(Host, Port, ChannelCredentials.Insecure);
                // Passing this as the receiver routes server callbacks to the explicit interface
                // methods below.
                myClient = await StreamingHubClient.ConnectAsync<IGamingHub, IGamingHubReceiver>(myChannel, this);
                Debug.Log("... connected");
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        async Task OnDestroy()
        {
            Debug.Log("Destroy gaming hub");
            if (myClient != null)
            {
                // LeaveAsync is sent only when joined, but the client and channel are released in
                // every case.
                if (myConnectionState == ConnectionState.Connected)
                {
                    await Leave();
                }
                await myClient.DisposeAsync();
                myClient = null;
            }

            if (myChannel != null)
            {
                await myChannel.ShutdownAsync();
                myChannel = null;
            }
        }

        void Awake()
        {
            Debug.Log("Awake - I am player [" + ourPlayerName + "]");
        }

        async public Task Update()
        {
            switch (myConnectionState)
            {
                case ConnectionState.Disconnected:
                    if (Input.GetKeyUp(KeyCode.M))
                    {
                        Debug.Log("Joining...");
                        myConnectionState = ConnectionState.Connecting;

                        // Join returns false when no client exists, and the state falls back to
                        // Disconnected so M can be pressed again.
                        if (await Join())
                        {
                            Debug.Log("... joined");
                            myConnectionState = ConnectionState.Connected;
                        }
                        else
                        {
                            Debug.LogWarning("... unable to join!");
                            myConnectionState = ConnectionState.Disconnected;
                        }
                    }
                    break;

                case ConnectionState.Connected:
                    if (Input.GetKeyUp(KeyCode.M))
                    {
                        Debug.Log("Leaving...");
                        myConnectionState = ConnectionState.Disconnecting;

                        if (await Leave())
                        {
                            Debug.Log("... leaved");
                            myConnectionState = ConnectionState.Disconnected;
                        }
                        else
                        {
                            Debug.LogWarning("... unable to leave!");
                            // Both outcomes end in Disconnected, because Leave has already
                            // destroyed the remote objects before calling the server.
                            myConnectionState = ConnectionState.Disconnected;
                        }
                    }
                    else
                    {
                        await ReportLocalLocation();
                    }
                    break;
            }
        }

        void IGamingHubReceiver.OnJoin(Player player)
        {
            // The server's broadcasts include our own player, which must not get a cylinder.
            if (player.Name != ourPlayerName)
            {
                Debug.Log("Player [" + player.Name + "] is joining");
                var gameObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                gameObject.name = player.Name;
                var position = new Vector3(player.PositionX, player.PositionY, player.PositionZ);
                var rotation = new Quaternion(player.RotationX, player.RotationY, player.RotationZ, player.RotationW);
                gameObject.transform.SetPositionAndRotation(position, rotation);
                // Indexer assignment replaces any existing entry for the same name without
                // destroying the object it held.
                myRemotePlayers[player.Name] = gameObject;
            }
        }

        void IGamingHubReceiver.OnLeave(Player player)
        {
            Debug.Log("Player [" + player.Name + "] is leaving");
            if (myRemotePlayers.TryGetValue(player.Name, out GameObject gameObject))
            {
                Destroy(gameObject);
                myRemotePlayers.Remove(player.Name);
            }
        }

        void IGamingHubReceiver.OnMove(Player player)
        {
            if (player.Name != ourPlayerName)
            {
                Debug.Log("Player [" + player.Name + "] is moving");
                // Moves for names that were never joined are dropped.
                if (myRemotePlayers.TryGetValue(player.Name, out GameObject gameObject))
                {
                    var position = new Vector3(player.PositionX, player.PositionY, player.PositionZ);
                    var rotation = new Quaternion(player.RotationX, player.RotationY, player.RotationZ, player.RotationW);
                    gameObject.transform.SetPositionAndRotation(position, rotation);
                }
            }
        }

        private async Task<bool> Join()
        {
            bool result = false;
            if (myClient != null)
            {
                try
                {
                    // The returned array lists the players already in the room; replaying each
                    // through OnJoin creates their cylinders, and that filter skips our own name.
                    var players = await myClient.JoinAsync(Room, ourPlayerName);
                    foreach (var player in players)
                    {
                        (this as IGamingHubReceiver).OnJoin(player);
                    }

                    result = true;
                }
                catch (System.Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
            return result;
        }

        public async Task<bool> Leave()
        {
            bool result = false;
            try
            {
                // Remote objects are cleared before the server call, so the scene is emptied even
                // if LeaveAsync throws.
                foreach (var gameObject in myRemotePlayers.Values)
                {
                    Destroy(gameObject);
                }
                myRemotePlayers.Clear();
                await myClient.LeaveAsync();
                result = true;
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
            }
            return result;
        }

        private async Task ReportLocalLocation()
        {
            // The lookup is retried on each call until a local player is found.
            if (myLocalPlayer == null)
            {
                FindLocalPlayer();
                if (myLocalPlayer != null)
                {
                    Debug.Log("Found local player");
                }
            }

            if (myLocalPlayer != null && myLocalPose != null)
            {
                // The interval counts from the end of the previous send. For example, if the last
                // send finished at t=0, a frame at t=40 ms is skipped and a frame at t=60 ms
                // sends.
                if (!myIsReporting && ((System.DateTime.Now - myLastReport) > ourReportInterval))
                {
                    myIsReporting = true;
                    try
                    {
                        await MoveAsync(myLocalPlayer.transform.position, myLocalPose.transform.rotation);
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                    // The timestamp is also set after a failure, so a failed send waits the full
                    // interval before the next try.
                    myLastReport = System.DateTime.Now;
                    myIsReporting = false;
                }
            }
        }

        #region client APIs

        public Task MoveAsync(Vector3 position, Quaternion rotation)
        {
            Debug.Log($"Report rotation [{rotation.x}, {rotation.y}, {rotation.z}, {rotation.w}]");
            // Seven floats go out in x, y, z and then x, y, z, w order, which is the order OnJoin
            // and OnMove use to rebuild the Vector3 and Quaternion.
            return myClient.MoveAsync(position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w);
        }

        public Task WaitForDisconnect()
        {
            return myClient.WaitForDisconnect();
        }
        #endregion

        #region game specific APIs

        /// <summary>
        /// Takes the first player known to the scene's LevelManager and its child named "t-pose";
        /// the position is read from the player and the rotation from that child.
        /// </summary>
        private void FindLocalPlayer()
        {
            var levelManager = GameObject.FindObjectOfType<LevelManager>();
            myLocalPlayer = levelManager.Players[0].gameObject;
            if (myLocalPlayer != null)
            {
                myLocalPose = myLocalPlayer.transform.Find("t-pose").gameObject;
            }
        }
        #endregion
    }
}
