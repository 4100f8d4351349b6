/*
 * Reads and writes an avatar's action as the integer Animator parameter named by ActionParameter,
 * so the state lives in the Animator, not here; the class has no other fields, so any instance
 * serves any Animator.
 */
using UnityEngine;

/// <summary>
/// アバターのアクション。値はAnimatorのintパラメータに置くので、同じAnimatorを持つ者は皆同じ値を読む。
/// </summary>
public class GiiAnimController
{
    /// <summary>
    /// アクション種別(ネットワークではintで送るので値を変えないこと)
    /// </summary>
    public enum ActionDef : int
    {
        IDLE = 0,
        SIT = 1,
        STOKE = 2,
        SWIM = 3,
        PICKUP = 4,
        GROUND_SIT = 5,
        DRINK = 6
    }

    private const string ActionParameter = "Action";

    /// <summary>
    /// Animatorが保持しているアクション
    /// </summary>
    public ActionDef GetAction(Animator animator)
    {
        // An integer that matches no enum member still casts, giving an unnamed ActionDef value.
        return (ActionDef)animator.GetInteger(ActionParameter);
    }

    /// <summary>
    /// アクションをAnimatorに設定する
    /// </summary>
    public void SetAction(Animator animator, ActionDef action)
    {
        animator.SetInteger(ActionParameter, (int)action);
    }
}
