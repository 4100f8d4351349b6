/*
 * Runs the world end to end against a shared server fixture. Each test creates a World, joins the
 * local player "Ann" into its own room, and usually joins a Peer "alice" to watch the same room.
 * Input is sent either as command strings through Run or as world points through TapAt. Until
 * waits for local state or for a message alice heard, while Frames runs a fixed number of frames
 * to show that nothing happened. The "server" collection keeps these tests from running in
 * parallel with others in that collection.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static GiiAnimController;

/// <summary>The local player in the world: view, actions, chairs, firewood and fire, water, map streaming.</summary>
[Collection("server")]
public class WorldTests
{
    private readonly ServerFixture _server;

    public WorldTests(ServerFixture server)
    {
        _server = server;
    }

    /// <summary>
    /// Position of the named scene object; GameObject.Find returns null for a missing name, so the
    /// call then throws.
    /// </summary>
    private static Vector3 At(string name)
    {
        return GameObject.Find(name).transform.position;
    }

    [Fact]
    public void ViewTogglesTheCamerasAndTheFpsDragSendsTheFaceAngle()
    {
        using var world = new World(_server);
        world.Join("Ann", "view");
        using var alice = Peer.Join(_server.Url, "view", "alice");
        world.Run("click ViewButton");
        Assert.Equal("TopCamera", Camera.main.name);
        var orbit = Camera.main.transform.position;
        world.Run("drag 900 500 1000 500");
        Assert.NotEqual(orbit, Camera.main.transform.position);
        world.Run("wheel 2");
        // After zooming, the orbit camera must sit 3 units from a point one unit above the local
        // player, compared to one decimal place.
        Assert.Equal(3f, Vector3.Distance(Camera.main.transform.position, World.Manager.GetLocalPlayer().transform.position + Vector3.up), 1);

        world.Run("click ViewButton");
        Assert.Equal("FpsCamera", Camera.main.name);
        world.Run("drag 900 500 1000 500");
        // A nonzero yaw shows the drag turned the FPS camera; alice then has to hear a "face"
        // message.
        Assert.NotEqual(0f, Camera.main.transform.eulerAngles.y);
        world.Until(() => alice.Has("face"));
    }

    [Fact]
    public void SitAndDrinkButtonsActAndTheRoomSeesIt()
    {
        using var world = new World(_server);
        var local = world.Join("Ann", "act");
        using var alice = Peer.Join(_server.Url, "act", "alice");
        world.Run("click SittingButton");
        Assert.Equal(ActionDef.GROUND_SIT, World.ActionOf(local));
        world.Until(() => alice.Has("at Ann GROUND_SIT"));
        world.Run("click DrinkButton");
        world.Until(() => alice.Has("at Ann DRINK"));
    }

    [Fact]
    public void AChairIsTakenWalkedToAndSatOnButAnOccupiedOneIsRefused()
    {
        using var world = new World(_server);
        var local = world.Join("Ann", "chair");
        var chair2 = GameObject.Find("Chair2").GetComponent<GiiItemChair>();
        var seat = chair2.GetPosition();
        // Alice joins already sitting at Chair2's seat, so the chair counts as occupied before Ann
        // taps it.
        using var alice = Peer.Join(_server.Url, "chair", "alice", Peer.At("alice", "Alice", seat.x, seat.z, (int)ActionDef.SIT));
        world.Until(() => chair2.IsOccupied());

        world.TapAt(At("Chair2") + Vector3.up * 0.2f);
        // After 30 frames Ann is still exactly at the start point, which shows the occupied chair
        // refused the tap.
        world.Frames(30);
        Assert.Equal(GiiScene.StartPoint, local.transform.position);

        world.TapAt(At("Chair1") + Vector3.up * 0.2f);
        world.Until(() => World.ActionOf(local) == ActionDef.SIT);
        Assert.True(GameObject.Find("Chair1").GetComponent<GiiItem>().IsOccupied());
        world.Until(() => alice.Has("at Ann SIT"));

        // Tapping the start point walks Ann off the chair, which frees Chair1 and returns her
        // action to IDLE.
        world.TapAt(GiiScene.StartPoint);
        world.Until(() => !GameObject.Find("Chair1").GetComponent<GiiItem>().IsOccupied());
        Assert.Equal(ActionDef.IDLE, World.ActionOf(local));
    }

    [Fact]
    public void FirewoodIsCarriedToTheFireStokedAndComesBack()
    {
        using var world = new World(_server);
        var local = world.Join("Ann", "fire");
        using var alice = Peer.Join(_server.Url, "fire", "alice");
        var wood = GameObject.Find("Firewood1");
        var start = wood.transform.position;
        var bonfire = GameObject.Find("Bonfire").GetComponent<GiiItemBonfire>();

        // Tapping the bonfire with empty hands must not move Ann.
        world.TapAt(At("Bonfire"));
        world.Frames(30);
        Assert.Equal(GiiScene.StartPoint, local.transform.position);

        world.TapAt(start);
        // Being parented to something marks the wood as picked up.
        world.Until(() => wood.transform.parent != null);
        Assert.Equal(ActionDef.PICKUP, World.ActionOf(local));
        world.Until(() => alice.Has("item Firewood1 Pickup"));

        var flame = bonfire.GetFlameSize();
        world.TapAt(At("Bonfire"));
        // Stoking must grow the flame by more than 0.15.
        world.Until(() => bonfire.GetFlameSize() > flame + 0.15f);
        Assert.Equal(ActionDef.STOKE, World.ActionOf(local));
        // The stoke message carries the flame size to one decimal, so a size of 1.23 must be heard
        // as "stoke 1.2".
        world.Until(() => alice.Has("item Firewood1 Stoke") && alice.Has($"stoke {bonfire.GetFlameSize():0.0}"));
        world.Until(() => !wood.GetComponent<MeshRenderer>().enabled);

        // Runs 31 frames at a step of 1f each before waiting for the burnt wood to reappear.
        for (int i = 0; i < 31; i++)
        {
            PlayerLoop.Frame(1f);
        }
        world.Until(() => wood.GetComponent<MeshRenderer>().enabled && alice.Has("item Firewood1 Repop"));
        // Unity's == on Vector3 is an approximate comparison, so small float drift still counts as
        // the start position.
        Assert.True(start == wood.transform.position);
        Assert.Null(wood.transform.parent);
    }

    [Fact]
    public void PutDropsTheCarriedWood()
    {
        using var world = new World(_server);
        world.Join("Ann", "put");
        using var alice = Peer.Join(_server.Url, "put", "alice");
        var wood = GameObject.Find("Firewood1");
        world.Run("click PutButton");
        world.TapAt(wood.transform.position);
        world.Until(() => wood.transform.parent != null);

        world.Run("click PutButton");
        world.Until(() => wood.transform.parent == null && alice.Has("item Firewood1 Release"));
        // Exactly one release message, so the second PutButton click dropped the wood once.
        Assert.Single(alice.Heard, h => h.StartsWith("item Firewood1 Release"));
    }

    [Fact]
    public void ATapOnAMenuButtonDoesNotWalk()
    {
        using var world = new World(_server);
        var local = world.Join("Ann", "menu");
        // Aims the camera so that screen point (575, 70) lands on a menu button and (700, 70)
        // lands on walkable ground.
        Camera.main.transform.LookAt(GiiScene.StartPoint + Vector3.forward);
        world.Run("tap 575 70");
        world.Frames(30);
        Assert.Equal(GiiScene.StartPoint, local.transform.position);
        world.Run("tap 700 70");
        world.Until(() => local.transform.position != GiiScene.StartPoint);
    }

    [Fact]
    public void DeepWaterMakesTheAvatarSwimAndTheRoomSeesIt()
    {
        using var world = new World(_server);
        var local = world.Join("Ann", "swim");
        using var alice = Peer.Join(_server.Url, "swim", "alice");
        // Warps to (150, -3, 50), below the surface, where the avatar has to switch to SWIM.
        local.GetComponent<NavMeshAgent>().Warp(new Vector3(150f, -3f, 50f));
        world.Until(() => World.ActionOf(local) == ActionDef.SWIM);
        world.Until(() => alice.Has("at Ann SWIM"));
        local.GetComponent<NavMeshAgent>().Warp(GiiScene.StartPoint);
        world.Until(() => World.ActionOf(local) == ActionDef.IDLE);
    }

    [Fact]
    public void WalkingIntoAnotherCellStreamsTheChunksAndRebuildsTheNavMesh()
    {
        using var world = new World(_server);
        var local = world.Join("Ann", "stream");
        // Waits for the first navmesh, which has 24 vertices, before moving.
        world.Until(() => NavMesh.CalculateTriangulation().vertices.Length == 24);
        local.GetComponent<NavMeshAgent>().Warp(new Vector3(150f, -3f, 50f));
        // Entering the new cell must load chunk_2_1 and unload chunk_-1_0, leaving nine chunks
        // loaded.
        world.Until(() => World.Chunks().Contains("chunk_2_1") && !World.Chunks().Contains("chunk_-1_0"));
        Assert.Equal(9, World.Chunks().Length);
        // A vertex at x = 300 shows the navmesh was rebuilt over the newly streamed chunks.
        world.Until(() => NavMesh.CalculateTriangulation().vertices.Any(v => v.x == 300f));
    }
}
