/*
 * Checks three rules in isolation: thumbnail extraction from both VRM versions and its refusal of
 * other files, the once-a-minute location resend while standing still, and the refusal of remote
 * avatar names that point outside the avatar cache.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>The rules the jobs rest on: the thumbnails, the location sends, the cache folder.</summary>
[Collection("server")]
public class RuleTests
{
    private readonly ServerFixture _server;

    public RuleTests(ServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public void ThumbnailsAreReadFromBothVrmVersionsAndRefusedElsewhere()
    {
        var avatars = Path.Combine(AppContext.BaseDirectory, "avatars");
        var alice = VrmThumbnailFixedExtractor.ExtractThumbnail(Path.Combine(avatars, "Avatar_Alice.vrm"));
        var bob = VrmThumbnailFixedExtractor.ExtractThumbnail(Path.Combine(avatars, "Avatar_Bob.vrm"));
        Assert.Equal((16, 16), (alice.width, alice.height));
        Assert.Equal((8, 8), (bob.width, bob.height));

        var chunk = Path.Combine(AppContext.BaseDirectory, "chunks", "chunk_0_0.obj");
        // Files that are not usable avatars give null rather than throwing.
        Assert.Null(VrmThumbnailFixedExtractor.ExtractThumbnail(chunk));
        Assert.Null(VrmThumbnailFixedExtractor.ExtractThumbnail(Path.Combine(avatars, "Avatar_None.vrm")));
    }

    [Fact]
    public void StandingStillSendsTheLocationOnceAMinute()
    {
        using var world = new World(_server);
        world.Join("Ann", "still");
        using var alice = Peer.Join(_server.Url, "still", "alice");
        world.Frames(10);
        var heard = alice.Heard.Count;
        // After ten warm-up frames, 59 one-second frames add nothing to what alice heard; the
        // sixtieth second brings exactly one more message.
        for (int i = 0; i < 59; i++)
        {
            PlayerLoop.Frame(1f);
        }
        world.Frames(10);
        Assert.Equal(heard, alice.Heard.Count);
        PlayerLoop.Frame(1f);
        world.Until(() => alice.Heard.Count == heard + 1);
    }

    [Fact]
    public void ARemoteAvatarNameOutsideTheCacheIsNotLoaded()
    {
        using var world = new World(_server);
        world.Join("Ann", "cache");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "avatars", "Avatar_Alice.vrm"), Path.Combine(Application.persistentDataPath, "Avatar_Eve.vrm"));
        var eve = Peer.At("eve", "Eve", 12f, 6f);
        // The copy sits in persistentDataPath, the parent of the CacheAvatars folder, so this name
        // reaches it only by leaving the cache. Alice joins after Eve, so once Alice appears,
        // Eve's absence means her load was refused rather than still pending.
        eve.Avatar = "../Avatar_Eve";
        using var peer = Peer.Join(_server.Url, "cache", "eve", eve);
        using var alice = Peer.Join(_server.Url, "cache", "alice", Peer.At("alice", "Alice", 12f, 6f));
        world.Until(() => World.Manager.GetPlayer("alice") != null);
        Assert.Null(World.Manager.GetPlayer("eve"));
    }
}
