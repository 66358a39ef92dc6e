/*
 * Recolors cape textures on a prefab into one of two palettes chosen by the guck flag, builds an
 * emission map next to each recolored texture, and can tint sprite icons with the same colour
 * rule. When the mesh is readable, Heights rasterizes the mesh's UV triangles so each texel knows
 * its model-space height, which fades a tint toward the low edge. Otherwise the texel's row is
 * used instead. ReadTexture supplies CPU-readable copies for both paths. A second path hides a
 * prefab's renderers and builds a procedural black roll from generated meshes, with spiral ends
 * and a binding cord.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SwampCapes;

internal static class Appearance
{
    internal static void Cape(GameObject prefab, bool guck)
    {
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Skinned meshes are checked first, then a MeshFilter on the same object; mesh may
            // stay null, and Heights then returns null.
            Mesh? mesh = (renderer as SkinnedMeshRenderer)?.sharedMesh;
            mesh ??= renderer.GetComponent<MeshFilter>()?.sharedMesh;
            Material[] materials = renderer.sharedMaterials;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                if (!materials[slot]) continue;
                // Copying the material keeps the shared original, and every other user of it,
                // unchanged.
                Material material = Object.Instantiate(materials[slot]);
                // Slots without a main texture keep their original material.
                if (!material.HasProperty("_MainTex") || !material.GetTexture("_MainTex")) continue;
                Texture2D source = ReadTexture(material.GetTexture("_MainTex"));
                Color[] pixels = source.GetPixels();
                float[] vertexHeights = Heights(mesh, slot, source.width, source.height);
                Texture2D glow = new(source.width, source.height, TextureFormat.RGBA32, false);
                Color[] glowPixels = new Color[pixels.Length];
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color p = pixels[i];
                    // With no covered height, the fallback is the row fraction, where integer
                    // division gives the row. For example, width 4 and height 5 with i = 9 gives
                    // row 2, and 2/4 = 0.5.
                    float hem = vertexHeights is not null && vertexHeights[i] >= 0f ? vertexHeights[i] : i / source.width / (float)(source.height - 1);
                    // warp is 1 at hem 0 and 0 from hem 0.48 up. For example, hem 0.24 maps to
                    // 0.5, and SmoothStep keeps 0.5, so warp is 0.5.
                    float warp = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, .48f, hem));
                    pixels[i] = Recolor(p, guck, warp);
                    // The guck glow is green, scaled by warp, alpha and brightness. The other glow
                    // is red and full for grayscale up to 0.12, falling to none at 0.52.
                    glowPixels[i] = guck
                        ? new Color(.32f, .56f, .035f, 1) * (warp * p.a * (.5f + p.grayscale * .5f))
                        : new Color(.4f, .025f, .018f, 1) * ((1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, .52f, p.grayscale))) * p.a);
                }
                source.SetPixels(pixels);
                source.Apply();
                glow.SetPixels(glowPixels);
                glow.Apply();
                // The new texture is given the source's wrap mode rather than keeping its own
                // default.
                source.wrapMode = material.GetTexture("_MainTex").wrapMode;
                material.SetTexture("_MainTex", source);
                // A white tint leaves the recolored texture as it is.
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", glow);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.white * (guck ? Plugin.GuckGlowStrength.Value : Plugin.LeechGlowStrength.Value));
                // The keyword turns on emission for shaders that gate it behind _EMISSION.
                material.EnableKeyword("_EMISSION");
                materials[slot] = material;
            }
            // sharedMaterials hands back a copy of the array, so the edited array must be assigned
            // back to take effect.
            renderer.sharedMaterials = materials;
        }
    }

    private static Color Recolor(Color original, bool guck, float warp)
    {
        // tone drives both the palette choice and the brightness. The factor .30 + tone * 1.10
        // runs from 0.3 for black to 1.4 for white, and alpha is kept.
        float tone = Mathf.Clamp01(original.grayscale);
        // Guck blends dark to green as warp rises. The other palette blends grey-green to red, so
        // darker pixels turn redder.
        Color target = guck
            ? Color.Lerp(new Color(.045f, .048f, .043f), new Color(.30f, .48f, .04f), warp)
            : Color.Lerp(new Color(.19f, .23f, .15f), new Color(.60f, .075f, .06f), 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, .52f, tone)));
        Color r = target * (.30f + tone * 1.10f);
        r.a = original.a;
        return r;
    }

    private static Texture2D ReadTexture(Texture source)
    {
        // Blitting into an sRGB ARGB32 temporary render texture lets textures that are not
        // CPU-readable be read with ReadPixels.
        RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            Texture2D readable = new(source.width, source.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            readable.Apply();
            return readable;
        }
        finally
        {
            // The previously active render texture is restored and the temporary one released even
            // if reading throws.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
        }
    }

    private static float[]? Heights(Mesh? mesh, int slot, int width, int height)
    {
        // Null here makes the caller fall back to row position.
        if (!mesh || !mesh.isReadable || slot >= mesh.subMeshCount) return null;
        Vector2[] texcoords = mesh.uv;
        Vector3[] vertices = mesh.vertices;
        if (texcoords.Length != vertices.Length) return null;
        float[] result = new float[width * height];
        // -1 marks texels no triangle covers; Cape treats any negative value as missing.
        for (int i = 0; i < result.Length; i++) result[i] = -1f;
        int[] triangles = mesh.GetTriangles(slot);
        Bounds bounds = mesh.bounds;
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            Vector2 a0 = texcoords[a], b0 = texcoords[b], c0 = texcoords[c];
            // This is twice the signed UV area of the triangle; near-zero triangles are skipped,
            // since their weights would divide by almost nothing.
            float area = (b0.y - c0.y) * (a0.x - c0.x) + (c0.x - b0.x) * (a0.y - c0.y);
            if (Mathf.Abs(area) < .000001f) continue;
            // The triangle's UV bounding box is converted to texel indices and clamped, so UVs
            // outside 0..1 land on the edge texels.
            int left = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a0.x, Mathf.Min(b0.x, c0.x)) * width), 0, width - 1);
            int right = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a0.x, Mathf.Max(b0.x, c0.x)) * width), 0, width - 1);
            int bottom = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a0.y, Mathf.Min(b0.y, c0.y)) * height), 0, height - 1);
            int top = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a0.y, Mathf.Max(b0.y, c0.y)) * height), 0, height - 1);
            for (int y = bottom; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    float u = (x + .5f) / width, v = (y + .5f) / height;
                    // Barycentric weights are taken at the texel centre; the -0.001 tolerance
                    // below keeps texels lying on shared edges.
                    float wa = ((b0.y - c0.y) * (u - c0.x) + (c0.x - b0.x) * (v - c0.y)) / area;
                    float wb = ((c0.y - a0.y) * (u - c0.x) + (a0.x - c0.x) * (v - c0.y)) / area;
                    float wc = 1f - wa - wb;
                    if (wa < -.001f || wb < -.001f || wc < -.001f) continue;
                    // The interpolated vertex z is normalized to the mesh bounds, so min z gives 0
                    // and max z gives 1. Where triangles overlap, the later one wins.
                    result[y * width + x] = Mathf.InverseLerp(bounds.min.z, bounds.max.z, vertices[a].z * wa + vertices[b].z * wb + vertices[c].z * wc);
                }
            }
        }
        return result;
    }

    internal static Sprite RubberIcon()
    {
        using Stream stream = typeof(Appearance).Assembly.GetManifestResourceStream("SwampCapes.RubberIcon.png")
            ?? throw new System.InvalidOperationException("Rubber icon asset is missing.");
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        // The 2x2 size is replaced by LoadImage with the decoded image's size.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(buffer.ToArray())) throw new System.InvalidOperationException("Cannot decode Rubber icon.");
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
    }

    internal static Sprite CapeIcon(Sprite source, bool guck)
    {
        // The whole texture is read because a sprite may sit inside an atlas; only its textureRect
        // is copied out.
        Texture2D read = ReadTexture(source.texture);
        Rect r = source.textureRect;
        Texture2D icon = new((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
        Color[] pixels = read.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height);
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = Recolor(pixels[i], guck, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, .4f, i / icon.width / (float)icon.height)));
        icon.SetPixels(pixels);
        icon.Apply();
        // The readable copy is only a staging buffer, so it is destroyed once its pixels are
        // taken.
        Object.Destroy(read);
        return Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
    }

    internal static void RubberRoll(GameObject prefab)
    {
        Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
        Material? tire = null;
        foreach (Renderer renderer in renderers)
            foreach (Material material in renderer.sharedMaterials)
                if (!tire && material && material.shader) { tire = material; break; }
        if (!tire) throw new System.InvalidOperationException("No loaded material on Rubber's source prefab.");

        Material black = Object.Instantiate(tire);
        // A white texture times this near-black colour gives a flat dark surface, with emission
        // and normal map cleared.
        if (black.HasProperty("_MainTex")) black.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (black.HasProperty("_Color")) black.SetColor("_Color", new Color(.045f, .045f, .05f));
        if (black.HasProperty("_EmissionColor")) black.SetColor("_EmissionColor", Color.black);
        if (black.HasProperty("_EmissionMap")) black.SetTexture("_EmissionMap", Texture2D.blackTexture);
        if (black.HasProperty("_BumpMap")) black.SetTexture("_BumpMap", null);
        if (black.HasProperty("_Glossiness")) black.SetFloat("_Glossiness", .3f);
        black.DisableKeyword("_EMISSION");

        // The roll is parented under the child named "attach" if present, otherwise the prefab
        // root.
        Transform attach = prefab.transform.Find("attach") ?? prefab.transform;
        GameObject roll = new("RubberRoll");
        roll.transform.SetParent(attach, false);
        roll.transform.localRotation = Quaternion.Euler(0, 0, 75f);
        Mesh mesh = new();
        List<Vector3> vertices = new();
        List<int> triangles = new();

        const int sides = 48;
        // There are four rings of sides+1 vertices, with the seam duplicated, indexed
        // ring*(sides+1)+side. Rings 0 and 1 are the outer wall at y -0.16 and 0.16 with radius
        // 0.055; rings 2 and 3 are the inner wall with radius 0.043.
        for (int ring = 0; ring < 4; ring++)
        {
            for (int side = 0; side <= sides; side++)
            {
                float angle = side * Mathf.PI * 2f / sides;
                float radius = ring < 2 ? .055f : .043f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, ring % 2 == 0 ? -.16f : .16f, Mathf.Sin(angle) * radius));
            }
        }
        for (int side = 0; side < sides; side++)
        {
            // The quads form, in order, the outer wall, the inner wall with reversed order so it
            // faces inward, the bottom annulus from ring 0 to ring 2, and the top annulus from
            // ring 1 to ring 3.
            Quad(triangles, side, side + 1, sides + 1 + side + 1, sides + 1 + side);
            int offset = (sides + 1) * 2;
            Quad(triangles, offset + side, offset + sides + 1 + side, offset + sides + 1 + side + 1, offset + side + 1);
            Quad(triangles, side, offset + side, offset + side + 1, side + 1);
            Quad(triangles, sides + 1 + side, sides + 1 + side + 1, offset + sides + 1 + side + 1, offset + sides + 1 + side);
        }
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        roll.AddComponent<MeshFilter>().sharedMesh = mesh;
        roll.AddComponent<MeshRenderer>().sharedMaterial = black;

        AddRollDetails(roll.transform, black);
        // renderers was gathered before the roll was added, so only the prefab's original
        // renderers are hidden.
        foreach (Renderer renderer in renderers) renderer.enabled = false;
    }

    private static void AddRollDetails(Transform parent, Material rubber)
    {
        List<Vector3> vertices = new();
        List<int> triangles = new();
        for (int edge = 0; edge < 2; edge++)
        {
            int start = vertices.Count;
            const int segments = 240;
            for (int i = 0; i <= segments; i++)
            {
                // Each end gets a spiral of four turns (8π), 0.002 outside the caps. Its radius
                // grows from 0.006 to 0.053, and its ribbon is 0.003 wide as an inner and outer
                // vertex per step.
                float angle = i / (float)segments * Mathf.PI * 8f;
                float radius = .006f + .047f * i / segments;
                float y = edge == 0 ? -.162f : .162f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * (radius - .0015f), y, Mathf.Sin(angle) * (radius - .0015f)));
                vertices.Add(new Vector3(Mathf.Cos(angle) * (radius + .0015f), y, Mathf.Sin(angle) * (radius + .0015f)));
                if (i == 0) continue;
                int a = start + (i - 1) * 2;
                int b = a + 1;
                int d = a + 3;
                int c = a + 2;
                Quad(triangles, a, b, d, c);
                // Both windings are emitted so the flat ribbon shows from either side.
                Quad(triangles, c, d, b, a);
            }
        }
        Material detail = Object.Instantiate(rubber);
        if (detail.HasProperty("_Color")) detail.SetColor("_Color", new Color(.11f, .11f, .12f));
        AddMesh(parent, "RolledEdges", vertices, triangles, detail);

        vertices = new();
        triangles = new();
        const int cordSegments = 48;
        const int cordSides = 8;
        // A torus of 49 by 9 vertices with major radius 0.057 and tube radius 0.0025 rings the
        // middle of the roll at y = 0, again with both windings.
        for (int segment = 0; segment <= cordSegments; segment++)
        {
            float angle = segment * Mathf.PI * 2f / cordSegments;
            for (int side = 0; side <= cordSides; side++)
            {
                float around = side * Mathf.PI * 2f / cordSides;
                float radius = .057f + .0025f * Mathf.Cos(around);
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, .0025f * Mathf.Sin(around), Mathf.Sin(angle) * radius));
                if (segment < cordSegments && side < cordSides)
                {
                    int a = segment * (cordSides + 1) + side;
                    Quad(triangles, a, a + 1, a + cordSides + 2, a + cordSides + 1);
                    Quad(triangles, a + cordSides + 1, a + cordSides + 2, a + 1, a);
                }
            }
        }
        Material cord = Object.Instantiate(rubber);
        if (cord.HasProperty("_Color")) cord.SetColor("_Color", new Color(.23f, .23f, .24f));
        AddMesh(parent, "BindingCord", vertices, triangles, cord);
    }

    /// <summary>
    /// Each call creates a child with its own new mesh built from the given lists.
    /// </summary>
    private static void AddMesh(Transform parent, string name, List<Vector3> vertices, List<int> triangles, Material material)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent, false);
        Mesh mesh = new();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static void Quad(List<int> t, int a, int b, int c, int d)
    {
        // The quad a,b,c,d is emitted as triangles a,c,b and a,d,c, the reverse of the order the
        // vertices are passed in.
        t.Add(a); t.Add(c); t.Add(b); t.Add(a); t.Add(d); t.Add(c);
    }
}
