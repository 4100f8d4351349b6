/*
 * Drives the player's own avatar. Each frame, Update finds the water block by name, advances the
 * item being walked to through Move, Ready and Action, turns a press and release within five
 * pixels outside the menu into a click, switches swimming from the water depth, and sends
 * position, rotation and action to GiiAvatarsManager. The action is never kept in a field: it
 * lives in the Animator parameter and is read back by GetAction. _target and _carriedWood are
 * shared by the click, arrival, use and drop paths, and ReleaseTarget runs before any new target
 * is taken, so a chair being sat on is freed.
 */
using GiiSystem;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

/// <summary>
/// Local player: a click on the world walks the NavMeshAgent there or to an item and uses it
/// (chair, firewood, bonfire); deep water makes it swim; its state is sent once a frame.
/// </summary>
[RequireComponent(typeof(NavMeshAgent))]
[RequireComponent(typeof(Animator))]
public class GiiAvatarLocal : MonoBehaviour, IGiiAvatarBase
{
    private Animator _animator;
    private NavMeshAgent _agent;

    [Header("メッシュ設定")]
    [SerializeField] private float _Radius = 0.3f;
    /// <summary>
    /// The agent's normal height above the NavMesh, restored whenever the avatar leaves deep water.
    /// </summary>
    [SerializeField] private float _BaseOffset = -0.0f;

    private GiiAnimController _animCtrl = new GiiAnimController();
    /// <summary>
    /// Must be set before Start runs, because Start turns the avatar to _firstRotation and warps it
    /// to _firstPosition.
    /// </summary>
    public Vector3 _firstPosition;
    public Quaternion _firstRotation;
    public string _playerName = "UnknownLocal";
    public string _playerId;
    public Texture2D _image = null;
    private GiiAvatarNamePlate _namePlate;
    private GiiUIController _uiController;

    //水面判定
    private float _swimHeight = 1.2f;
    /// <summary>
    /// Start replaces both heights with values from the avatar's height; these defaults hold only
    /// until then.
    /// </summary>
    private float _floatHeight = 0.8f;
    /// <summary>
    /// Found by name each Update; while no object is named WaterBlock_50m, the depth is 0 and the
    /// avatar never swims.
    /// </summary>
    GameObject _waterObj = null;

    /// <summary>
    /// 押してから離すまでにこれ以上動いたらドラッグ(クリックではない)
    /// </summary>
    private const float ClickSlop = 5.0f;
    private const float RayDistance = 500.0f;
    private const float ArriveDistance = 0.1f;
    private Vector2 _pressPosition;
    /// <summary>
    /// Set only by a press this component saw, so a release whose press it missed is not a click.
    /// </summary>
    private bool _pressed = false;

    /// <summary>
    /// 向かっている・使っているアイテム(なければnull)
    /// </summary>
    private GiiItem.ItemInfo _target = null;

    /// <summary>
    /// 持っている薪
    /// </summary>
    private GiiItemWoods _carriedWood = null;

