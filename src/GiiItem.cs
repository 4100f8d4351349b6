using UnityEngine;

/// <summary>
/// アバターが利用できるオブジェクトを設定するベースクラス
/// </summary>
public abstract class GiiItem : MonoBehaviour
{
    /// <summary>
    /// 利用状態
    /// 
    /// 複数のアバターが同時に使用することはできないことを前提に実装する
    /// アバター側にはロジックを持たせず、アイテムの状態に従って各アバターが行動を取ることを基本とする
    /// </summary>
    public enum ItemState : int
    {
        /// <summary>
        /// 未使用中
        /// </summary>
        None = 0,

        /// <summary>
        /// 利用するために移動中
        /// </summary>
        Move = 1,

        /// <summary>
        /// 利用準備OK
        /// </summary>
        Ready = 2,

        /// <summary>
        /// 利用中アクション状態
        /// </summary>
        Action = 3
    }

    /// <summary>
    /// アイテムの種類
    /// </summary>
    public enum ItemType : int
    {
        /// <summary>
        /// 椅子
        /// </summary>
        CHAIR = 0,

        /// <summary>
        /// 薪
        /// </summary>
        WOODS = 1,

        /// <summary>
        /// 焚き火
        /// </summary>
        BONFIRE = 2
    }

    /// <summary>
    /// アイテムリストに登録する情報
    /// </summary>
    public class ItemInfo
    {
        /// <summary>
        /// アイテム
        /// </summary>
        public GiiItem _item;

        /// <summary>
        /// アイテム利用状態
        /// </summary>
        public GiiItem.ItemState _state;
    }

    /// <summary>
    /// 使用中フラグ
    /// </summary>
    protected bool _isOccupied = false;

    /// <summary>
    /// 種別情報の取得
    /// </summary>
    /// <returns>アイテム種別</returns>
    public abstract ItemType GetItemType();

    /// <summary>
    ///座標取得
    /// </summary>
    public abstract Vector3 GetPosition();

    /// <summary>
    ///角度取得(向き取得)
    /// </summary>
    public abstract Quaternion GetRotation();

    /// <summary>
    /// アクション種別の取得
    /// </summary>
    /// <returns>アクション種別</returns>
    public abstract GiiAnimController.ActionDef GetAction();

    /// <summary>
    /// 開始
    /// </summary>
    protected virtual void Start()
    {
    }

    /// <summary>
    /// オブジェクトが有効になるときに呼ばれる
    /// </summary>
    protected virtual void OnEnable()
    {
    }

    /// <summary>
    /// 更新
    /// </summary>
    protected virtual void Update()
    {
    }

    /// <summary>
    /// 使用中フラグの更新
    /// </summary>
    /// <param name="occupied">true 使用中 false 使用していない</param>
    public void SetOccupied(bool occupied)
    {
        _isOccupied = occupied;
    }

    /// <summary>
    /// 使用中確認
    /// </summary>
    public virtual bool IsOccupied()
    {
        return _isOccupied;
    }
    /// <summary>
    /// ターゲット対象になった時に選ばれたエフェクトを表示させる処理
    /// </summary>
    public virtual void TargetOn()
    {
    }

    /// <summary>
    /// ターゲットが外れた時に選ばれたエフェクトを消す処理
    /// </summary>
    public virtual void TargetOff()
    {
    }

    /// <summary>
    /// アイテムを利用して行動する
    /// </summary>
    /// <param name="animator">アバターのアニメーター</param>
    public virtual void ActionItem(Animator animator)
    {
    }

    /// <summary>
    /// 利用していたアイテムを開放する
    /// </summary>
    /// <param name="animator">アバターのアニメーター</param>
    /// <param name="animCtrl">アバターのアニメーションコントローラ</param>
    public virtual void ReleaseItem(Animator animator, GiiAnimController animCtrl)
    {
    }
}

public class GiiItemChair : GiiItem
{
    public override ItemType GetItemType()
    {
        return ItemType.CHAIR;
    }

    /// <summary>
    /// 使用中確認
    /// </summary>
    public override bool IsOccupied()
    {
        return _isOccupied;
    }

    /// <summary>
    ///座標取得
    /// </summary>
    public override Vector3 GetPosition()
    {
        // Seat point is 0.2 forward of the chair pivot and 0.2 lower.
        Vector3 position = transform.position + transform.forward * 0.2f;
        position.y -= 0.2f;
        return position;
    }

    /// <summary>
    ///角度取得
    /// </summary>
    public override Quaternion GetRotation()
    {
        return transform.rotation;
    }

    /// <summary>
    /// ターゲット対象になった時
    /// </summary>
    public override void TargetOn()
    {
        Debug.Log("座る椅子の選択状態");
    }

