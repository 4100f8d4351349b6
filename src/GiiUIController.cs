/*
 * Scene controller for the UI Toolkit screens, the two cameras, the sky and sun, and a shared
 * progress indicator. It also passes the player transform to the chunk-streaming and NavMesh
 * managers. OnEnable finds the two managers and gives them the starting point. It then
 * instantiates each screen prefab as a child keyed by prefab name, initializes its GiiUIViewBase
 * and shows the first screen. OnChangeUI shows the screen whose key matches and hides all the
 * others through the display style of each root element. The server connections wrap their awaits
 * in ProgressStart/ProgressEnd, which share one progress instance and a counter. OnDisable
 * destroys the screens, and OnDestroy disconnects from the avatar server.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class GiiUIController : MonoBehaviour
{
    /// <summary>
    /// Toggle flips whichever camera is active; the other two values select one camera outright.
    /// </summary>
    public enum ChangeCam
    {
        Toggle,
        TopCamera,
        FpsCamera
    }

    /// <summary>
    /// Each value is mapped in SetPartOfDay to one skybox and one sun color and intensity.
    /// </summary>
    public enum SkyState
    {
        Dawn,
        Noon,
        Cloudy,
        Dusk,
        Night
    }

    [Header("カメラ設定")]
    [SerializeField] private Camera _topCamera; // 俯瞰視点カメラ
    [SerializeField] private Camera _fpsCamera; // 一人称視点カメラ
    [Header("開始地点")]
    [SerializeField] private Transform _startingPoint; // プレイヤーの初期配置
    [Header("メニュー設定")]
    [SerializeField] private List<GameObject> _uiDocPrefabList; // UI Toolkit のプレハブ一覧
    [SerializeField] private GameObject _uiProgressPrefab;
    [Header("環境設定")]
    [SerializeField] private Light _directionalLight; // 太陽
    [SerializeField] private Material _dawnSkybox;  // 朝焼け(6:00)
    [SerializeField] private Material _noonSkybox;  // 昼(12:00)
    [SerializeField] private Material _cloudSkybox; // 曇天(14:00)
    [SerializeField] private Material _duskSkybox;  // 夕焼け(16:00)
    [SerializeField] private Material _eveningSkybox;  // 夜(20:00)
    // UI Toolkit のプレハブインスタンス一覧
    private Dictionary<string, GameObject> _instanceList = new Dictionary<string, GameObject>();

    // マップチャンクのストリーミング
    private ZalvinorMapStreamingManager _streamingMgr;
    // ナビゲーションメッシュデータ
    private ZalvinorNavMeshSurfaceManager _navMeshMgr;

    // ステータス表示
    private GameObject _progress;
    /// <summary>
    /// Count of ProgressStart calls not yet matched by ProgressEnd; the indicator hides when it
    /// returns to zero.
    /// </summary>
    private int _startProgressCount;

    /// <summary>
    /// 時間帯の設定(他プレイヤーとも同期)
    /// </summary>
    public void SetPartOfDay(SkyState skyState, bool bNeedSync)
    {
        // Any value outside the listed cases falls through to the Night settings.
        switch(skyState)
        {
            case SkyState.Dawn:
                RenderSettings.skybox = _dawnSkybox;
                _directionalLight.color = new Color(0.64f, 0.65f, 0.75f);
                _directionalLight.intensity = 0.6f;
                break;
            case SkyState.Noon:
                RenderSettings.skybox = _noonSkybox;
                _directionalLight.color = new Color(1.00f, 1.00f, 1.00f);
                _directionalLight.intensity = 1.0f;
                break;
            case SkyState.Cloudy:
                RenderSettings.skybox = _cloudSkybox;
                _directionalLight.color = new Color(0.84f, 0.84f, 0.84f);
                _directionalLight.intensity = 0.6f;
                break;
            case SkyState.Dusk:
                RenderSettings.skybox = _duskSkybox;
                _directionalLight.color = new Color(1.00f, 0.56f, 0.44f);
                _directionalLight.intensity = 0.8f;
                break;
            case SkyState.Night:
            default:
                RenderSettings.skybox = _eveningSkybox;
                _directionalLight.color = new Color(0.22f, 0.32f, 0.67f);
                _directionalLight.intensity = 0.6f;
                break;
        }

        // Refreshes ambient lighting so it follows the skybox that was just assigned.
        DynamicGI.UpdateEnvironment();

        // With bNeedSync the new state is sent to the other players; without it, only the local
        // PlayUI screen is updated to match.
        if (bNeedSync)
        { 
            GiiSystem.GiiAvatarsManager.getInstance().SendSkyState(skyState);
        }
        else
        {
            // GetZalvinorUI looks up by prefab name, so a screen prefab named PlayUI has to be in
            // the list.
            var playUI = (GiiUIViewPlay)GetZalvinorUI("PlayUI");
            if (playUI != null)
            {
                playUI.SetSkyState(skyState);
            }
        }
    }

    public async void ConnectChunkServer()
    {
        ProgressStart("Load\r\nChunks");
        // The finally block makes ProgressEnd balance ProgressStart even when LoadChunk throws.
        try
        {
            await _streamingMgr.LoadChunk();
        }
        finally
        {
            ProgressEnd();
        }
    }

    /// <summary>
    /// アバターサーバー接続
    /// </summary>
    public async void ConnectAvatarServer(string vrmName, string roomName)
    {
        ProgressStart("Connect\r\nMagicOnion");
        // The avatar is spawned at the starting point's position.
        var player = await GiiSystem.GiiAvatarsManager.getInstance().ConnectServer(roomName, vrmName, _startingPoint.position);
        ProgressEnd();

        // A null player leaves both managers on the starting point and the cameras unchanged.
        if (player != null)
        {
            // ストリーミングマネージャー設定
            if (_streamingMgr != null)
            {
                _streamingMgr.playerTransform = player.transform;
            }
            // サーフェスマネージャー設定
            if (_navMeshMgr != null)
            {
                _navMeshMgr._playerTransform = player.transform;
            }

            Debug.Log("カメラ初期化(FPS)");
            // ChangeCamera reads the local player, so it is called only after a player exists.
            ChangeCamera(ChangeCam.FpsCamera);
        }
    }

    /// <summary>
    /// DebugView 有効/無効
    /// </summary>
    public void SetDebugView()
    {
        DebugView debugView = GetComponent<DebugView>();
        if (debugView == null)
        {
            return;
        }
        if (debugView.enabled)
        {
            debugView.enabled = false;
        }
        else
        { 
            debugView.enabled = true;
        }
    }

    /// <summary>
    /// カメラ TPS/FPS 切り替え
    /// </summary>
    public void ChangeCamera(ChangeCam changeCam)
    {
        // The current mode is read from the top camera's enabled flag. Awake enables that camera,
        // so the first Toggle switches to FPS.
        var bTpsCameraActive = _topCamera.enabled;
        switch (changeCam)
        {
            case ChangeCam.Toggle:
                bTpsCameraActive = !bTpsCameraActive;
                break;
            case ChangeCam.TopCamera:
                bTpsCameraActive = true;
                break;
            case ChangeCam.FpsCamera:
                bTpsCameraActive = false;
                break;
        }

        var cameraFps = _fpsCamera.GetComponent<GiiCameraFps>();
        var camera = _topCamera.GetComponent<GiiCamera>();
        if (bTpsCameraActive)
        {
            // Only the camera being activated gets the local player as its target.
            camera.SetTarget(GiiSystem.GiiAvatarsManager.getInstance().GetLocalPlayer().transform);
        }
        else
        {
            cameraFps.SetTarget(GiiSystem.GiiAvatarsManager.getInstance().GetLocalPlayer());
        }
        camera.SetActive(bTpsCameraActive);
        cameraFps.SetActive(!bTpsCameraActive);
        _topCamera.enabled = bTpsCameraActive;
        // The AudioListeners are switched with their cameras, so only one listener is active at a
        // time.
        _topCamera.GetComponent<AudioListener>().enabled = bTpsCameraActive;
        _fpsCamera.enabled = !bTpsCameraActive;
        _fpsCamera.GetComponent<AudioListener>().enabled = !bTpsCameraActive;
    }

    /// <summary>
    /// 起動処理
    /// </summary>
    private void Awake()
    {
        // カメラの初期化処理
        if (_topCamera == null || _fpsCamera == null)
        {
            Debug.Log("Camera wa not set.");
        }
        // The game starts on the top camera, with the FPS camera off.
        _topCamera.enabled = true;
        _fpsCamera.enabled = false;
    }

    /// <summary>
    /// オブジェクトが有効になっているとき
    /// </summary>
    private void OnEnable()
    {
        // Both managers are optional components on this object; a missing one is skipped here and
        // in ConnectAvatarServer.
        _streamingMgr = GetComponent<ZalvinorMapStreamingManager>();
        if (_streamingMgr != null)
        {
            // ストリーミングマネージャーにプレイヤー初期位置を設定する(仮)
            _streamingMgr.playerTransform = _startingPoint;
        }
        _navMeshMgr = GetComponent<ZalvinorNavMeshSurfaceManager>();
        if (_navMeshMgr != null)
        {
            // ナビゲーションメッシュマネージャーにプレイヤー初期位置を設定する(仮)
            _navMeshMgr._playerTransform = _startingPoint;
        }

        // キャッシュパス情報をプラグインに送る
        GiiSystem.GiiAvatarsManager.getInstance().GetCachePath();

        // UI Toolkit 初期化
        string startPage = null;
        // Each instance is keyed by its prefab's name, so two prefabs with the same name make
        // Dictionary.Add throw. List order decides the opening screen, because startPage is the
        // first prefab that instantiated.
        foreach (var uiDocPrefab in _uiDocPrefabList)
        {
            // インスタンス化
            var uiDocInstance = Instantiate(uiDocPrefab, transform);
            if (uiDocInstance == null)
            {
                continue;
            }

            // リストに追加
            _instanceList.Add(uiDocPrefab.name, uiDocInstance);
            if (startPage == null)
            {
                startPage = uiDocPrefab.name;
            }

            var uiViewBase = uiDocInstance.GetComponent<GiiUIViewBase>();
            if (uiViewBase != null)
            {
                // Every screen is initialized before OnChangeUI runs, so each OnInitialize comes
                // before any OnActiveUI.
                uiViewBase.Initialize(this, uiDocInstance);
            }
        }

        // 初期化処理をすべて実行した後で ChangeUI を実行する
        OnChangeUI(startPage);
    }   
    
    public GiiUIViewBase GetZalvinorUI(string prefabName)
    {
        // The indexer throws for an unknown name. The null check covers an instance that was
        // destroyed, because Unity's == treats a destroyed object as null.
        var obj = _instanceList[prefabName];
        if (obj == null)
        {
            return null;
        }
        else
        { 
            return obj.GetComponent<GiiUIViewBase>();
        }
    }

    /// <summary>
    /// オブジェクトが無効になったとき
    /// </summary>
    private void OnDisable()
    {
        // OnEnable builds the screens again.
        foreach (var uiDocInstance in _instanceList.Values)
        {
            // Clearing the keys lets a later OnEnable add the same prefab names again without a
            // duplicate-key error.
            Destroy(uiDocInstance);
        }
        _instanceList.Clear();
    }

    /// <summary>
    /// オブジェクトが破棄されたとき
    /// </summary>
    private void OnDestroy()
    {
        GiiSystem.GiiAvatarsManager.getInstance().DisconnectServer();
    }

    /// <summary>
    /// UI変更
    /// </summary>
    public void OnChangeUI(string name)
    {
        // Title シーンに戻ったらチャンク破棄
        if (name.Equals("TopUI"))
        {
            // Returning to TopUI releases every streamed chunk.
            if (_streamingMgr != null)
            {
                _streamingMgr.UnloadChunk();
            }
        }

        foreach (KeyValuePair<string, GameObject> pair in _instanceList)
        {
            var uiDocument = pair.Value.GetComponent<UIDocument>();
            // Only the screen whose key matches is shown; a name that matches no key hides every
            // screen.
            bool bActive = pair.Key == name;
            SetUIActive(uiDocument, bActive);

            if (bActive)
            {
                var uiViewBase = pair.Value.GetComponent<GiiUIViewBase>();
                if (uiViewBase != null)
                {
                    // The view's activation hook runs every time it is selected, even if it was
                    // already shown.
                    uiViewBase.SetActiveUI();
                }
            }
        }
    }

    /// <summary>
    /// スクリプト (ZalvinorInputHook) からの呼び出し
    /// </summary>
    public void OnRecieveMessage(GameObject sender, string message)
    {

        var playUI = (GiiUIViewPlay)GetZalvinorUI("PlayUI");
        if (playUI != null)
        {
            playUI.OnRecieveMessage(sender, message);
        }
    }
 
    public bool IsHitMenu(Vector2 position)
    {
        foreach (KeyValuePair<string, GameObject> pair in _instanceList)
        {
            var uiDocument = pair.Value.GetComponent<UIDocument>();
            // Hidden screens are skipped. The first displayed screen that has a view decides the
            // result, and OnChangeUI leaves at most one screen displayed.
            if (uiDocument.rootVisualElement.style.display != DisplayStyle.Flex)
            {
                continue;
            }

            var uiViewBase = pair.Value.GetComponent<GiiUIViewBase>();
            if (uiViewBase != null)
            {
                return uiViewBase.IsHitMenu(position);
            }
        }
        return false;
    }

    /// <summary>
    /// UI Toolkit の有効化/無効化
    /// </summary>
    private void SetUIActive(UIDocument uiDoc, bool active)
    {
        if (uiDoc != null)
        {
            // DisplayStyle.None removes the root from layout, hiding the whole screen.
            uiDoc.rootVisualElement.style.display = active ? DisplayStyle.Flex : DisplayStyle.None; // 表示・非表示
        }
    }

    /// <summary>
    /// アバターサーバーに接続中を表示する。
    /// </summary>
    public void ProgressStart(string caption)
    {
        // One progress instance is reused. A new caption hides and re-shows it, and every call
        // adds one to the counter.
        if (_progress != null)
        {
            _progress.GetComponent<GiiUIProgress>().HideLoading();
        }
        else
        {
            _progress = Instantiate(_uiProgressPrefab, transform);
        }
        _progress.GetComponent<GiiUIProgress>().ShowLoading(caption);
        _startProgressCount++;
    }

    /// <summary>
    /// 表示終了
    /// </summary>
    public void ProgressEnd()
    {
        if (_progress == null)
        {
            return;
        }
        _startProgressCount--;
        // Example: two overlapping starts raise the count to 2. The first end brings it to 1 and
        // the indicator stays; the second brings it to 0 and the indicator hides.
        if (_startProgressCount == 0)
        {
            _progress.GetComponent<GiiUIProgress>().HideLoading();
        }
    }
}
