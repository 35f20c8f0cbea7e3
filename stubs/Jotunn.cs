// Stand-in for Jotunn, the modding library: the managers, entities and configs the plug-in calls. Custom prefabs are
// kept under one inactive holder, so they never wake, and are registered with the game's ZNetScene and ObjectDB.
using System;
using System.Linq;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute { public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { } }
    public static class AssetUtils
    {
        // A PNG's width and height stand big-endian at bytes 16 and 20 of its header.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (data.Length < 24) return false;
            int At(int i) => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            texture.width = At(16); texture.height = At(20); return true;
        }
    }
}
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public Piece.Requirement GetRequirement() => new Piece.Requirement {
            m_resItem = ObjectDB.instance.GetItemPrefab(Item).GetComponent<ItemDrop>(), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
    }
    public class ItemConfig
    {
        public string Name, Description, CraftingStation; public int MinStationLevel, Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}
namespace Jotunn.Entities
{
    using Jotunn.Configs;
    using Jotunn.Managers;
    /// <summary>
    /// fixReference is ignored. In Jotunn, true makes it resolve mock references to vanilla assets.
    /// </summary>
    public class CustomPrefab { public GameObject Prefab; public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab; }
    public class CustomItem
    {
        public GameObject ItemPrefab; public ItemDrop ItemDrop; public ItemConfig Config;
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(basePrefabName), PrefabManager.Instance.Holder);
            ItemPrefab.name = name; Config = config; ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab; ItemDrop.m_itemData.m_shared.m_name = config.Name; ItemDrop.m_itemData.m_shared.m_description = config.Description;
        }
    }
    public class CustomPiece
    {
        public GameObject PiecePrefab; public Piece Piece; public string PieceTable;
        public CustomPiece(string name, bool addZNetView, PieceConfig config)
        {
            PiecePrefab = new GameObject(name); PiecePrefab.transform.SetParent(PrefabManager.Instance.Holder, false);
            if (addZNetView) PiecePrefab.AddComponent<ZNetView>();
            Piece = PiecePrefab.AddComponent<Piece>(); PieceTable = config.PieceTable;
            Piece.m_name = config.Name; Piece.m_description = config.Description;
            Piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), config.Category);
            Piece.m_resources = config.Requirements.Select(r => r.GetRequirement()).ToArray();
        }
    }
}
namespace Jotunn.Managers
{
    using Jotunn.Configs;
    using Jotunn.Entities;
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        GameObject holder;
        internal Transform Holder { get { if (!holder) { holder = new GameObject("JotunnPrefabs"); holder.SetActive(false); } return holder.transform; } }
        // Fired by the stand-in world once the game's prefabs exist.
        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);
        public void AddPrefab(CustomPrefab prefab)
        {
            prefab.Prefab.transform.SetParent(Holder, false); ZNetScene.instance.m_namedPrefabs[prefab.Prefab.name] = prefab.Prefab;
        }
    }
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public void AddItem(CustomItem item)
        {
            PrefabManager.Instance.AddPrefab(new CustomPrefab(item.ItemPrefab, false)); ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ItemConfig c = item.Config;
            // The recipe goes straight into ObjectDB, while Jotunn keeps custom items and adds
            // them whenever ObjectDB is set up.
            ObjectDB.instance.m_recipes.Add(new Recipe { m_item = item.ItemDrop, m_amount = c.Amount, m_minStationLevel = c.MinStationLevel,
                m_craftingStation = PrefabManager.Instance.GetPrefab(c.CraftingStation).GetComponent<CraftingStation>(), m_resources = c.Requirements.Select(r => r.GetRequirement()).ToArray() });
        }
    }
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public void AddPiece(CustomPiece piece)
        {
            PrefabManager.Instance.AddPrefab(new CustomPrefab(piece.PiecePrefab, false));
            ObjectDB.instance.GetItemPrefab(piece.PieceTable).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(piece.PiecePrefab);
        }
    }
}
