/*
 * Runs the avatar selection screen. When the view becomes active it fills the name field with the
 * stored player name, asks the server for its avatar file list, and downloads each "Avatar_" file
 * that is not yet in the local cache. It then rebuilds the dropdown from the .vrm files already in
 * the cache folder. Picking an entry loads that file's thumbnail into the image element. Start
 * needs a name and a room; it stores the name, connects to the avatar server with the chosen
 * avatar and room, and switches to "PlayUI". OnInitialize uses the dropdown found in OnEnable, so
 * OnEnable must run first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements; // com.unity.ui.toolkit が必要です
using UnityEngine.Networking;
using System.Threading.Tasks;
using System.IO;
using GiiSystem;

/* ================================================================
 * オープニング画面
 * 
 * ================================================================
 */

public class GiiUIViewMain : GiiUIViewBase
{
    /// <summary>
    /// These elements are looked up by their UXML names in OnEnable; a missing name leaves the
    /// field null.
    /// </summary>
    private VisualElement _root;
    private DropdownField _avatarListField;
    private VisualElement _avatarImage;
    private TextField _nameField;
    private TextField _roomField;
    private Button _startButton;
    private Button _exitButton;

    /// <summary>
    /// Maps each display name, which is the file name without its extension, to the full cached
    /// path; LoadAllVrmFiles clears and refills it.
    /// </summary>
    private Dictionary<string, string> _avatarLocalPathMap = new Dictionary<string, string>();

    /// <summary>
    /// Registers the dropdown callback on the element that OnEnable assigned, so it relies on
    /// OnEnable having run first.
    /// </summary>
    protected override void OnInitialize()
    {
        GiiAvatarsManager.getInstance().GetCachePath();
        _avatarListField.RegisterValueChangedCallback(OnDropdownChanged);
    }

    void OnEnable()
    {
        var uiDoc = GetComponent<UIDocument>();
        _root = uiDoc.rootVisualElement;
        _avatarListField = _root.Q<DropdownField>("AvatarList");
        _avatarImage = _root.Q<VisualElement>("AvatarImage");
        _nameField = _root.Q<TextField>("NameField");
        _roomField = _root.Q<TextField>("RoomField");
        _exitButton = _root.Q<Button>("ExitButton");
        _startButton = _root.Q<Button>("StartButton");

        // Exit goes back to the view named "TopUI".
        _exitButton.clicked += () => ChangeUI("TopUI");

        if (_startButton != null)
        {
            _startButton.clicked += OnStartButtonClicked;
        }
    }
    void OnDisable()
    {
        if (_avatarListField != null)
        {
            _avatarListField.UnregisterValueChangedCallback(OnDropdownChanged);
        }
    }
    /// <summary>
    /// The returned task is not awaited, so this returns at once while the download and listing
    /// continue over later frames.
    /// </summary>
    protected override void OnActiveUI()
    {
        //リモートアバターリストからダウンロードとローカルアバターリストの構築
        InitializeAsync();
    }

    private async void OnStartButtonClicked()
    {
        // If either field is empty, nothing happens: no progress is shown and no connection is
        // made.
        if (_nameField.value.Length == 0 || _roomField.value.Length == 0)
        {
            return;
        }
        _controller.ProgressStart("Connect\r\nAvatarServer");

        // サーバーに接続
        GiiAvatarsManager.getInstance().SetPlayerName(_nameField.value);
        // The dropdown value is a display name such as "Avatar_x", that is, a cached file name
        // without ".vrm".
        _controller.ConnectAvatarServer(_avatarListField.value, _roomField.value);

        _controller.ProgressEnd();

        ChangeUI("PlayUI");
    }

    /// <summary>
    /// JsonUtility fills the field named "items", which matches the key that GetVrmFileListAsync
    /// wraps around the server's array.
    /// </summary>
    private struct VrmFileListWrapper { public List<string> items; }

