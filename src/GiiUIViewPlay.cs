/*
 * Runs the in-room screen. It has buttons for exit, camera toggle, sit, drink and dropping an
 * item, and a sky-state dropdown tied to the controller. A chat log shows received messages;
 * _messages holds their containers in arrival order, matching the children of _messageLog. The log
 * keeps at most 20 entries, and a 1-second timer removes entries older than 600 seconds.
 * LateUpdate moves the IME cursor to the message field while it has focus. IsHitMenu tells callers
 * whether a screen point lands on one of these controls or on an open dropdown popup.
 */
using GiiSystem;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using static GiiUIController;

public class GiiUIViewPlay : GiiUIViewBase
{
    // スカイステートの順番
    public void SetSkyState(GiiUIController.SkyState state)
    {
        // Shown without a ChangeEvent, so a received state is not sent back to the room.
        _skyStateList.SetValueWithoutNotify(_skyStateList.choices[(int)state]);
    }
    
    private VisualElement _root;
    private Button _exitButton;
    private Button _viewButton;
    private Button _sittingButton;
    private Button _drinkButton;
    private Button _putButton;
    private DropdownField _skyStateList;

    /// <summary>
    /// The order of these labels must match the SkyState enum, because the code turns an index into
    /// a state and a state into an index.
    /// </summary>
    private readonly List<string> _skyLabels = new List<string>
    {
        "暁",
        "昼",
        "曇",
        "茜",
        "夜"
    };

    // メッセージ表示まわり
    private Button _sendButton;
    private Button _micButton;
    private TextField _messageField;
    private ScrollView _messageLog;

    /// <summary>
    /// The creation time uses realtimeSinceStartup, so the age of a message does not depend on
    /// Time.timeScale.
    /// </summary>
    private sealed class ChatMessage
    {
        public VisualElement Element { get; }
        public float CreatedTime { get; }

