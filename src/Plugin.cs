/*
 * Adds Rubber and two capes to the game by patching the Awake of ObjectDB and ZNetScene. The first
 * database that wakes holding CapeTrollHide, Guck and Bloodbag has Build clone these into an
 * inactive holder, pass the clones to Appearance, and make three recipes at the station that
 * crafts the troll-hide cape. The clones and recipes sit in static lists, so every later such
 * database gets the same objects appended, and each scene waking after the build gets the clones
 * as prefabs.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SwampCapes;

[BepInPlugin("SwampCapes", "SwampCapes", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Bound in Awake; reading Value before then throws on the null.
    /// </summary>
    internal static ConfigEntry<float> GuckGlowStrength = null!;
    internal static ConfigEntry<float> LeechGlowStrength = null!;
    // Built once, from the first database with the vanilla items, then added to each one.
    private static List<GameObject>? items;
    private static List<Recipe>? recipes;

    private void Awake()
    {
        GuckGlowStrength = Config.Bind("Appearance", "GuckGlowStrength", 1f, "Brightness of the Guck cape's green glow.");
        LeechGlowStrength = Config.Bind("Appearance", "LeechGlowStrength", 1f, "Brightness of the Leech cape's red glow.");
        new Harmony("SwampCapes").PatchAll();
    }

    /// <summary>
    /// station is null when no recipe in the database makes the cape, and the three recipes then
    /// carry null.
    /// </summary>
    private static void Build(GameObject cape, GameObject guck, GameObject bloodbag, CraftingStation? station)
    {
        // Inactive, so the clones stay prefabs that nothing wakes, and kept when scenes change.
        GameObject holder = new("SwampCapesPrefabs");
        holder.SetActive(false);
        DontDestroyOnLoad(holder);
        GameObject rubber = Clone(holder, guck, "Rubber", "Rubber", "Boiled-down guck.", Appearance.RubberIcon());
        Appearance.RubberRoll(rubber);
        Sprite capeIcon = cape.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
        GameObject capeGuck = Clone(holder, cape, "CapeGuck", "Guck cape", "A rubber cape that glows green.", Appearance.CapeIcon(capeIcon, true));
        Appearance.Cape(capeGuck, true);
        GameObject capeLeech = Clone(holder, cape, "CapeLeech", "Leech cape", "A rubber cape that glows red.", Appearance.CapeIcon(capeIcon, false));
        Appearance.Cape(capeLeech, false);
        items = new() { rubber, capeGuck, capeLeech };
        recipes = new()
        {
            NewRecipe(rubber, station, (guck, 2)),
            NewRecipe(capeGuck, station, (rubber, 4), (guck, 4)),
            NewRecipe(capeLeech, station, (rubber, 4), (bloodbag, 4)),
        };
    }

    private static GameObject Clone(GameObject holder, GameObject source, string name, string itemName, string description, Sprite icon)
    {
        // Clones made under the inactive holder are not active in the hierarchy, so their
        // components are not woken.
        GameObject clone = Instantiate(source, holder.transform);
        // Instantiate names the clone with a (Clone) suffix, and items are looked up by name.
        clone.name = name;
        ItemDrop.ItemData.SharedData shared = clone.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = itemName;
        shared.m_description = description;
        shared.m_icons = new[] { icon };
        return clone;
    }

    private static Recipe NewRecipe(GameObject item, CraftingStation? station, params (GameObject item, int amount)[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = item.GetComponent<ItemDrop>();
        recipe.m_craftingStation = station;
        // Requirements keep the argument order, so (rubber, 4), (guck, 4) gives Rubber x4 then
        // Guck x4.
        recipe.m_resources = resources.Select(resource => new Piece.Requirement { m_resItem = resource.item.GetComponent<ItemDrop>(), m_amount = resource.amount }).ToArray();
        return recipe;
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDBAwake
    {
        private static void Prefix(ObjectDB __instance)
        {
            GameObject? cape = __instance.m_items.Find(item => item.name == "CapeTrollHide");
            GameObject? guck = __instance.m_items.Find(item => item.name == "Guck");
            GameObject? bloodbag = __instance.m_items.Find(item => item.name == "Bloodbag");
            // The start menu's database may lack the vanilla items; the world's has them.
            if (cape is null || guck is null || bloodbag is null) return;
            // Only the first qualifying database builds, and later ones reuse the lists. The
            // station is that of the first recipe whose item is the cape itself, or null if there
            // is none.
            if (items is null) Build(cape, guck, bloodbag, __instance.m_recipes.Find(recipe => recipe.m_item?.gameObject == cape)?.m_craftingStation);
            // The same clone and recipe objects go into every qualifying database, not new copies.
            __instance.m_items.AddRange(items!);
            __instance.m_recipes.AddRange(recipes!);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetSceneAwake
    {
        private static void Prefix(ZNetScene __instance)
        {
            // A scene that wakes before any database has built stays without the clones.
            if (items is not null) __instance.m_prefabs.AddRange(items);
        }
    }
}
