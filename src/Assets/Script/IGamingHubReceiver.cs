/*
 * Declares the callbacks the server invokes on each client when a player joins, leaves or moves,
 * each one carrying that player's name and pose.
 */
using MagicOnion;
using MessagePack;

namespace Assets.Script
{
    /// <summary>Server-client definition</summary>
    public interface IGamingHubReceiver
    {
        void OnJoin(Player player);
        void OnLeave(Player player);
        void OnMove(Player player);
    }
}
