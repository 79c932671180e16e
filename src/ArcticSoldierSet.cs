/*
 * Adds three configurable equipment pieces sold by one merchant: it gives their visuals a private
 * recolored material, applies configured stats, overrides their shop price and makes sure the
 * merchant's pouch holds them. Awake reads the settings and the embedded texture, then installs
 * Harmony patches that the game calls whenever it builds or pools visuals, applies a SideLoader
 * armor template, prices an item, refreshes a pouch or opens the shop. The patches share the
 * Settings table, the texture, the logger and the set of seeded save keys, so Awake must finish
 * before any of them fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

[BepInPlugin(PluginId, "Arctic Soldier Set", "1.0.5")]
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class ArcticSoldierSet : BaseUnityPlugin
{
    private const string PluginId = "local.jdoe.arcticsoldierset";
    private const int ArmorId = -847350;
    private const int HelmetId = -847351;
    private const int BootsId = -847352;
    private const int ChestPrice = 1000;
    private const int AccessoryPrice = 750;
    private const string LoudHammerId = "3Rx_R0XDLUmYaNWm66SVCQ";
    private const string MaterialName = "mat_cha_blueSandArmor";
    /// <summary>
    /// Keyed by item ID and filled once in Awake with all three ShopItems IDs, which is why the
    /// patches index it directly after their ShopItems filter.
    /// </summary>
    private static readonly Dictionary<int, PieceSettings> Settings = new Dictionary<int, PieceSettings>();
    /// <summary>
    /// Every patch tests membership here with Array.IndexOf to ignore all other items.
    /// </summary>
    private static readonly int[] ShopItems = new int[] { ArmorId, HelmetId, BootsId };
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    /// <summary>
    /// Comma-joined persisted form of seededInventoryKeys; SeedExistingStock updates both together.
    /// </summary>
    private static ConfigEntry<string> seededInventories;
    private static HashSet<string> seededInventoryKeys;
    private static Texture2D albedo;
    private static ManualLogSource log;

    private void Awake()
    {
        log = Logger;
        Settings.Add(ArmorId, new PieceSettings(Config, "Armor", ChestPrice));
        Settings.Add(HelmetId, new PieceSettings(Config, "Helmet", AccessoryPrice));
        Settings.Add(BootsId, new PieceSettings(Config, "Boots", AccessoryPrice));
        seededInventories = Config.Bind("LoudHammer", "SeededStock", "", "Internal record of saves where the initial Arctic Soldier stock has been added.");
        // RemoveEmptyEntries makes the empty default give an empty set; a stored value
        // "h1:m1,h2:m2" gives two keys.
        seededInventoryKeys = new HashSet<string>(seededInventories.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        // If the texture can't be decoded, LoadTexture throws here and Awake stops before any
        // patch is installed.
        albedo = LoadTexture("ArcticSoldierAlbedo");

        var harmony = new Harmony(PluginId);

        // Both visual builders take an Item and return the built Transform, so one postfix serves
        // both.
        foreach (var name in new[] { "InstantiateVisuals", "InstantiateSpecialVisuals" })
        {
            harmony.Patch(AccessTools.Method(typeof(ItemManager), name, new[] { typeof(Item) }), postfix: new HarmonyMethod(typeof(ArcticSoldierSet), "FinishInstance"));
        }

        // Prefix on both pool-return methods, which may rewrite the int pool key before the
        // original uses it.
        foreach (var name in new[] { "Internal_PutBackVisual", "Internal_PutBackSpecialVisual" })
        {
            harmony.Patch(AccessTools.Method(typeof(ItemManager), name, new[] { typeof(int), typeof(Transform) }), prefix: new HarmonyMethod(typeof(ArcticSoldierSet), "KeepVisualInOwnPool"));
        }
        harmony.Patch(AccessTools.Method(typeof(SL_Armor), "ApplyToItem", new[] { typeof(Item) }), postfix: new HarmonyMethod(typeof(ArcticSoldierSet), "ApplyConfiguredStats"));
        // Priority.Last runs this postfix after other GetBuyValue postfixes, so its price is the
        // one that remains.
        harmony.Patch(
            AccessTools.Method(typeof(Item), "GetBuyValue", new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(ArcticSoldierSet), "SetLoudHammerPrice") { priority = Priority.Last });
        // The prefix decides before RefreshInventory runs, using the timer value from before the
        // refresh, and hands the decision to the postfix through __state.
        harmony.Patch(
            AccessTools.Method(typeof(MerchantPouch), "RefreshInventory", new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(ArcticSoldierSet), "BeforeRestock"),
            postfix: new HarmonyMethod(typeof(ArcticSoldierSet), "StockLoudHammer"));
        harmony.Patch(
            AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping", new[] { typeof(bool), typeof(Character) }),
            prefix: new HarmonyMethod(typeof(ArcticSoldierSet), "SeedExistingStock"));
    }

    /// <summary>
    /// Starts from a 2x2 placeholder that LoadImage resizes to the decoded image; the third
    /// argument marks the texture non-readable after upload.
    /// </summary>
    private static Texture2D LoadTexture(string resource)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = resource,
            anisoLevel = 4
        };
        using (var stream = typeof(ArcticSoldierSet).Assembly.GetManifestResourceStream(resource))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), true))
            {
                throw new InvalidDataException("Could not decode " + resource);
            }
        }
        return texture;
    }

    /// <summary>
    /// __1 is the visual being returned and __0 its pool key. FinishInstance renames set visuals to
    /// start with their item ID; when the ID read back from the name is one of ShopItems, the key
    /// becomes that ID, so recolored visuals go back to their own pool.
    /// </summary>
    private static void KeepVisualInOwnPool(ref int __0, Transform __1)
    {
        if (!__1)
        {
            return;
        }
        var visual = __1.GetComponent<ItemVisual>();
        if (!visual)
        {
            return;
        }
        int visualId = visual.GetItemIDFromName();
        if (Array.IndexOf(ShopItems, visualId) >= 0)
        {
            __0 = visualId;
        }
    }

    /// <summary>
    /// Postfix on the visual builders: __0 is the item and __result the built visual. It proceeds
    /// only when the visual's own ItemID matches the set item.
    /// </summary>
    private static void FinishInstance(Item __0, Transform __result)
    {
        if (!__0 || !__result || Array.IndexOf(ShopItems, __0.ItemID) < 0)
        {
            return;
        }
        int itemId = __0.ItemID;
        var visual = __result.GetComponent<ItemVisual>();
        if (!visual || visual.ItemID != itemId)
        {
            return;
        }
        // For example item -847351 with a special visual is named "-847351_ArcticSoldier_e_v".
        visual.name = itemId.ToString(CultureInfo.InvariantCulture) + (visual.IsSpecialVisual ? "_ArcticSoldier_e_v" : "_ArcticSoldier_v");
        int replaced = 0;
        foreach (var renderer in __result.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials hands back an array, so edits only take effect when it is assigned
            // back below.
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int index = 0; index < materials.Length; index++)
            {
                var material = materials[index];
                // StartsWith also matches suffixed names such as "mat_cha_blueSandArmor
                // (Instance)".
                if (!material || !material.name.StartsWith(MaterialName, StringComparison.Ordinal) || !material.HasProperty(MainTex))
                {
                    continue;
                }
                // Copies the material, so the shared source material used by other items keeps its
                // texture.
                var instance = new Material(material)
                {
                    name = "mat_cha_ArcticSoldier"
                };
                instance.SetTexture(MainTex, albedo);
                materials[index] = instance;
                changed = true;
                replaced++;
            }
            if (changed)
            {
                renderer.sharedMaterials = materials;
            }
        }
        if (replaced == 0)
        {
            log.LogWarning("No Blue Sand material found on " + __result.name);
        }
        else
        {
            log.LogInfo("Assigned " + replaced + " private Arctic Soldier Set material(s) to item " + itemId + " on " + __result.name + " (visual pool " + visual.GetItemIDFromName() + ")");
        }
    }

    /// <summary>
    /// Postfix on SL_Armor.ApplyToItem, so the configured values are applied after the template's
    /// own stats; fields left null by ReadStat (config value -1) are passed as null.
    /// </summary>
    private static void ApplyConfiguredStats(Item __0)
    {
        if (!__0 || Array.IndexOf(ShopItems, __0.ItemID) < 0)
        {
            return;
        }
        var stats = __0.GetComponent<EquipmentStats>();
        if (!stats)
        {
            return;
        }
        Settings[__0.ItemID].Stats.ApplyToItem(stats);
        log.LogInfo("Arctic Soldier item " + __0.ItemID + " has +" + stats.ColdProtection + " Cold Weather Defense.");
    }

    /// <summary>
    /// Both the scene name and the holder UID must match; a null merchant gives false.
    /// </summary>
    private static bool IsLoudHammer(Merchant merchant)
    {
        if (!merchant || merchant.gameObject.scene.name != "CierzoNewTerrain")
        {
            return false;
        }
        return (string)merchant.HolderUID == LoudHammerId;
    }

    /// <summary>
    /// __result holds the price the game computed.
    /// </summary>
    private static void SetLoudHammerPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        if (Array.IndexOf(ShopItems, __instance.ItemID) < 0 || !IsLoudHammer(__1))
        {
            return;
        }
        // When __2 is false and the buyer is the item's previous owner before its rebuy limit
        // time, the game's own price is kept instead of the configured one.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime && __instance.PreviousOwnerUID == (string)__0.UID)
        {
            return;
        }
        __result = Settings[__instance.ItemID].Price;
    }

    /// <summary>
    /// ___m_nextRefreshTime is the pouch's private timer read by Harmony. Restocking is approved
    /// only for the set's merchant, when this process is not a non-master client, and when the
    /// timer is due.
    /// </summary>
    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out bool __state)
    {
        __state = IsLoudHammer(__instance.Merchant)
            && !PhotonNetwork.isNonMasterClientInRoom
            && EnvironmentConditions.GameTime >= ___m_nextRefreshTime;
    }

    /// <summary>
    /// Returns the first entry that exists and is not pending destroy, or null when none qualifies.
    /// </summary>
    private static Item FindStock(MerchantPouch pouch, int id)
    {
        return pouch.GetItemsFromID(id).Find(item => item && !item.IsPendingDestroy);
    }

    /// <summary>
    /// Adds at most one copy and only when none is present, so it never tops up quantities. Returns
    /// null when the item has no prefab or the generated drop can't be found afterwards.
    /// </summary>
    private static Item EnsureStock(MerchantPouch pouch, int id)
    {
        var current = FindStock(pouch, id);
        if (current || !ResourcesPrefabManager.Instance.GetItemPrefab(id))
        {
            return current;
        }

        new SL_ItemDrop { DroppedItemID = id, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return FindStock(pouch, id);
    }

    private static void StockLoudHammer(MerchantPouch __instance, bool __state)
    {
        if (!__state)
        {
            return;
        }
        foreach (int id in ShopItems)
        {
            var stock = EnsureStock(__instance, id);
            if (stock)
            {
                log.LogInfo("Loud-Hammer restock confirmed " + stock.Name + " (" + id + ") in the merchant pouch.");
            }
        }
    }

    /// <summary>
    /// Runs when the shop opens, only when __0 is true and a character is given. Stock is seeded
    /// once per key "hostUID:merchantUID", so each host character's save is seeded on its first
    /// confirmed visit.
    /// </summary>
    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        if (!__0 || !__1 || !IsLoudHammer(__instance) || PhotonNetwork.isNonMasterClientInRoom)
        {
            return;
        }
        var pouch = __instance.MerchantPouch;
        var host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host)
        {
            return;
        }
        string key = (string)host.UID + ":" + (string)__instance.HolderUID;
        if (seededInventoryKeys.Contains(key))
        {
            return;
        }
        bool stockApplied = true;
        foreach (int id in ShopItems)
        {
            var stock = EnsureStock(pouch, id);
            if (!stock)
            {
                stockApplied = false;
                log.LogWarning("Loud-Hammer's pouch is still missing item " + id + ".");
            }
            else
            {
                log.LogInfo("Loud-Hammer shop confirmed " + stock.Name + " (" + id + ") at " + stock.GetBuyValue(__1, __instance, true) + " silver.");
            }
        }
        // The key is stored only when all three pieces were found, so a failure is retried on the
        // next shop visit.
        if (stockApplied)
        {
            seededInventoryKeys.Add(key);
            seededInventories.Value = string.Join(",", seededInventoryKeys);
        }
    }

    /// <summary>
    /// Reads each config entry's Value once at construction, so later edits to these entries are
    /// not seen by the stored Price and Stats.
    /// </summary>
    private sealed class PieceSettings
    {
        internal readonly int Price;
        internal readonly SL_EquipmentStats Stats;

        internal PieceSettings(ConfigFile config, string section, int price)
        {
            Price = config.Bind(section, "BuyPrice", price, new ConfigDescription("Purchase price at Loud-Hammer in silver.", new AcceptableValueRange<int>(0, 1000000))).Value;
            // Range -1 to 100000; -1 becomes null in Stats, while any other value is passed as the
            // maximum.
            int? maxDurability = config.Bind(section, "MaxDurability", -1, new ConfigDescription("Maximum durability. -1 keeps the original.", new AcceptableValueRange<int>(-1, 100000))).Value;
            Stats = new SL_EquipmentStats
            {
                Cold_Protection = ReadStat(config, section, "ColdWeatherDefense", 100f, "Cold Weather Defense."),
                Heat_Protection = ReadStat(config, section, "HotWeatherDefense", -1f, "Hot Weather Defense."),
                Damage_Protection = ReadStat(config, section, "Protection", -1f, "Physical Protection."),
                BarrierProtection = ReadStat(config, section, "Barrier", -1f, "Elemental Barrier."),
                Impact_Resistance = ReadStat(config, section, "ImpactResistance", -1f, "Impact Resistance."),
                RawWeight = ReadStat(config, section, "Weight", -1f, "Item weight."),
                MaxDurability = maxDurability >= 0 ? maxDurability : null
            };
        }

        private static float? ReadStat(ConfigFile config, string section, string key, float initial, string description)
        {
            // NaN falls back to the default, and a negative value, which within this range can
            // only be -1, becomes null; for example 100 stays 100 and -1 gives null.
            float value = config.Bind(section, key, initial, new ConfigDescription(description + " -1 keeps the original.", new AcceptableValueRange<float>(-1f, 10000f))).Value;
            if (float.IsNaN(value))
            {
                value = initial;
            }
            return value >= 0f ? value : null;
        }
    }
}
