/*
 * Maintains one runtime NavMeshData, rebuilt from the meshes and terrains of the registered chunk
 * objects. RegistTarget and RemoveTarget only change the target list and set a dirty flag. Update
 * starts a rebuild when the flag is set and no previous async build is still running. Each rebuild
 * gathers sources from every target and updates the NavMesh inside a 300 by 100 by 300 box
 * centered on the player, or on (150, 0, 150) when there is no player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class ZalvinorNavMeshSurfaceManager : MonoBehaviour
{
    public Transform _playerTransform;
    /// <summary>
    /// Emptied and refilled on every rebuild.
    /// </summary>
    public List<NavMeshBuildSource> _sources = new List<NavMeshBuildSource>();
    
    private NavMeshData _navMeshData;

    public float _playerRadius = 0.3f;
    public float _playerHeight = 1.6f;

    public NavMeshBuildSettings _buildSettings;
    private List<GameObject> _bakeTarget = new List<GameObject>();

    private bool _bakeTargetChanged = false;
    private AsyncOperation _bakeOperation;

    void Start()
    {
        // Agent settings come from the player's size; the voxel size is 0.3 / 3 = 0.1 with the
        // defaults.
        _buildSettings.agentRadius = _playerRadius;
        _buildSettings.agentHeight = _playerHeight;
        _buildSettings.agentClimb = 0.75f;
        _buildSettings.agentSlope = 45.0f;
        _buildSettings.overrideVoxelSize = true;
        _buildSettings.voxelSize = _playerRadius / 3;
        // With overrideTileSize off, the tile size set below is not applied.
        _buildSettings.overrideTileSize = false;
        _buildSettings.tileSize = 256;
        _buildSettings.minRegionArea = 2;
        _buildSettings.buildHeightMesh = true;

        _navMeshData = new NavMeshData();
        // The data is registered once; later async updates change this same instance in place.
        NavMesh.AddNavMeshData(_navMeshData);
    }

    // Update is called once per frame
    void Update()
    {
        if (_bakeTargetChanged && (_bakeOperation == null || _bakeOperation.isDone))
        {
            // The flag is cleared before the rebuild starts. Changes made during an async rebuild
            // then trigger one further rebuild once it has ended, and several changes in one frame
            // share a single rebuild.
            _bakeTargetChanged = false;
            StartCoroutine(UpdateNavMeshRoutine());
        }
    }

    public void RegistTarget(GameObject chunk)
    {
        // A chunk that is already registered does not mark the NavMesh for a rebuild.
        if (!_bakeTarget.Contains(chunk))
        {
            _bakeTarget.Add(chunk);
            _bakeTargetChanged = true;
        }
    }

    public void RemoveTarget(GameObject chunk)
    {
        // Removing an unknown chunk changes nothing and triggers no rebuild.
        if (_bakeTarget.Contains(chunk))
        { 
            _bakeTarget.Remove(chunk);
            _bakeTargetChanged = true;
        }
    }

    private IEnumerator UpdateNavMeshRoutine()
    {
        // Water:4
        int waterLayer = LayerMask.NameToLayer("Water");
        _sources.Clear();
        // GetAreaFromName は負荷が高そうなのであらかじめ取っておく
        int walkableArea = NavMesh.GetAreaFromName("Walkable");
        foreach (var target in _bakeTarget)
        {
            MeshFilter[] meshFilters = target.GetComponentsInChildren<MeshFilter>();
            foreach (var mesh in meshFilters)
            {
                // 水のレイヤーならはじく
                if (mesh.gameObject.layer == waterLayer)
                {
                    continue;
                }

                // メッシュがnullならはじく
                if (mesh.sharedMesh == null)
                {
                    continue;
                }

                // メッシュの読み取りを有効にしていなければはじく
                if (!mesh.sharedMesh.isReadable)
                {
                    continue;
                }

                if (mesh.sharedMesh.vertexCount == 0 || mesh.sharedMesh.triangles.Length == 0)
                {
                    continue;
                }

                NavMeshBuildSource source = new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Mesh,
                    sourceObject = mesh.sharedMesh,
                    transform = mesh.transform.localToWorldMatrix,
                    area = walkableArea,
                    size = mesh.sharedMesh.bounds.size,
                    component = mesh
                };
                _sources.Add(source);
            }

            Terrain[] terrain = target.GetComponentsInChildren<Terrain>();
            foreach (var sub in terrain)
            {
                if (sub.terrainData == null)
                {
                    continue;
                }
                NavMeshBuildSource source = new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Terrain,
                    sourceObject = sub.terrainData,
                    transform = Matrix4x4.TRS(
                        sub.transform.position,
                        sub.transform.rotation,
                        Vector3.one
                    ),
                    // サンプルに無いが指定しないとウォーキングに登録されてしまう
                    area = walkableArea,
                    size = sub.terrainData.size,
                    component = sub
                };
                _sources.Add(source);
            }
        }

        // Only the 300 by 300 area around this center is rebuilt, so chunks farther away add no
        // NavMesh.
        var buildCenter = _playerTransform == null ? new Vector3(150, 0, 150) : _playerTransform.position;
        // 指定した範囲内で生成を行う
        var updateSurface = NavMeshBuilder.UpdateNavMeshDataAsync(_navMeshData, _buildSettings, _sources, new Bounds(buildCenter, new Vector3(300, 100, 300 )));
        _bakeOperation = updateSurface;
        // Update's isDone check on _bakeOperation holds back the next rebuild until this one ends.
        yield return updateSurface;
        // The full triangulation is computed only to log the vertex count after each bake.
        var triangulation = NavMesh.CalculateTriangulation();
        Debug.Log(string.Format("Baked. NavMeshの頂点数: {0}", triangulation.vertices.Length));
    }
}
