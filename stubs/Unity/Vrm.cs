// Stand-in for UniVRM10 (VRM avatar loader): Vrm10.LoadPathAsync reads the GLB's humanoid and builds a humanoid GameObject (Animator bones as child transforms, an MToon10 renderer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace UniVRM10;

public enum ControlRigGenerationOption { Generate = 1 }
public interface IAwaitCaller { }
public delegate void VrmMetaInformationCallback(Texture2D thumbnail, object vrm10Meta, object vrm0Meta);

public class Vrm10Instance : MonoBehaviour { }

public static class Vrm10
{
    /// <summary>
    /// Only these four humanoid bones are mapped; UniVRM maps every bone the humanoid lists.
    /// </summary>
    static readonly Dictionary<string, HumanBodyBones> Bones = new()
    {
        ["hips"] = HumanBodyBones.Hips, ["neck"] = HumanBodyBones.Neck, ["head"] = HumanBodyBones.Head, ["rightHand"] = HumanBodyBones.RightHand,
    };

    /// <summary>Reads a VRM 1.0 (or, when allowed, 0.x) glTF binary; a missing file or one that is not a VRM glTF binary throws.</summary>
    public static async Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X = true,
        ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate, bool showMeshes = true,
        IAwaitCaller awaitCaller = null, bool loadIcon = true, CancellationToken token = default,
        VrmMetaInformationCallback vrmMetaInformationCallback = null)
    {
        // As UniVRM's, the load never ends within the call that starts it.
        await Task.Yield();
        // awaitCaller, loadIcon and vrmMetaInformationCallback are ignored here; UniVRM calls the
        // meta callback with the thumbnail and meta it reads.
        byte[] glb = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67 || BitConverter.ToUInt32(glb, 16) != 0x4E4F534A)
        {
            throw new FormatException("Not a glTF binary: " + path);
        }
        using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
        JsonElement root = doc.RootElement, ext = root.TryGetProperty("extensions", out JsonElement e) ? e : default, vrm;
        var boneNodes = new Dictionary<HumanBodyBones, int>();
        if (ext.ValueKind == JsonValueKind.Object && ext.TryGetProperty("VRMC_vrm", out vrm))
        {
            foreach (JsonProperty b in vrm.GetProperty("humanoid").GetProperty("humanBones").EnumerateObject().Where(b => Bones.ContainsKey(b.Name)))
            {
                boneNodes[Bones[b.Name]] = b.Value.GetProperty("node").GetInt32();
            }
        }
        else if (canLoadVrm0X && ext.ValueKind == JsonValueKind.Object && ext.TryGetProperty("VRM", out vrm))
        {
            foreach (JsonElement b in vrm.GetProperty("humanoid").GetProperty("humanBones").EnumerateArray().Where(b => Bones.ContainsKey(b.GetProperty("bone").GetString())))
            {
                boneNodes[Bones[b.GetProperty("bone").GetString()]] = b.GetProperty("node").GetInt32();
            }
        }
        else
        {
            throw new FormatException("No VRM extension: " + path);
        }
        JsonElement[] nodes = root.TryGetProperty("nodes", out JsonElement ns) ? ns.EnumerateArray().ToArray() : new JsonElement[0];
        int materials = root.TryGetProperty("materials", out JsonElement ms) ? ms.GetArrayLength() : 0;
        return await Engine.OnMainThread(() => Build(Path.GetFileNameWithoutExtension(path), nodes, boneNodes, materials, showMeshes));
    }

    static Vrm10Instance Build(string name, JsonElement[] nodes, Dictionary<HumanBodyBones, int> boneNodes, int materials, bool showMeshes)
    {
        var go = new GameObject(name);
        Transform[] t = nodes.Select((n, i) => new GameObject(n.TryGetProperty("name", out JsonElement nm) ? nm.GetString() : "node" + i).transform).ToArray();
        for (int i = 0; i < nodes.Length; i++)
        {
            t[i].SetParent(go.transform, false);
            // Only a node's translation is applied; UniVRM also applies its rotation and scale, or
            // its matrix.
            if (nodes[i].TryGetProperty("translation", out JsonElement tr))
            {
                t[i].localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), tr[2].GetSingle());
            }
        }
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i].TryGetProperty("children", out JsonElement ch))
            {
                foreach (JsonElement c in ch.EnumerateArray())
                {
                    t[c.GetInt32()].SetParent(t[i], false);
                }
            }
        }
        var animator = go.AddComponent<Animator>();
        animator._bones = new Transform[(int)HumanBodyBones.LastBone];
        foreach (var (bone, node) in boneNodes)
        {
            animator._bones[(int)bone] = t[node];
        }
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        var renderer = body.AddComponent<SkinnedMeshRenderer>();
        renderer.enabled = showMeshes;
        // Every material gets the MToon10 shader whatever the glTF material declares, and the
        // renderer gets no mesh; UniVRM builds the meshes and picks a shader per material.
        Shader mtoon = Shader.Find("VRM10/Universal Render Pipeline/MToon10");
        renderer.sharedMaterials = Enumerable.Range(0, Math.Max(1, materials)).Select(i => new Material(mtoon) { name = "Material" + i }).ToArray();
        return go.AddComponent<Vrm10Instance>();
    }
}