    void Start()
    {
        _animator = GetComponent<Animator>();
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

        _agent.transform.rotation = _firstRotation;
        // Warp moves the agent straight to the first position without walking a path there.
        _agent.Warp(_firstPosition);

        _namePlate = gameObject.AddComponent<GiiAvatarNamePlate>();
        _namePlate.SetPlayerName(_playerName);

        _uiController = GameObject.Find("GiiUIController").GetComponent<GiiUIController>();

        // The avatar swims when the water is deeper than 0.67 of its height and floats with its
        // body 0.44 of its height below the surface; for a 1.8 m avatar these are 1.206 and 0.792.
        _swimHeight = GiiUtil.GetAvatarHeight(gameObject) * 0.67f;
        _floatHeight = GiiUtil.GetAvatarHeight(gameObject) * 0.44f;
        _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.IDLE);
    }

    void Update()
    {
        _waterObj = GameObject.Find("WaterBlock_50m");

        // The arrival check runs before a new click, so a fresh destination is first checked a
        // frame later, once the agent has a path.
        UpdateTarget();
        UpdateClick();
        UpdateSwim();

        // Sent every frame, moving or not; the action sent is the one the Animator holds after
        // this frame's changes.
        GiiAvatarsManager.getInstance().SendMyLocation(transform.position, transform.rotation, GetAction());
    }

    /// <summary>
    /// ローカルプレイヤーかどうか
    /// </summary>
    public bool IsLocalPlayer()
    {
        return true;
    }

    /// <summary>
    /// プレイヤー名を取得する
    /// </summary>
    public string GetPlayerName()
    {
        return _playerName;
    }

    /// <summary>
    /// アバター画像を取得する
    /// </summary>
    public Texture2D GetAvatarImage()
    {
        return _image;
    }

    /// <summary>
    /// 現在のアクション(Animatorが保持している値)
    /// </summary>
    public GiiAnimController.ActionDef GetAction()
    {
        return _animCtrl.GetAction(_animator);
    }

    /// <summary>
    /// アクションを設定する(地面に座る、飲む)。移動をやめ、座っていた椅子は開放する
    /// </summary>
    public void SetAction(GiiAnimController.ActionDef action)
    {
        // The chair is freed and the path dropped before the action is set, so the avatar stays
        // put and no chair stays occupied.
        ReleaseTarget();
        _agent.ResetPath();
        _animCtrl.SetAction(_animator, action);
    }

    /// <summary>
    /// 持っている薪を置く。何も持っていなければ何もしない
    /// </summary>
    public void ThrowAwayItem()
    {
        if (_carriedWood == null)
        {
            return;
        }
        // 椅子に座っていたら立つ。ReleaseItem reads the animator: not STOKE here, so it drops the wood.
        ReleaseTarget();
        _carriedWood.ReleaseItem(_animator, _animCtrl);
        GiiAvatarsManager.getInstance().SendFireWoodState(_carriedWood, GiiShared.Location.ItemState.Release);
        // Cleared after sending, because the release message names the wood just dropped.
        _carriedWood = null;
    }

    /// <summary>
    /// クリック(ドラッグせずに押して離す、メニュー外)を検出する
    /// </summary>
    private void UpdateClick()
    {
        Pointer pointer = Pointer.current;
        if (pointer == null)
        {
            return;
        }
        // A new press restarts the measurement from where it began.
        if (pointer.press.wasPressedThisFrame)
        {
            _pressPosition = pointer.position.ReadValue();
            _pressed = true;
        }
        if (pointer.press.wasReleasedThisFrame && _pressed)
        {
            _pressed = false;
            Vector2 position = pointer.position.ReadValue();
            // Squared lengths avoid a square root: a press and release 3 and 4 pixels apart move
            // exactly 5, so 25 against 25 still counts as a click, while 6 pixels is a drag.
            if ((position - _pressPosition).sqrMagnitude <= ClickSlop * ClickSlop
                && !_uiController.IsHitMenu(position))
            {
                OnClick(position);
            }
        }
    }

    /// <summary>
    /// クリック位置へのレイで、アイテムなら使いに行き、地面ならそこへ歩く
    /// </summary>
    private void OnClick(Vector2 position)
    {
        Ray ray = Camera.main.ScreenPointToRay(position);
        // With nothing within 500 units under the pointer, the current walk or use is left as it
        // is.
        if (!Physics.Raycast(ray, out RaycastHit hit, RayDistance))
        {
            return;
        }

        GiiItem item = hit.collider.GetComponent<GiiItem>();
        if (item == null)
        {
            // 地面: 椅子などから離れてそこへ歩く
            ReleaseTarget();
            _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.IDLE);
            _agent.SetDestination(hit.point);
            return;
        }

        // An unusable item leaves the current target and path untouched.
        if (!CanUse(item))
        {
            Debug.Log("使えないアイテム: " + item.name);
            return;
        }

        // The old target is freed before the new one is taken, so walking to another item vacates
        // a chair being sat on.
        ReleaseTarget();
        _target = new GiiItem.ItemInfo { _item = item, _state = GiiItem.ItemState.Move };
        item.TargetOn();
        _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.IDLE);
        _agent.SetDestination(item.GetPosition());
    }

    /// <summary>
    /// 使えるか: 使用中でない。薪は手ぶらのとき、焚き火は薪を持っているとき
    /// </summary>
    private bool CanUse(GiiItem item)
    {
        if (item.IsOccupied())
        {
            return false;
        }
        switch (item.GetItemType())
        {
            case GiiItem.ItemType.WOODS:
                return _carriedWood == null;
            case GiiItem.ItemType.BONFIRE:
                return _carriedWood != null;
            default:
                return true;
        }
    }

    /// <summary>
    /// ターゲットの状態を進める: Move(到着待ち) -> Ready(向きを合わせる) -> Action(使う)
    /// </summary>
    private void UpdateTarget()
    {
        if (_target == null)
        {
            return;
        }
        if (_target._state == GiiItem.ItemState.Move)
        {
            // remainingDistance has no valid value until the path is computed, so arrival waits
            // for pathPending to clear as well.
            if (!_agent.pathPending && _agent.remainingDistance <= ArriveDistance)
            {
                _target._state = GiiItem.ItemState.Ready;
            }
        }
        else if (_target._state == GiiItem.ItemState.Ready)
        {
            GiiItem item = _target._item;
            // The agent stops here whether or not the item is then used.
            _agent.ResetPath();
            // 着く前に他のプレイヤーに取られていたら使わない
            if (!CanUse(item))
            {
                ReleaseTarget();
                return;
            }
            // Only the item's yaw is copied, so the avatar stays upright.
            transform.rotation = Quaternion.Euler(0.0f, item.GetRotation().eulerAngles.y, 0.0f);
            _target._state = GiiItem.ItemState.Action;
            UseItem(item);
        }
    }

    /// <summary>
    /// 到着したアイテムを使う
    /// </summary>
    private void UseItem(GiiItem item)
    {
        GiiAvatarsManager manager = GiiAvatarsManager.getInstance();
        switch (item.GetItemType())
        {
            case GiiItem.ItemType.CHAIR:
                // 座っている間はターゲットのまま(離れるときに開放)
                _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.SIT);
                // Marked occupied so CanUse turns the chair down until ReleaseTarget frees it.
                item.SetOccupied(true);
                item.ActionItem(_animator);
                break;
            case GiiItem.ItemType.WOODS:
                _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.PICKUP);
                item.ActionItem(_animator);
                // Kept for the bonfire and for ThrowAwayItem; while wood is held, CanUse refuses
                // more wood and allows the bonfire.
                _carriedWood = (GiiItemWoods)item;
                manager.SendFireWoodState(item, GiiShared.Location.ItemState.Pickup);
                // Cleared at once so the wood is not held as a target, and ReleaseTarget later
                // does not free or release it.
                _target = null;
                break;
            case GiiItem.ItemType.BONFIRE:
                // STOKE first: the wood's ReleaseItem reads it and stokes instead of dropping.
                _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.STOKE);
                ((GiiItemBonfire)item).Stoke();
                _carriedWood.ReleaseItem(_animator, _animCtrl);
                // Sent before _carriedWood is cleared, because the message names that wood.
                manager.SendFireWoodState(_carriedWood, GiiShared.Location.ItemState.Stoke);
                _carriedWood = null;
                _target = null;
                break;
        }
    }

    /// <summary>
    /// ターゲットを外す。座っていた椅子は開放する
    /// </summary>
    private void ReleaseTarget()
    {
        if (_target == null)
        {
            return;
        }
        GiiItem item = _target._item;
        // Only a chair that was reached and is in use gets freed and released; in Move or Ready
        // there is nothing to undo but the target mark.
        if (_target._state == GiiItem.ItemState.Action)
        {
            item.SetOccupied(false);
            item.ReleaseItem(_animator, _animCtrl);
        }
        item.TargetOff();
        _target = null;
    }

    /// <summary>
    /// 水深が泳ぐ高さを超えたらSWIM、出たらIDLE(GiiAvatarRemoteと同じ測り方)
    /// </summary>
    private void UpdateSwim()
    {
        Vector3 groundPosition = _agent.transform.position;
        // The ray starts 1 m above the avatar and reaches 50 m down on the Default layer only;
        // with no hit, the avatar's own position counts as the ground.
        int layerMask = LayerMask.GetMask("Default");
        if (Physics.Raycast(transform.position + Vector3.up * 1.0f, Vector3.down, out RaycastHit hit, 50.0f, layerMask))
        {
            groundPosition = hit.point;
        }

        float depth = GetWaterHeight(groundPosition);
        // Example: a water level of -0.5 over ground at -2.0 gives a depth of 1.5, which is above
        // a swim height of 1.206, so the avatar swims with a base offset of 1.5 - 0.792 = 0.708.
        if (_swimHeight < depth)
        {
            if (GetAction() != GiiAnimController.ActionDef.SWIM)
            {
                _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.SWIM);
            }
            _agent.baseOffset = Mathf.Max(0, depth - _floatHeight);
        }
        else
        {
            // Only SWIM is reset to IDLE; on shallow ground, sitting and other actions stay as
            // they are.
            if (GetAction() == GiiAnimController.ActionDef.SWIM)
            {
                _animCtrl.SetAction(_animator, GiiAnimController.ActionDef.IDLE);
            }
            _agent.baseOffset = _BaseOffset;
        }
    }

    /// <summary>
    /// 指定位置の水深。水面より上なら0
    /// </summary>
    private float GetWaterHeight(Vector3 position)
    {
        // Only the water object's y is used, not its extent, so a point below that height anywhere
        // counts as under water.
        if (_waterObj != null && position.y < _waterObj.transform.position.y)
        {
            return _waterObj.transform.position.y - position.y;
        }
        return 0;
    }
}
