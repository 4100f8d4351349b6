/*
 * Keeps a multiplayer room in sync. It loads VRM avatars from a local cache folder, joins a
 * MagicOnion streaming hub over gRPC, sends the local player's state and receives other players'
 * updates as the hub's receiver. ConnectServer must run first: it spawns the local avatar, opens
 * the channel, joins the room and replays the players and item states already there. Only then
 * does it mark the session connected, so SendMyLocation starts sending. All avatars, local and
 * remote, live in one lock-guarded map from player id to GameObject, which holds a null
 * placeholder while a remote avatar is still loading. The On* callbacks look up avatars in that
 * map and scene objects by name, and they drop notifications they cannot place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using UnityEngine;
using UniVRM10;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Cysharp.Net.Http;
using MagicOnion.Client;
using GiiShared.Location;

namespace GiiSystem
{
    /// <summary>
    /// The instance is both the sender of local state and the receiver handed to the hub, so the
    /// hub callbacks and the Send methods share its fields.
    /// </summary>
    public class GiiAvatarsManager : ILocationHubReceiver
    {
        static GiiAvatarsManager _instance;
        /// <summary>
        /// Creates the instance on the first call; the constructor is private, so this is the only
        /// way to obtain one.
        /// </summary>
        public static GiiAvatarsManager getInstance()
        {
            if (_instance == null)
            {
                _instance = new GiiAvatarsManager();
            }
            return _instance;
        }
        private GiiAvatarsManager() { }


        /// <summary>
        /// Base address for the gRPC channel; ConnectServer refuses to run while it is blank or
        /// only whitespace.
        /// </summary>
        string _serverUrl = "https://avatar-server.example";
        /// <summary>
        /// Sent as the Name of every location update and given to the local avatar, so it stays
        /// "Unknown" unless SetPlayerName runs before ConnectServer.
        /// </summary>
        string _playerName = "Unknown";

        private readonly object _lockObject = new object(); // スレッドセーフ用
        /// <summary>
        /// Maps player id to avatar GameObject; a null value marks a remote avatar whose VRM is
        /// still loading, so readers must expect null.
        /// </summary>
        private Dictionary<string, GameObject> _players = new();
        /// <summary>
        /// The channel and the hub stay null until ConnectServer reaches them, and only a
        /// successful DisconnectServer step clears them again.
        /// </summary>
        private ChannelBase? _channel;
        private ILocationHub? _hub;
        /// <summary>
        /// Set only after the join and the replay of room state succeed; SendMyLocation sends
        /// nothing until then, while the other Send methods check only _hub.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// A new GUID per ConnectServer call, used as the local map key, the avatar's object name
        /// and the filter that drops this client's own messages coming back from the hub.
        /// </summary>
        private string _playerId;
        /// <summary>
        /// The VRM file name without extension, sent as Avatar so other clients load that name from
        /// their own cache folder.
        /// </summary>
        private string _avatorPrefab;
        /// <summary>
        /// The last location the hub accepted, compared against to skip unchanged updates; null
        /// forces the next send.
        /// </summary>
        private Location? _beforeLocation;
        /// <summary>
        /// Grows by Time.deltaTime on each SendMyLocation call and resets on each successful send,
        /// which bounds how long an unchanged state goes unsent.
        /// </summary>
        private float _timeSinceLastSend = 0f;
        /// <summary>
        /// Current sky state, updated by both SendSkyState and OnSkyState, and resent to newcomers
        /// by SendEnvInfo.
        /// </summary>
        private GiiUIController.SkyState _skyState = GiiUIController.SkyState.Noon;

        public void SetServerUrl(string url)
        {
            _serverUrl = url;
        }
        public string GetServerUrl()
        {
            return _serverUrl;
        }

        public void SetPlayerName(string name)
        {
            _playerName = name;
        }
        public string GetPlayerName()
        {
            return _playerName;
        }

        /// <summary>
        /// 自分自身のATTACK／SKILL通知
        /// </summary>
        public void SetAction(GiiAnimController.ActionDef action)
        {
            // Does nothing until ConnectServer has created the local avatar under _playerId.
            var playerObj = GetPlayer(_playerId);
            if (playerObj == null) return;
            var local = playerObj.GetComponent<GiiAvatarLocal>();
            if (local == null) return;
            local.SetAction(action);
        }

        /// <summary>
        /// サーバー接続
        /// </summary>
        public async Task<GameObject> ConnectServer(string roomName, string vrmName, Vector3 firstPosition)
        {
            //サーバーURLチェック
            if (_serverUrl.Trim().Length == 0) { Debug.LogError("サーバーURL未設定"); return null; }

            // Once the local avatar spawns this stays set, so a failed connection still returns
            // the local avatar while _isConnected stays false.
            GameObject playerObj = null;
            try
            {
                _avatorPrefab = vrmName;
                _playerId = Guid.NewGuid().ToString();
                // The last location sent belongs to the previous connection: the new one sends its first at once.
                _beforeLocation = null;
                // The local avatar is spawned before any network step; if its VRM fails to load,
                // the connection still goes ahead without a local avatar.
                playerObj = await AddLocalPlayer(_playerName, _playerId, vrmName, firstPosition, Quaternion.identity);

                Debug.Log("LocationClient Start: サーバーに接続します");
                var httpHandler = new YetAnotherHttpHandler();
                _channel = GrpcChannel.ForAddress(_serverUrl,
                    new GrpcChannelOptions() { HttpHandler = httpHandler });
                // Passing this instance as receiver makes the hub invoke the On* methods below for
                // this connection.
                _hub = await StreamingHubClient.ConnectAsync<ILocationHub, ILocationHubReceiver>(_channel, this);

                // JoinAsync returns a snapshot of the room, the players and items already present,
                // which is replayed below before the session counts as connected.
                var result = await _hub.JoinAsync(roomName, _playerId);
                result.ExistingPlayers.ForEach((loc) =>
                {
                    // Entries carrying this client's own id are skipped, since the local avatar
                    // already exists.
                    if (loc.PlayerId != _playerId)
                    {
                        Debug.Log("参加済プレイヤー : [" + loc.PlayerId + "] " + loc.Name);
                        // MoveSpeed carries the action enum as an int and the rotation arrives as
                        // Euler angles; false keeps this joiner from pushing its own sky and fire
                        // state onto the room.
                        AddRemotePlayer(loc.Name, loc.PlayerId, loc.Avatar,
                        new Vector3(loc.PositionX, loc.PositionY, loc.PositionZ),
                        Quaternion.Euler(loc.RotationX, loc.RotationY, loc.RotationZ),
                        (GiiAnimController.ActionDef)loc.MoveSpeed, false);
                    }
                });
                result.ExistingItems.ForEach((item) =>
                {
                    // Items are matched to scene objects by GameObject name, so an item whose name
                    // is not found in this scene is ignored.
                    var woodObj = GameObject.Find(item.Name);
                    if (woodObj != null)
                    {
                        Debug.Log("■[" + item.Name + "]");
                        woodObj.transform.position = new Vector3(item.PositionX, item.PositionY, item.PositionZ);
                        woodObj.transform.rotation = Quaternion.Euler(item.RotationX, item.RotationY, item.RotationZ);
                        var wood = woodObj.GetComponent<GiiItem>();
                        // The owner may be unknown or still loading; animator and controller then
                        // stay null and are passed on as null.
                        var ownerObj = GetPlayer(item.PlayerId);
                        Animator animator = null;
                        GiiAnimController controller = null;
                        if (ownerObj != null)
                        {
                            animator = ownerObj.GetComponent<Animator>();
                            controller = ownerObj.GetComponent<GiiAnimController>();
                        }
                        // Only Pickup, Release and Stoke are replayed here; any other state leaves
                        // the item at the snapshot's position and rotation.
                        switch ((ItemState)item.State)
                        {
                            case ItemState.Pickup:
                                wood.ActionItem(animator);
                                break;
                            case ItemState.Release:
                                wood.ReleaseItem(animator, controller);
                                break;
                            case ItemState.Stoke:
                                ((GiiItemWoods)wood).ReleaseItemRemote(animator, true);
                                break;
                        }
                    }
                });
                // Reached only when the connection, the join and the replay all succeeded.
                _isConnected = true;
                Debug.Log("LocationClient Start: サーバーへの接続とルーム参加が完了しました");
            }
            catch (Exception ex)
            {
                // Nothing is rethrown and _isConnected stays false, so SendMyLocation keeps
                // returning early.
                Debug.Log("LocationClient Start: サーバーへの接続またはルーム参加に失敗しました: " + ex.Message);
            }
            return playerObj;
        }
        /// <summary>
        /// Declared async void, so callers cannot await it. The client leaves the room first, then
        /// shuts the channel down. A step that throws leaves its field set, and _isConnected is
        /// cleared only when LeaveAsync succeeds.
        /// </summary>
        public async void DisconnectServer()
        {
            if (_hub != null)
            {
                try
                {
                    await _hub.LeaveAsync();
                    _isConnected = false;
                    _hub = null;
                    Debug.Log("LocationClient: サーバーから切断しました");
                }
                catch (Exception ex)
                {
                    Debug.LogError("LocationClient: サーバーからの切断に失敗しました: " + ex.Message);
                }
            }
            if (_channel != null)
            {
                try
                {
                    await _channel.ShutdownAsync();
                    _channel = null;
                    Debug.Log("LocationClient: チャンネルをシャットダウンしました");
                }
                catch (Exception ex)
                {
                    Debug.LogError("LocationClient: チャンネルのシャットダウンに失敗しました: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// プレイヤーの自分自身情報を送る
        /// </summary>
        public async void SendMyLocation(Vector3 position, Quaternion rotation, GiiAnimController.ActionDef action)
        {
            // Both checks matter: during ConnectServer, _hub is already set while the room is not
            // yet joined, and _isConnected covers that window.
            if (!_isConnected) { return; }
            if (_hub == null) { return; }

            // The counter grows by the frame's delta on each call, so the 60-second limit measures
            // real time only when this runs once per frame.
            _timeSinceLastSend += Time.deltaTime;

            // 前回から移動・回転していない場合は送らない（１分以内）
            if (_beforeLocation != null)
            {
                Vector3 bPos = new Vector3(_beforeLocation.Value.PositionX, _beforeLocation.Value.PositionY, _beforeLocation.Value.PositionZ);
                Quaternion bRot = Quaternion.Euler(_beforeLocation.Value.RotationX, _beforeLocation.Value.RotationY, _beforeLocation.Value.RotationZ);
                // Sending is skipped only when all four conditions hold. Example: moved 0.05
                // units, turned 0.5 degrees, same action, 30 s since the last send, so nothing is
                // sent. The same state 60 s after the last send goes out anyway, as does any
                // action change, a move of 0.1 units or a turn of 1 degree.
                if (Vector3.Distance(position, bPos) < 0.1f && Quaternion.Angle(rotation, bRot) < 1.0f
                    && _beforeLocation.Value.MoveSpeed == (int)action && _timeSinceLastSend < 60.0f) { return; }
            }

            // 前回位置から一定時間経過後自分の位置情報を他プレイヤーに送る
            var myLoc = new Location();
            myLoc.PlayerId = _playerId;
            myLoc.PositionX = position.x; myLoc.PositionY = position.y; myLoc.PositionZ = position.z;
            // Rotation goes out as Euler angles in degrees and is rebuilt with Quaternion.Euler on
            // receipt, as in OnUpdateLocation.
            myLoc.RotationX = rotation.eulerAngles.x; myLoc.RotationY = rotation.eulerAngles.y; myLoc.RotationZ = rotation.eulerAngles.z;
            myLoc.MoveSpeed = (int)action;
            myLoc.Name = _playerName;
            myLoc.Avatar = _avatorPrefab;

            try
            {
                // The reference location and the timer change only after the hub accepts the
                // update, so a failed send is retried on the next call even if nothing moved.
                await _hub.UpdateLocationAsync(myLoc);
                _beforeLocation = myLoc;
                _timeSinceLastSend = 0.0f;
            }
            catch (Exception ex)
            {
                Debug.LogError("SendMyLocation: サーバーへの位置送信に失敗しました: " + ex.Message);
            }
        }
        public void SendStoke(float flameSize)
        {
            if (_hub == null) { return; }
            // The returned task is not awaited, so the call does not wait for the hub and any
            // failure goes unobserved here; the same holds for the senders below.
            _hub.StokeAsync(flameSize);
        }
        public void SendSkyState(GiiUIController.SkyState state)
        {
            // Unlike SendMyLocation, this sender and the ones after it check only _hub, so they
            // can already run before the join finishes.
            if (_hub == null) { return; }
            _hub.SkyStateAsync((int)state);
            // Recording the state here lets SendEnvInfo repeat the latest choice to players who
            // join later.
            _skyState = state;
            Debug.Log($"★SkyStateAsync: {state}");
        }
        public void SendFireWoodState(GiiItem item, ItemState state)
        {
            if (_hub == null) { return; }
            if (item == null) { return; }

            // The item is identified by its world position, rotation and GameObject name;
            // receivers locate it with GameObject.Find by that name, so with duplicate names the
            // first match found is used.
            var itemData = new ItemLocation
            {
                PlayerId = _playerId,
                PositionX = item.gameObject.transform.position.x,
                PositionY = item.gameObject.transform.position.y,
                PositionZ = item.gameObject.transform.position.z,
                RotationX = item.gameObject.transform.rotation.eulerAngles.x,
                RotationY = item.gameObject.transform.rotation.eulerAngles.y,
                RotationZ = item.gameObject.transform.rotation.eulerAngles.z,
                Name = item.gameObject.name,
                State = (int)state
            };
            _hub.ItemLocationAsync(itemData);
        }

        /// <summary>
        /// プレイヤーの顔方向情報を送る
        /// </summary>
        public void SendFaceAngle(string playerId, float yaw, float pitch)
        {
            if (_hub == null) { return; }
            // The player id comes from the caller, not from _playerId; receivers drop angles whose
            // id equals their own.
            var angle = new FaceAngle { PlayerId = playerId, Yaw = yaw, Pitch = pitch };
            _hub.FaceAngleAsync(angle);
        }
        /// <summary>
        /// テキストメッセージを送る
        /// </summary>
        public void SendMessage(string message)
        {
            if (_hub == null) { return; }
            _hub.SendMessageAsync(message);
        }




        /// <summary>
        /// Only logs; the joiner's avatar is created when its first location update arrives in
        /// OnUpdateLocation.
        /// </summary>
        public void OnPlayerJoined(Location location)
        {
            Debug.Log("player joined : [" + location.PlayerId + "]");
        }
        public void OnPlayerLeft(string playerId)
        {
            Debug.Log("player Lefted : [" + playerId + "]");
            // Destroys the avatar, or drops the placeholder of one still loading.
            RemovePlayer(playerId);
        }
        public void OnUpdateLocation(Location location)
        {
            // Updates carrying this client's own id are ignored.
            if (location.PlayerId == _playerId)
            {
                Debug.Log($"自分自身の位置更新通知を無視します: {location.PlayerId}");
                return;
            }

            var obj = GetPlayer(location.PlayerId);
            // Null means the id is unknown or its avatar is still loading. AddRemotePlayer then
            // either starts the load, with bSendEnvInfo at its default true so this member sends
            // sky and fire state to the newcomer, or returns at once on the placeholder, dropping
            // this update.
            if (obj == null)
            {
                AddRemotePlayer(location.Name, location.PlayerId, location.Avatar,
                    new Vector3(location.PositionX, location.PositionY, location.PositionZ),
                    Quaternion.Euler(location.RotationX, location.RotationY, location.RotationZ),
                    (GiiAnimController.ActionDef)location.MoveSpeed);
                return;
            }

            var avatorRemote = obj.GetComponent<GiiAvatarRemote>();
            // Only an object with a GiiAvatarRemote component receives the update; any other
            // object is left alone.
            if (avatorRemote != null)
            {
                avatorRemote.UpdateLocation(
                    new Vector3(location.PositionX, location.PositionY, location.PositionZ),
                    Quaternion.Euler(location.RotationX, location.RotationY, location.RotationZ),
                    (GiiAnimController.ActionDef)location.MoveSpeed);
            }
        }
        public void OnStoke(float flameSize)
        {
            Debug.Log($"fire size : {flameSize}");

            // The fire is looked up by the scene object name Bonfire on every call, and the flame
            // size is applied as received.
            var fireObj = GameObject.Find("Bonfire");
            if (fireObj == null) { return; }
            var fireItem = fireObj.GetComponent<GiiItemBonfire>();
            if (fireItem == null) { return; }
            fireItem.SetStoke(flameSize);
        }
        public void OnSkyState(int state)
        {
            // Stored before the UI lookup, so the state is kept for SendEnvInfo even when no
            // GiiUIController object exists.
            _skyState = (GiiUIController.SkyState)state;
            Debug.Log($"★OnSkyState: {_skyState}");

            var uiObj = GameObject.Find("GiiUIController");
            if (uiObj == null) { return; }
            var uiCtrl = uiObj.GetComponent<GiiUIController>();
            if (uiCtrl == null) { return; }
            uiCtrl.SetPartOfDay(_skyState, false);
        }
        public void OnItemLocation(ItemLocation itemLocation)
        {
            Debug.Log($"★★★: {itemLocation.Name} : {itemLocation.State}");
            // Own updates are dropped; a remote item change also needs the acting player's avatar
            // with an Animator, or it is ignored, Repop included.
            if (itemLocation.PlayerId == _playerId) { return; }

            var avatorObj = GetPlayer(itemLocation.PlayerId);
            if (avatorObj == null) { return; }
            var animator = avatorObj.GetComponent<Animator>();
            if (animator == null) { return; }

            var woodObj = GameObject.Find(itemLocation.Name);
            if (woodObj == null) { return; }
            var wood = woodObj.GetComponent<GiiItemWoods>();
            if (wood == null) { return; }

            // Unlike the join replay, Release here calls ReleaseItemRemote with false and Stoke
            // with true, and Repop makes the item visible again; other states do nothing.
            switch ((ItemState)itemLocation.State)
            {
                case ItemState.Pickup:
                    wood.ActionItem(animator);
                    break;
                case ItemState.Release:
                    wood.ReleaseItemRemote(animator, false);
                    break;
                case ItemState.Stoke:
                    wood.ReleaseItemRemote(animator, true);
                    break;
                case ItemState.Repop:
                    wood.SetVisible(true);
                    break;
            }
        }
        public void OnFaceAngle(FaceAngle angle)
        {
            // Angles carrying this client's own id are ignored.
            if (angle.PlayerId == _playerId) { return; }

            var avator = GetPlayer(angle.PlayerId);
            if (avator == null) { return; }
            var avatorRemote = avator.GetComponent<GiiAvatarRemote>();
            if (avatorRemote == null) { return; }
            avatorRemote.SetFaceAngle(angle.Yaw, angle.Pitch);
        }
        public void OnRecieveMessage(string playerId, string message)
        {
            var uiObj = GameObject.Find("GiiUIController");
            if (uiObj == null) { return; }
            var uiCtrl = uiObj.GetComponent<GiiUIController>();
            if (uiCtrl == null) { return; }
            // The sender's avatar is null when the id is unknown or still loading, and it is
            // passed on as null.
            var avatorObj = GetPlayer(playerId);
            uiCtrl.OnRecieveMessage(avatorObj, message);
        }



        /// <summary>
        /// サーバーの他プレイヤー情報対応
        /// </summary>
        public void RemoveLocalPlayer()
        {
            // Destroys every stored avatar, remote ones included, and empties the map; a remote
            // load still in progress then finds no placeholder and discards its avatar.
            lock (_lockObject)
            {
                foreach (var player in _players.Values)
                {
                    UnityEngine.GameObject.Destroy(player);
                }
                _players.Clear();
            }
        }
        public async Task<GameObject> AddLocalPlayer(string playerName, string playerId, string prefabName, Vector3 position, Quaternion rotation)
        {
            // An id already in the map returns its entry, which is null for a remote placeholder;
            // the lock is not held across the await below.
            lock (_lockObject) { if (_players.ContainsKey(playerId)) { return _players[playerId]; } }

            // The VRM is read from the cache folder as <prefabName>.vrm; null comes back on any
            // load failure.
            var obj = await CreatePrefabAsync(prefabName + ".vrm", position);
            if (obj == null)
            {
                Debug.LogError(prefabName + " が見つかりません。Resources フォルダに配置してください。");
                return null;
            }
            // The thumbnail is read from the same cached .vrm file the avatar was loaded from.
            var image = VrmThumbnailFixedExtractor.ExtractThumbnail(Path.Combine(getInstance().GetCachePath(), prefabName + ".vrm"));
            obj.AddComponent<GiiAvatarLocal>();
            var avator = obj.GetComponent<GiiAvatarLocal>();
            avator._playerName = playerName; avator._playerId = playerId; avator._image = image;
            avator._firstPosition = position; avator._firstRotation = rotation;
            obj.name = playerId;
            lock (_lockObject) { _players.Add(playerId, obj); }
            return obj;
        }
        public async void AddRemotePlayer(string playerName, string playerId, string prefabName, Vector3 position, Quaternion rotation, GiiAnimController.ActionDef action, bool bSendEnvInfo = true)
        {
            // The null placeholder reserves the id before loading starts, so further updates for
            // the same player return at once instead of loading a second copy.
            lock (_lockObject)
            {
                if (_players.ContainsKey(playerId)) { return; }
                _players.Add(playerId, null);
            }

            var obj = await CreatePrefabAsync(prefabName + ".vrm", position);
            // On load failure the placeholder is removed, so a later update for this player can
            // try again.
            if (obj == null) { _players.Remove(playerId); Debug.LogError(prefabName + " が見つかりません。Resources フォルダに配置してください。"); return; }
            // The thumbnail is read from the same cached file as the avatar.
            var image = VrmThumbnailFixedExtractor.ExtractThumbnail(Path.Combine(getInstance().GetCachePath(), prefabName + ".vrm"));
            obj.AddComponent<GiiAvatarRemote>();
            var avator = obj.GetComponent<GiiAvatarRemote>();
            avator._playerName = playerName; avator._playerId = playerId; avator._image = image;
            avator._firstPosition = position; avator._firstRotation = rotation; avator._firstAction = action;
            obj.name = playerId;
            lock (_lockObject)
            {
                // Dictionary.Add throws on an existing key, so the null placeholder has to be
                // removed before the real object goes in. A player who left while loading has no
                // placeholder left, and the loaded avatar is dropped.
                if (!_players.Remove(playerId)) { UnityEngine.GameObject.Destroy(obj); return; }
                _players.Add(playerId, obj);
                Debug.Log("プレイヤー参加 : [" + playerId + "] " + playerName);
            }
            // 現在の状況を送信
            // Only the members already in the room send it, to a later joiner; the joiner's defaults stay its own.
            if (bSendEnvInfo) { SendEnvInfo(); }
        }
        public void RemovePlayer(string playerId)
        {
            lock (_lockObject)
            {
                // Unknown ids are ignored; removing a placeholder makes the pending
                // AddRemotePlayer destroy the avatar when it finishes loading.
                if (_players.ContainsKey(playerId))
                {
                    var obj = _players[playerId];
                    // The entry is still a null placeholder while the avatar loads.
                    var playerName = obj?.GetComponent<GiiAvatarRemote>()?._playerName;
                    if (obj != null) { UnityEngine.GameObject.Destroy(obj); }
                    _players.Remove(playerId);
                    Debug.Log("プレイヤー切断 : [" + playerId + "] " + playerName);
                }
            }
        }
        void SendEnvInfo()
        {
            // 時間情報を送信
            SendSkyState(_skyState);

            // 火の情報を送信
            var fireObj = GameObject.Find("Bonfire");
            // The sky state always goes out; the flame size goes out only when a Bonfire object
            // with GiiItemBonfire exists.
            if (fireObj == null) { return; }
            var fireItem = fireObj.GetComponent<GiiItemBonfire>();
            if (fireItem == null) { return; }
            var flameSize = fireItem.GetFlameSize();
            SendStoke(flameSize);
        }
        public GameObject GetPlayer(string playerId)
        {
            // Returns null both for unknown ids and for avatars still loading.
            lock (_lockObject) { if (_players.TryGetValue(playerId, out var player)) { return player; } }
            return null;
        }
        public GameObject GetLocalPlayer()
        {
            // Uses the id set by the most recent ConnectServer call.
            return GetPlayer(_playerId);
        }


        public string GetCachePath()
        {
            // Lives under Application.persistentDataPath and is created on demand on every call,
            // so callers can rely on the folder existing.
            var cachePath = Path.Combine(Application.persistentDataPath, "CacheAvatars");
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
            return cachePath;
        }
        public async Task<GameObject> CreatePrefabAsync(string vrmFile, Vector3 position)
        {
            var cachePath = GetCachePath();
            var path = Path.Combine(cachePath, vrmFile);
            try
            {
                // Path.Combine returns vrmFile unchanged when it is rooted, and .. segments can
                // climb out of the folder; both cases are rejected here. Example: ../other.vrm
                // resolves beside CacheAvatars and fails the check.
                if (!IsPathUnderFolder(cachePath, path))
                {
                    Debug.LogError("キャッシュフォルダ外のパスは読み込めません: " + vrmFile);
                    return null;
                }
                Debug.Log("LoadPath: " + path);

                // Loads both VRM 1.0 and 0.x files; exceptions from a missing or broken file are
                // caught below and turned into a null result.
                var instance = await UniVRM10.Vrm10.LoadPathAsync(path,
                    showMeshes: true,
                    controlRigGenerationOption: UniVRM10.ControlRigGenerationOption.Generate,
                    loadIcon: true,
                    canLoadVrm0X: true,
                    awaitCaller: null,
                    token: default,
                    vrmMetaInformationCallback: null);

                if (instance != null)
                {
                    // Every loaded avatar gets a mid-grey shade color (0.5, 0.5, 0.5) on its
                    // MToon10 materials.
                    AdjustMToonShadeColor(instance.gameObject, new Color(0.5f, 0.5f, 0.5f, 1f));
                    return instance.gameObject;
                }
                else
                {
                    Debug.LogError("VRMのロードに失敗しました（インスタンスがヌルです）。");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("ローカルVRMの読み込み中にエラーが発生しました: " + ex.Message);
            }
            return null;
        }

        private static bool IsPathUnderFolder(string folder, string path)
        {
            // The trailing separator stops a sibling such as CacheAvatarsOld from passing the
            // prefix test: /data/CacheAvatars/ is not a prefix of /data/CacheAvatarsOld/a.vrm. The
            // ordinal comparison is case-sensitive.
            var baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var targetFull = Path.GetFullPath(path);
            return targetFull.StartsWith(baseFull, StringComparison.Ordinal);
        }

        public void AdjustMToonShadeColor(GameObject root, Color shadeColor)
        {
            // Passing true includes inactive children. Renderer.materials gives each renderer its
            // own material instances, so the shared material assets are not changed.
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                foreach (var mat in r.materials)
                {
                    if (mat == null) continue;
                    // VRM10/Universal Render Pipeline/MToon10 シェーダーか確認
                    if (mat.shader.name == "VRM10/Universal Render Pipeline/MToon10")
                    {
                        mat.SetColor("_ShadeColor", shadeColor);
                    }
                }
            }
        }
    }
}
