/*
 * Pulls a VRM model's thumbnail out of its GLB container: the header is checked, the JSON chunk
 * parsed, and FindThumbnailImage follows the VRM metadata to an images[] index. ExtractThumbnail
 * then resolves that image through its bufferView to a byte range in the BIN chunk and decodes it
 * with Texture2D.LoadImage. JSON parse errors or byte ranges past the file's end are logged and
 * give null, like a missing file or a model without a thumbnail.
 */
using System;
using System.IO;
using System.Text.Json;
using UnityEngine;

/// <summary>
/// VRMファイル(glTFバイナリ)からサムネイル画像を読み出す。VRM 1.0 / 0.x 両対応
/// </summary>
public static class VrmThumbnailFixedExtractor
{
    private const uint GlbMagic = 0x46546C67;   // "glTF"
    private const int HeaderSize = 12;
    private const int ChunkHeaderSize = 8;

    /// <summary>
    /// サムネイルをTexture2Dで返す。サムネイルなし・VRMでない・ファイルなしはnull
    /// </summary>
    public static Texture2D ExtractThumbnail(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        byte[] glb = File.ReadAllBytes(path);
        // At least 20 bytes are needed before the JSON chunk length can be read at offset 12.
        if (glb.Length < HeaderSize + ChunkHeaderSize || BitConverter.ToUInt32(glb, 0) != GlbMagic)
        {
            return null;
        }
        try
        {
            // 最初のチャンクがJSON、その次がBIN
            int jsonLength = BitConverter.ToInt32(glb, HeaderSize);
            int jsonStart = HeaderSize + ChunkHeaderSize;
            // Skips the JSON data and the BIN chunk's 8-byte header, so a jsonLength of 1000 gives
            // jsonStart 20 and binStart 1028.
            int binStart = jsonStart + jsonLength + ChunkHeaderSize;
            using JsonDocument doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(glb, jsonStart, jsonLength));
            JsonElement root = doc.RootElement;

            int image = FindThumbnailImage(root);
            if (image < 0)
            {
                return null;
            }
            int viewIndex = root.GetProperty("images")[image].GetProperty("bufferView").GetInt32();
            JsonElement view = root.GetProperty("bufferViews")[viewIndex];
            // glTF lets byteOffset be omitted, which means 0 from the start of the BIN data.
            int offset = view.TryGetProperty("byteOffset", out JsonElement o) ? o.GetInt32() : 0;
            int length = view.GetProperty("byteLength").GetInt32();
            byte[] bytes = new byte[length];
            Array.Copy(glb, binStart + offset, bytes, 0, length);

            var texture = new Texture2D(2, 2);
            return texture.LoadImage(bytes) ? texture : null;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("サムネイルを読めません: " + path + " " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// サムネイルのimages[]番号。なければ-1
    /// </summary>
    private static int FindThumbnailImage(JsonElement root)
    {
        if (!root.TryGetProperty("extensions", out JsonElement ext))
        {
            return -1;
        }
        // VRM 1.0: meta.thumbnailImage が images の番号
        if (ext.TryGetProperty("VRMC_vrm", out JsonElement vrm1))
        {
            // A 1.0 model with no thumbnailImage gives -1 here and never tries the 0.x layout.
            return vrm1.GetProperty("meta").TryGetProperty("thumbnailImage", out JsonElement image) ? image.GetInt32() : -1;
        }
        // VRM 0.x: meta.texture が textures の番号(-1でなし)、その source が images の番号
        if (ext.TryGetProperty("VRM", out JsonElement vrm0)
            && vrm0.GetProperty("meta").TryGetProperty("texture", out JsonElement texture) && texture.GetInt32() >= 0)
        {
            // One more hop is needed in 0.x: texture 3 whose source is 5 yields image 5.
            return root.GetProperty("textures")[texture.GetInt32()].GetProperty("source").GetInt32();
        }
        return -1;
    }
}
