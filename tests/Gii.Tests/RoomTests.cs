/*
 * Runs one local client (World) and scripted peers (Peer) against the shared server fixture, and
 * checks what each side sees after joining, chatting, changing the time of day, moving and
 * leaving. Every test uses its own room name, so tests that share the fixture through the server
 * collection do not meet each other's players. The usual order is that a peer or a UI command
 * acts, world.Until runs until the effect shows, and then the state is asserted. Disposing a peer
 * is also how a remote player's leaving is caused.
 */
using System.Linq;
using GiiShared.Location;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Joining, chat, the time of day, remote players and leaving, against the server stand-in.</summary>
[Collection("server")]
public class RoomTests
{
    private readonly ServerFixture _server;

    public RoomTests(ServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public void StartJoinsTheRoomAndShowsThePlayersAndItemsAlreadyThere()
    {
        using var world = new World(_server);
        using var alice = Peer.Join(_server.Url, "join", "alice", Peer.At("alice", "Alice", 12f, 6f));
        // Alice places an item before the local client joins, so the assertions below check state
        // that was already in the room on arrival.
        alice.Send(hub => hub.ItemLocationAsync(new ItemLocation { PlayerId = "alice", Name = "Firewood2", PositionX = 20f, PositionZ = 20f, State = (int)ItemState.Release }));

        var local = world.Join("Ann", "join");
        Assert.True(world.Shown("PlayUI"));
        Assert.Equal(GiiScene.StartPoint, local.transform.position);
        Assert.Equal(GiiUtil.GetHeadPosition(local), Camera.main.transform.position);
        world.Until(() => World.Manager.GetPlayer("alice") != null);
        var remote = World.Manager.GetPlayer("alice");
        world.Frames(2);
        Assert.Equal(new Vector3(12f, 0f, 6f), remote.transform.position);
        Assert.Equal("Alice", remote.GetComponentInChildren<TextMesh>().text);
        Assert.Equal(new Vector3(20f, 0f, 20f), GameObject.Find("Firewood2").transform.position);
        // The peer must also hear the newcomer's own location, reported with the IDLE action.
        world.Until(() => alice.Has("at Ann IDLE"));
    }

    [Fact]
    public void ChatReachesEveryClientWithTheSendersNameColourAndImage()
    {
        using var world = new World(_server);
        world.Join("Ann", "chat");
        using var alice = Peer.Join(_server.Url, "chat", "alice", Peer.At("alice", "Alice", 12f, 6f));
        world.Until(() => World.Manager.GetPlayer("alice") != null);
        var id = World.Manager.GetLocalPlayer().name;

        // Of these four commands only the Return after typing hello should send: the click finds a
        // whitespace-only field and shift+Return finds an emptied one. Assert.Single below checks
        // that alice heard one message from this player.
        world.Root("PlayUI").Q<TextField>("MessageField").value = "   ";
        world.Run("click SendButton", "type MessageField hello", "key MessageField Return", "key MessageField Return shift");
        world.Until(() => alice.Has($"message {id} hello"));
        alice.Send(hub => hub.SendMessageAsync("hi Ann"));
        var log = world.Root("PlayUI").Q<ScrollView>("MessageLog");
        world.Until(() => log.childCount == 2);
        Assert.Single(alice.Heard, h => h.StartsWith("message " + id));
        Assert.Equal("", world.Root("PlayUI").Q<TextField>("MessageField").value);
        Assert.Equal(new Vector2(20f, 40f), UnityEngine.InputSystem.Keyboard.current.imeCursorPosition);

        // The local sender's name is drawn in cyan and the remote one's in yellow, with images
        // matching the 16x16 and 8x8 thumbnails of the test avatars.
        var lines = world.Commands.Show();
        Assert.Contains($"\"Ann\" {Color.cyan}", lines);
        Assert.Contains($"\"Alice\" {Color.yellow}", lines);
        Assert.Contains("\"hi Ann\"", lines);
        Assert.Contains("image 8x8", lines);
        Assert.Contains("image 16x16", lines);
    }

    [Fact]
    public void ChatKeepsTwentyLinesEachForTenMinutes()
    {
        using var world = new World(_server);
        world.Join("Ann", "log");
        var log = world.Root("PlayUI").Q<ScrollView>("MessageLog");
        // Twenty-two lines are sent, so with a limit of twenty the first two, line0 and line1,
        // must be gone once line21 shows.
        for (int i = 0; i < 22; i++)
        {
            world.Run("type MessageField line" + i, "click SendButton");
        }
        world.Until(() => world.Commands.Show().Contains("\"line21\""));
        Assert.Equal(20, log.childCount);
        Assert.DoesNotContain("\"line1\"", world.Commands.Show());

        // 599 seconds is just under ten minutes, so all twenty lines stay; two more seconds take
        // every line past 600, and the log empties.
        PlayerLoop.SkipRealtime(599f);
        world.Frames(70);
        Assert.Equal(20, log.childCount);
        PlayerLoop.SkipRealtime(2f);
        world.Frames(70);
        Assert.Equal(0, log.childCount);
    }

    [Fact]
    public void TimeOfDayReachesTheRoomAndLaterJoiners()
    {
        using var world = new World(_server);
        using var alice = Peer.Join(_server.Url, "sky", "alice", Peer.At("alice", "Alice", 12f, 6f));
        var id = world.Join("Ann", "sky").name;
        world.Until(() => World.Manager.GetPlayer("alice") != null);
        alice.Send(hub => hub.SkyStateAsync((int)GiiUIController.SkyState.Dawn));
        world.Until(() => RenderSettings.skybox.name == "dawn");
        Assert.Equal("暁", world.Root("PlayUI").Q<DropdownField>("EnvList").value);
        // What the joiner sent before this message has reached alice: neither its own Noon nor Dawn sent back.
        world.Run("type MessageField sky", "click SendButton");
        world.Until(() => alice.Has($"message {id} sky"));
        Assert.Single(alice.Heard, h => h.StartsWith("sky") || h.StartsWith("stoke"));

        world.Run("select EnvList 夜");
        Assert.Equal("evening", RenderSettings.skybox.name);
        world.Until(() => alice.Has("sky Night"));
        // Bob joins after the change, so he can learn the sky and stoke values only from the state
        // the room kept.
        using var bob = Peer.Join(_server.Url, "sky", "bob", Peer.At("bob", "Bob", 12f, 6f));
        world.Until(() => bob.Has("sky Night") && bob.Has("stoke 0.2"));
    }

    [Fact]
    public void RemotePlayersAppearMoveActAndLeave()
    {
        using var world = new World(_server);
        world.Join("Ann", "remote");
        using var alice = Peer.Join(_server.Url, "remote", "alice", Peer.At("alice", "Alice", 12f, 6f));
        world.Until(() => World.Manager.GetPlayer("alice") != null);
        var remote = World.Manager.GetPlayer("alice");

        alice.Send(hub => hub.UpdateLocationAsync(Peer.At("alice", "Alice", 14f, 7f, (int)GiiAnimController.ActionDef.DRINK)));
        world.Until(() => remote.transform.position == new Vector3(14f, 0f, 7f));
        Assert.Equal(GiiAnimController.ActionDef.DRINK, World.ActionOf(remote));
        Assert.Contains("avatar Alice (remote) plate \"Alice\"", world.Commands.Show());

        alice.Dispose();
        world.Until(() => World.Manager.GetPlayer("alice") == null);
        world.Frames(1);
        // Unity's overloaded == makes a destroyed object equal null while the reference is still
        // held, so this shows the avatar was destroyed one frame after the player was removed.
        Assert.True(remote == null);

        // Bob comes and goes before a frame runs, so he leaves while his avatar still loads.
        using var bob = Peer.Join(_server.Url, "remote", "bob", Peer.At("bob", "Bob", 8f, 6f));
        bob.Send(hub => hub.LeaveAsync());
        System.Threading.Thread.Sleep(300);
        world.Frames(60);
        Assert.Null(World.Manager.GetPlayer("bob"));
        Assert.DoesNotContain("avatar Bob", world.Commands.Show());
    }

    [Fact]
    public void ExitLeavesTheRoomClearsTheChatAndAStartJoinsAgain()
    {
        using var world = new World(_server);
        var id = world.Join("Ann", "exit").name;
        using var alice = Peer.Join(_server.Url, "exit", "alice", Peer.At("alice", "Alice", 12f, 6f));
        world.Until(() => World.Manager.GetPlayer("alice") != null);
        world.Run("type MessageField bye", "click SendButton");
        world.Until(() => world.Root("PlayUI").Q<ScrollView>("MessageLog").childCount == 1);

        world.Run("click ExitButton");
        world.Until(() => alice.Has("left " + id) && !World.Connected());
        // Heard is cleared under its lock, since the peer can still be adding to it, so that the
        // check after rejoining can only match a message sent after the new Start.
        lock (alice.Heard)
        {
            alice.Heard.Clear();
        }
        Assert.True(world.Shown("MainUI"));
        Assert.Empty(Object.FindObjectsByType<Animator>(FindObjectsSortMode.None));
        Assert.Equal(0, world.Root("PlayUI").Q<ScrollView>("MessageLog").childCount);

        world.Run("click StartButton");
        world.Until(() => World.Connected() && World.Manager.GetPlayer("alice") != null);
        Assert.True(world.Shown("PlayUI"));
        world.Until(() => alice.Has("at Ann IDLE"));
    }
}