    /// <summary>
    /// Download errors are only logged, so LoadAllVrmFiles still runs and lists whatever is already
    /// cached even when the server cannot be reached.
    /// </summary>
    private async Task InitializeAsync()
    {
        _controller.ProgressStart("Load\r\nAvatars");
        _nameField.value = GiiAvatarsManager.getInstance().GetPlayerName();
        try
        {
            await DownloadAllVrmFilesAsync();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"初期化のダウンロード処理中にエラーが発生しました: {ex.Message}");
        }
        LoadAllVrmFiles();
        _controller.ProgressEnd();
    }
    /// <summary>
    /// Rebuilds the choices only from cache files whose names start with "Avatar_". For example,
    /// "Avatar_A.vrm" is listed as "Avatar_A", while "B.vrm" is skipped.
    /// </summary>
    private void LoadAllVrmFiles()
    {
        _avatarListField.choices.Clear();
        _avatarLocalPathMap.Clear();
        string[] vrmFiles = Directory.GetFiles(GiiAvatarsManager.getInstance().GetCachePath(), "*.vrm");
        string firstFilename = null;
        foreach (string file in vrmFiles)
        {
            string fileName = Path.GetFileName(file);

            if (!fileName.StartsWith("Avatar_")) continue;

            // 表示用の名前（拡張子なし）
            string displayName = Path.GetFileNameWithoutExtension(fileName);

            // ドロップダウンに追加
            _avatarListField.choices.Add(displayName);

            // 辞書に「表示名 -> フルパス」を保存
            _avatarLocalPathMap.Add(displayName, file);

            if (string.IsNullOrEmpty(firstFilename))
            {
                firstFilename = displayName;
            }
        }
        // An existing selection is kept, and the first listed file is chosen only when nothing is
        // selected yet. Setting the value raises the change event, which loads the thumbnail.
        if ((!string.IsNullOrEmpty(firstFilename)) && string.IsNullOrEmpty(_avatarListField.value))
        {
            _avatarListField.value = firstFilename;
        }
    }
    /// <summary>
    /// The server list is handled one file at a time, and each download is awaited before the next
    /// begins. This shows its own progress caption inside the caption set by InitializeAsync.
    /// </summary>
    private async Task DownloadAllVrmFilesAsync()
    {
        Debug.Log($"サーバーとのアバター同期を開始します...");
        _controller.ProgressStart("Download\r\nAvatars");
        // サーバーからリストを取得
        List<string> serverFiles = await GetVrmFileListAsync();
        string cacheRoot = Path.GetFullPath(GiiAvatarsManager.getInstance().GetCachePath());
        // The trailing separator makes the prefix check match whole folders, so a sibling such as
        // "cache2" does not pass as a subfolder of "cache".
        if (!cacheRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            cacheRoot += Path.DirectorySeparatorChar;
        }
        foreach (string remoteFilename in serverFiles)
        {
            if (!remoteFilename.StartsWith("Avatar_")) continue;
            // ローカル保存先のパスを計算
            string localFilePath = Path.Combine(GiiAvatarsManager.getInstance().GetCachePath(), remoteFilename);
            // キャッシュフォルダ外を指すファイル名は扱わない
            if (!Path.GetFullPath(localFilePath).StartsWith(cacheRoot, StringComparison.Ordinal))
            {
                // A name such as "Avatar_a/../../x.vrm" resolves outside the cache root and is
                // skipped with a warning.
                Debug.LogWarning($"不正なアバターファイル名をスキップします: {remoteFilename}");
                continue;
            }

            // 【比較ポイント】
            // 「ファイルが存在しない」場合でのみダウンロードを行う
            if (!File.Exists(localFilePath))
            {
                // Only files missing from the cache are fetched, so a file that already exists
                // locally is never downloaded again.
                Debug.Log($"新着アバターを発見。ダウンロードします: {remoteFilename}");
                // ダウンロードURLを作成 (サーバーの仕様に合わせて調整が必要な場合があります)
                string downloadUrl = GiiAvatarsManager.getInstance().GetServerUrl() + "/assets/avatars/download/" + remoteFilename;

                // ダウンロード実行
                await DownloadVrmFileAsync(downloadUrl, localFilePath);
            }
        }
        _controller.ProgressEnd();
    }
    /// <summary>
    /// Polls the request once per yield until it is done. It returns false and writes nothing on
    /// failure; on success it writes the whole response body to savePath.
    /// </summary>
    private async Task<bool> DownloadVrmFileAsync(string url, string savePath)
    {
        using var request = UnityWebRequest.Get(url);

        var operation = request.SendWebRequest();

        while (!operation.isDone)
        {
            await Task.Yield();
        }

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"ダウンロード失敗 ({url}): {request.error}");
            return false;
        }

        // 成功したらファイルに書き出し
        var bytes = request.downloadHandler.data;
        await File.WriteAllBytesAsync(savePath, bytes);

        return true; // 成功
    }

    /// <summary>
    /// The thumbnail is read from the cache path rebuilt from the selected name plus ".vrm", not
    /// from _avatarLocalPathMap.
    /// </summary>
    private void OnDropdownChanged(ChangeEvent<string> evt)
    {
        // サムネイル
        Texture2D thumb = VrmThumbnailFixedExtractor.ExtractThumbnail(Path.Combine(GiiAvatarsManager.getInstance().GetCachePath(), evt.newValue + ".vrm"));
        _avatarImage.style.backgroundImage = new StyleBackground(thumb);
    }

    /// <summary>
    /// Uses a 5-second timeout. A connection or protocol error returns an empty list, so the caller
    /// downloads nothing.
    /// </summary>
    public async Task<List<string>> GetVrmFileListAsync()
    {
        string listUrl = GiiAvatarsManager.getInstance().GetServerUrl() + "/assets/avatars/list";

        using (UnityWebRequest webRequest = UnityWebRequest.Get(listUrl))
        {
            webRequest.timeout = 5;
            var operation = webRequest.SendWebRequest();
            while (!operation.isDone)
            {
                await Task.Yield();
            }
            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log($"サーバー接続エラー: {webRequest.error}");
                return new List<string>();
            }
            else
            {
                string jsonResponse = webRequest.downloadHandler.text;
                // JsonUtility は配列を直接パースできないため 'items' で包む
                string wrappedJson = "{\"items\":" + jsonResponse + "}";
                try
                {
                    // A response of ["Avatar_a.vrm"] becomes {"items":["Avatar_a.vrm"]}, and the
                    // parser returns its items list.
                    VrmFileListWrapper wrapper = JsonUtility.FromJson<VrmFileListWrapper>(wrappedJson);
                    return wrapper.items;
                }
                catch (Exception e)
                {
                    Debug.LogError($"JSONパース失敗: {e.Message}");
                    // エラー時は空のリストを返す
                    return new List<string>();
                }
            }
        }
    }

}
