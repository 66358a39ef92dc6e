/*
 * Drives the plug-in through the example host and checks what it added. A lazily made world writes
 * a cfg file, loads the plug-in and wakes the game once for the whole run. Each test reads items
 * by name and checks that the database and the scene hold the very same prefab. The tests cover
 * the settings, the capes' textures and glow, the Rubber model, the recipes and their station,
 * RubberRoll's handling of materials, and a database that lacks the vanilla items.
 */
using System;
using System.IO;
using System.Linq;
using SwampCapes.Example;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwampCapes.Tests;

public class PluginTests
{
    // BepInEx starts a plug-in once, so the run shares one start, with this cfg file, and one
    // vanilla world that the plug-in builds its items from.
    private static readonly Lazy<GameObject> world = new(() =>
    {
        Directory.CreateDirectory("BepInEx/config");
        // The file is written before the plug-in starts, since its settings are bound then. Only
        // Guck's strength is set, so Leech's stays at its default of 1.
        File.WriteAllText("BepInEx/config/SwampCapes.cfg", "[Appearance]\nGuckGlowStrength = 2\n");
        Host.LoadPlugin();
        return Host.WakeGame();
    });
    private static ObjectDB Db => world.Value.GetComponent<ObjectDB>()!;

    private static GameObject Item(string name)
    {
        // Both lookups give the same object, so the scene holds the database's clones rather than
        // copies.
        Assert.Same(Db.GetItemPrefab(name), world.Value.GetComponent<ZNetScene>()!.GetPrefab(name));
        return Db.GetItemPrefab(name)!;
    }

    private static Texture2D Icon(string name) => Item(name).GetComponent<ItemDrop>()!.m_itemData.m_shared.m_icons[0].texture;
    private static Material CapeMaterial(string name) => Item(name).GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0];
    private static Color[] Pixels(Material material, string property) => ((Texture2D)material.GetTexture(property)!).GetPixels();

    [Fact]
    public void SettingsComeFromTheCfgFileElseTheirDefault()
    {
        // Forces the start in case this test runs first.
        _ = world.Value;
        Assert.Equal(2f, Plugin.GuckGlowStrength.Value);
        Assert.Equal(1f, Plugin.LeechGlowStrength.Value);
    }

    [Fact]
    public void GuckCapeIsDarkWithAGreenHem()
    {
        Material material = CapeMaterial("CapeGuck");
        Color[] pixels = Pixels(material, "_MainTex");
        // Texels 0 and 56 are white, at the hem and the top: above hem .48 only the dark colour
        // stays, brightened 1.4 times at white.
        Assert.True(pixels[0].g > pixels[0].r + .2f);
        Assert.Equal(.048f * 1.4f, pixels[56].g, .001f);
        // Color * 2 scales alpha too, so white at strength 2 is (2, 2, 2, 2).
        Assert.Equal(Color.white * 2f, material.GetColor("_EmissionColor"));
        Assert.NotEqual(Icon("CapeTrollHide").GetPixels()[0], Icon("CapeGuck").GetPixels()[0]);
        // The troll-hide cape's own texture keeps its white texel 0, so the Guck cape was
        // recoloured on a new texture.
        Assert.Equal(Color.white, Pixels(CapeMaterial("CapeTrollHide"), "_MainTex")[0]);
    }

    [Fact]
    public void LeechCapeGlowsRedOnDarkTexelsOnly()
    {
        Material material = CapeMaterial("CapeLeech");
        Color[] pixels = Pixels(material, "_MainTex"), glow = Pixels(material, "_EmissionMap");
        // Texel 0 is white, texel 1 near-black.
        Assert.True(pixels[0].g > pixels[0].r && pixels[1].r > pixels[1].g);
        Assert.Equal(new Color(.4f, .025f, .018f), glow[1]);
        // The white texel gets no glow: it stays transparent black.
        Assert.Equal(new Color(0, 0, 0, 0), glow[0]);
        // Leech's strength is the default 1, so the colour stays plain white.
        Assert.Equal(Color.white, material.GetColor("_EmissionColor"));
    }

    [Fact]
    public void RubberIsARollUnderAttach()
    {
        Assert.Equal((64, 64), (Icon("Rubber").width, Icon("Rubber").height));
        Transform attach = Item("Rubber").transform.Find("attach")!;
        Assert.NotNull(attach.Find("RubberRoll")!.Find("RolledEdges"));
        Assert.False(attach.GetComponent<MeshRenderer>()!.enabled);
        // Disabling the Rubber's renderer left the Guck's own one enabled.
        Assert.True(Item("Guck").transform.Find("attach")!.GetComponent<MeshRenderer>()!.enabled);
    }

    [Fact]
    public void RecipesTakeTheirResourcesAtTheTrollHideCapesStation()
    {
        string Of(string item)
        {
            Recipe recipe = Db.m_recipes.Single(r => r.m_item!.name == item);
            // The first recipe is the vanilla troll-hide one, since the plug-in's recipes are
            // appended after it, so all three share its station.
            Assert.Same(Db.m_recipes[0].m_craftingStation, recipe.m_craftingStation);
            return string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem!.name} x{r.m_amount}"));
        }
        Assert.Equal("Guck x2", Of("Rubber"));
        Assert.Equal("Rubber x4, Guck x4", Of("CapeGuck"));
        Assert.Equal("Rubber x4, Bloodbag x4", Of("CapeLeech"));
    }

    [Fact]
    public void RubberRollNeedsALoadedMaterial()
    {
        GameObject prefab = new("Guck");
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new(null, "_MainTex");
        // When the prefab's only material has no shader, RubberRoll throws.
        Assert.Throws<InvalidOperationException>(() => Appearance.RubberRoll(prefab));
        // The first loaded material is the roll's base.
        foreach (string name in new[] { "First", "Last" })
        {
            GameObject child = new(name);
            child.transform.SetParent(prefab.transform, false);
            child.AddComponent<MeshRenderer>().sharedMaterial = new(new(name));
        }
        Appearance.RubberRoll(prefab);
        // Both children have usable materials, and the roll takes the one met first in child
        // order.
        Assert.Equal("First", prefab.transform.Find("RubberRoll")!.GetComponent<MeshRenderer>()!.sharedMaterials[0].shader.name);
    }

    [Fact]
    public void DatabaseWithoutTheVanillaItemsIsLeftAsItIs()
    {
        _ = world.Value;
        GameObject menu = new("_GameMain");
        // The object stays inactive while it is filled, so the patch sees the Guck. With the
        // troll-hide cape and Bloodbag missing, the patch adds nothing.
        menu.SetActive(false);
        ObjectDB db = menu.AddComponent<ObjectDB>();
        db.m_items.Add(new GameObject("Guck"));
        menu.SetActive(true);
        Assert.Single(db.m_items);
        Assert.Empty(db.m_recipes);
    }
}
