using UnityEngine;

/// <summary>
/// アバター関連の補助関数
/// </summary>
public static class GiiUtil
{
    /// <summary>
    /// アバターの身長(足元から頭頂まで)。頭ボーンの高さに頭の分を足した概算
    /// </summary>
    public static float GetAvatarHeight(GameObject avatar)
    {
        // The head bone sits at the base of the skull, about 90% of the full height.
        return (GetHeadPosition(avatar).y - avatar.transform.position.y) / 0.9f;
    }

    /// <summary>
    /// 頭ボーンのワールド座標
    /// </summary>
    public static Vector3 GetHeadPosition(GameObject avatar)
    {
        return avatar.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head).position;
    }
}
