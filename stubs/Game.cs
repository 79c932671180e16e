// Stand-in for the game's classes that the plug-in meets, and the world of the example and the tests.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID;
    public string Name;
    public int Value;
    public bool IsPendingDestroy;
    public double RebuyLimitTime;
    public string PreviousOwnerUID;
    public Transform VisualPrefab;
    public Transform SpecialVisualPrefab;

    // A former owner buying back before the rebuy time pays the third that he was paid.
    public int GetBuyValue(Character character, Merchant merchant, bool ignoreRebuy)
    {
        if (!ignoreRebuy && character && EnvironmentConditions.GameTime < RebuyLimitTime && PreviousOwnerUID == (string)character.UID)
        {
            return Value / 3;
        }
        return Value;
    }
}

public class ItemVisual : MonoBehaviour
{
    public int ItemID;
    public bool IsSpecialVisual;

    public int GetItemIDFromName()
    {
        int.TryParse(Regex.Match(name, "^-?[0-9]+").Value, out int itemId);
        return itemId;
    }
}

public class EquipmentStats : MonoBehaviour
{
    public float ColdProtection;
    public float HeatProtection;
    public float DamageProtection;
    public float BarrierProtection;
    public float ImpactResistance;
    public float Weight;
    public int MaxDurability;
}

public static class ItemManager
{
    // A pooled visual's ItemID is the pool's.
    private static readonly List<ItemVisual> pool = new List<ItemVisual>();

    public static Transform InstantiateVisuals(Item item)
    {
        return Take(item, item.VisualPrefab.GetComponent<ItemVisual>());
    }

    public static Transform InstantiateSpecialVisuals(Item item)
    {
        return Take(item, item.SpecialVisualPrefab.GetComponent<ItemVisual>());
    }

    public static void Internal_PutBackVisual(int itemId, Transform visual)
    {
        visual.GetComponent<ItemVisual>().ItemID = itemId;
        pool.Add(visual.GetComponent<ItemVisual>());
    }

    public static void Internal_PutBackSpecialVisual(int itemId, Transform visual)
    {
        visual.GetComponent<ItemVisual>().ItemID = itemId;
        pool.Add(visual.GetComponent<ItemVisual>());
    }

    // The game's own put-back call: the pool is that of the prefab's owner.
    public static void PutBackVisual(Item item, Transform visual)
    {
        if (visual.GetComponent<ItemVisual>().IsSpecialVisual)
        {
            Internal_PutBackSpecialVisual(item.SpecialVisualPrefab.GetComponent<ItemVisual>().ItemID, visual);
        }
        else
        {
            Internal_PutBackVisual(item.VisualPrefab.GetComponent<ItemVisual>().ItemID, visual);
        }
    }

    private static Transform Take(Item item, ItemVisual prefab)
    {
        ItemVisual visual = pool.Find(pooled => pooled.ItemID == item.ItemID && pooled.IsSpecialVisual == prefab.IsSpecialVisual);
        pool.Remove(visual);
        visual = visual ?? Object.Instantiate(prefab);
        visual.ItemID = item.ItemID;
        return visual.transform;
    }
}

public class Merchant : MonoBehaviour
{
    public UID HolderUID;
    public MerchantPouch MerchantPouch;
    public Dropable DropTable;

    public void OnReceiveConfirmStartShopping(bool confirmed, Character character)
    {
        if (confirmed)
        {
            MerchantPouch.RefreshInventory(DropTable);
        }
    }
}

public class MerchantPouch : MonoBehaviour
{
    public Merchant Merchant;
    private double m_nextRefreshTime;

    public List<Item> GetItemsFromID(int itemId)
    {
        return GetComponentsInChildren<Item>(true).Where(item => item.ItemID == itemId).ToList();
    }

