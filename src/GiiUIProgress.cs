using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// ローディング状態の表示を管理するコンポーネント。
/// UIToolkit を使用して、中央にローリングクリスタルと進捗テキストを表示します。
/// </summary>
public class GiiUIProgress : MonoBehaviour
{
    // --- UI要素 ---
    private VisualElement _loadingOverlay; // UI全体を覆う半透明背景
    private VisualElement _spinner;        // ローリングクリスタル（回転対象）
    private Label _progressText;           // 進捗メッセージ

    // --- 内部管理 ---
    private float _currentAngle = 0f;      // 現在の回転角度

    /// <summary>
    /// HideLoading dereferences the overlay, so the UIDocument must contain an element named
    /// LoadingOverlay.
    /// </summary>
    void Awake()
    {
        // UIDocument からルート要素を取得
        var root = GetComponent<UIDocument>().rootVisualElement;

        // 各要素を名前（UXMLで指定する）から検索
        _loadingOverlay = root.Q<VisualElement>("LoadingOverlay");
        _spinner = root.Q<VisualElement>("Spinner");
        _progressText = root.Q<Label>("ProgressText");

        // 起動時は非表示にしておく
        HideLoading();
    }

    /// <summary>
    /// The display check stops the spin whenever HideLoading has set None, so a hidden spinner
    /// costs no style updates.
    /// </summary>
    void Update()
    {
        // ローディング表示中のみ回転アニメーションを実行
        if (_loadingOverlay != null && _loadingOverlay.style.display == DisplayStyle.Flex)
        {
            // 毎秒360度回転
            _currentAngle += 360f * Time.deltaTime;
            // One subtraction is enough while a frame adds under 360 degrees. At deltaTime 0.05
            // the step is 18 degrees, so 350 + 18 = 368 wraps to 8.
            if (_currentAngle >= 360f) _currentAngle -= 360f; // 0-360度に収める

            // UXMLで定義した transform-origin: center により、中心軸で回転されます
            _spinner.style.rotate = new StyleRotate(new Rotate(new Angle(_currentAngle, AngleUnit.Degree)));
        }
    }

    // --- パブリック API ---

    /// <summary>
    /// 非同期処理の開始時に呼び出し、ローディングUIを表示します。
    /// </summary>
    /// <param name="caption">表示するメッセージ（例: "Loading..."）</param>
    public void ShowLoading(string caption)
    {
        // オーバーレイとスピナーを表示
        _loadingOverlay.style.display = DisplayStyle.Flex;
        // Each show starts the crystal from 0 degrees rather than from where the last session
        // stopped.
        _currentAngle = 0f; // リセット

        SetProgress(caption);
    }

    /// <summary>
    /// 表示中のメッセージを更新します。UI Toolkitのラベル更新です。
    /// </summary>
    /// <param name="caption">新しいメッセージ</param>
    public void SetProgress(string caption)
    {
        _progressText.text = caption;
    }

    /// <summary>
    /// ローディングUIを非表示にします。
    /// </summary>
    public void HideLoading()
    {
        _loadingOverlay.style.display = DisplayStyle.None;
    }
}
