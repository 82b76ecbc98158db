using UnityEngine;

namespace PieceManager;

/// <summary>
/// Points the materials of a bundle's prefab at shaders the engine itself holds.
/// </summary>
public static class MaterialReplacer
{
    public enum ShaderType
    {
        UseUnityShader
    }

    /// <summary>
    /// For UseUnityShader, each material takes the engine's shader of the same name, at once. A
    /// material whose shader the engine does not hold keeps its own.
    /// </summary>
    public static void RegisterGameObjectForShaderSwap(GameObject prefab, ShaderType shaderType)
    {
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>())
            foreach (Material material in renderer.sharedMaterials)
                material.shader = Shader.Find(material.shader.name) ?? material.shader;
    }
}
