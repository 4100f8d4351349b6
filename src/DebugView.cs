using UnityEngine;

/// <summary>
/// デバッグ表示。有効な間、1秒ごとにフレームレートとローカルプレイヤーの位置をログに出す
/// </summary>
public class DebugView : MonoBehaviour
{
    private float _elapsed;
    private int _frames;

    void OnEnable()
    {
        _elapsed = 0;
        _frames = 0;
    }

    void Update()
    {
        _frames++;
        _elapsed += Time.deltaTime;
        if (_elapsed < 1.0f)
        {
            return;
        }

        // Looked up among the scene's objects: before the first Start the manager has no local player id.
        GiiAvatarLocal[] players = FindObjectsByType<GiiAvatarLocal>(FindObjectsSortMode.None);
        string position = "-";
        if (players.Length > 0)
        {
            Vector3 p = players[0].transform.position;
            position = $"({p.x:F2}, {p.y:F2}, {p.z:F2})";
        }
        Debug.Log($"[DebugView] FPS {_frames / _elapsed:F1} Player {position}");
        _elapsed = 0;
        _frames = 0;
    }
}
