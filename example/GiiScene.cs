// The start's part of Unity: builds what the scene holds, with the names the scripts look up.
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Builds the scene objects that Unity's scene file would hold and wires their serialized fields.
/// </summary>
public static class GiiScene
{
    /// <summary>
    /// The StartingPoint object is placed here, and the controller gets its transform through
    /// _startingPoint.
    /// </summary>
    public static readonly Vector3 StartPoint = new Vector3(5f, 0f, 5f);

    /// <summary>Builds the scene; returns the UI controller. Input devices are added as well.</summary>
    public static GiiUIController Build()
    {
        // Devices are added only when no mouse exists, so a host that already has input does not
        // get a second pair.
        if (Mouse.current == null)
        {
            InputSystem.AddDevice<Mouse>();
            InputSystem.AddDevice<Keyboard>();
        }

        // Prefabs are assets, not scene objects: they sit under an inactive holder and never wake.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        // The screen objects carry the names TopUI, MainUI and PlayUI that GiiCommands looks up
        // through the controller.
        var screens = new System.Collections.Generic.List<GameObject>
        {
            ScreenPrefab<GiiUIViewTop>("TopUI", prefabs),
            ScreenPrefab<GiiUIViewMain>("MainUI", prefabs),
            ScreenPrefab<GiiUIViewPlay>("PlayUI", prefabs),
        };
        var progress = ScreenPrefab<GiiUIProgress>("Progress", prefabs);

        var start = new GameObject("StartingPoint");
        start.transform.position = StartPoint;
        // Both cameras carry the MainCamera tag, so Camera.main, used for clicks and name plates,
        // returns whichever enabled one it finds.
        var top = CameraObject<GiiCamera>("TopCamera");
        var fps = CameraObject<GiiCameraFps>("FpsCamera");
        var sun = new GameObject("Directional Light").AddComponent<Light>();
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

        var ui = new GameObject("GiiUIController");
        // Inactive while its components are added and its fields set: Unity wakes components on an
        // inactive object only when the object is activated, so the controller and managers first
        // run with every field in place.
        ui.SetActive(false);
        var controller = ui.AddComponent<GiiUIController>();
        ui.AddComponent<ZalvinorMapStreamingManager>();
        ui.AddComponent<ZalvinorNavMeshSurfaceManager>();
        ui.AddComponent<DebugView>().enabled = false;
        Set(controller, "_topCamera", top);
        Set(controller, "_fpsCamera", fps);
        Set(controller, "_startingPoint", start.transform);
        Set(controller, "_uiDocPrefabList", screens);
        Set(controller, "_uiProgressPrefab", progress);
        Set(controller, "_directionalLight", sun);
        // Each sky gets its own procedural material, named from its field: _dawnSkybox has 11
        // letters, and Substring(1, 4) drops the underscore and the six letters of Skybox to give
        // dawn; _eveningSkybox gives evening.
        string[] skies = { "_dawnSkybox", "_noonSkybox", "_cloudSkybox", "_duskSkybox", "_eveningSkybox" };
        foreach (var sky in skies)
        {
            var material = new Material(Shader.Find("Skybox/Procedural"));
            material.name = sky.Substring(1, sky.Length - 7);
            Set(controller, sky, material);
        }

        // Bonfire, chairs and firewood near the start point; names match on every client.
        var fire = Place("Bonfire", new Vector3(10f, 0f, 10f), 0f);
        // The colliders give the click raycast in GiiAvatarLocal something to hit, and the item
        // component on the same object is what that raycast looks for.
        fire.AddComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 1f);
        fire.AddComponent<GiiItemBonfire>();
        var flame = new GameObject("Fire");
        flame.AddComponent<ParticleSystem>();
        // SetParent with false keeps the zero local position, so the flame sits at the bonfire.
        flame.transform.SetParent(fire.transform, false);
        Chair("Chair1", new Vector3(8f, 0f, 12f), 135f);
        Chair("Chair2", new Vector3(12f, 0f, 12f), 225f);
        Wood("Firewood1", new Vector3(7f, 0.1f, 8f));
        Wood("Firewood2", new Vector3(13f, 0.1f, 8f));
        var water = Place("WaterBlock_50m", new Vector3(150f, -0.5f, 50f), 0f);
        // GiiAvatarLocal looks this name up every frame and takes only the object's y, -0.5, as
        // the water level.
        water.layer = LayerMask.NameToLayer("Water");

        // Wakes the controller and managers now that every field is set.
        ui.SetActive(true);
        return controller;
    }

    private static GameObject ScreenPrefab<T>(string name, GameObject holder) where T : Component
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(holder.transform, false);
        // Each screen's tree is loaded from UI/NAME.uxml, so the object name also names its layout
        // file.
        obj.AddComponent<UIDocument>().visualTreeAsset = new VisualTreeAsset("UI/" + name + ".uxml");
        obj.AddComponent<T>();
        return obj;
    }

    private static Camera CameraObject<T>(string name) where T : Component
    {
        var obj = new GameObject(name);
        obj.tag = "MainCamera";
        var camera = obj.AddComponent<Camera>();
        obj.AddComponent<AudioListener>();
        obj.AddComponent<T>();
        return camera;
    }

    private static GameObject Place(string name, Vector3 position, float yaw)
    {
        var obj = new GameObject(name);
        obj.transform.position = position;
        obj.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return obj;
    }

    private static void Chair(string name, Vector3 position, float yaw)
    {
        var chair = Place(name, position, yaw);
        chair.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.5f, 0.6f);
        chair.AddComponent<GiiItemChair>();
    }

    private static void Wood(string name, Vector3 position)
    {
        var wood = Place(name, position, 0f);
        var capsule = wood.AddComponent<CapsuleCollider>();
        capsule.radius = 0.1f;
        capsule.height = 0.6f;
        // Direction 0 lays the capsule along the X axis, so the 0.6 m log lies flat.
        capsule.direction = 0;
        wood.AddComponent<Rigidbody>();
        // The enabled flag of this renderer is what Show reports as visible for firewood.
        wood.AddComponent<MeshRenderer>().materials = new[] { new Material(Shader.Find("Standard")) };
        wood.AddComponent<GiiItemWoods>();
    }

    /// <summary>Sets a serialized field, as the scene file would.</summary>
    private static void Set(object target, string field, object value)
    {
        // Both private and public instance fields are found; a name with no matching field makes
        // GetField return null, and SetValue then throws.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
