using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Timer ring drawn as a gold radial mesh whose arc shrinks with the fill.
/// </summary>
[DisallowMultipleComponent]
public sealed class AndarBaharRadialSpriteFill : MonoBehaviour
{
    static readonly Color RingGold = new Color(1f, 0.72f, 0.04f, 1f);
    Color ringColor = Color.white;
    const int Resolution = 96;
    const float OuterRadius = 0.5f;
    const float InnerRadius = 0.36f;
    MeshFilter meshFilter;
    MeshRenderer meshRenderer;
    Mesh originalMesh;
    Mesh radialMesh;
    Material runtimeMaterial;
    float currentFill = -1f;

    public void Initialize(MeshRenderer renderer, MeshFilter filter)
    {
        // Only the first call with a renderer and filter takes effect.
        if (meshRenderer != null || renderer == null || filter == null) return;
        meshRenderer = renderer;
        meshFilter = filter;
        // Kept so OnDestroy can put the authored mesh back.
        originalMesh = filter.sharedMesh;
        radialMesh = new Mesh { name = "AndarBaharAuthoredTimerRadialMesh" };
        radialMesh.MarkDynamic();
        meshFilter.sharedMesh = radialMesh;
        Shader shader = Shader.Find("Sprites/Default");
        runtimeMaterial = shader != null ? new Material(shader) : new Material(renderer.sharedMaterial);
        runtimeMaterial.name = "AndarBaharAuthoredTimerRuntimeMaterial";
        ringColor = RingGold;
        runtimeMaterial.color = ringColor;
        meshRenderer.sharedMaterial = runtimeMaterial;
        // White means the gold ring colour, as in SetFill.
        SetFill(1f, Color.white);
    }

    public void SetFill(float fill, Color color)
    {
        if (radialMesh == null) return;
        fill = Mathf.Clamp01(fill);
        if (runtimeMaterial != null)
            runtimeMaterial.color = color == Color.white ? ringColor : color;
        // currentFill starts at -1, so the first call always builds. The colour is still applied
        // when a rebuild is skipped.
        if (Mathf.Abs(fill - currentFill) < 0.001f) return;
        currentFill = fill;

        // Near-empty fill hides the renderer instead of building a mesh.
        if (fill <= 0.001f)
        {
            radialMesh.Clear();
            meshRenderer.enabled = false;
            return;
        }

        // At least one segment. E.g. fill 0.5 gives 48 segments over 180°.
        int segments = Mathf.Max(1, Mathf.CeilToInt(Resolution * fill));
        float arc = 360f * fill;
        var vertices = new List<Vector3>((segments + 1) * 2);
        var uvs = new List<Vector2>((segments + 1) * 2);
        var indices = new List<int>(segments * 6);
        const float degreesToRadians = Mathf.PI / 180f;

        for (int i = 0; i <= segments; i++)
        {
            // Starts at 12 o'clock and runs clockwise as the angle falls.
            float radians = (90f - arc * i / segments) * degreesToRadians;
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            vertices.Add(new Vector3(cos * OuterRadius, sin * OuterRadius, 0f));
            vertices.Add(new Vector3(cos * InnerRadius, sin * InnerRadius, 0f));
            uvs.Add(new Vector2(0.5f + cos * 0.5f, 0.5f + sin * 0.5f));
            uvs.Add(new Vector2(0.5f + cos * InnerRadius, 0.5f + sin * InnerRadius));
            // The last vertex pair only closes the arc.
            if (i == segments) continue;
            int outer = i * 2;
            int inner = outer + 1;
            int nextOuter = outer + 2;
            int nextInner = outer + 3;
            // Two triangles per segment between this and the next outer/inner pair.
            indices.Add(outer); indices.Add(nextOuter); indices.Add(inner);
            indices.Add(nextOuter); indices.Add(nextInner); indices.Add(inner);
        }

        radialMesh.Clear();
        radialMesh.SetVertices(vertices);
        radialMesh.SetUVs(0, uvs);
        radialMesh.SetTriangles(indices, 0);
        radialMesh.RecalculateBounds();
        meshRenderer.enabled = fill > 0.001f;
    }

    /// <summary>
    /// Restores the authored mesh and shows the renderer again, then frees the mesh and material
    /// built at runtime.
    /// </summary>
    void OnDestroy()
    {
        if (meshFilter != null && originalMesh != null) meshFilter.sharedMesh = originalMesh;
        if (meshRenderer != null) meshRenderer.enabled = true;
        if (radialMesh != null) Destroy(radialMesh);
        if (runtimeMaterial != null) Destroy(runtimeMaterial);
    }
}
