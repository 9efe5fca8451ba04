using System.Numerics;
using Lornera.Engine.Assets;
using Lornera.Engine.Graphics;

namespace Lornera.Tests.Assets;

public class CookedMeshTests
{
    /// <summary>A version 2 cooked mesh: one sRGB texture, one material using it, one triangle, and node 0 (at z=5) parenting node 1 (at x=1) that draws it.</summary>
    private static byte[] Blob(int childOfNode1 = -1)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(0x534D4351u); w.Write(2);
        byte[] texture = TestAssets.CookedTexture(2, 2, 1, srgb: true);
        w.Write(1); w.Write(texture.Length); w.Write(texture);
        w.Write(1); // material: base colour, emissive, metallic, roughness, alpha mode, cutoff, double-sided, 4 texture slots
        foreach (float f in new[] { 1f, 0.5f, 0.5f, 1f, 0f, 0f, 0f, 0.2f, 0.8f }) w.Write(f);
        w.Write(1); w.Write(0.3f); w.Write(1); w.Write(0); w.Write(-1); w.Write(-1); w.Write(-1);
        w.Write(1); // primitive: material, vertex count, index count, vertices, indices
        w.Write(0); w.Write(3); w.Write(3);
        foreach (float f in new[] { 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 1f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f, 1f }) w.Write(f);
        w.Write(0); w.Write(1); w.Write(2);
        w.Write(1); w.Write(0); w.Write(1); // one mesh range
        w.Write(2);
        Node(w, Matrix4x4.CreateTranslation(0, 0, 5), -1, [1]);
        Node(w, Matrix4x4.CreateTranslation(1, 0, 0), 0, childOfNode1 >= 0 ? [childOfNode1] : []);
        w.Write(1); w.Write(0); // roots
        return stream.ToArray();
    }

    private static void Node(BinaryWriter w, Matrix4x4 m, int mesh, int[] children)
    {
        foreach (float f in new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 })
            w.Write(f);
        w.Write(mesh); w.Write(children.Length);
        foreach (int child in children) w.Write(child);
    }

    [Fact]
    public async Task CookedMeshDecodesFlattensNodesAndUploads()
    {
        CookedMeshData data = CookedMeshHandler.Decode(Blob(), "props/crate.qcms");
        CookedMeshDrawData draw = Assert.Single(data.Draws);
        Assert.Equal(new Vector3(1, 0, 5), draw.Transform.Translation);
        Assert.Equal((0, 0), (draw.PrimitiveIndex, draw.MaterialIndex));
        Assert.Equal(new Vector3(1, 1, 0), data.Primitives[0].Bounds.Max);
        Assert.True(data.Textures[0].Srgb);

        var source = new InMemoryAssetSource();
        source.Add("props/crate.qcms", Blob());
        var device = new NullGraphicsDevice();
        var registry = new AssetRegistry(source, device);
        registry.RegisterHandler(new CookedMeshHandler());
        CookedMeshAsset asset = await registry.LoadAsync<CookedMeshAsset>(new AssetRef("props/crate.qcms"));
        CookedMeshDraw uploaded = Assert.Single(asset.Draws);
        Assert.Equal(IndexFormat.Uint16, uploaded.Mesh.IndexFormat);
        Assert.True(uploaded.Material.BaseColorTexture.IsValid && uploaded.Material.Sampler.IsValid);
        Assert.Equal((Lornera.Engine.Scene.AlphaMode.Mask, 0.3f), (uploaded.Material.AlphaMode, uploaded.Material.AlphaCutoff));
        Assert.Equal(TextureFormat.Rgba8UnormSrgb, Assert.Single(device.CreatedTextures).Format);

        registry.Dispose();
        Assert.Equal(1, device.DestroyedTextures);
        Assert.Equal(2, device.DestroyedBuffers);
    }

    [Fact]
    public void CookedMeshRejectsBrokenGraphsAndBlobs()
    {
        Assert.Contains("has parent", Assert.Throws<InvalidDataException>(() => CookedMeshHandler.Decode(Blob(childOfNode1: 0))).Message);
        Assert.Contains("multiple parents", Assert.Throws<InvalidDataException>(() => CookedMeshHandler.Decode(Blob(childOfNode1: 1))).Message);
        Assert.Contains("truncated", Assert.Throws<InvalidDataException>(() => CookedMeshHandler.Decode(Blob()[..^3])).Message);
        Assert.Contains("trailing", Assert.Throws<InvalidDataException>(() => CookedMeshHandler.Decode([.. Blob(), 0])).Message);
    }
}