        public ChatMessage(VisualElement element)
        {
            Element = element;
            CreatedTime = Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Oldest first. The front item is always the first child of _messageLog, which both trimming
    /// loops rely on.
    /// </summary>
    private readonly List<ChatMessage> _messages = new List<ChatMessage>();

    private const float MessageLifetime = 600f; // 10分

    /// <summary>
    /// ユーザーのメッセージ表示
    /// </summary>
    public void OnRecieveMessage(GameObject sender, string message)
    {
        // Senders without an IGiiAvatarBase component are ignored and add nothing to the log.
        IGiiAvatarBase giiAvatarBase = sender.GetComponent<IGiiAvatarBase>();
        if (giiAvatarBase == null)
        {
            return;
        }
        string senderName = giiAvatarBase.GetPlayerName();
        // The local player's name is shown in cyan and every other sender's in yellow.
        Color senderColor = giiAvatarBase.IsLocalPlayer() ? Color.cyan : Color.yellow;
        Texture2D senderImage = giiAvatarBase.GetAvatarImage();

        var container = new VisualElement();
        container.style.flexDirection = FlexDirection.Row;
        ////アバター画像
        var character = new VisualElement();
        // A 34-pixel square avatar image with 5-pixel rounded corners.
        character.style.width = character.style.height = 34;
        character.style.backgroundImage = new StyleBackground(senderImage);
        character.style.borderTopLeftRadius = character.style.borderTopRightRadius
            = character.style.borderBottomLeftRadius = character.style.borderBottomRightRadius = 5; // 4角を円弧に
        container.Add(character);
        //プレイヤー&メッセージ
        var vertical = new VisualElement();
        var nameLabel = new Label(senderName);
        nameLabel.AddToClassList("player-name");
        nameLabel.style.color = senderColor;
        nameLabel.style.fontSize = 12;
        vertical.Add(nameLabel);
        var messageLabel = new Label(message);
        messageLabel.AddToClassList("message-text");
        messageLabel.style.color = Color.white;
        messageLabel.style.fontSize = 12;
        messageLabel.style.whiteSpace = WhiteSpace.Normal;   // テキストを折り返す場合
        vertical.Add(messageLabel);
        container.Add(vertical);

        // スタイル微調整（余白の調整）
        nameLabel.style.marginBottom = 0;
        nameLabel.style.marginTop = 2;
        nameLabel.style.paddingBottom = 0;
        nameLabel.style.paddingTop = 1;
        messageLabel.style.marginBottom = 1;
        messageLabel.style.marginTop = 0;
        messageLabel.style.paddingBottom = 1;
        messageLabel.style.paddingTop = 0;
        // ScrollView に追加
        _messageLog.Add(container);

        _messages.Add(new ChatMessage(container));

        // 古いメッセージを削除
        while (_messageLog.childCount > 20)
        {
            // When the 21st entry arrives, the oldest one is removed from both the list and the
            // log, which keeps them aligned.
            var old = _messages[0];
            _messages.RemoveAt(0);
            _messageLog.Remove(old.Element);
        }

        // 最新のメッセージまでスクロールダウン
        _messageLog.schedule.Execute(() =>
        {
            // Deferred to the log's scheduler instead of running immediately, so the new container
            // has been added to the layout before it is scrolled into view.
            _messageLog.ScrollTo(container);
        });
    }

    /// <summary>
    /// This view looks up its elements here, not in OnEnable, and then wires the handlers and the
    /// expiry timer.
    /// </summary>
    protected override void OnInitialize()
    {
        var uiDoc = GetComponent<UIDocument>();
        _root = uiDoc.rootVisualElement;
        _skyStateList = _root.Q<DropdownField>("EnvList");
        _exitButton = _root.Q<Button>("ExitButton");
        _viewButton = _root.Q<Button>("ViewButton");
        _sittingButton = _root.Q<Button>("SittingButton");
        _drinkButton = _root.Q<Button>("DrinkButton");
        _putButton = _root.Q<Button>("PutButton");
        _sendButton = _root.Q<Button>("SendButton");
        _micButton = _root.Q<Button>("MicButton");
        _messageField = _root.Q<TextField>("MessageField");
        _messageField.AddToClassList("custom-textfield");
        _messageLog = _root.Q<ScrollView>("MessageLog");

        // メッセージ消去判定タイマー登録
        _messageLog.schedule.Execute(RemoveExpiredMessages).Every(1000); // 1秒ごと

        // ドロップリスト初期化
        _skyStateList.choices = _skyLabels;
        _skyStateList.RegisterValueChangedCallback(OnDropdownChanged);
        // Starts the sky at Noon with false. User changes in the dropdown pass true.
        _controller.SetPartOfDay(SkyState.Noon, false);

        _exitButton.clicked += OnExitButtonClicked;
        _viewButton.clicked += OnViewButtonClicked;
        _sittingButton.clicked += OnSittingButtonClicked;
        _drinkButton.clicked += OnDrinkButtonClicked;
        _putButton.clicked += () =>
        {
            // Asks the local player's GiiAvatarLocal component to throw away the item it holds.
            GiiAvatarsManager.getInstance().GetLocalPlayer().GetComponent<GiiAvatarLocal>().ThrowAwayItem();
        };
        _sendButton.clicked += () =>
        {
            // Whitespace-only text is not sent; otherwise the untrimmed text is sent, and the
            // field is then cleared.
            if(_messageField.value.Trim().Length == 0)
            {
                return;
            }
            GiiAvatarsManager.getInstance().SendMessage(_messageField.value);
            _messageField.value = "";
        };


        _messageField.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (_messageField.value.Trim().Length == 0)
            {
                return;
            }
            // Only Shift+Return sends the message; a plain Return leaves the text in the field.
            if (evt.keyCode == KeyCode.Return && evt.shiftKey)
            {
                GiiAvatarsManager.getInstance().SendMessage(_messageField.value);
                _messageField.value = "";
            }
        });

        _messageField.RegisterCallback<FocusInEvent>(evt =>
        {
        });

