// Stand-in for Unity's UnityEngine, which can't be had here: only the members SwampCapes and its host
// call, working in memory. There is no renderer, so nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine;

public class Object
{
    private bool destroyed;
    public virtual string name { get; set; } = "";

    // As in Unity, a destroyed object compares as null.
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Copy(parent);
    /// <summary>
    /// Marks the object destroyed at once, whereas Unity destroys it at the end of the frame.
    /// </summary>
    public static void Destroy(Object o) => o.destroyed = true;
    // There are no scenes to unload here.
    public static void DontDestroyOnLoad(Object o) { }
    private protected virtual Object Copy(Transform parent) => (Object)MemberwiseClone();
}

public sealed class GameObject : Object
{
    private readonly List<Component> components = new();
    private bool activeSelf = true;
    public Transform transform { get; }

    public GameObject(string name)
    {
        this.name = name;
        transform = new() { gameObject = this };
    }

    private bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new() { gameObject = this };
        components.Add(component);
        Wake();
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// includeInactive is ignored and inactive objects are always searched; Unity skips them when
    /// it is false.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public void SetActive(bool value)
    {
        activeSelf = value;
        Wake();
    }

    // Unity calls Awake once, when a component's object first is active in the hierarchy.
    private void Wake()
    {
        if (!activeInHierarchy) return;
        foreach (Component component in components.ToList()) component.Wake();
        foreach (Transform child in transform.children) child.gameObject.Wake();
    }

    /// <summary>
    /// Nothing wakes the copy here, whereas Unity runs Awake on a clone that is active in the
    /// hierarchy.
    /// </summary>
    private protected override Object Copy(Transform parent)
    {
        GameObject copy = new(name + "(Clone)") { activeSelf = activeSelf };
        copy.transform.SetParent(parent, false);
        foreach (Component component in components) copy.components.Add(component.CopyTo(copy));
        foreach (Transform child in transform.children) child.gameObject.Copy(copy.transform).name = child.name;
        return copy;
    }
}

public class Component : Object
{
    private bool awake;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    internal void Wake()
    {
        if (awake) return;
        awake = true;
        GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    internal virtual Component CopyTo(GameObject owner)
    {
        Component copy = (Component)MemberwiseClone();
        copy.gameObject = owner;
        copy.awake = false;
        return copy;
    }
}

public class MonoBehaviour : Component { }

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Quaternion localRotation { get; set; }

    public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }
}

public class Renderer : Component
{
    private Material[] materials = Array.Empty<Material>();
    public bool enabled { get; set; } = true;
    public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    public Material sharedMaterial { set => materials = new[] { value }; }
}

public sealed class MeshRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public sealed class Mesh : Object
{
    private readonly List<int[]> submeshes = new();
    public Vector3[] vertices { get; private set; }
    public Vector2[] uv { get; set; }
    // Nothing is uploaded to a GPU here, so every mesh stays readable.
    public bool isReadable => true;
    public int subMeshCount => submeshes.Count;
    public Bounds bounds { get; private set; }

    public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
    public void SetVertices(List<Vector3> vertices) => this.vertices = vertices.ToArray();

    public void SetTriangles(List<int> triangles, int submesh)
    {
        while (submeshes.Count <= submesh) submeshes.Add(Array.Empty<int>());
        submeshes[submesh] = triangles.ToArray();
    }

    public void RecalculateBounds() => bounds = new(
        new(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z)),
        new(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z)));

    // Normals only light a drawn mesh, and nothing is drawn here.
    public void RecalculateNormals() { }
}

public readonly record struct Bounds(Vector3 min, Vector3 max);

public sealed class Shader : Object
{
    public Shader(string name) => this.name = name;
}

public sealed class Material : Object
{
    private readonly string[] properties;
    private Dictionary<string, object> values = new();
    public Shader shader { get; }

    public Material(Shader shader, params string[] properties)
    {
        this.shader = shader;
        this.properties = properties;
    }

