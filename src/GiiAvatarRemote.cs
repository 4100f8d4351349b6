/*
 * Drives an avatar whose position, action and head angles come from outside, on a NavMeshAgent.
 * Start sets up the Animator and agent, warps to `_firstPosition` and plays `_firstAction`. After
 * that, `UpdateLocation` snaps the transform, finds the ground with a raycast, raises the agent's
 * base offset in deep water and passes the action to `ChangeAction`, while `SetFaceAngle` supplies
 * look angles. Update reapplies `_currentAction` whenever the animator reports another action.
 * LateUpdate bends the head and neck on top of the animation and eases the look angles back to the
 * body's facing after `_keepTime` seconds without `SetFaceAngle`.
 */
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(NavMeshAgent))]
[RequireComponent(typeof(Animator))]
public class GiiAvatarRemote : MonoBehaviour, IGiiAvatarBase
{
    private Animator _animator;
    private NavMeshAgent _agent;

    //Netでの送信で位置情報がぶれるため補正
    [Header("メッシュ設定")]
    [SerializeField] private float _Radius = 0.3f;
    /// <summary>
    /// Restored by UpdateLocation whenever the water under the avatar is not deeper than
    /// `_swimHeight`.
    /// </summary>
    [SerializeField] private float _BaseOffset = -0.0f;

    /// <summary>
    /// The one controller used for every read and write of the action on `_animator`;
    /// GetAnimController hands out this same instance.
    /// </summary>
    private GiiAnimController _animCtrl = new GiiAnimController();
    /// <summary>
    /// These start values are read only in Start, so they must be assigned before the first frame
    /// to have any effect.
    /// </summary>
    public Vector3 _firstPosition;
    public Quaternion _firstRotation;
    public GiiAnimController.ActionDef _firstAction = GiiAnimController.ActionDef.IDLE;
    public string _playerName = "UnknownRemote";
    public string _playerId;
    public Texture2D _image = null;
    private GiiAvatarNamePlate _namePlate;
    /// <summary>
    /// Last action received; Update reasserts it every frame the animator reports something else.
    /// </summary>
    private GiiAnimController.ActionDef _currentAction;

    /// <summary>
    /// 座っている椅子のオブジェクト
    /// </summary>
    private GiiItem _sittingChair = null;

    //水面判定
    private float _swimHeight = 1.2f;
    /// <summary>
    /// Both defaults are overwritten in Start from the avatar's measured height.
    /// </summary>
    private float _floatHeight = 0.8f;

    //水面判定オブジェクト 環境要素について
    GameObject _waterObj = null;

    /// <summary>
    /// World-space look angles set by SetFaceAngle and eased toward the body's facing by
    /// ResetLookToTarget.
    /// </summary>
    private float _yaw = 0;
    private float _pitch = 0;
    /// <summary>
    /// Seconds without SetFaceAngle before easing starts; `_resetSpeed` is the rate of that
    /// exponential ease.
    /// </summary>
    private readonly float _keepTime = 1.0f;
    private readonly float _resetSpeed = 3.0f;
    private float _idleTime = 0;

    // Start is called before the first frame update
    void Start()
    {
        _animator = GetComponent<Animator>();
        if (_animator == null)
        {
            _animator = gameObject.AddComponent<Animator>();
        }

        // If no controller of this name exists under Resources, Load returns null and the animator
        // gets no controller.
        RuntimeAnimatorController avatarController = Resources.Load<RuntimeAnimatorController>("KsSysAnimController");
        _animator.runtimeAnimatorController = avatarController;
        _animator.updateMode = AnimatorUpdateMode.Normal;

        _agent = GetComponent<NavMeshAgent>();
        if (_agent == null)
        {
            _agent = gameObject.AddComponent<NavMeshAgent>();
        }
        _agent.baseOffset = _BaseOffset;
        _agent.height = GiiUtil.GetAvatarHeight(gameObject);
        _agent.radius = _Radius;
        _agent.updatePosition = true;
        _agent.updateRotation = true;

        // Rotation is set first, then Warp moves the agent straight to the position without
        // pathfinding.
        _agent.transform.rotation = _firstRotation;
        _agent.Warp(_firstPosition);

        _namePlate = gameObject.AddComponent<GiiAvatarNamePlate>();
        _namePlate.SetPlayerName(_playerName);

        //リモート用なので、アニメはデフォルトで待機
        _swimHeight = GiiUtil.GetAvatarHeight(gameObject) * 0.67f;
        _floatHeight = GiiUtil.GetAvatarHeight(gameObject) * 0.44f;
        // Set before ChangeAction so that the first Update does not replace the start action.
        _currentAction = _firstAction;
        ChangeAction(_firstAction);
    }

