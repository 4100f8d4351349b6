/*
 * Streams map chunks from Addressables around the player. The world is divided into chunkSize
 * squares on x and z. A (2*viewDistance+1)-square block of cells centered on the player's cell is
 * kept loaded. LoadChunk points asset locations at the server URL, initializes Addressables and
 * runs a first UpdateChunks. After that, Update runs UpdateChunks whenever the player enters a
 * different cell. Loaded chunks are registered with the ZalvinorNavMeshSurfaceManager and released
 * chunks unregistered, so the NavMesh follows the loaded terrain.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System.Threading.Tasks;
using System.Linq;

public class ZalvinorMapStreamingManager : MonoBehaviour
{
    /// <summary>
    /// While this is null, Update does nothing and no chunks are added or released.
    /// </summary>
    public Transform playerTransform;

    // 管理中のチャンク
    private Dictionary<string, GameObject> _loadedChunks = new Dictionary<string, GameObject>();
    // 通信中のチャンク
    private HashSet<string> _loadingChunks = new HashSet<string>();
    // 直近処理したチャンク
    private Vector2Int _currentGrid = new Vector2Int(-999, -999);
    // 描画サイズ
    public float chunkSize = 100f;
    // 描画距離
    public int viewDistance = 1;
    // NavMesh生成
    private ZalvinorNavMeshSurfaceManager _surfaceManager;

    /// <summary>
    /// 読み込み先をサーバーURLに置き換えてチャンクを読み込む
    /// </summary>
    public async Task LoadChunk()
    {
        // サーバーからロードしてくるよう置き換え
        Addressables.InternalIdTransformFunc = (location) =>
        {
            string baseUrl = GiiSystem.GiiAvatarsManager.getInstance().GetServerUrl().TrimEnd('/');
            // Every location id containing the placeholder prefix is redirected to the server's
            // base URL, with trailing slashes removed.
            return location.InternalId.Replace("https://dummy", baseUrl);
        };

        // Initialization is awaited so the catalog's keys are in ResourceLocators before
        // LoadChunkAsync searches them.
        await Addressables.InitializeAsync().Task;

        UpdateChunks();
    }

    /// <summary>
    /// 読み込まれているチャンクを解放する
    /// </summary>
    public void UnloadChunk()
    {
        foreach(var key in _loadedChunks.Keys)
        {
            var chunk = _loadedChunks[key];
            _surfaceManager.RemoveTarget(chunk);
            Addressables.ReleaseInstance(chunk);
            Debug.Log("チャンク削除: " + key);
        }
        // Cleared after the loop, because removing entries while enumerating the keys would throw.
        _loadedChunks.Clear();
    }

    private void Start()
    {
        _surfaceManager = GetComponent<ZalvinorNavMeshSurfaceManager>();
        if (_surfaceManager == null)
        {
            _surfaceManager = gameObject.AddComponent<ZalvinorNavMeshSurfaceManager>();
        }
    }

    void Update()
    {
        if (playerTransform == null)
        {
            return;
        }

        // FloorToInt makes negative positions land in the right cell: with chunkSize 100, x = -30
        // gives cell -1 and x = 250 gives cell 2.
        int x = Mathf.FloorToInt(playerTransform.position.x / chunkSize);
        int z = Mathf.FloorToInt(playerTransform.position.z / chunkSize);

        if (x != _currentGrid.x || z != _currentGrid.y)
        {
            _currentGrid = new Vector2Int(x, z);
            UpdateChunks();
        }
    }

    /// <summary>
    /// チャンクの更新
    /// </summary>
    private void UpdateChunks()
    {
        HashSet<string> needed = new HashSet<string>();

        for (int dx = -viewDistance; dx <= viewDistance; dx++)
        {
            for (int dz = -viewDistance; dz <= viewDistance; dz++)
            {
                int tx = _currentGrid.x + dx;
                int tz = _currentGrid.y + dz;
                string key = $"{tx}_{tz}";
                needed.Add(key);

                // Cells already loaded or still downloading are skipped, so repeated updates never
                // start a second load for the same key.
                if (!_loadedChunks.ContainsKey(key) && !_loadingChunks.Contains(key))
                {
                    // Not awaited: several chunk loads run at once, and each one records its own
                    // result.
                    LoadChunkAsync(tx, tz, key);
                }
            }
        }

        // Keys are collected first and removed afterward, since the dictionary can't change while
        // it is enumerated.
        List<string> toRemove = new List<string>();
        foreach (var key in _loadedChunks.Keys)
        {
            if (!needed.Contains(key))
            {
                toRemove.Add(key);
            }
        }
        foreach (var key in toRemove)
        {
            var chunk = _loadedChunks[key];
            _surfaceManager.RemoveTarget(chunk);
            Addressables.ReleaseInstance(chunk);
            _loadedChunks.Remove(key);
            Debug.Log("チャンク削除: " + key);
        }
    }

    /// <summary>
    /// 指定したチャンクをロード
    /// </summary>
    private async void LoadChunkAsync(int x, int z, string key)
    {
        // AddressableのアドレスはserverUrlを差し替えている
        string address = $"map/chunk_{x}_{z}";
        Vector3 pos = Vector3.zero;
        bool isContain = false;
        // Only addresses present in a loaded catalog are requested; cells outside the map return
        // with nothing marked.
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Keys.Any(k => k.ToString() == address))
            {
                isContain = true;
                break;
            }
        }

        // 見つからなかったチャンクは読み込まない
        if (!isContain)
        {
            return;
        }

        // Marked before the first await, so an UpdateChunks call during the download sees the key
        // as in flight.
        _loadingChunks.Add(key);
        try
        {
            var handle = Addressables.InstantiateAsync(address, pos, Quaternion.identity);
            GameObject obj = await handle.Task;
            // A chunk that left the view while downloading is given back, as is a failed load.
            if (obj != null && Mathf.Abs(x - _currentGrid.x) <= viewDistance && Mathf.Abs(z - _currentGrid.y) <= viewDistance)
            {
                _loadedChunks.Add(key, obj);
                _surfaceManager.RegistTarget(obj);
                Debug.Log("サーバーからロード成功: " + key);
            }
            else
            {
                Addressables.Release(handle);
                return;
            }
            // Only the kept chunk reaches this point; its terrain material gets the normal-map
            // keyword.
            var terrain = obj.GetComponentInChildren<Terrain>();
            if (terrain != null && terrain.materialTemplate != null)
            {
                terrain.materialTemplate.EnableKeyword("_TERRAIN_NORMAL_MAP");
            }
        }
        catch (System.Exception e)
        {
            Debug.Log("チャンクのロード中にエラーが発生しました (" + address + "): " + e.Message);
        }
        finally
        {
            // The finally block runs after a kept load, a discarded load, a skip from the early
            // return or an exception, so the key can be requested again later.
            _loadingChunks.Remove(key);
        }
    }
}
