/*
 * Drives the screens outside the room through UI commands: login from Top to Main with chunk
 * loading, exit back to Top with unloading and quit, and the avatar sync into the cache folder
 * with its thumbnail preview. It also covers Start refusing an empty field, the stacked loading
 * overlay and the debug toggle.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The Top and Main screens, the loading overlay and the debug view.</summary>
[Collection("server")]
public class ScreenTests
{
    private readonly ServerFixture _server;

    public ScreenTests(ServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public void LoginLoadsTheChunksAroundTheStartAndExitUnloadsThem()
    {
        using var world = new World(_server);
        Assert.True(world.Shown("TopUI"));
        Assert.Equal(new[] { "https://avatar-server.example", "https://localhost:7114" }, world.Root("TopUI").Q<DropdownField>("Server").choices);

        world.Login();
        // Nine chunks are loaded, with x and z each running from -1 to 1 around chunk_0_0, listed
        // in sorted order.
        Assert.Equal(new[] { "chunk_-1_-1", "chunk_-1_0", "chunk_-1_1", "chunk_0_-1", "chunk_0_0", "chunk_0_1", "chunk_1_-1", "chunk_1_0", "chunk_1_1" }, World.Chunks());
        Assert.False(world.Shown("TopUI"));

        world.Run("click ExitButton");
        world.Frames(2);
        Assert.True(world.Shown("TopUI"));
        Assert.False(world.Shown("MainUI"));
        Assert.Empty(World.Chunks());

        world.Run("click QuitButton");
        Assert.True(PlayerLoop.QuitRequested);
    }

    [Fact]
    public void MainSyncsTheServersAvatarsAndShowsTheChosenThumbnail()
    {
        using var world = new World(_server);
        var cache = Path.Combine(Application.persistentDataPath, "CacheAvatars");
        // A cached file with a server avatar's name but other content survives login unchanged, so
        // syncing adds missing avatars without overwriting the ones already there.
        File.WriteAllText(Path.Combine(cache, "Avatar_Bob.vrm"), "kept");
        world.Login();

        Assert.Equal(new[] { "Avatar_Alice.vrm", "Avatar_Bob.vrm" }, Directory.GetFiles(cache).Select(Path.GetFileName).Order());
        Assert.Equal("kept", File.ReadAllText(Path.Combine(cache, "Avatar_Bob.vrm")));
        var list = world.Root("MainUI").Q<DropdownField>("AvatarList");
        Assert.Equal(new[] { "Avatar_Alice", "Avatar_Bob" }, list.choices.Order());

        world.Run("select AvatarList Avatar_Alice");
        var image = world.Root("MainUI").Q<VisualElement>("AvatarImage").style.backgroundImage.value.texture;
        // 16x16 is the size of Alice's thumbnail in RuleTests.
        Assert.Equal((16, 16), (image.width, image.height));
    }

    [Fact]
    public void StartWithoutNameOrRoomDoesNothing()
    {
        using var world = new World(_server);
        world.Login();
        // The empty name alone must stop Start: the room is filled, yet after five frames the
        // screen is still Main and no local avatar exists.
        world.Run("type NameField ", "type RoomField camp", "click StartButton");
        world.Frames(5);
        Assert.True(world.Shown("MainUI"));
        Assert.Empty(Object.FindObjectsByType<GiiAvatarLocal>(FindObjectsSortMode.None));
    }

    [Fact]
    public void OverlayShowsTheLatestCaptionUntilEveryLoadHasEnded()
    {
        using var world = new World(_server);
        // Two starts and one end leave the overlay showing the later caption, with its line break
        // shown as a space; only the second end removes it.
        world.Controller.ProgressStart("Load\r\nChunks");
        world.Controller.ProgressStart("Connect\r\nMagicOnion");
        world.Controller.ProgressEnd();
        Assert.Contains("loading: Connect MagicOnion", world.Commands.Show());

        world.Controller.ProgressEnd();
        Assert.DoesNotContain("loading:", world.Commands.Show());
    }

    [Fact]
    public void DebugCommandTogglesTheDebugView()
    {
        using var world = new World(_server);
        var debugView = world.Controller.GetComponent<DebugView>();
        world.Run("debug");
        world.Frames(70);
        Assert.True(debugView.enabled);
        world.Run("debug");
        Assert.False(debugView.enabled);
    }
}