    // Update is called once per frame
    void Update()
    {
        // Looked up by name every frame; if no such object exists, `_waterObj` is null and
        // GetWaterHeight returns 0.
        _waterObj = GameObject.Find("WaterBlock_50m");
        if (_animCtrl.GetAction(_animator) != _currentAction)
        {
            ChangeAction(_currentAction);
        }
    }

    /// <summary>
    /// このクラスが持っているアニメコントローラを返して見せる
    /// </summary>
    public GiiAnimController GetAnimController()
    {
        return _animCtrl;
    }

    /// <summary>
    /// 指定したVector3の位置から、水面までの距離を返却します。
    /// 水中にある場合は値が返却されます。
    /// 水中より上にある場合は0が返却されます
    /// </summary>
    /// <param name="position">指定位置</param>
    /// <returns>深さ</returns>
    private float GetWaterHeight(Vector3 position)
    {
        // Example: water surface at y 2 and position y 0.5 gives 1.5; a position at y 3 gives 0.
        if (_waterObj != null)
        {
            if (position.y < _waterObj.transform.position.y)
            {
                return _waterObj.transform.position.y - position.y;
            }
        }
        return 0;
    }

    /// <summary>
    /// ローカルプレイヤーかどうか
    /// </summary>
    /// <returns>自身がローカルプレイヤーの場合true</returns>
    public bool IsLocalPlayer()
    {
        return false;
    }

    /// <summary>
    /// プレイヤー名を取得する
    /// </summary>
    /// <returns>プレイヤー名</returns>
    public string GetPlayerName()
    {
        return _playerName;
    }

    /// <summary>
    /// アバター画像を取得する
    /// </summary>
    /// <returns>アバター画像</returns>
    public Texture2D GetAvatarImage()
    {
        return _image;
    }

    /// <summary>
    /// アバターの頭向きを設定する
    /// </summary>
    /// <param name="yaw">Yaw(0～360)</param>
    /// <param name="pitch">Pitch(-360～360)</param>
    public void SetFaceAngle(float yaw, float pitch)
    {
        this._yaw = yaw;
        this._pitch = pitch;

        // Each new angle restarts the wait before the head eases back.
        _idleTime = 0;
    }

    /// <summary>
    /// LateUpdate runs after the Animator has posed the bones, so these rotations are added on top
    /// of this frame's pose.
    /// </summary>
    void LateUpdate()
    {
        //座る、焚べるならヘッドトラッキング
        GiiAnimController.ActionDef current = _animCtrl.GetAction(_animator);
        if (current == GiiAnimController.ActionDef.SIT
            || current == GiiAnimController.ActionDef.STOKE)
        {
            if (_animator != null && _animator.isHuman)
            {
                // Both vectors are flattened to the ground plane so the yaw is relative to the
                // body. Example: body at 0 and `_yaw` 80 gives a signed angle of 80, clamped to 45
                // and halved to 22.5. The half goes to both the head and the neck, so they turn 45
                // together. Pitch is likewise split in half between them.
                Vector3 origin = _agent.transform.forward;
                Vector3 lookVector = Quaternion.Euler(_pitch, _yaw, 0) * Vector3.forward;
                origin.y = 0;
                lookVector.y = 0;
                origin.Normalize();
                lookVector.Normalize();

                float yaw = Vector3.SignedAngle(origin, lookVector, Vector3.up);
                yaw = Mathf.Clamp(yaw, -45, 45) / 2;
                float pitch = _pitch / 2;
                Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                head.localRotation *= Quaternion.Euler(pitch, yaw, 0.0f);
                neck.localRotation *= Quaternion.Euler(pitch, yaw, 0.0f);
            }
        }
        else
        {
            //それ以外はうなずくだけ
            if (_animator != null && _animator.isHuman)
            {
                // Outside SIT and STOKE only the pitch is applied, again half to the head and half
                // to the neck.
                float pitch = _pitch / 2;
                Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                head.localRotation *= Quaternion.Euler(pitch, 0, 0.0f);
                neck.localRotation *= Quaternion.Euler(pitch, 0, 0.0f);
            }
        }

        // 一定時間入力がなければ位置を戻す
        _idleTime += Time.deltaTime;
        if (_idleTime >= _keepTime)
        {
            if (ResetLookToTarget())
            {
                _idleTime = 0;
            }
        }
    }

