using UnityEngine;

/// <summary>
/// 頭上にプレイヤー名を表示する(子オブジェクトのTextMesh、常にカメラへ向ける)
/// </summary>
public class GiiAvatarNamePlate : MonoBehaviour
{
    private TextMesh _text;

    /// <summary>
    /// プレイヤー名を設定する(初回に名札オブジェクトを作る)
    /// </summary>
    public void SetPlayerName(string playerName)
    {
        if (_text == null)
        {
            var plate = new GameObject("NamePlate");
            plate.transform.SetParent(transform, false);
            plate.transform.localPosition = Vector3.up * (GiiUtil.GetAvatarHeight(gameObject) + 0.2f);
            _text = plate.AddComponent<TextMesh>();
            _text.anchor = TextAnchor.LowerCenter;
            _text.characterSize = 0.05f;
            _text.color = Color.white;
        }
        _text.text = playerName;
    }

    void LateUpdate()
    {
        // Billboard: the plate turns with the camera so the name reads from any side.
        Camera cam = Camera.main;
        if (_text != null && cam != null)
        {
            _text.transform.rotation = cam.transform.rotation;
        }
    }
}
