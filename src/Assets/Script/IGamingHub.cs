/*
 * Declares the calls a client makes on the server hub: joining a named room and receiving the
 * players already there, leaving, and publishing a pose as seven floats.
 */
using System.Threading.Tasks;
using MagicOnion;
using MessagePack;

namespace Assets.Script
{
    /// <summary>Server-client definition</summary>
    public interface IGamingHub : IStreamingHub<IGamingHub, IGamingHubReceiver>
    {
        // return type shoud be 'Task' or 'Task<T>'.
        Task<Player[]> JoinAsync(string roomName, string userName);
        Task LeaveAsync();

        Task MoveAsync(float positionX, float positionY, float positionZ, float rotationX, float rotationY, float rotationZ, float rotationW);
    }
}
