// The host's part: loads ZBraviNia as the mod loader does, starts the stand-in game in the
// language given (English when none), opens a world, steps a frame and prints what the plugin built.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BraviNia;
using UnityEngine;

string language = args.Length > 0 ? args[0] : "English";
string bepInEx = Path.Combine(Path.GetTempPath(), "ZBraviNia-example", "BepInEx");
Application.logToConsole = args.Contains("--log");

Chainloader.Load(bepInEx, typeof(Launch).Assembly);
GameHost.Start(language);
GameHost.EnterWorld();
Engine.StepFrame();

Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_" + Launch.WeaponCratePrefabName);
Console.WriteLine("Recipe " + recipe.name + ": " + Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name)
    + " at " + recipe.m_craftingStation.name + " level " + recipe.m_minStationLevel + ", needs "
    + string.Join(", ", recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));

Console.WriteLine("Build table of the crate:");
foreach (GameObject prefab in WeaponCrateBuilder.CrateTable.m_pieces)
{
    Piece piece = prefab.GetComponent<Piece>();
    Console.WriteLine($"  {prefab.name,-20} {Localization.instance.Localize(piece.m_name),-24} {piece.m_category,-6} "
        + $"{CrateCategories.GroupName(prefab.name),-24} cost: "
        + string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));
}
