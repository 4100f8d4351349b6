// Stand-in for the Addressables package (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): the shipped catalog, InternalIdTransformFunc, InstantiateAsync of OBJ chunks fetched over HTTPS, Release.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>
    /// Only Task is offered here; Unity's handle also has Result, Status and a Completed event.
    /// </summary>
    public struct AsyncOperationHandle<T>
    {
        public Task<T> Task { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        sealed record Location(string InternalId) : IResourceLocation;
        sealed class Locator : IResourceLocator
        {
            internal readonly Dictionary<string, Location> Map = new();
            public IEnumerable<object> Keys => Map.Keys;
        }

        static readonly HttpClient Http = new();
        static Locator _locator;
        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }
        public static IEnumerable<IResourceLocator> ResourceLocators => _locator == null ? new IResourceLocator[0] : new[] { _locator };

        /// <summary>
        /// Reads catalog.json synchronously, once; Unity loads its catalog asynchronously.
        /// </summary>
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
        {
            if (_locator == null)
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")));
                _locator = new Locator();
                foreach (JsonElement e in doc.RootElement.GetProperty("locations").EnumerateArray())
                {
                    _locator.Map[e.GetProperty("key").GetString()] = new Location(e.GetProperty("id").GetString());
                }
            }
            return new AsyncOperationHandle<IResourceLocator> { Task = Task.FromResult<IResourceLocator>(_locator) };
        }

        /// <summary>
        /// Unity instantiates a prefab from loaded content; this stub downloads an OBJ mesh and
        /// builds a new GameObject, and an unknown key fails with KeyNotFoundException rather than
        /// Unity's InvalidKeyException.
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null)
            => new AsyncOperationHandle<GameObject> { Task = Instantiate(key.ToString(), position, rotation, parent) };

        /// <summary>Fetches the OBJ at the transformed id; builds the GameObject on the main thread.</summary>
        static async Task<GameObject> Instantiate(string key, Vector3 position, Quaternion rotation, Transform parent)
        {
            Location loc = _locator?.Map.GetValueOrDefault(key) ?? throw new KeyNotFoundException("No location for key " + key);
            string obj = await Http.GetStringAsync(InternalIdTransformFunc?.Invoke(loc) ?? loc.InternalId).ConfigureAwait(false);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (string[] p in obj.Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 4))
            {
                if (p[0] == "v")
                {
                    vertices.Add(new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture)));
                }
                else if (p[0] == "f")
                {
                    int[] f = p.Skip(1).Select(s => int.Parse(s.Split('/')[0]) - 1).ToArray();
                    for (int i = 1; i + 1 < f.Length; i++)
                    {
                        triangles.AddRange(new[] { f[0], f[i], f[i + 1] });
                    }
                }
            }
            return await Engine.OnMainThread(() =>
            {
                var mesh = new Mesh { name = key, vertices = vertices.ToArray(), triangles = triangles.ToArray() };
                var go = new GameObject(key.Substring(key.LastIndexOf('/') + 1));
                go.transform.SetParent(parent, false);
                (go.transform.position, go.transform.rotation) = (position, rotation);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>();
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                return go;
            });
        }

        /// <summary>Gives back what the operation made: an instantiated GameObject is destroyed.</summary>
        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
            if (handle.Task.IsCompletedSuccessfully && handle.Task.Result is GameObject instance)
            {
                Object.Destroy(instance);
            }
        }

        public static bool ReleaseInstance(GameObject instance)
        {
            Object.Destroy(instance);
            return instance != null;
        }
    }
}
