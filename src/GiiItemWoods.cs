/*
 * Firewood the player can pick up, carry in the right hand and either drop or feed into a fire.
 * Targeting adds an outline material to its renderer. ActionItem turns physics off, and after half
 * a second PickUpAfterDelay parents the wood to the right-hand bone of the Animator it stored.
 * Releasing restores physics and unparents it. If the avatar was stoking, the wood is hidden for
 * 30 seconds and reappears at its starting pose. Start caches the renderers, colliders, materials
 * and starting pose that the other methods read, so it has to run before any of them. ReleaseItem
 * reports the respawn to GiiAvatarsManager, while ReleaseItemRemote plays the same sequence
 * without reporting.
 */
using GiiSystem;
using UnityEngine;

public class GiiItemWoods: GiiItem
{
    /// <summary>
    /// Renderer whose material array is switched between the original set and the original set plus
    /// the outline.
    /// </summary>
    private Renderer _rend;
    /// <summary>
    /// Captured in Start before any outline is added, so TargetOff restores exactly the item's own
    /// materials.
    /// </summary>
    private Material[] _originalMaterials;
    private Material _outlineMaterial;

    private Animator _animator;
    /// <summary>
    /// Pose recorded in Start; PickDownAfterDelay moves burned wood back here while it is hidden.
    /// </summary>
    private Vector3 _firstPosition;
    private Quaternion _firstRotation;

    /// <summary>
    /// Child mesh renderers and colliders, switched together by SetVisible so hidden wood can be
    /// neither seen nor hit.
    /// </summary>
    private MeshRenderer[] _meshRenderers;
    private Collider[] _colliders;
    
    protected override void Start()
    {
        _firstPosition = transform.position;
        _firstRotation = transform.rotation;
        // 表示切り替えテスト
        _meshRenderers = GetComponentsInChildren<MeshRenderer>();
        _colliders = GetComponentsInChildren<Collider>();
        // アウトライン用のマテリアル読み込み
        _outlineMaterial = Resources.Load<Material>("ZalvinorOutline");
        _rend = GetComponent<Renderer>();
        // マテリアル退避
        _originalMaterials = _rend.materials;
    }

    protected override void OnEnable()
    {
    }

    protected override void Update()
    {
    }

    public override ItemType GetItemType()
    {
        return ItemType.WOODS;
    }

    public override GiiAnimController.ActionDef GetAction()
    {
        return GiiAnimController.ActionDef.PICKUP;
    }

    public override void ActionItem(Animator animator)
    {
        // Without an Animator there is no hand bone to attach to, so the item is left untouched.
        if (animator == null)
        {
            return;
        }

        // Stored for PickUpAfterDelay, which looks up the hand bone only after its wait.
        _animator = animator;

        // 掴んだので物理演算は切る
        gameObject.GetComponent<CapsuleCollider>().enabled = false;
        gameObject.GetComponent<Rigidbody>().useGravity = false;
        // 掴むアニメーション中は0.5秒待つ
        StartCoroutine(PickUpAfterDelay(0.5f));
    }

    private System.Collections.IEnumerator PickUpAfterDelay(float delay)
    {
        Debug.Log("薪を掴む");
        yield return new WaitForSeconds(delay);
        //右手に持つ
        var rightHand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
        // With worldPositionStays set to false, the local position and rotation below are measured
        // from the hand bone.
        gameObject.transform.SetParent(rightHand, false);
        gameObject.transform.localPosition = Vector3.zero;
        // Vector3.left * -0.09f points along +x, so the offset from the hand is (0.09, -0.04, 0).
        gameObject.transform.localPosition = Vector3.left * -0.09f + Vector3.down * 0.04f;
        gameObject.transform.localRotation = Quaternion.identity;
        // Rotates the wood 90 degrees about x and -30 degrees about z relative to the hand.
        gameObject.transform.localEulerAngles = new Vector3(90.0f, 0, -30.0f);

        // The outline is removed once the wood is in the hand.
        TargetOff();
    }

    public void ReleaseItemRemote(Animator animator, bool bStoke)
    {
        StartCoroutine(PickDownAfterDelay(bStoke, false));
    }

