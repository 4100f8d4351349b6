// Stand-in for the game's avatar server: the location hub (rooms of connected hubs) and the gRPC service carrying it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using GiiShared.Location;
using MagicOnion;
using MagicOnion.Internal;

namespace GiiServer
{
    public class Room
    {
        public readonly Dictionary<string, LocationHub> Members = new Dictionary<string, LocationHub>();
        public readonly Dictionary<string, Location> Locations = new Dictionary<string, Location>();
        public readonly Dictionary<string, ItemLocation> Items = new Dictionary<string, ItemLocation>();
    }

    /// <summary>The open rooms by name; also the lock for everything in them.</summary>
    public class Rooms : Dictionary<string, Room>
    {
    }

    /// <summary>One connection's hub. Calls before JoinAsync do nothing.</summary>
    public class LocationHub : ILocationHub
    {
        readonly Rooms _rooms;
        readonly ILocationHubReceiver _client;
        string _roomName;
        string _playerId;
        Room _room;

        public LocationHub(Rooms rooms, ILocationHubReceiver client)
        {
            _rooms = rooms;
            _client = client;
        }

        public async Task<JoinResult> JoinAsync(string roomName, string playerId)
        {
            await LeaveAsync();
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(roomName, out _room))
                {
                    _room = _rooms[roomName] = new Room();
                }
                _roomName = roomName;
                _playerId = playerId;
                foreach (var member in _room.Members.Values)
                {
                    member._client.OnPlayerJoined(new Location { PlayerId = playerId });
                }
                _room.Members[playerId] = this;
                return new JoinResult
                {
                    ExistingPlayers = _room.Locations.Where(l => l.Key != playerId).Select(l => l.Value).ToList(),
                    ExistingItems = _room.Items.Values.ToList()
                };
            }
        }

        public Task LeaveAsync()
        {
            lock (_rooms)
            {
                if (_room != null)
                {
                    _room.Members.Remove(_playerId);
                    _room.Locations.Remove(_playerId);
                    Broadcast(c => c.OnPlayerLeft(_playerId));
                    if (_room.Members.Count == 0)
                    {
                        _rooms.Remove(_roomName);
                    }
                    _room = null;
                }
            }
            return Task.CompletedTask;
        }

        public Task UpdateLocationAsync(Location location)
        {
            return InRoom(room =>
            {
                room.Locations[_playerId] = location;
                Broadcast(c => c.OnUpdateLocation(location));
            });
        }

        public Task StokeAsync(float flameSize)
        {
            return InRoom(room => Broadcast(c => c.OnStoke(flameSize)));
        }

        public Task SkyStateAsync(int state)
        {
            return InRoom(room => Broadcast(c => c.OnSkyState(state)));
        }

        public Task ItemLocationAsync(ItemLocation itemLocation)
        {
            return InRoom(room =>
            {
                room.Items[itemLocation.Name] = itemLocation;
                Broadcast(c => c.OnItemLocation(itemLocation));
            });
        }

        public Task FaceAngleAsync(FaceAngle angle)
        {
            return InRoom(room => Broadcast(c => c.OnFaceAngle(angle)));
        }

        public Task SendMessageAsync(string message)
        {
            return InRoom(room => Broadcast(c => c.OnRecieveMessage(_playerId, message)));
        }

        Task InRoom(Action<Room> action)
        {
            lock (_rooms)
            {
                if (_room != null)
                {
                    action(_room);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>To every member of the room (under the lock, so every member gets the room's messages in one order).</summary>
        void Broadcast(Action<ILocationHubReceiver> send)
        {
            foreach (var member in _room.Members.Values)
            {
                send(member._client);
            }
        }
    }

    /// <summary>The hub's duplex gRPC method (Connect must be virtual for the binder): reads calls, answers each, leaves the room when the stream ends.</summary>
    [BindServiceMethod(typeof(LocationHubService), nameof(Bind))]
    public class LocationHubService
    {
        readonly Rooms _rooms;
        readonly CancellationToken _stopping;

        public LocationHubService(Rooms rooms, IHostApplicationLifetime lifetime)
        {
            _rooms = rooms;
            _stopping = lifetime.ApplicationStopping;
        }

        public static void Bind(ServiceBinderBase binder, LocationHubService service)
        {
            binder.AddMethod(HubWire.MethodFor(typeof(ILocationHub)), (DuplexStreamingServerMethod<byte[], byte[]>)null);
        }

        public virtual async Task Connect(IAsyncStreamReader<byte[]> requests, IServerStreamWriter<byte[]> responses, ServerCallContext context)
        {
            var outbox = new HubOutbox();
            var hub = new LocationHub(_rooms, HubProxy.Create<ILocationHubReceiver>((method, args) =>
            {
                outbox.Send(HubWire.Message(0, method, args));
                return null;
            }));
            await context.WriteResponseHeadersAsync(new Metadata());
            var pump = outbox.PumpAsync(responses);
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _stopping);
            try
            {
                while (await requests.MoveNext(ended.Token))
                {
                    outbox.Send(await HubWire.AnswerAsync(hub, typeof(ILocationHub), HubWire.Read(requests.Current)));
                }
            }
            catch (Exception)
            {
                // The client went away without closing its stream, or the server is stopping.
            }
            await hub.LeaveAsync();
            outbox.Complete();
            try
            {
                await pump;
            }
            catch (Exception)
            {
            }
        }
    }
}
