/*
 * Resolves crafting stations from a list of piece prefabs by name and keeps them in static fields.
 * setupTables stores the list and fills every field in one pass. Each lookup falls back to a
 * second named piece when the first is absent, so a field may hold a substitute station or null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BraviNia
{
    public class TableMapper
    {
        /// <summary>
        /// Replaced by setupTables, so the station fields reflect the list given at the last call.
        /// </summary>
        public static List<GameObject> pieces = new List<GameObject>();

        public static CraftingStation cauldron;

        public static CraftingStation workbench;

        public static CraftingStation heavyWorkbench;

        public static CraftingStation forge;

        public static CraftingStation ironworks;

        public static CraftingStation blackforge;

        public static CraftingStation stoneCutter;

        public static CraftingStation artisian;

        public static CraftingStation magetable;

        public static CraftingStation runeforge;

        public static CraftingStation tannery;

        public static CraftingStation fletcher;

        public static CraftingStation grill;

        public static CraftingStation alchemylab;

        public static CraftingStation shamantable;

        public static CraftingStation foodtable;

        public static void setupTables(List<GameObject> list)
        {
            pieces = list;
            prepareTables();
        }

        /// <summary>
        /// Example: with no "piece_metalworks_bal" in the list, ironworks gets the CraftingStation
        /// of "forge"; if "forge" is missing too, a warning is logged and null returned. A piece
        /// that exists but has no CraftingStation gives null directly, without trying the
        /// replacement and without a warning.
        /// </summary>
        private static CraftingStation FindStation(List<GameObject> list, string name, string replacement="piece_workbench")
        {
            GameObject gameObject = list.Find(x => x.name == name);
            if (gameObject != null)
            {
                return gameObject.GetComponent<CraftingStation>();
            }  
                if (gameObject == null)
                {
                    GameObject replaceWith = list.Find(x => x.name == replacement);
                    if (replaceWith != null)
                    {
                      return replaceWith.GetComponent<CraftingStation>();
                    }
                }
            
            Debug.LogWarning("TableMapper - Station not found: " + name);
            return null;
        }

        private static void prepareTables()
        {
            cauldron = FindStation(pieces, "piece_cauldron","piece_workbench");
            // The workbench names itself as its replacement, so a missing workbench ends in the
            // warning and null.
            workbench = FindStation(pieces, "piece_workbench", "piece_workbench");
            heavyWorkbench = FindStation(pieces, "piece_heavy_workbench_bal", "piece_workbench");
            forge = FindStation(pieces, "forge", "piece_workbench");
            // Fallbacks go only one level deep: ironworks falls back to forge and not on to the
            // workbench. Likewise runeforge uses blackforge and shamantable uses the mage table.
            ironworks = FindStation(pieces, "piece_metalworks_bal", "forge");
            blackforge = FindStation(pieces, "blackforge", "piece_workbench");
            stoneCutter = FindStation(pieces, "piece_stonecutter", "piece_workbench");
            artisian = FindStation(pieces, "piece_artisanstation", "piece_workbench");
            runeforge = FindStation(pieces, "piece_runeforge_bal", "blackforge");
            magetable = FindStation(pieces, "piece_magetable", "piece_workbench");
            fletcher = FindStation(pieces, "piece_fletcher_bal", "piece_workbench");
            tannery = FindStation(pieces, "piece_tannery_bal", "piece_workbench");
            grill = FindStation(pieces, "piece_grill_bal", "piece_workbench");
            shamantable = FindStation(pieces, "piece_shamantable_bal", "piece_magetable");
            foodtable = FindStation(pieces, "piece_preptable", "piece_workbench");
            alchemylab = FindStation(pieces, "piece_MeadCauldron", "piece_workbench");
        }
    }
}
