using System.Threading.Tasks;
using MagicOnion;

namespace GiiShared.Location
{
    /// <summary>The location hub: one room of players, their locations, items, sky, fire and chat.</summary>
    public interface ILocationHub : IStreamingHub<ILocationHub, ILocationHubReceiver>
    {
        Task<JoinResult> JoinAsync(string roomName, string playerId);
        Task LeaveAsync();
        Task UpdateLocationAsync(Location location);
        Task StokeAsync(float flameSize);
        Task SkyStateAsync(int state);
        Task ItemLocationAsync(ItemLocation itemLocation);
        Task FaceAngleAsync(FaceAngle angle);
        Task SendMessageAsync(string message);
    }

    /// <summary>What the hub sends to the clients of a room.</summary>
    public interface ILocationHubReceiver
    {
        void OnPlayerJoined(Location location);
        void OnPlayerLeft(string playerId);
        void OnUpdateLocation(Location location);
        void OnStoke(float flameSize);
        void OnSkyState(int state);
        void OnItemLocation(ItemLocation itemLocation);
        void OnFaceAngle(FaceAngle angle);
        void OnRecieveMessage(string playerId, string message);
    }
}
