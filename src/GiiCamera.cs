/*
 * Orbits the camera around a focus point `_offset` above `_target`, storing the yaw in
 * `_beginPosCamera`.x and the pitch in `.y`. Update runs only while the component is enabled and
 * SetActive(true) has been called. It gathers zoom from the gamepad shoulders, the mouse wheel and
 * a two-finger pinch, and rotation from the right stick or a one-pointer drag. MoveCamera then
 * clamps the pitch, places the camera `_distance` back along the view direction and pulls it in if
 * a sphere cast from the focus hits something. SetTarget and ResetPosition put the orbit back to
 * face the target's front at 25 degrees pitch.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem;

/// <summary>
/// キャラクターにマウスで視点を動かせるようにするコンポーネント
/// </summary>
public class GiiCamera : MonoBehaviour
{
    /// <summary>
    /// Height of the focus point above the target's pivot, used by ResetPosition, MoveCamera and
    /// GetDestination.
    /// </summary>
    [SerializeField] private float _offset = 1.0f;

    /// <summary>
    /// ターゲット設定
    /// </summary>
    [Header("ターゲット設定")]
    [SerializeField] private Transform _target = null;

    /// <summary>
    /// 距離設定
    /// </summary>
    [Header("距離の設定")]
    [SerializeField] private float _distance = 5.0f;
    /// <summary>
    /// Every zoom source clamps `_distance` to these bounds.
    /// </summary>
    [SerializeField] private float _minDistance = 2.0f;
    [SerializeField] private float _maxDistance = 15.0f;

    /// <summary>
    /// 速度設定
    /// </summary>
    [Header("速度の設定")]
    [SerializeField] private float _zoomSpeed = 1.0f;

    /// <summary>
    /// x方向
    /// </summary>
    private float x = 0;
    /// <summary>
    /// y方向
    /// </summary>
    private float y = 0;

    //--定数--
    /// <summary>
    /// カメラのY方向回転制限最小値
    /// </summary>
    const int angleLimitMinY = -50;
    /// <summary>
    /// カメラのY方向回転制限最大値
    /// </summary>
    const int angleLimitMaxY = 80;

    //--変数--
    /// <summary>
    /// マウスクリック座標を記憶しておく
    /// </summary>
    private Vector2 _beginPosCamera;

    /// <summary>
    /// ピンチ操作の前回の指の距離
    /// </summary>
    private float _lastPinchDistance;

    /// <summary>
    /// Update does nothing until SetActive(true) is called.
    /// </summary>
    private bool _bActive = false;

    /// <summary>
    /// 注視対象
    /// </summary>
    /// <param name="target"></param>
    public void SetTarget(Transform target)
    {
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

        // Cleared so that the next pinch does not compute a delta from an old finger distance.
        _lastPinchDistance = 0.0f;

        // Example: target yaw 0 gives x -180, so the camera looks toward -z and sits at +z, in
        // front of the target looking back at it.
        x = _target.eulerAngles.y - 180.0f;
        y = 25.0f;

        //初期角度回転
        _beginPosCamera = new Vector2(x, y);
        //中心点計算
        Vector3 center = _target.position + new Vector3(0.0f, _offset, 0.0f);
        //宇宙点計算
        Quaternion direction = Quaternion.Euler(y, x, 0);
        // The offset (0,0,-distance) rotated by the view places the camera behind the view
        // direction, looking at the focus.
        Vector3 destination = direction * new Vector3(0.0f, 0.0f, -_distance) + center;
        //座標、角度補正
        this.transform.position = destination;
        this.transform.rotation = direction;
    }

    /// <summary>
    /// アクティブ状態を外部から設定する
    /// </summary>
    /// <param name="bActive"></param>
    public void SetActive(bool bActive)
    {
        _bActive = bActive;
    }

    void Update()
    {
        if (this.enabled && _bActive)
        {
            if (_target == null)
            {
                return;
            }

            //スティックの値を用意しておく
            Vector2 rStick = Vector2.zero;

            // Left shoulder alone increases the distance by 0.1 per frame; right shoulder, with or
            // without left, decreases it.
            if (Gamepad.current != null)
            {
                // カメラ前進ボタン
                if (Gamepad.current.leftShoulder.isPressed && !Gamepad.current.rightShoulder.isPressed)
                {
                    _distance = Mathf.Min(_maxDistance, _distance + 0.1f);
                }
                // カメラ後退ボタン
                else if (Gamepad.current.rightShoulder.isPressed)
                {
                    _distance = Mathf.Max(_minDistance, _distance - 0.1f);
                }

                rStick = Gamepad.current.rightStick.ReadValue();
            }

            // ホイールズームを実現
            if (Mouse.current != null)
            {
                // Positive scroll pulls the camera closer. Example: distance 5, scroll y 1 and
                // `_zoomSpeed` 1 give 4.
                float zoom = Mouse.current.scroll.ReadValue().y;

                if (Mathf.Abs(zoom) > 0.001f)
                {
                    _distance -= zoom * _zoomSpeed;
                    _distance = Mathf.Clamp(_distance, _minDistance, _maxDistance);
                }
            }

            // A one-finger drag above the threshold replaces the stick value for this frame.
            HandleTouch(ref rStick);

            MoveCamera(rStick);
        }
    }

    /// <summary>
    /// タッチ操作
    /// </summary>
    private void HandleTouch(ref Vector2 move)
    {
        //タッチイベントの取得
        int fingerOnScreenCount = 0;
        // Counts pressed touches to choose between drag and pinch.
        if (Touchscreen.current != null)
        {
            foreach (TouchControl touch in Touchscreen.current.touches)
            {
                if (touch.press.isPressed)
                {
                    fingerOnScreenCount++;
                }
            }
        }

        //指1本タッチ:リモコン
        if (fingerOnScreenCount < 2)
        {
            // `Vector2.zero` marks "no previous press", so the first pressed frame only records a
            // position. Movements of 2 pixels or less are ignored. Example: a 10-pixel drag to the
            // right becomes a 2-degree yaw.
            if (Pointer.current != null && Pointer.current.press.isPressed)
            {
                if (_pressPosition == Vector2.zero)
                {
                    _pressPosition = Pointer.current.position.ReadValue();
                }
                else
                {
                    Vector2 pressMove = Pointer.current.position.ReadValue() - _pressPosition;
                    // 微小な動きを排除する
                    if (pressMove.sqrMagnitude > 2.0f * 2.0f)
                    {
                        move = pressMove * 0.2f;
                    }

                    _pressPosition = Pointer.current.position.ReadValue();
                }
            }
            else
            {
                _pressPosition = Vector2.zero;
            }
            // Pinch memory is cleared on every frame with fewer than two fingers.
            _lastPinchDistance = 0.0f;
        }
        //指2本タッチ:ピンチイン、ピンチアウト
        if (fingerOnScreenCount > 1)
        {
            // The two fingers down may sit in any touch slots.
            TouchControl[] pressedTouches = Touchscreen.current.touches.Where(t => t.press.isPressed).ToArray();
            // The finger count above guarantees at least two pressed touches here.
            TouchControl touch1 = pressedTouches[0];
            TouchControl touch2 = pressedTouches[1];

            Vector2 pos1 = touch1.position.ReadValue();
            Vector2 pos2 = touch2.position.ReadValue();

            float currentDistance = Vector2.Distance(pos1, pos2);

            // The first two-finger frame only records the distance. Example: fingers spreading
            // from 200 to 300 pixels give a delta of 100, which moves the camera 1 closer.
            if (_lastPinchDistance > 0.0f)
            {
                float delta = currentDistance - _lastPinchDistance;

                _distance -= delta * 0.01f;
                _distance = Mathf.Clamp(_distance, _minDistance, _maxDistance);
            }
            _lastPinchDistance = currentDistance;
        }
    }

    /// <summary>
    /// カメラ移動
    /// </summary>
    /// <param name="rStick">操作量</param>
    private void MoveCamera(Vector2 rStick)
    {
        // カメラの回転処理
        Vector2 vCamera = _beginPosCamera;
        // カメラX軸方向
        vCamera.x = vCamera.x + rStick.x;
        // カメラY軸方向
        vCamera.y = vCamera.y - rStick.y;
        // カメラ回転制御 
        vCamera.y = ClampAngle(vCamera.y, angleLimitMinY, angleLimitMaxY);
        // Rotation accumulates: stick x adds yaw and stick y subtracts pitch, and the pitch is
        // clamped each frame.
        _beginPosCamera = vCamera;

        // 注視店を見る
        // 注視店の座標を取得
        Vector3 center = _target.transform.position;
        // 調整用変数
        center.y = center.y + _offset;

        // 座標を求める
        Quaternion direction = Quaternion.Euler(_beginPosCamera.y, _beginPosCamera.x, 0);
        Vector3 destination = direction * new Vector3(0, 0, -_distance) + center;

        // カメラとターゲットの距離
        Vector3 diff = destination - center;

        // ターゲット以外に当たるレイヤーマスク
        int layerMask = LayerMask.GetMask("Ignore Raycast");

        RaycastHit hit = new RaycastHit();
        // A sphere of radius 0.1 is swept from the focus toward the camera, ignoring only the
        // Ignore Raycast layer. On a hit the camera is placed at the hit distance instead.
        if (Physics.SphereCast(center, 0.1f, diff.normalized, out hit, _distance, ~layerMask))
        {

            Debug.DrawRay(center, diff.normalized * hit.distance, Color.green, 0.1f);

            destination = GetDestination(diff.normalized, hit.distance);
        }
        this.transform.position = destination;
        this.transform.rotation = direction;
    }

    /// <summary>
    /// カメラ制限
    /// </summary>
    float ClampAngle(float angle, float min, float max)
    {
        // Angles above 270 become negative, are clamped to -50..80, and negatives are wrapped back
        // to 0..360. Example: 350 becomes -10 and returns as 350; 300 becomes -60, clamps to -50
        // and returns 310; 100 clamps to 80.
        if (angle > 270.0f)
        {
            angle = angle - 360;
        }

        angle = Mathf.Max(min, angle);
        angle = Mathf.Min(max, angle);

        if (angle < 0.0f)
        {
            angle = angle + 360;
        }

        return angle;
    }

    /// <summary>
    /// カメラ補完
    /// </summary>
    /// <param name="direction">カメラの向き</param>
    /// <param name="distance">カメラの距離</param>
    /// <returns>カメラの位置</returns>
    private Vector3 GetDestination(Vector3 direction, float distance)
    {
        // カメラの正面注視点を求める
        Vector3 center = _target.transform.position;

        // カメラの高さ
        center.y = center.y + _offset;

        // 座標を求める
        Vector3 destination = direction * distance + center;
        // The point `distance` along `direction` from the focus `_offset` above the target.
        return destination;
    }

    /// <summary>
    /// タップ開始位置
    /// </summary>
    private Vector2 _pressPosition = Vector2.zero;
}
