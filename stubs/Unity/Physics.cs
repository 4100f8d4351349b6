// Stand-in for UnityEngine physics (Unity engine): colliders as world bounds, Physics.Raycast/SphereCast with layer masks, Rigidbody gravity. Only what Gii's scripts call.
using System.Linq;

namespace UnityEngine;

public abstract class Collider : Component
{
    public bool enabled = true;
    public Vector3 center;
    protected abstract Vector3 Size { get; }
    public Bounds bounds
    {
        get
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = Size * 0.5f;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            // Unity uses the collider's real shape. Here every collider, capsules and meshes
            // included, is reduced to its world axis-aligned box, which grows as the object
            // rotates.
            for (int i = 0; i < 8; i++)
            {
                b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            }
            return b;
        }
    }
}
public sealed class BoxCollider : Collider
{
    public Vector3 size = Vector3.one;
    protected override Vector3 Size => size;
}
public sealed class CapsuleCollider : Collider
{
    public float radius = 0.5f, height = 2f;
    public int direction = 1;
    protected override Vector3 Size => new Vector3(Side(0), Side(1), Side(2));
    float Side(int axis) => axis == direction ? Mathf.Max(height, 2 * radius) : 2 * radius;
}
public sealed class MeshCollider : Collider
{
    Mesh _mesh;
    public Mesh sharedMesh
    {
        get => _mesh;
        set => (_mesh, center) = (value, value?.bounds.center ?? Vector3.zero);
    }
    protected override Vector3 Size => _mesh?.bounds.size ?? Vector3.zero;
}

public struct RaycastHit
{
    public Vector3 point;
    public float distance;
    public Collider collider;
}

public sealed class Rigidbody : Component
{
    public bool useGravity = true, isKinematic;
    float _fall;
    /// <summary>
    /// This is gravity only, unlike Unity's solver. The body falls, with speed growing by 9.81 per
    /// second, onto the first collider under its bounds and stops 0.01 above it. There is no other
    /// collision, force or mass.
    /// </summary>
    internal void Step(float dt)
    {
        Collider own = GetComponent<Collider>();
        if (!useGravity || isKinematic || own == null || !own.enabled)
        {
            _fall = 0;
            return;
        }
        Bounds b = own.bounds;
        if (Physics.Cast(new Ray(new Vector3(b.center.x, b.min.y + 0.01f, b.center.z), Vector3.down), 0f, out RaycastHit hit, float.PositiveInfinity, Physics.DefaultRaycastLayers, gameObject))
        {
            _fall += 9.81f * dt;
            float d = Mathf.Min(_fall * dt, hit.distance - 0.01f);
            _fall = d < _fall * dt ? 0 : _fall;
            transform.position += Vector3.down * d;
        }
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);

    public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        => Cast(ray, 0f, out hit, maxDistance, layerMask, null);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        => Cast(new Ray(origin, direction), 0f, out hit, maxDistance, layerMask, null);
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        => Cast(new Ray(origin, direction), radius, out hit, maxDistance, layerMask, null);

    /// <summary>Nearest enabled collider in the mask whose bounds (grown by radius) the ray enters from outside.</summary>
    internal static bool Cast(Ray ray, float radius, out RaycastHit hit, float maxDistance, int layerMask, GameObject ignore)
    {
        hit = new RaycastHit { distance = float.PositiveInfinity };
        foreach (GameObject go in Engine.Objects.Where(g => g != ignore && (layerMask & (1 << g.layer)) != 0 && g.activeInHierarchy))
        {
            foreach (Collider c in go._components.OfType<Collider>().Where(c => c.enabled))
            {
                Bounds b = c.bounds;
                b.extents += Vector3.one * radius;
                if (!b.Contains(ray.origin) && b.IntersectRay(ray, out float d) && d <= maxDistance && d < hit.distance)
                {
                    hit = new RaycastHit { distance = d, point = ray.GetPoint(d), collider = c };
                }
            }
        }
        return hit.collider != null;
    }

    internal static void Step(float dt)
    {
        foreach (Rigidbody rb in Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<Rigidbody>()).ToList())
        {
            rb.Step(dt);
        }
    }
}
