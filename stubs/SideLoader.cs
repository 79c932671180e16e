// Stand-in for the SideLoader modding library: item templates, their stats, and item drops.
using System;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader;

public class SL_EquipmentStats
{
    public float? Cold_Protection;
    public float? Heat_Protection;
    public float? Damage_Protection;
    public float? BarrierProtection;
    public float? Impact_Resistance;
    public float? RawWeight;
    public int? MaxDurability;

    public void ApplyToItem(EquipmentStats stats)
    {
        stats.ColdProtection = Cold_Protection ?? stats.ColdProtection;
        stats.HeatProtection = Heat_Protection ?? stats.HeatProtection;
        stats.DamageProtection = Damage_Protection ?? stats.DamageProtection;
        stats.BarrierProtection = BarrierProtection ?? stats.BarrierProtection;
        stats.ImpactResistance = Impact_Resistance ?? stats.ImpactResistance;
        stats.Weight = RawWeight ?? stats.Weight;
        stats.MaxDurability = MaxDurability ?? stats.MaxDurability;
    }
}

public class SL_Armor
{
    public int Target_ItemID;
    public int New_ItemID;
    public string Name;

    /// <summary>
    /// Only the name is applied in this stub, while SideLoader's item templates also apply their
    /// other fields, such as value and description.
    /// </summary>
    public void ApplyToItem(Item item)
    {
        item.Name = Name;
    }

    // Registers a copy of each template's target item under its new ID, as at the game's start.
    public static void LoadTemplates(string folder)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(SL_Armor));
        foreach (string file in Directory.GetFiles(folder, "*.xml"))
        {
            SL_Armor template = (SL_Armor)serializer.Deserialize(new StringReader(File.ReadAllText(file)));
            Item copy = UnityEngine.Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(template.Target_ItemID));
            copy.ItemID = template.New_ItemID;
            template.ApplyToItem(copy);
            ResourcesPrefabManager.Instance.ItemPrefabs[copy.ItemID] = copy;
        }
    }
}

public class SL_ItemDrop
{
    public int DroppedItemID;
    public int MinQty;
    public int MaxQty;

    public void GenerateDrop(Transform container)
    {
        int quantity = Random.Shared.Next(MinQty, MaxQty + 1);
        for (int count = 0; count < quantity; count++)
        {
            UnityEngine.Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(DroppedItemID)).transform.SetParent(container);
        }
    }
}
