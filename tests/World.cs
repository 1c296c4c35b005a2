using System;
using System.Collections.Generic;
using System.IO;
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
            Chainloader.Load(Root, typeof(Launch).Assembly);
            GameHost.Start("English");
            GameHost.EnterWorld();
            Engine.StepFrame();
        }

        public static Launch Plugin => (Launch)Chainloader.PluginInfos[Launch.PluginGUID].Instance;

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Data?.ToString());
    }

    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
