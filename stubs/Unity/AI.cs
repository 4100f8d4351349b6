// Stand-in for UnityEngine.AI (Unity engine navigation): NavMeshAgent walking straight at its speed on the ground, NavMesh data built from the sources' triangles inside bounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI;

public enum NavMeshBuildSourceShape { Mesh, Terrain }

public struct NavMeshBuildSettings
{
    public float agentRadius, agentHeight, agentClimb, agentSlope, voxelSize, minRegionArea;
    public bool overrideVoxelSize, overrideTileSize, buildHeightMesh;
    public int tileSize;
}

public struct NavMeshBuildSource
{
    public NavMeshBuildSourceShape shape;
    public Object sourceObject;
    public Matrix4x4 transform;
    public Vector3 size;
    public int area;
    public Component component;
}

public struct NavMeshTriangulation
{
    public Vector3[] vertices;
    public int[] indices;
}

public sealed class NavMeshData : Object
{
    internal readonly List<Vector3> Vertices = new();
}

public static class NavMesh
{
    internal static readonly List<NavMeshData> Data = new();
    public static void AddNavMeshData(NavMeshData data) => Data.Add(data);
    public static int GetAreaFromName(string name) => name switch { "Walkable" => 0, "Not Walkable" => 1, "Jump" => 2, _ => -1 };
    /// <summary>
    /// Unlike Unity, which welds shared vertices and also fills an areas array, this stub lists
    /// every triangle's three corners separately, with indices 0 to n-1.
    /// </summary>
    public static NavMeshTriangulation CalculateTriangulation()
    {
        Vector3[] v = Data.SelectMany(d => d.Vertices).ToArray();
        return new NavMeshTriangulation { vertices = v, indices = Enumerable.Range(0, v.Length).ToArray() };
    }

    internal static bool Height(Vector3 p, float maxY, out float y)
    {
        y = float.NegativeInfinity;
        foreach (NavMeshData d in Data)
        {
            for (int i = 0; i + 2 < d.Vertices.Count; i += 3)
            {
                Vector3 a = d.Vertices[i], b = d.Vertices[i + 1], c = d.Vertices[i + 2];
                float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                float u = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / den;
                float v = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / den;
                float h = u * a.y + v * b.y + (1 - u - v) * c.y;
                if (u >= -1e-5f && v >= -1e-5f && u + v <= 1 + 1e-5f && h <= maxY && h > y)
                {
                    y = h;
                }
            }
        }
        return y > float.NegativeInfinity;
    }
}

public static class NavMeshBuilder
{
    /// <summary>Keeps the sources' world triangles inside the bounds (a terrain: a flat rectangle); done at once.</summary>
    public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds bounds)
    {
        data.Vertices.Clear();
        foreach (NavMeshBuildSource s in sources)
        {
            Mesh m = s.sourceObject as Mesh;
            Vector3[] v = m?.vertices ?? new[] { Vector3.zero, new Vector3(0, 0, s.size.z), new Vector3(s.size.x, 0, s.size.z), new Vector3(s.size.x, 0, 0) };
            int[] t = m?.triangles ?? new[] { 0, 1, 2, 0, 2, 3 };
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3[] tri = { s.transform.MultiplyPoint3x4(v[t[i]]), s.transform.MultiplyPoint3x4(v[t[i + 1]]), s.transform.MultiplyPoint3x4(v[t[i + 2]]) };
                if (tri.All(bounds.Contains))
                {
                    data.Vertices.AddRange(tri);
                    }
            }
        }
        return new AsyncOperation { isDone = true };
    }
}

public sealed class NavMeshAgent : Behaviour
{
    static readonly List<NavMeshAgent> Agents = new();
    public float speed = 3.5f, angularSpeed = 120f, stoppingDistance, baseOffset, height = 2f, radius = 0.5f;
    public bool updatePosition = true, updateRotation = true, isStopped;
    float _offset;
    NavMeshAgent() => Agents.Add(this);

    public Vector3 destination { get; private set; }
    public bool hasPath { get; private set; }
    public bool pathPending => false;
    public Vector3 velocity { get; private set; }
    Vector3 Feet => transform.position - Vector3.up * _offset;
    /// <summary>Horizontal distance to the destination while a path is set, else 0.</summary>
    public float remainingDistance => hasPath ? Flat(destination - Feet).magnitude : 0f;
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

    /// <summary>
    /// Always true here; Unity plans a path over the NavMesh and returns false when the request
    /// fails, while this agent just walks in a straight line.
    /// </summary>
    public bool SetDestination(Vector3 target)
    {
        destination = target;
        return hasPath = true;
    }
    public void ResetPath()
    {
        hasPath = false;
        velocity = Vector3.zero;
    }
    /// <summary>
    /// Unity's Warp returns false when the position is not near the NavMesh; here it always
    /// succeeds.
    /// </summary>
    public bool Warp(Vector3 position)
    {
        ResetPath();
        Place(position);
        return true;
    }

    /// <summary>Feet onto the NavMesh if built, else onto a downward raycast's hit (own colliders, water ignored).</summary>
    void Place(Vector3 feet)
    {
        float top = feet.y + Mathf.Max(height, 1f);
        int mask = Physics.DefaultRaycastLayers & ~(1 << LayerMask.NameToLayer("Water"));
        if (NavMesh.Height(feet, top, out float y))
        {
            feet.y = y;
        }
        else if (Physics.Cast(new Ray(new Vector3(feet.x, top, feet.z), Vector3.down), 0f, out RaycastHit hit, float.PositiveInfinity, mask, gameObject))
        {
            feet = hit.point;
        }
        if (updatePosition)
        {
            transform.position = feet + Vector3.up * baseOffset;
            _offset = baseOffset;
        }
    }

    /// <summary>A straight step of speed·dt toward the destination, then onto the ground.</summary>
    void Tick(float dt)
    {
        Vector3 feet = Feet, before = feet, to = Flat(destination - feet);
        float dist = to.magnitude;
        if (hasPath && !isStopped && dist > 1e-4f)
        {
            if (dist <= stoppingDistance + speed * dt)
            {
                hasPath = false;
            }
            feet += to / dist * Mathf.Min(speed * dt, Mathf.Max(0f, dist - stoppingDistance));
            if (updateRotation)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), angularSpeed * dt);
            }
        }
        else if (hasPath && dist <= 1e-4f)
        {
            hasPath = false;
        }
        Place(feet);
        velocity = dt > 0 ? (Feet - before) / dt : Vector3.zero;
    }

    internal static void TickAll()
    {
        Agents.RemoveAll(a => a._destroyed);
        foreach (NavMeshAgent a in Agents.Where(a => a.isActiveAndEnabled).ToList())
        {
            a.Tick(Time.deltaTime);
        }
    }
}
