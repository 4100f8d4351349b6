/*
 * Implementers report whether they are local, a player name and an image.
 */
using UnityEngine;

/// <summary>
/// ローカル/リモートアバター共通の情報(チャットの送信者表示用)
/// </summary>
public interface IGiiAvatarBase
{
    bool IsLocalPlayer();
    string GetPlayerName();
    Texture2D GetAvatarImage();
}
