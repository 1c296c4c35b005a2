/*
 * Checks that WeaponCrateConfig.ParsePrefabList splits on commas, semicolons and line breaks,
 * trims entries, drops empty ones and removes exact duplicates in first-seen order. A null or
 * blank entry gives an empty list.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BraviNia;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ParsePrefabListSplitsTrimsAndDeduplicatesInFirstSeenOrder()
        {
            var file = new ConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), false);
            ConfigEntry<string> entry = file.Bind("Filtering", "List", "", "");

            // The second "Axe" is dropped, but "axe" differs in case and stays.
            entry.Value = " Axe, Bow;Axe\naxe\r\n ;, SwordBronze ";
            Assert.Equal(new[] { "Axe", "Bow", "axe", "SwordBronze" }, WeaponCrateConfig.ParsePrefabList(entry));

            entry.Value = "  \n ";
            Assert.Empty(WeaponCrateConfig.ParsePrefabList(entry));
            Assert.Empty(WeaponCrateConfig.ParsePrefabList(null));
        }
    }
}
