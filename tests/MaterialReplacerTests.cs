/*
 * Checks that the shader swap takes the engine's registered shader by name and leaves a material
 * alone when the engine lacks its shader.
 */
using UnityEngine;
using Xunit;
using static PieceManager.MaterialReplacer;

public class MaterialReplacerTests
{
    [Fact]
    public void The_engines_shader_replaces_the_bundles_copy_and_one_the_engine_lacks_stays()
    {
        Shader engine = new("Custom/Piece");
        Shader.Register(engine);
        Shader bundleOnly = new("Custom/BundleOnly");
        GameObject prefab = new("Prefab");
        Renderer renderer = prefab.AddComponent<Renderer>();
        // The first material holds a separate Shader with the registered name, so Assert.Same
        // shows it was replaced, not kept.
        renderer.sharedMaterials = new[] { new Material(new Shader("Custom/Piece")), new Material(bundleOnly) };

        RegisterGameObjectForShaderSwap(prefab, ShaderType.UseUnityShader);

        Assert.Same(engine, renderer.sharedMaterials[0].shader);
        Assert.Same(bundleOnly, renderer.sharedMaterials[1].shader);
    }
}
