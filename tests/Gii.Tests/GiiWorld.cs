/*
 * Test harness that runs the Gii client and the avatar server in one process. ServerFixture starts
 * the server once on a free port and shares it with every test in the "server" collection. World
 * rebuilds the client scene for each test, drives it with text commands and steps frames until a
 * condition holds. Peer is a separate hub client over gRPC that records each server callback as a
 * short text line for tests to check. Parallel runs are turned off because World resets static
 * state that all tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cysharp.Net.Http;
using GiiServer;
using GiiShared.Location;
using GiiSystem;
using Grpc.Net.Client;
using MagicOnion.Client;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The server stand-in on a free port of this machine, for every test.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public WebApplication App;
    public string Url;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so test runs don't clash with a fixed
        // one.
        App = AvatarServer.Build(new[] { "--urls", "https://127.0.0.1:0" });
        await App.StartAsync();
        // Read only after StartAsync, so the address carries the port the server actually bound.
        Url = App.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
    }
}

/// <summary>
/// Tests marked with this collection name share the one ServerFixture instance instead of each
/// starting a server.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>One client as the start builds it: the scene, its frame loop and the typed commands.</summary>
public sealed class World : IDisposable
{
    public readonly GiiUIController Controller;
    public readonly GiiCommands Commands;
    public readonly string Url;

    public World(ServerFixture server)
    {
        // Clears the frame loop, the manager singleton's private field and the save location, so
        // no test sees the previous test's callbacks, connection or stored data.
        PlayerLoop.Reset();
        typeof(GiiAvatarsManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        Application.persistentDataPath = Directory.CreateTempSubdirectory("gii").FullName;
        Url = server.Url;
        Controller = GiiScene.Build();
        // The callback steps the loop by one frame of 1/60 s.
        Commands = new GiiCommands(Controller, () => PlayerLoop.Frame(1f / 60f));
    }

    public static GiiAvatarsManager Manager => GiiAvatarsManager.getInstance();

    public void Run(params string[] lines)
    {
        foreach (var line in lines)
        {
            Commands.Run(line);
        }
    }

    public void Until(Func<bool> condition, float seconds = 15f)
    {
        // Fails the test with "timed out" if the condition is still false when the time limit runs
        // out.
        Assert.True(PlayerLoop.RunUntil(condition, seconds), "timed out");
    }

    public void Frames(int count)
    {
        // The predicate counts down once per check and becomes true when count drops below zero:
        // with 2 it gives false, false, then true. The result is ignored.
        PlayerLoop.RunUntil(() => --count < 0, 30f);
    }

    public bool Shown(string screen)
    {
        // A screen counts as shown only while its root element's display is Flex.
        return Root(screen).style.display == DisplayStyle.Flex;
    }

    public VisualElement Root(string screen)
    {
        return Controller.GetZalvinorUI(screen).GetComponent<UIDocument>().rootVisualElement;
    }

    public static string[] Chunks()
    {
        // Sorted by name, so the result doesn't depend on the order the objects are found in.
        return UnityEngine.Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None).Select(c => c.name).OrderBy(n => n).ToArray();
    }

    public static bool Connected()
    {
        // Reads the manager's private connection flag by reflection.
        return (bool)typeof(GiiAvatarsManager).GetField("_isConnected", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Manager);
    }

    /// <summary>The Top screen's login: chunks and avatars loaded, Main screen shown.</summary>
    public void Login()
    {
        Run("select Server " + Url, "click GoogleLoginButton");
        Until(() => Chunks().Length == 9 && Shown("MainUI") && Root("MainUI").Q<DropdownField>("AvatarList").choices.Count == 2);
        // The last chunk's object stands a frame before its load has ended.
        Frames(2);
    }

    /// <summary>Logs in and starts in the room as NAME; returns the local avatar.</summary>
    public GameObject Join(string name, string room, string avatar = "Avatar_Bob")
    {
        Login();
        Run("select AvatarList " + avatar, "type NameField " + name, "type RoomField " + room, "click StartButton");
        // The join has finished once the hub is connected and the main camera has switched to
        // FpsCamera.
        Until(() => Connected() && Camera.main?.name == "FpsCamera");
        return Manager.GetLocalPlayer();
    }

    /// <summary>Looks at the point (as a drag would turn the view) and taps it.</summary>
    public void TapAt(Vector3 point)
    {
        Camera.main.transform.LookAt(point);
        // LookAt puts the point on the camera's forward axis; the tap then goes to that fixed
        // screen position.
        Run("tap 960 540");
    }

    public static GiiAnimController.ActionDef ActionOf(GameObject avatar)
    {
        // A fresh controller reads the current action from the avatar's Animator.
        return new GiiAnimController().GetAction(avatar.GetComponent<Animator>());
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
    }
}

/// <summary>Another player in the room: a plain hub client that records what the server sends it.</summary>
public sealed class Peer : ILocationHubReceiver, IDisposable
{
    public readonly List<string> Heard = new List<string>();
    public readonly string Id;
    public ILocationHub Hub;
    private GrpcChannel _channel;

    public Peer(string id)
    {
        Id = id;
    }

    /// <summary>Joins off the main thread, so that nothing waits on the frame loop's queue.</summary>
    public static Peer Join(string url, string room, string id, Location? at = null)
    {
        var peer = new Peer(id);
        peer._channel = GrpcChannel.ForAddress(url, new GrpcChannelOptions { HttpHandler = new YetAnotherHttpHandler() });
        // Blocking on Result inside Task.Run runs the connect on the thread pool, so it completes
        // without any frames being stepped.
        peer.Hub = Task.Run(() => StreamingHubClient.ConnectAsync<ILocationHub, ILocationHubReceiver>(peer._channel, peer)).Result;
        // Each call is awaited before the next, so the location update always reaches the server
        // after the join.
        peer.Send(hub => hub.JoinAsync(room, id));
        if (at != null)
        {
            peer.Send(hub => hub.UpdateLocationAsync(at.Value));
        }
        return peer;
    }

    public void Send(Func<ILocationHub, Task> call)
    {
        Task.Run(() => call(Hub)).Wait();
    }

    public static Location At(string id, string name, float x, float z, int action = 0)
    {
        // MoveSpeed carries the action number; OnUpdateLocation casts it back to ActionDef.
        return new Location { PlayerId = id, Name = name, Avatar = "Avatar_Alice", PositionX = x, PositionZ = z, MoveSpeed = action };
    }

    public bool Has(string heard)
    {
        // Hub callbacks arrive on other threads while the test reads the list, so both sides lock
        // it.
        lock (Heard)
        {
            return Heard.Contains(heard);
        }
    }

    private void Hear(string what)
    {
        lock (Heard)
        {
            Heard.Add(what);
        }
    }

    public void OnPlayerJoined(Location location) => Hear("joined " + location.PlayerId);
    public void OnPlayerLeft(string playerId) => Hear("left " + playerId);
    /// <summary>
    /// Records, for example, "at Ann" followed by the action's enum name.
    /// </summary>
    public void OnUpdateLocation(Location location) => Hear($"at {location.Name} {(GiiAnimController.ActionDef)location.MoveSpeed}");
    public void OnStoke(float flameSize) => Hear($"stoke {flameSize:0.0}");
    public void OnSkyState(int state) => Hear("sky " + (GiiUIController.SkyState)state);
    public void OnItemLocation(ItemLocation item) => Hear($"item {item.Name} {(ItemState)item.State}");
    public void OnFaceAngle(FaceAngle angle) => Hear("face");
    public void OnRecieveMessage(string playerId, string message) => Hear($"message {playerId} {message}");

    /// <summary>Drops the connection without leaving, as a closed client does.</summary>
    public void Dispose()
    {
        // The hub is not disposed and no leave call is sent. The channel is null on a Peer made
        // only with the constructor.
        _channel?.Dispose();
    }
}
