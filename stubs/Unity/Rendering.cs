// Stand-in for UnityEngine rendering, animation and assets (Unity engine) as plain data, nothing drawn: Camera, Light, Material, Renderer, Mesh, Texture2D, Animator, TextMesh, Resources, JsonUtility, LayerMask, KeyCode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine;

public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127, KeypadEnter = 271 }
public enum HumanBodyBones { Hips, Neck = 9, Head, RightHand = 18, LastBone = 55 }
public enum AnimatorUpdateMode { Normal }
public enum TextAnchor { LowerCenter = 7 }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height) => (this.width, this.height) = (width, height);
    /// <summary>Takes the size from a PNG IHDR or a JPEG SOF header; false when the bytes are neither.</summary>
    public bool LoadImage(byte[] d)
    {
        if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
        {
            (width, height) = (Be(d, 16, 4), Be(d, 20, 4));
            return true;
        }
        for (int i = 2; d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && i + 9 < d.Length && d[i] == 0xFF; i += 2 + Be(d, i + 2, 2))
        {
            byte m = d[i + 1];
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
            {
                (height, width) = (Be(d, i + 5, 2), Be(d, i + 7, 2));
                return true;
            }
        }
        return false;
    }
    static int Be(byte[] d, int at, int n) => Enumerable.Range(at, n).Aggregate(0, (v, k) => (v << 8) | d[k]);
}

public class Shader : Object
{
    /// <summary>
    /// This returns a new shader for any name. Unity gives null when no shader has that name.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
    readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
    readonly HashSet<string> _keywords = new();
    public Shader shader;
    public Material(Shader shader) => this.shader = shader;
    public Material(Material source) : this(source.shader)
    {
        name = source.name;
        _colors = new Dictionary<string, Color>(source._colors);
        _keywords = new HashSet<string>(source._keywords);
    }
    public void SetColor(string prop, Color c) => _colors[prop] = c;
    public void EnableKeyword(string k) => _keywords.Add(k);
}

public class Mesh : Object
{
    Vector3[] _vertices = new Vector3[0];
    public int[] triangles = new int[0];
    public bool isReadable = true;
    public Bounds bounds { get; private set; }
    public int vertexCount => _vertices.Length;
    public Vector3[] vertices
    {
        get => (Vector3[])_vertices.Clone();
        set
        {
            _vertices = (Vector3[])value.Clone();
            var b = new Bounds(_vertices.FirstOrDefault(), Vector3.zero);
            foreach (Vector3 v in _vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material[] sharedMaterials = new Material[0];
    bool _instanced;
    public Material[] materials
    {
        get
        {
            if (!_instanced)
            {
                _instanced = true;
                // As in Unity, the first read copies the shared materials once and appends "
                // (Instance)" to their names.
                sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            }
            return (Material[])sharedMaterials.Clone();
        }
        set => sharedMaterials = (Material[])value.Clone();
    }
}
public sealed class MeshRenderer : Renderer { }
public sealed class SkinnedMeshRenderer : Renderer { }

public sealed class Camera : Behaviour
{
    public float fieldOfView = 60f, nearClipPlane = 0.3f;
    public static Camera main => Engine.Objects.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
        .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
    /// <summary>From the near plane through a pixel (origin bottom-left), by pose and vertical field of view.</summary>
    public Ray ScreenPointToRay(Vector3 p)
    {
        float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        Vector3 dir = transform.rotation * new Vector3((2f * p.x / Screen.width - 1f) * t * Screen.width / Screen.height, (2f * p.y / Screen.height - 1f) * t, 1f);
        return new Ray(transform.position + dir * nearClipPlane, dir);
    }
}

public sealed class AudioListener : Behaviour { }
public sealed class ParticleSystem : Component { }
public sealed class Light : Behaviour
{
    public Color color = Color.white;
    public float intensity = 1f;
}

public sealed class TextMesh : Component
{
    public string text = "";
    public TextAnchor anchor;
    public float characterSize = 1f;
    public Color color = Color.white;
}

public sealed class TerrainData : Object
{
    public Vector3 size = new Vector3(1000, 600, 1000);
}
public sealed class Terrain : Behaviour
{
    public TerrainData terrainData;
    public Material materialTemplate;
}

public static class RenderSettings
{
    public static Material skybox { get; set; }
}
public static class DynamicGI
{
    /// <summary>
    /// This is empty here. In Unity it recomputes the ambient lighting.
    /// </summary>
    public static void UpdateEnvironment() { }
}

public class RuntimeAnimatorController : Object { }

public sealed class Animator : Behaviour
{
    readonly Dictionary<string, object> _params = new Dictionary<string, object>();
    [SerializeField] internal Transform[] _bones;
    public RuntimeAnimatorController runtimeAnimatorController;
    public AnimatorUpdateMode updateMode;
    public bool isHuman => _bones != null;
    public Transform GetBoneTransform(HumanBodyBones b) => _bones?[(int)b];
    public void SetInteger(string n, int v) => _params[n] = v;
    public int GetInteger(string n) => _params.GetValueOrDefault(n) is int i ? i : 0;
}

public static class Resources
{
    /// <summary>A new T when Resources/ beside the program holds a file named name (any extension); else null.</summary>
    public static T Load<T>(string name) where T : Object
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "Resources");
        if (!Directory.Exists(dir) || !Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Any(f => Path.ChangeExtension(Path.GetRelativePath(dir, f), null).Replace('\\', '/') == name))
        {
            return null;
        }
        Object o = typeof(T) == typeof(Material) ? new Material(Shader.Find("Standard")) : (Object)Activator.CreateInstance(typeof(T), true);
        o.name = Path.GetFileName(name);
        return (T)o;
    }
}

public static class JsonUtility
{
    /// <summary>
    /// System.Text.Json also fills public properties, which Unity's JsonUtility ignores, and skips
    /// private [SerializeField] fields, which Unity fills.
    /// </summary>
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
}

public static class LayerMask
{
    /// <summary>
    /// Only Unity's built-in layers are listed, so a layer a project defines gives -1 here.
    /// </summary>
    static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
    public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}