    /// <summary>
    /// 向きリセット
    /// </summary>
    private bool ResetLookToTarget()
    {
        // The target is the body's own yaw with zero pitch. The factor 1 - exp(-3·dt) is about
        // 0.049 at 60 fps, which keeps the ease speed independent of frame rate.
        float targetRotY = _agent.transform.eulerAngles.y;
        float targetRotX = 0.0f;
        _yaw = Mathf.LerpAngle(_yaw, targetRotY, 1f - Mathf.Exp(-_resetSpeed * Time.deltaTime));
        _pitch = Mathf.Lerp(_pitch, targetRotX, 1f - Mathf.Exp(-_resetSpeed * Time.deltaTime));

        //座る、焚べるならヘッドトラッキング
        GiiAnimController.ActionDef current = _animCtrl.GetAction(_animator);
        if (current == GiiAnimController.ActionDef.SIT
            || current == GiiAnimController.ActionDef.STOKE)
        {
            if (_animator != null && _animator.isHuman)
            {
                Vector3 origin = _agent.transform.forward;
                origin.y = 0;
                origin.Normalize();

                Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                head.localRotation *= Quaternion.Euler(origin);
                neck.localRotation *= Quaternion.Euler(origin);
            }
        }

        // 差分が小さくなったら停止する
        float deltaYaw = Mathf.Abs(Mathf.DeltaAngle(_yaw, targetRotY));
        float deltaPitch = Mathf.Abs(Mathf.DeltaAngle(_pitch, targetRotX));
        if (deltaYaw < 0.01f && deltaPitch < 0.01f)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// 場所の強制移動
    /// </summary>
    /// <param name="position">新しい場所</param>
    /// <param name="rotation">新しい向き</param>
    /// <param name="action">アクション状態</param>
    public void UpdateLocation(Vector3 position, Quaternion rotation, GiiAnimController.ActionDef action)
    {
        transform.position = position;
        transform.rotation = rotation;
        _currentAction = action;

        // Casts from 1 above the new position down up to 50 on the Default layer. With no hit, the
        // water depth is measured at the transform position just set.
        Vector3 navMeshPosition = _agent.transform.position;
        int layerMask = LayerMask.GetMask("Default");
        if (Physics.Raycast(transform.position + Vector3.up * 1.0f, Vector3.down, out RaycastHit hit, 50.0f, layerMask))
        {
            navMeshPosition = hit.point;
        }
        else
        {
            Debug.Log("NavMeshSurfaceの裏側にいる可能性があります。");
        }

        //水中かどうかで 水泳:浮遊 を
        float value = GetWaterHeight(navMeshPosition);
        if (_swimHeight < value)
        {
            if (GiiAnimController.ActionDef.SWIM == action)
            {
                _agent.baseOffset = Mathf.Max(0, value - _floatHeight);
            }
            else
            {
                _agent.baseOffset = Mathf.Max(0, value - _swimHeight);
            }
        }
        else
        {
            _agent.baseOffset = _BaseOffset;
        }

        ChangeAction(action);
    }

    /// <summary>
    /// アニメーションを変更する
    /// </summary>
    /// <param name="action">アニメーション</param>
    public void ChangeAction(GiiAnimController.ActionDef action)
    {
        // Returning early keeps the chair flags from being set or cleared again when the action
        // has not changed.
        if (_animCtrl.GetAction(_animator) == action)
        {
            return;
        }
        _animCtrl.SetAction(_animator, action);

        //椅子に座るときだけ、そのオブジェクトを覚えておく
        if (action == GiiAnimController.ActionDef.SIT)
        {
            // Casts from 0.5 above the avatar straight down with no length or layer limit. If the
            // first collider hit has no GiiItem, nothing is flagged and `_sittingChair` stays
            // null.
            Ray ray = new Ray(transform.position + Vector3.up * 0.5f, Vector3.down);
            if (Physics.Raycast(ray, out RaycastHit hit))
            {
                if (hit.collider && hit.collider.gameObject)
                {
                    //取得した時点では、何に当たっていても良い
                    _sittingChair = hit.collider.gameObject.GetComponent<GiiItem>();
                    if (_sittingChair != null)
                    {
                        //フラグだけ変更しておく
                        _sittingChair.SetOccupied(true);
                    }
                }
            }
        }
        else
        {
            //座っている椅子があったら、フラグ変更
            if (_sittingChair != null)
            {
                // Any action other than SIT frees the remembered item.
                _sittingChair.SetOccupied(false);
                _sittingChair = null;
            }
        }
    }
}
