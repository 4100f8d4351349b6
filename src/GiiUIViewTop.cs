/*
 * Runs the start screen. The server dropdown gets two fixed choices, and on activation it shows
 * the server URL stored in GiiAvatarsManager. Both login buttons run the same handler: it stores
 * the selected server URL, connects to the chunk server while showing progress, then switches to
 * "MainUI". Quit closes the application.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class GiiUIViewTop : GiiUIViewBase
{
    private VisualElement _root;
    private DropdownField _serverField;
    private Button _googleLoginButton;
    private Button _lineLoginButton;
    private Button _quitButton;

    // プログレスバー関連
    private ProgressBar _progressBar;
    protected override void OnInitialize()
    {
    }

    void OnEnable()
    {
        var uiDoc = GetComponent<UIDocument>();
        _root = uiDoc.rootVisualElement;
        _serverField = _root.Q<DropdownField>("Server");
        _serverField.choices.Add("https://avatar-server.example");
        _serverField.choices.Add("https://localhost:7114");
        _googleLoginButton = _root.Q<Button>("GoogleLoginButton");
        _lineLoginButton = _root.Q<Button>("LineLoginButton");
        _quitButton = _root.Q<Button>("QuitButton");

        // ログインボタン配置
        _googleLoginButton.clicked += OnConnectButtonClicked;
        _lineLoginButton.clicked += OnConnectButtonClicked;

        // 終了ボタン配置
        _quitButton.clicked += () =>
        {
            // Application.Quit has no effect when running in the Unity editor.
            Application.Quit();
        };
    }
    void OnDisable()
    {
    }

    protected override void OnActiveUI()
    {
        _serverField.value = GiiSystem.GiiAvatarsManager.getInstance().GetServerUrl();
    }

    
    private async void OnConnectButtonClicked()
    {
        // Stored before connecting, because other views build request URLs from GetServerUrl.
        GiiSystem.GiiAvatarsManager.getInstance().SetServerUrl(_serverField.value);
        _controller.ProgressStart("connect\r\nChunkServer");

        // サーバーに接続
        _controller.ConnectChunkServer();

        _controller.ProgressEnd();
        ChangeUI("MainUI");
    }
}