    /// <summary>
    /// True only for names passed to the constructor, whereas Unity asks the material's shader.
    /// </summary>
    public bool HasProperty(string name) => properties.Contains(name);
    public Texture GetTexture(string name) => values.GetValueOrDefault(name) as Texture;
    public void SetTexture(string name, Texture value) => values[name] = value;
    public Color GetColor(string name) => values.GetValueOrDefault(name) is Color color ? color : default;
    public void SetColor(string name, Color value) => values[name] = value;
    public void SetFloat(string name, float value) => values[name] = value;
    /// <summary>
    /// Keywords are dropped here, whereas Unity keeps them on the material.
    /// </summary>
    public void EnableKeyword(string keyword) { }
    public void DisableKeyword(string keyword) { }

    private protected override Object Copy(Transform parent)
    {
        Material copy = (Material)MemberwiseClone();
        copy.values = new(values);
        return copy;
    }
}

public enum TextureFormat { RGBA32 }

public enum TextureWrapMode { Repeat }

public enum RenderTextureFormat { ARGB32 }

public enum RenderTextureReadWrite { sRGB }

// Pixels run from the bottom row up, as in Unity.
public class Texture : Object
{
    internal Color[] pixels;
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }

    internal Texture(int width, int height)
    {
        this.width = width;
        this.height = height;
        pixels = new Color[width * height];
    }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

    public static Texture2D whiteTexture { get; } = Plain(Color.white);
    public static Texture2D blackTexture { get; } = Plain(Color.black);

    private static Texture2D Plain(Color color)
    {
        Texture2D texture = new(4, 4, TextureFormat.RGBA32, false);
        Array.Fill(texture.pixels, color);
        return texture;
    }

    public Color[] GetPixels() => (Color[])pixels.Clone();

    public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
    {
        Color[] block = new Color[blockWidth * blockHeight];
        for (int row = 0; row < blockHeight; row++) Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
        return block;
    }

    public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);

    // Unity uploads the pixels to the GPU here; this stand-in keeps only the one copy.
    public void Apply() { }

    public void ReadPixels(Rect source, int destX, int destY)
    {
        RenderTexture active = RenderTexture.active;
        for (int row = 0; row < (int)source.height; row++)
            Array.Copy(active.pixels, ((int)source.y + row) * active.width + (int)source.x, pixels, (destY + row) * width + destX, (int)source.width);
    }
}

public sealed class RenderTexture : Texture
{
    private RenderTexture(int width, int height) : base(width, height) { }

    public static RenderTexture active { get; set; }

    /// <summary>
    /// Each call makes a new texture and ignores depth, format and read-write mode, whereas Unity
    /// reuses pooled ones.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new(width, height);
    public static void ReleaseTemporary(RenderTexture temporary) => Object.Destroy(temporary);
}

public static class Graphics
{
    // The callers blit between textures of one size, so the pixels are copied as they are.
    public static void Blit(Texture source, RenderTexture dest) => source.pixels.CopyTo(dest.pixels, 0);
}

public static class ImageConversion
{
    // Resizes the texture to the image, as Unity does; false for data that isn't an image.
    public static bool LoadImage(this Texture2D texture, byte[] data)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        texture.width = image.Width;
        texture.height = image.Height;
        texture.pixels = new Color[image.Width * image.Height];
        // Image files run from the top row down, Unity's textures from the bottom up.
        for (int i = 0; i < texture.pixels.Length; i++)
        {
            int at = ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width) * 4;
            texture.pixels[i] = new(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f);
        }
        return true;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect textureRect { get; private set; }

    /// <summary>
    /// The pivot is dropped here, whereas Unity keeps it on the sprite.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, textureRect = rect };
}

public readonly record struct Rect(float x, float y, float width, float height);

public readonly record struct Vector2(float x, float y);

public readonly record struct Vector3(float x, float y, float z);

// Only the Euler angles are kept: nothing here turns a point.
public readonly record struct Quaternion(Vector3 eulerAngles)
{
    public static Quaternion Euler(float x, float y, float z) => new(new Vector3(x, y, z));
}

public record struct Color(float r, float g, float b, float a = 1f)
{
    public static Color white => new(1f, 1f, 1f);
    public static Color black => new(0f, 0f, 0f);
    public float grayscale => .299f * r + .587f * g + .114f * b;

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public static Color operator *(Color color, float factor) => new(color.r * factor, color.g * factor, color.b * factor, color.a * factor);
}

public static class Mathf
{
    public const float PI = MathF.PI;
    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = t * t * (3f - 2f * t);
        return to * t + from * (1f - t);
    }
}
