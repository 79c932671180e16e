// The host's part: the world, the plug-in added as the loader does, its templates, and one visit.
using System;
using System.IO;
using SideLoader;
using UnityEngine;

// Sets up the stub world, adds the plug-in and its templates, then visits Loud-Hammer to print
// each Arctic piece's price and send its visuals back to the pool.
World world = World.Build();
new GameObject("BepInEx_Manager").AddComponent<ArcticSoldierSet>();
SL_Armor.LoadTemplates(Path.Combine(AppContext.BaseDirectory, "SideLoader", "Items"));

world.LoudHammer.OnReceiveConfirmStartShopping(true, world.Host);
foreach (int itemId in new int[] { -847350, -847351, -847352 })
{
    Item piece = world.LoudHammer.MerchantPouch.GetItemsFromID(itemId)[0];
    Console.WriteLine(piece.Name + " costs " + piece.GetBuyValue(world.Host, world.LoudHammer, false) + " silver at Loud-Hammer.");
    // Both the normal and the special visual are returned through the game's own call, which picks
    // the pool from the prefab.
    ItemManager.PutBackVisual(piece, ItemManager.InstantiateVisuals(piece));
    ItemManager.PutBackVisual(piece, ItemManager.InstantiateSpecialVisuals(piece));
}
// Both Arctic visuals are pooled by now, so the printed texture shows whether a new Blue Sand
// visual comes back with its own material.
Renderer blueSand = ItemManager.InstantiateVisuals(ResourcesPrefabManager.Instance.GetItemPrefab(World.BlueSandArmor)).GetComponentsInChildren<Renderer>(true)[0];
Console.WriteLine("Blue Sand Armor keeps " + blueSand.sharedMaterials[0].GetTexture(Shader.PropertyToID("_MainTex")).name + ".");

// 100 hours is more than the 72 hours that each refresh waits, so this visit runs a refresh.
EnvironmentConditions.GameTime += 100;
world.LoudHammer.OnReceiveConfirmStartShopping(true, world.Host);
Console.WriteLine("Elsewhere it costs " + ResourcesPrefabManager.Instance.GetItemPrefab(-847350).GetBuyValue(world.Host, world.OtherMerchant, false) + " silver.");
