// Stand-in for the game's own classes, which can't be had here: only the members SwampCapes and its
// host call, holding the items and recipes in memory.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private readonly Dictionary<string, GameObject> itemsByName = new();
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private void Awake()
    {
        foreach (GameObject item in m_items) itemsByName[item.name] = item;
    }

    public GameObject GetItemPrefab(string name) => itemsByName.GetValueOrDefault(name);
}

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<string, GameObject> prefabsByName = new();
    public List<GameObject> m_prefabs = new();

    private void Awake()
    {
        foreach (GameObject prefab in m_prefabs) prefabsByName[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => prefabsByName.GetValueOrDefault(name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    // Unity copies a prefab's serialised data, so a clone's item data is its own.
    internal override Component CopyTo(GameObject owner)
    {
        ItemDrop copy = (ItemDrop)base.CopyTo(owner);
        copy.m_itemData = new() { m_shared = m_itemData.m_shared.Copy() };
        return copy;
    }

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name;
            public string m_description;
            public Sprite[] m_icons;

            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
