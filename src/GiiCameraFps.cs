/*
 * First-person camera that stays at the target's head and turns with pointer drags. ResetPosition
 * caches the target's NavMeshAgent, Animator, GiiAvatarLocal and its `_playerId`, and seeds `_yaw`
 * and `_pitch`; Update and LateUpdate use `_avatar`, so SetTarget must run first. On each drag
 * frame Rotate updates the angles, may turn the avatar's body, and the new angles are sent through
 * GiiAvatarsManager.SendFaceAngle. After `_keepTime` seconds without a press, ResetLookToTarget
 * eases the view back to the body's facing. LateUpdate bends the head and neck in the same halved
 * way as GiiAvatarRemote.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem;

/// <summary>
/// キャラクターにマウスで視点を動かせるようにするコンポーネント
/// </summary>
public class GiiCameraFps : MonoBehaviour
{
    /// <summary>
    /// ターゲット設定
    /// </summary>
    [Header("ターゲット設定")]
    [SerializeField] private GameObject _target = null;

    /// <summary>
    /// カメラ移動の感度
    /// </summary>
    private float _sensitivity = 0.2f;

    //--定数--
    /// <summary>
    /// 入力待ち時間
    /// </summary>
    private readonly float _keepTime = 1.0f;

    /// <summary>
    /// 復帰速度
    /// </summary>
    private readonly float _resetSpeed = 3.0f;

    /// <summary>
    /// 顔向きトラッキング用オブジェクト
    /// </summary>
    private NavMeshAgent _agent;

    /// <summary>
    /// アニメーションコンポーネント
    /// </summary>
    private Animator _animator;

    /// <summary>
    /// アバターコンポーネント
    /// </summary>
    private GiiAvatarLocal _avatar;

    /// <summary>
    /// 現在の向き
    /// </summary>
    private float _yaw = 0.0f;

    /// <summary>
    /// 現在の向き
    /// </summary>
    private float _pitch = 0.0f;
    /// <summary>
    /// マウスクリック座標を記憶しておく
    /// </summary>
    private Vector2 _lastPointerPosition;

    /// <summary>
    /// The first pressed frame only records the pointer so the view does not jump.
    /// </summary>
    private bool _dragging = false;
    /// <summary>
    /// False until ResetPosition finishes; before that ResetLookToTarget reports convergence at
    /// once.
    /// </summary>
    private bool bInitialized = false;

    /// <summary>
    /// Flips the drag direction and decides whether Rotate also turns the avatar body.
    /// </summary>
    private bool _bActive = false;
    private float _idleTime = 0.0f;

    /// <summary>
    /// Identifies this avatar in SendFaceAngle; it stays null if the target has no GiiAvatarLocal.
    /// </summary>
    private string _playerId;

    /// <summary>
    /// アクティブ状態を設定する
    /// </summary>
    /// <param name="bActive"></param>
    public void SetActive(bool bActive)
    {
        _bActive = bActive;
    }

    /// <summary>
    /// 注視対象
    /// </summary>
    /// <param name="target"></param>
    public void SetTarget(GameObject target)
    {
        // Cleared first so that a null target leaves the camera uninitialized.
        bInitialized = false;

        _target = target;
        ResetPosition();
    }

    /// <summary>
    /// カメラの補正
    /// </summary>
    public void ResetPosition()
    {
        if (_target == null)
        {
            return;
        }

        //情報を取得
        _agent = _target.GetComponent<NavMeshAgent>();
        _animator = _target.GetComponent<Animator>();
        _avatar = _target.GetComponent<GiiAvatarLocal>();
        if (_avatar != null)
        {
            _playerId = _avatar._playerId;
        }

        transform.position = _target.transform.position;
        transform.rotation = _target.transform.rotation;

        //リセット
        _lastPointerPosition = Vector2.zero;
        _dragging = false;

        //回転値を計算しておく
        _yaw = _target.transform.eulerAngles.y;
        // localEulerAngles is 0..360, so values above 180 are shifted down. Example: 350 becomes
        // -10.
        _pitch = transform.localEulerAngles.x;
        if (_pitch > 180.0f)
        {
            _pitch -= 360.0f;
        }

        bInitialized = true;
    }

    void Update()
    {
        if (_target == null)
        {
            return;
        }

        // Pointer.current covers both mouse and touch.
        if (Pointer.current != null)
        {
            // ドラッグ中ならカメラを回転させる
            if (Pointer.current.press.isPressed)
            {
                if (!_dragging)
                {
                    _dragging = true;
                    _lastPointerPosition = Pointer.current.position.ReadValue();
                }
                else
                {
                    // Angles are sent after Rotate so peers receive the updated values; sending
                    // happens whether or not the camera is active.
                    Rotate(Pointer.current.position.ReadValue());

                    //アバターの向きを通知
                    GiiSystem.GiiAvatarsManager.getInstance().SendFaceAngle(_playerId, _yaw, _pitch);
                }

                // Any press restarts the idle wait.
                _idleTime = 0;
            }
            else
            {
                _dragging = false;

                // 一定時間入力がなければ位置を戻す
                _idleTime += Time.deltaTime;
                // Easing back starts only after 1 second without a press.
                if (_idleTime >= _keepTime)
                {
                    if (ResetLookToTarget())
                    {
                        _idleTime = 0;
                    }
                }
            }
        }

        //初期位置と同期させる
        if (GiiAnimController.ActionDef.SWIM == _avatar.GetAction())
        {
            // While swimming, the camera sits 0.2 above the head along its own up axis.
            transform.position = GiiUtil.GetHeadPosition(_target) + transform.up * 0.2f;
        }
        else
        {
            transform.position = GiiUtil.GetHeadPosition(_target);
        }
    }

    /// <summary>
    /// Head yaw comes from the camera's facing relative to the body. Example: camera 30 degrees
    /// right gives 15 on both the head and the neck.
    /// </summary>
    void LateUpdate()
    {
        if (_target == null)
        {
            return;
        }

        //座る、焚べるならヘッドトラッキング
        GiiAnimController.ActionDef current = _avatar.GetAction();
        if (current == GiiAnimController.ActionDef.SIT
            || current == GiiAnimController.ActionDef.STOKE)
        {
            if (_animator != null && _animator.isHuman)
            {
                Vector3 origin = _target.transform.forward;
                Vector3 matchVector = transform.forward;
                origin.y = 0;
                matchVector.y = 0;
                origin.Normalize();
                matchVector.Normalize();

                float yaw = Vector3.SignedAngle(origin, matchVector, Vector3.up);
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
                float pitch = _pitch / 2;
                Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                head.localRotation *= Quaternion.Euler(pitch, 0, 0.0f);
                neck.localRotation *= Quaternion.Euler(pitch, 0, 0.0f);
            }
        }
    }


    /// <summary>
    /// Example: a drag of 50 pixels at sensitivity 0.2 changes the yaw by 10 degrees. The sign
    /// depends on `_bActive`, and the pitch is clamped to ±45.
    /// </summary>
    private void Rotate(Vector2 currentPosition)
    {
        Vector2 delta = currentPosition - _lastPointerPosition;
        _lastPointerPosition = currentPosition;

        if (_bActive)
        {
            _yaw -= delta.x * _sensitivity;
            _pitch += delta.y * _sensitivity;
        }
        else
        {
            _yaw += delta.x * _sensitivity;
            _pitch -= delta.y * _sensitivity;
        }
         
        _pitch = Mathf.Clamp(_pitch, -45f, 45f);

        if (_agent != null)
        {
            //座る、焚べる以外
            GiiAnimController.ActionDef current = _avatar.GetAction();
            // The body is turned only when active, an agent exists and the avatar is not sitting
            // or stoking.
            if (current != GiiAnimController.ActionDef.SIT
                && current != GiiAnimController.ActionDef.STOKE)
            {
                if (_bActive)
                {
                    _agent.transform.rotation = Quaternion.Euler(0.0f, _yaw, 0.0f);
                }
            }
        }

        // 回転を適用
        transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
    }

    /// <summary>
    /// 元の位置に戻る
    /// </summary>
    private bool ResetLookToTarget()
    {
        // Reporting convergence lets Update restart the idle timer without touching uncached
        // state.
        if (!bInitialized)
        {
            return true;
        }

        // Same exponential ease as GiiAvatarRemote, toward the target's yaw and zero pitch.
        float targetRotY = _target.transform.eulerAngles.y;
        float targetRotX = 0.0f;
        _yaw = Mathf.LerpAngle(_yaw, targetRotY, 1f - Mathf.Exp(-_resetSpeed * Time.deltaTime));
        _pitch = Mathf.Lerp(_pitch, targetRotX, 1f - Mathf.Exp(-_resetSpeed * Time.deltaTime));

        // 回転を適用
        transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);

        //座る、焚べるならヘッドトラッキング
        GiiAnimController.ActionDef current = _avatar.GetAction();
        if (current == GiiAnimController.ActionDef.SIT
            || current == GiiAnimController.ActionDef.STOKE)
        {
            if (_animator != null && _animator.isHuman)
            {
                Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
                Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
                head.localRotation *= Quaternion.Euler(_target.transform.forward);
                neck.localRotation *= Quaternion.Euler(_target.transform.forward);
            }
        }

        // 差分が小さくなったら停止する
        float deltaYaw = Mathf.Abs(Mathf.DeltaAngle(_yaw, targetRotY));
        // Converged once both angles are within 0.01 degrees of the target.
        float deltaPitch = Mathf.Abs(Mathf.DeltaAngle(_pitch, targetRotX));
        if (deltaYaw < 0.01f && deltaPitch < 0.01f)
        {
            return true;
        }

        return false;
    }
}