    // Old stock is only marked here; the game destroys it later.
    public void RefreshInventory(Dropable dropable)
    {
        if (EnvironmentConditions.GameTime < m_nextRefreshTime)
        {
            return;
        }
        foreach (Item item in GetComponentsInChildren<Item>(true))
        {
            item.IsPendingDestroy = true;
        }
        foreach (int itemId in dropable.ItemIDs)
        {
            Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(itemId)).transform.SetParent(transform);
        }
        m_nextRefreshTime = EnvironmentConditions.GameTime + 72;
    }
}

public class Dropable
{
    public int[] ItemIDs;
}

public class Character : MonoBehaviour
{
    public UID UID;
}

public struct UID
{
    public string Value;

    public static explicit operator string(UID uid)
    {
        return uid.Value;
    }
}

public sealed class CharacterManager
{
    public static readonly CharacterManager Instance = new CharacterManager();
    public Character HostCharacter;

    public Character GetWorldHostCharacter()
    {
        return HostCharacter;
    }
}

public sealed class ResourcesPrefabManager
{
    public static readonly ResourcesPrefabManager Instance = new ResourcesPrefabManager();
    public readonly Dictionary<int, Item> ItemPrefabs = new Dictionary<int, Item>();

    public Item GetItemPrefab(int itemId)
    {
        return ItemPrefabs.GetValueOrDefault(itemId);
    }
}

public static class EnvironmentConditions
{
    public static double GameTime;
}

public static class PhotonNetwork
{
    /// <summary>
    /// Here it is a plain field that tests set by hand, while in Photon PUN it is a read-only
    /// property worked out from the connection state.
    /// </summary>
    public static bool isNonMasterClientInRoom;
}

public sealed class World
{
    public const int BlueSandArmor = 3000100;
    public Merchant LoudHammer = AddMerchant("CierzoNewTerrain", "3Rx_R0XDLUmYaNWm66SVCQ");
    public Merchant OtherMerchant = AddMerchant("Monsoon", "other-merchant");
    public Character Host = new GameObject("host").AddComponent<Character>();

    public static World Build()
    {
        string[] names = { "Blue Sand Armor", "Blue Sand Helm", "Blue Sand Boots" };
        for (int index = 0; index < names.Length; index++)
        {
            Item item = new GameObject(names[index]).AddComponent<Item>();
            item.ItemID = BlueSandArmor + index;
            item.Value = index == 0 ? 1500 : 600;
            item.gameObject.AddComponent<EquipmentStats>().ColdProtection = 6f;
            item.VisualPrefab = AddVisual(item.ItemID, false);
            item.SpecialVisualPrefab = AddVisual(item.ItemID, true);
            ResourcesPrefabManager.Instance.ItemPrefabs[item.ItemID] = item;
        }
        World world = new World();
        world.Host.UID = new UID { Value = System.Guid.NewGuid().ToString("N") };
        CharacterManager.Instance.HostCharacter = world.Host;
        return world;
    }

    private static Transform AddVisual(int itemId, bool special)
    {
        ItemVisual visual = new GameObject(itemId + "_BlueSand_v").AddComponent<ItemVisual>();
        visual.ItemID = itemId;
        visual.IsSpecialVisual = special;
        GameObject mesh = new GameObject("mesh");
        mesh.transform.SetParent(visual.transform);
        mesh.AddComponent<Renderer>().sharedMaterials = new Material[] { new Material("mat_cha_blueSandArmor", new Texture { name = "tex_cha_blueSandArmor" }) };
        return visual.transform;
    }

    private static Merchant AddMerchant(string scene, string holderUid)
    {
        Merchant merchant = new GameObject(holderUid) { scene = new Scene { name = scene } }.AddComponent<Merchant>();
        merchant.HolderUID = new UID { Value = holderUid };
        merchant.DropTable = new Dropable { ItemIDs = new int[] { BlueSandArmor } };
        merchant.MerchantPouch = new GameObject("pouch").AddComponent<MerchantPouch>();
        // Stocked before the pouch knows its merchant, as in a save made before the plug-in.
        merchant.MerchantPouch.RefreshInventory(merchant.DropTable);
        merchant.MerchantPouch.Merchant = merchant;
        return merchant;
    }
}
