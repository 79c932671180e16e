/*
 * Loads the plug-in once into the stub world and checks it only through game and library calls:
 * its config file, Harmony patches, piece templates, stats, visuals, prices, and shop stocking.
 * The static constructor writes a config with out-of-range values before loading and captures the
 * console, so tests can search the plug-in's log. Tests that need fresh merchants build their own
 * World. Prefabs, the visual pool, GameTime, the Photon flag, the config file and Log are shared
 * by every test, so each test reads what earlier ones left behind.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using Xunit;

// One class, so that the tests run one at a time: Awake runs once, as its settings are static.
public class ArcticSoldierSetTests
{
    private const int Armor = -847350;
    private const int Helmet = -847351;
    private const int Boots = -847352;
    /// <summary>
    /// This matches the path that BaseUnityPlugin builds from the plug-in's GUID, relative to the
    /// working directory.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/local.jdoe.arcticsoldierset.cfg";
    private static readonly StringWriter Log = new StringWriter();
    private static readonly World Loaded;

    // Loads the plug-in as the example does, after a config file for the config rules.
    static ArcticSoldierSetTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Helmet's -1 and Boots' 20000 are the out-of-range cases that
        // ConfiguredStatsReplaceThePieceOwn checks.
        File.WriteAllText(ConfigPath, "[Armor]\nBuyPrice = 1234\nColdWeatherDefense = 55.5\n[Helmet]\nColdWeatherDefense = -1\n[Boots]\nColdWeatherDefense = 20000\n");
        // This must come before the plug-in is added, because ManualLogSource writes through
        // Console and its lines only reach Log after this.
        Console.SetOut(Log);
        Loaded = World.Build();
        new GameObject("BepInEx_Manager").AddComponent<ArcticSoldierSet>();
        SL_Armor.LoadTemplates(Path.Combine(AppContext.BaseDirectory, "SideLoader", "Items"));
    }

    private static Item Prefab(int itemId)
    {
        return ResourcesPrefabManager.Instance.GetItemPrefab(itemId);
    }

    private static void Shop(World world, bool confirmed = true)
    {
        world.LoudHammer.OnReceiveConfirmStartShopping(confirmed, world.Host);
    }

    /// <summary>
    /// RefreshInventory marks old stock instead of removing it, so only items not marked for
    /// destroy count as stock.
    /// </summary>
    private static int Live(World world, int itemId)
    {
        return world.LoudHammer.MerchantPouch.GetItemsFromID(itemId).Count(item => !item.IsPendingDestroy);
    }

    private static Material Material(Transform visual)
    {
        return visual.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0];
    }

    private static string Texture(Transform visual)
    {
        // PropertyToID gives the same id here that the Material constructor stored the main
        // texture under.
        return Material(visual).GetTexture(Shader.PropertyToID("_MainTex")).name;
    }

    [Fact]
    public void LoadWritesEveryKeyAndPatchesTheGame()
    {
        // Binding saves each entry, so the five keys written by the static constructor grow to all
        // 25 the plug-in binds.
        Assert.Equal(25, File.ReadAllLines(ConfigPath).Count(line => line.Contains(" = ")));
        Assert.Equal(8, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void PiecesAreCopiesOfBlueSand()
    {
        Assert.Equal("Arctic Soldier Helmet", Prefab(Helmet).Name);
        // Boots are a copy of Blue Sand Boots (3000102), and Instantiate copies fields as they
        // stand, so the visual prefab is the very same Transform.
        Assert.Same(Prefab(World.BlueSandArmor + 2).VisualPrefab, Prefab(Boots).VisualPrefab);
    }

    [Fact]
    public void ConfiguredStatsReplaceThePieceOwn()
    {
        Assert.Equal(55.5f, Prefab(Armor).GetComponent<EquipmentStats>().ColdProtection);
        Assert.Contains("Arctic Soldier item -847350 has +55.5 Cold Weather Defense.", Log.ToString());
        // Helmet's -1 leaves the 6 that World.Build gives every Blue Sand piece, and Boots' 20000
        // is expected back as 10000.
        Assert.Equal(6f, Prefab(Helmet).GetComponent<EquipmentStats>().ColdProtection);
        Assert.Equal(10000f, Prefab(Boots).GetComponent<EquipmentStats>().ColdProtection);
    }

    [Fact]
    public void PieceVisualsGetPrivateArcticMaterials()
    {
        Assert.Equal("-847351_ArcticSoldier_v", ItemManager.InstantiateVisuals(Prefab(Helmet)).name);
        Transform special = ItemManager.InstantiateSpecialVisuals(Prefab(Helmet));
        Assert.Equal("-847351_ArcticSoldier_e_v", special.name);
        Assert.Equal("ArcticSoldierAlbedo", Texture(special));
    }

    [Fact]
    public void RetextureLeavesOtherMaterialsAndWarnsWithoutBlueSand()
    {
        Transform visual = ItemManager.InstantiateVisuals(Prefab(Boots));
        Material arctic = Material(visual);
        ItemManager.PutBackVisual(Prefab(Boots), visual);
        // sharedMaterials returns a new array but the same Material objects, so Same shows that
        // the reused visual's material was not replaced again.
        Assert.Same(arctic, Material(ItemManager.InstantiateVisuals(Prefab(Boots))));
        Assert.Contains("No Blue Sand material found on -847352_ArcticSoldier_v", Log.ToString());
    }

    [Fact]
    public void PieceVisualGoesBackToItsOwnPool()
    {
        Transform visual = ItemManager.InstantiateVisuals(Prefab(Armor));
        ItemManager.PutBackVisual(Prefab(Armor), visual);
        // Without redirection, PutBackVisual would pool this visual under the shared prefab's ID
        // 3000100, and Blue Sand would take it back with the Arctic texture.
        Assert.Equal("tex_cha_blueSandArmor", Texture(ItemManager.InstantiateVisuals(Prefab(World.BlueSandArmor))));
        Assert.Same(visual, ItemManager.InstantiateVisuals(Prefab(Armor)));
        Transform blueSand = ItemManager.InstantiateVisuals(Prefab(World.BlueSandArmor));
        // A Blue Sand visual put back under Helm's ID must stay with Helm, because only Arctic
        // visuals are expected to be redirected.
        ItemManager.Internal_PutBackVisual(World.BlueSandArmor + 1, blueSand);
        Assert.Same(blueSand, ItemManager.InstantiateVisuals(Prefab(World.BlueSandArmor + 1)));
    }

    [Fact]
    public void PiecesCostTheirConfiguredPriceOnlyAtLoudHammer()
    {
        Assert.Equal(1234, Prefab(Armor).GetBuyValue(Loaded.Host, Loaded.LoudHammer, false));
        // The stub config sets no price for Boots, yet 750 is expected, not the 600 its Blue Sand
        // original is worth.
        Assert.Equal(750, Prefab(Boots).GetBuyValue(Loaded.Host, Loaded.LoudHammer, false));
        // Away from Loud-Hammer the armor costs its copied Value of 1500, and Blue Sand itself
        // keeps its own price.
        Assert.Equal(1500, Prefab(Armor).GetBuyValue(Loaded.Host, Loaded.OtherMerchant, false));
        Assert.Equal(1500, Prefab(World.BlueSandArmor).GetBuyValue(Loaded.Host, Loaded.LoudHammer, false));
        Item sold = UnityEngine.Object.Instantiate(Prefab(Armor));
        sold.PreviousOwnerUID = (string)Loaded.Host.UID;
        sold.RebuyLimitTime = EnvironmentConditions.GameTime + 1;
        // The copy's Value is 1500, and the rebuy rule gives 1500 / 3 = 500, which wins over the
        // configured 1234.
        Assert.Equal(500, sold.GetBuyValue(Loaded.Host, Loaded.LoudHammer, false));
    }

    [Fact]
    public void DueRefreshRestocksEachPieceOnceOverPendingDestroyCopies()
    {
        World world = World.Build();
        // The pouch stocked at World.Build is not due for 72 hours, so only seeding runs here. The
        // next visit, 100 hours later, marks all stock for destroy and restocks.
        Shop(world);
        EnvironmentConditions.GameTime += 100;
        Shop(world);
        // Exactly one live piece of each kind is expected, so the restock adds nothing more on top
        // of the seeded pieces.
        Assert.All(new[] { Armor, Helmet, Boots }, id => Assert.Equal(1, Live(world, id)));
        Assert.Contains("Loud-Hammer restock confirmed Arctic Soldier Boots (-847352) in the merchant pouch.", Log.ToString());
    }

    [Fact]
    public void NoRestockWhenNotDueOrOnNonMasterClient()
    {
        World world = World.Build();
        MerchantPouch pouch = world.LoudHammer.MerchantPouch;
        // Called directly rather than through shopping and not due yet, so nothing seeds. The due
        // call below, made as a non-master client, must not restock.
        pouch.RefreshInventory(world.LoudHammer.DropTable);
        PhotonNetwork.isNonMasterClientInRoom = true;
        EnvironmentConditions.GameTime += 100;
        pouch.RefreshInventory(world.LoudHammer.DropTable);
        // The flag is reset before asserting, so a failing assert cannot leave it set for other
        // tests.
        PhotonNetwork.isNonMasterClientInRoom = false;
        Assert.Equal(0, Live(world, Armor));
    }

    [Fact]
    public void ConfirmedShoppingSeedsOncePerHostAndMerchant()
    {
        World world = World.Build();
        Shop(world);
        Assert.All(new[] { Armor, Helmet, Boots }, id => Assert.Equal(1, Live(world, id)));
        // Seeding records the pair of host UID and merchant holder UID. World.Build gives each
        // host a new GUID, so each test's world seeds again.
        Assert.Contains((string)world.Host.UID + ":3Rx_R0XDLUmYaNWm66SVCQ", File.ReadAllText(ConfigPath));
        world.LoudHammer.MerchantPouch.GetItemsFromID(Armor)[0].IsPendingDestroy = true;
        // The pouch is not due, so the stub restocks nothing, and seeding must not run a second
        // time for this pair.
        Shop(world);
        Assert.Equal(0, Live(world, Armor));
    }

    [Fact]
    public void NoSeedUnconfirmedOrOnNonMasterClientAndRetryAfterPartialSeed()
    {
        World world = World.Build();
        Shop(world, false);
        PhotonNetwork.isNonMasterClientInRoom = true;
        Shop(world);
        PhotonNetwork.isNonMasterClientInRoom = false;
        Assert.Equal(0, Live(world, Armor));
        Item boots = Prefab(Boots);
        // Without its prefab the boots cannot be made. The visit after the prefab is restored is
        // expected to seed them, so a partial seed is not recorded as done.
        ResourcesPrefabManager.Instance.ItemPrefabs.Remove(Boots);
        Shop(world);
        ResourcesPrefabManager.Instance.ItemPrefabs[Boots] = boots;
        Assert.Equal(0, Live(world, Boots));
        Shop(world);
        Assert.Equal(1, Live(world, Boots));
    }
}