    public override void ReleaseItem(Animator animator, GiiAnimController animCtrl)
    {
        // The Animator and controller are both needed, to read the current action and to reset it.
        if (animator == null || animCtrl == null)
        {
            return;
        }

        // 焚き火に入れたかどうか
        var bStoke = GiiAnimController.ActionDef.STOKE == animCtrl.GetAction(animator);

        // 焚き火に入れた場合ストーク中になっているので掴み中に戻してもらう
        if (!bStoke)
        {
            animCtrl.SetAction(animator, GiiAnimController.ActionDef.PICKUP);
        }
        // bReport keeps its default of true on this path, so this client announces the Repop when
        // the wood returns.
        StartCoroutine(PickDownAfterDelay(bStoke));
    }

    private System.Collections.IEnumerator PickDownAfterDelay(bool bStoke, bool bReport = true)
    {
        Debug.Log("薪を離す");
        // Stoke timeline: 3 seconds in the hand, then 30 seconds hidden, so the wood reappears
        // about 33 seconds after release. A plain drop waits only 0.5 seconds.
        if (bStoke)
        {
            // アバター側はストーク中なので位置だけ調整
            gameObject.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
            yield return new WaitForSeconds(3f);
            Debug.Log("焚べた");
            // 焚き火に入れた場合は非表示にして移動させておく
            SetVisible(false);
            // 30秒待つ
            yield return new WaitForSeconds(30f);
            // The wood is moved while still hidden, so it never shows at the fire before returning
            // to its starting pose.
            transform.position = _firstPosition;
            transform.rotation = _firstRotation;
            SetVisible(true);
            // Only the client that ran this sequence reports Repop, not those that replay it.
            if (bReport) { GiiAvatarsManager.getInstance().SendFireWoodState(this, GiiShared.Location.ItemState.Repop); }
        }
        else
        {
            yield return new WaitForSeconds(0.5f);
        }
        // 物理演算を戻す
        gameObject.GetComponent<CapsuleCollider>().enabled = true;
        gameObject.GetComponent<Rigidbody>().useGravity = true;
        // 親子関係を解除
        gameObject.transform.parent = null;
    }
    
    #region 再出現テスト
    public void SetVisible(bool visible)
    {
        // Disabling the colliders as well keeps hidden wood from being hit or targeted.
        foreach (var rend in _meshRenderers)
        {
            rend.enabled = visible;
        }
        foreach(var col in _colliders)
        {
            col.enabled = visible;
        }
    }
    #endregion

    public override Vector3 GetPosition()
    {
        var player = GiiAvatarsManager.getInstance().GetLocalPlayer();
        // Returns a point 0.5 units from the wood toward the local player. With the wood at
        // (10,0,0) and the player at the origin, dir is (1,0,0) and the result is (9.5,0,0). If
        // the two positions coincide, normalized gives zero and the wood's own position is
        // returned.
        var dir = (transform.position - player.transform.position).normalized;
        return transform.position - dir * 0.5f;
    }

    public override Quaternion GetRotation()
    {
        var player = GiiAvatarsManager.getInstance().GetLocalPlayer();
        // Rotation that faces from the local player toward the wood.
        return Quaternion.LookRotation(transform.position - player.transform.position);
    }

    public override void TargetOn()
    {
        Debug.Log("薪を選択状態にする");
        // アウトラインマテリアルを追加して表示する
        Material[] outlineMaterials = new Material[_originalMaterials.Length + 1];
        for (int i = 0; i < _originalMaterials.Length; ++i)
        {
            outlineMaterials[i] = _originalMaterials[i];
        }
        outlineMaterials[outlineMaterials.Length - 1] = _outlineMaterial;
        // The array is always built from the saved originals, so repeated TargetOn calls never
        // stack more than one outline.
        _rend.materials = outlineMaterials;
    }

    public override void TargetOff()
    {
        Debug.Log("薪の選択状態解除");
        // 元のマテリアルに戻す
        _rend.materials = _originalMaterials;
    }
}