        _messageField.RegisterCallback<FocusOutEvent>(evt =>
        {
        });
    }
    /// <summary>
    /// The IME position uses a bottom-left origin, so the field's bottom edge is flipped. For
    /// example, with Screen.height 1080 and yMax 1000, y becomes 80.
    /// </summary>
    void LateUpdate()
    {
        if (Keyboard.current != null && _messageField != null)
        {
            if (_messageField.panel?.focusController.focusedElement == _messageField)
            {
                Rect worldBound = _messageField.worldBound;
                float x = worldBound.xMin;
                float yFromBottom = Screen.height - worldBound.yMax;

                Vector2 imePos = new Vector2(x, yFromBottom);

                Keyboard.current.SetIMECursorPosition(imePos);
            }
        }
    }
    /// <summary>
    /// Stops at the first message that is still young enough, since later ones are newer. A message
    /// created at 100 s is removed on the first tick at or after 700 s.
    /// </summary>
    private void RemoveExpiredMessages()
    {
        float now = Time.realtimeSinceStartup;

        while (_messages.Count > 0 && (now - _messages[0].CreatedTime) >= MessageLifetime)
        {
            var old = _messages[0];
            _messages.RemoveAt(0);
            _messageLog.Remove(old.Element);
        }
    }
    void OnEnable()
    {
    }
    void OnDisable()
    {
        if (_skyStateList != null)
        {
            _skyStateList.UnregisterValueChangedCallback(OnDropdownChanged);
        }
    }

    protected override void OnActiveUI()
    {
    }

    private void OnDropdownChanged(ChangeEvent<string> evt)
    {
        // The dropdown index is cast to SkyState; for example, index 1 ("昼") gives the enum's
        // second member.
        SkyState state= (SkyState)_skyStateList.index;
        _controller.SetPartOfDay(state, true);
    }

    private void OnExitButtonClicked()
    {
        GiiAvatarsManager.getInstance().DisconnectServer();//レコードを削除→アバターを削除→インスタンスを削除
        GiiAvatarsManager.getInstance().RemoveLocalPlayer();
        //レコードのクリア
        _messageLog.Clear();
        // The list and the log are cleared together, so both start empty when this view is next
        // used.
        _messages.Clear();
        ChangeUI("MainUI");
    }
    private void OnViewButtonClicked()
    {
        // Asks the controller to toggle the camera.
        _controller.ChangeCamera(GiiUIController.ChangeCam.Toggle);
    }
    private void OnSittingButtonClicked()
    {
        GiiAvatarsManager.getInstance().SetAction(GiiAnimController.ActionDef.GROUND_SIT);
    }
    private void OnDrinkButtonClicked()
    {
        GiiAvatarsManager.getInstance().SetAction(GiiAnimController.ActionDef.DRINK);
    }


    //ドラッグ中かどうかの判定（play画面のみ操作するUIがある。ドラッグ完了とクリック判定がかぶる）
    public override bool IsHitMenu(Vector2 position)
    {
        // Screen座標(左下原点) -> Screen座標(左上原点) に変換
        Vector2 screenPosUIToolkit = new Vector2(position.x, Screen.height - position.y);

        // Returns false before the panel exists. The incoming point has a bottom-left origin; for
        // example, y 100 on a 1080-pixel screen becomes 980.
        var panel = _root.panel;
        if (panel == null)
        {
            return false;
        }

        // ドロップダウンリストが開かれているとき
        var popup = panel.visualTree.Q(null, "unity-base-dropdown__container-outer");
        // Any open dropdown popup counts as a hit, wherever the point is.
        if (popup != null) return true;

        // ヒットテスト座標変換
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, screenPosUIToolkit);

        var hitElement = panel.Pick(panelPos);

        // 親要素をたどって判定
        for (var element = hitElement; element != null; element = element.parent)
        {
            if (element == _exitButton)
                return true;
            if (element == _viewButton)
                return true;
            if (element == _sittingButton)
                return true;
            if (element == _drinkButton)
                return true;
            if (element == _putButton)
                return true;
            if (element == _skyStateList)
                return true;
            if (element == _sendButton)
                return true;
            if (element == _micButton)
                return true;
            if (element == _messageField)
                return true;
        }

        return false;
    }
}