    /// <summary>
    /// ターゲットが外れた時
    /// </summary>
    public override void TargetOff()
    {
        Debug.Log("座る椅子の選択状態解除");
    }

    /// <summary>
    /// アクション種別の取得
    /// </summary>
    public override GiiAnimController.ActionDef GetAction()
    {
        return GiiAnimController.ActionDef.SIT;
    }

    /// <summary>
    /// アイテムを利用して行動する
    /// </summary>
    /// <param name="animator">アバターのアニメーター</param>
    public override void ActionItem(Animator animator)
    {
        Debug.Log("椅子に座る");
    }

    /// <summary>
    /// 利用していたアイテムを開放する
    /// </summary>
    /// <param name="animator">アバターのアニメーター</param>
    /// <param name="animCtrl">アバターのアニメーションコントローラ</param>
    /// <returns></returns>
    public override void ReleaseItem(Animator animator, GiiAnimController animCtrl)
    {
        Debug.Log("座っていた椅子を開放");
    }
}

public class GiiItemBonfire : GiiItem
{
    /// <summary>
    /// FIRE_MIN is both the floor and the loss per tick, so the flame never reaches zero and never
    /// disappears.
    /// </summary>
    private const float FIRE_MIN = 0.0001f;
    private const float FIRE_MAX = 0.5f;
    private const float FIRE_INIT = 0.2f;

    /// <summary>
    /// 炎
    /// </summary>
    private float _flameSize = FIRE_INIT;

    private ParticleSystem _fire;
    private float _timer;

    protected override void Start()
    {
        _fire = gameObject.GetComponentInChildren<ParticleSystem>();
        _fire.transform.localScale = new Vector3(0.4f, _flameSize, 0.4f);
    }

    protected override void Update()
    {
        _fire.transform.localScale = new Vector3(0.4f, _flameSize, 0.4f);

        _timer += Time.deltaTime;
        // Shrinks every 0.125 s, eight ticks a second: 0.0008 per second, so the starting 0.2
        // takes about 250 s to reach the floor.
        if (_timer >= 0.125f)
        {
            _timer = 0.0f;
            _flameSize = Mathf.Max(FIRE_MIN, _flameSize - FIRE_MIN);
        }
    }

    /// <summary>
    /// 種別情報の取得
    /// </summary>
    /// <returns>アイテム種別</returns>
    public override ItemType GetItemType()
    {
        return ItemType.BONFIRE;
    }

    /// <summary>
    ///座標取得
    /// </summary>
    public override Vector3 GetPosition()
    {
        // The stoking spot is 0.7 in front of the fire, and GetRotation turns the avatar 180° to
        // face it.
        return transform.position + transform.forward * 0.7f;
    }

    /// <summary>
    ///角度取得
    /// </summary>
    public override Quaternion GetRotation()
    {
        return transform.rotation * Quaternion.Euler(0.0f, 180.0f, 0.0f);
    }

    /// <summary>
    /// アクション種別の取得
    /// </summary>
    public override GiiAnimController.ActionDef GetAction()
    {
        return GiiAnimController.ActionDef.STOKE;
    }

    /// <summary>
    /// アイテムを利用して行動する
    /// </summary>
    /// <param name="animator">アバターのアニメーター</param>
    public override void ActionItem(Animator animator)
    {
    }

    /// <summary>
    /// 炎のサイズを設定
    /// </summary>
    /// <param name="flameSize"></param>
    public void SetStoke(float flameSize)
    {
        // Sets the size received from the network unclamped; the local timer keeps shrinking it
        // afterwards.
        _flameSize = flameSize;
    }

    public void Stoke()
    {
        StartCoroutine(StokeDelay());
    }

    private System.Collections.IEnumerator StokeDelay()
    {
        // The 2 s wait lets the stoke animation play before the flame grows and the new size is
        // sent.
        yield return new WaitForSeconds(2.0f);

        Debug.Log("焚べられた");
        // Each stoke adds 0.2 up to 0.5, so from 0.2 two stokes reach the cap.
        _flameSize = Mathf.Min(FIRE_MAX, _flameSize + FIRE_INIT);

        GiiSystem.GiiAvatarsManager.getInstance().SendStoke(_flameSize);
    }
    /// <summary>
    /// 利用していたアイテムを開放する
    /// </summary>
    /// <param name="animator">アバターのアニメーター</param>
    /// <param name="animCtrl">アバターのアニメーションコントローラ</param>
    public override void ReleaseItem(Animator animator, GiiAnimController animCtrl)
    {
    }

    /// <summary>
    /// 炎の大きさを取得
    /// </summary>
    /// <returns>炎の大きさ</returns>
    public float GetFlameSize()
    {
        return _flameSize;
    }
}
