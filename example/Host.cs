// The host's part, on the stand-ins: BepInEx starts the plug-in, then the game wakes its object
// database and prefab list with a few vanilla prefabs. Main prints what the plug-in made of them.
using System;
using System.Linq;
using UnityEngine;

namespace SwampCapes.Example;

public static class Host
{
    /// <summary>
    /// The new object is active, so adding the plug-in runs its Awake at once, which binds the
    /// settings and applies the patches. This has to happen before WakeGame, or the databases would
    /// wake unpatched.
    /// </summary>
    public static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public static GameObject WakeGame()
    {
        Shader standard = new("Standard");
        // Columns of white and near-black texels; the mesh's height runs up the texture.
        Texture2D hide = new(8, 8, TextureFormat.RGBA32, false);
        // The width 8 is even, so i % 2 is the column's parity. Columns 0, 2, 4 and 6 are white in
        // every row, so texel 56, the first of the top row, is white like texel 0.
        hide.SetPixels(Enumerable.Range(0, 64).Select(i => i % 2 == 0 ? Color.white : new Color(.1f, .1f, .1f)).ToArray());
        Mesh mesh = new() { uv = new Vector2[] { new(0, 0), new(1, 0), new(0, 1), new(1, 1) } };
        mesh.SetVertices(new() { new(0, 0, 0), new(1, 0, 0), new(0, 0, 1), new(1, 0, 1) });
        // Two triangles cover the unit square in the x–z plane, and z runs with the texture's v.
        mesh.SetTriangles(new() { 0, 2, 1, 1, 2, 3 }, 0);
        mesh.RecalculateBounds();
        GameObject cape = Item("CapeTrollHide", Sprite.Create(hide, new Rect(0, 0, 8, 8), new Vector2(.5f, .5f)));
        SkinnedMeshRenderer skin = Child(cape, "attach_skin").AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        Material hideMaterial = new(standard, "_MainTex", "_Color", "_EmissionMap", "_EmissionColor");
        hideMaterial.SetTexture("_MainTex", hide);
        skin.sharedMaterial = hideMaterial;
        // The plug-in reads only the cape's icon, so Guck and Bloodbag get none.
        GameObject guck = Item("Guck", null!);
        Child(guck, "attach").AddComponent<MeshRenderer>().sharedMaterial = new(standard, "_MainTex", "_Color", "_EmissionColor", "_EmissionMap", "_BumpMap", "_Glossiness");
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = cape.GetComponent<ItemDrop>();
        // The plug-in looks up the station of the recipe that makes this cape and gives its own
        // recipes the same one.
        recipe.m_craftingStation = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        recipe.m_craftingStation.m_name = "$piece_workbench";

        GameObject main = new("_GameMain");
        // The object stays inactive while it is filled, because AddComponent on an active object
        // wakes the component at once, and the Awake patch would then find none of the vanilla
        // items.
        main.SetActive(false);
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(new[] { cape, guck, Item("Bloodbag", null!) });
        db.m_recipes.Add(recipe);
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(db.m_items);
        // Activating wakes components in the order they were added. ObjectDB, whose patch builds
        // the items, therefore wakes before ZNetScene, whose patch adds them.
        main.SetActive(true);
        return main;
    }

    private static GameObject Item(string name, Sprite icon)
    {
        GameObject item = new(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { icon };
        return item;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    public static void Main()
    {
        LoadPlugin();
        ObjectDB db = WakeGame().GetComponent<ObjectDB>()!;
        foreach (Recipe recipe in db.m_recipes)
            Console.WriteLine($"{recipe.m_item!.name} at {recipe.m_craftingStation!.m_name}: {string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem!.name} x{r.m_amount}"))}");
        foreach (string name in new[] { "CapeGuck", "CapeLeech" })
        {
            Material material = db.GetItemPrefab(name)!.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0];
            Color[] pixels = ((Texture2D)material.GetTexture("_MainTex")!).GetPixels();
            // Texel 0 is the bottom-left, at the cape's hem; texel 56 starts the top row of the
            // 8×8 texture.
            Console.WriteLine($"{name}: hem {pixels[0]}, top {pixels[56]}, emission {material.GetColor("_EmissionColor")}");
        }
        foreach (MeshFilter filter in db.GetItemPrefab("Rubber")!.GetComponentsInChildren<MeshFilter>(true))
            Console.WriteLine($"Rubber {filter.name}: {filter.sharedMesh!.vertices.Length} vertices");
    }
}
