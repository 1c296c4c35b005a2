using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BraviNia;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plugin starts once a process, as in the game: the config and translations are written,
    /// the loader stand-in loads Launch, the game starts in English and a world is opened.
    /// </summary>
    public sealed class World : ILogListener
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ZBraviNia-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        public static readonly List<string> Log = new List<string>();

        public World()
        {
            Application.logToConsole = false;
            Application.logMessageReceived += (text, stack, type) => Log.Add(text);
            BepInEx.Logging.Logger.Listeners.Add(this);
            string config = Path.Combine(Root, "config");
            Directory.CreateDirectory(Path.Combine(config, "ZBraviNia-translation"));
            File.WriteAllText(Path.Combine(config, Launch.PluginGUID + ".cfg"),
                "[Costs]\nCostAmount = 2\n\n[Filtering]\nManualExclude = Torch\n\n[Controls]\nNextPoseKey = Keypad9\n");
            File.WriteAllText(Path.Combine(config, "ZBraviNia-translation", "English.json"),
                "{\"item_weaponcrate_bal\": \"Weapon Crate\", \"tag_weaponcrate_type_swords_bal\": \"Blades\", \"test_only_english\": \"English only\"}");
            File.WriteAllText(Path.Combine(config, "ZBraviNia-translation", "Polish.json"),
                "{\"item_weaponcrate_bal\": \"Skrzynia na bron\"}");
            File.WriteAllText(Path.Combine(config, "ZBraviNia-translation", "German.json"), "{\"item_weaponcrate_bal\": }");
            Chainloader.Load(Root, typeof(Launch).Assembly);
            string otherMod = Path.Combine(Root, "plugins", "OtherMod");
            Directory.CreateDirectory(otherMod);
            File.WriteAllText(Path.Combine(otherMod, "othermod_loose"), OtherModPlugin.Bundle("othermod_loose", "LooseMace", "Clubs"));
            Chainloader.Load(Root, typeof(OtherModPlugin).Assembly, Path.Combine(otherMod, "OtherMod.dll"));
            GameHost.Start("English");
            GameHost.EnterWorld();
            Engine.StepFrame();
        }

        public static Launch Plugin => (Launch)Chainloader.PluginInfos[Launch.PluginGUID].Instance;

        public static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 0.001f;

        /// <summary>Units of the item with this name the inventory holds.</summary>
        public static int Count(Inventory inv, string name) =>
            inv.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        /// <summary>A database like the game's, with these items added.</summary>
        public static ObjectDB Database(IEnumerable<GameObject> extra, bool amber = true)
        {
            var holder = new GameObject("_OtherDB");
            holder.SetActive(false);
            ObjectDB db = holder.AddComponent<ObjectDB>();
            ObjectDB game = GameHost.GameBundle.LoadAsset<GameObject>("_ObjectDB").GetComponent<ObjectDB>();
            db.m_items = game.m_items.Where(i => amber || i.name != "Amber").Concat(extra).ToList();
            db.m_recipes = game.m_recipes.ToList();
            return db;
        }

        /// <summary>A copy of a game item, as another mod makes one in code.</summary>
        public static GameObject Copy(string prefab, string name)
        {
            var holder = new GameObject("_Prefabs");
            holder.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(GameHost.GameBundle.LoadAsset<GameObject>(prefab), holder.transform);
            copy.name = name;
            return copy;
        }

        /// <summary>Puts a crate in the local player's hand.</summary>
        public static Player HoldCrate()
        {
            Player player = Player.m_localPlayer;
            player.EquipItem(player.GetInventory().AddItem(Launch.WeaponCratePrefabName, 1, 1));
            return player;
        }

        /// <summary>Selects a display piece of the crate and aims the placement ray at a point.</summary>
        public static void Aim(string prefab, Vector3 point)
        {
            PieceTable table = WeaponCrateBuilder.CrateTable;
            table.UpdateAvailable();
            table.SetSelected(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<Piece>());
            Player.m_localPlayer.m_rayHit = new Player.RayHit { point = point };
            Engine.StepFrame();
        }

        /// <summary>Holds a key or button for one frame.</summary>
        public static void Press(KeyCode key, string button = null)
        {
            if (button != null) ZInput.SetButton(button, true);
            else ZInput.SetKey(key, true);
            Engine.StepFrame();
            ZInput.SetButton(button ?? "", false);
            ZInput.SetKey(key, false);
        }

        /// <summary>Presses the place input; the display placed, if any.</summary>
        public static ItemDrop Place()
        {
            int before = ItemDrop.s_instances.Count;
            Press(KeyCode.None, "Attack");
            return ItemDrop.s_instances.Count > before ? ItemDrop.s_instances.Last() : null;
        }

        /// <summary>Runs a change to the crate's table, then puts the table back as it was.</summary>
        public static void Restoring(System.Action change)
        {
            List<GameObject> kept = WeaponCrateBuilder.CrateTable.m_pieces.ToList();
            GameHost.EnterWorld();
            try { change(); }
            finally
            {
                WeaponCrateBuilder.CrateTable.m_pieces.Clear();
                WeaponCrateBuilder.CrateTable.m_pieces.AddRange(kept);
                GameHost.EnterWorld();
            }
        }

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Data?.ToString());
    }

    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
