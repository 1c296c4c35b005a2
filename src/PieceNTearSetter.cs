/*
 * Configures a crate-style piece from an item drop and a template piece. CopyPieceSettings fixes
 * some build flags to set values, copies the rest from the source, and enables clipping only for
 * non-armor items. CopyWearNTearSettings copies durability, fire and support fields one by one,
 * and SetSingleRequirement replaces the whole build cost with a single resource.
 */
using UnityEngine;

namespace BraviNia
{
    public class PieceNTearSetter{

        /// <summary>
        /// drop, dst and src must all be non-null, and drop needs item data with shared data, or
        /// the armor check throws. dst keeps any field not listed here, and when a copied field
        /// holds a reference type, dst and src share the same object.
        /// </summary>
        public static void CopyPieceSettings(ItemDrop drop, Piece dst, Piece src){
            // === Piece: buildowanie ===
             dst.m_allowAltGroundPlacement    = true;          // export: 1
             dst.m_allowedInDungeons          = true;          // export: 1
             dst.m_allowRotatedOverlap        = true;          // export: 1
             dst.m_blockingPieces = src.m_blockingPieces;
             dst.m_blockRadius                = 0f;            // export: 0.0
             dst.m_notOnTiltingSurface        = false;         // export: 0
             dst.m_canBeRemoved               = true;          // export: 1
             dst.m_canRotate                  = true;          // export: 1

             // === tylko poza ARMOR: clipping ===
         if (!ItemUtils.IsArmorType(drop.m_itemData.m_shared.m_itemType, true)){            dst.m_clipEverything             = true;          // export: 1
            dst.m_clipGround                 = true;          // export: 1
         }



            // Comfort is forced to 0 even though comfortGroup and comfortObject are copied from
            // src below.
            dst.m_comfort                    = 0;             // export: 0 (int)
            dst.m_comfortGroup = src.m_comfortGroup;
            dst.m_comfortObject = src.m_comfortObject;
            dst.m_connectRadius = src.m_connectRadius;
            dst.m_craftingStation = src.m_craftingStation;
            dst.m_cultivatedGroundOnly       = false;         // export: 0
            dst.m_groundOnly = src.m_groundOnly;
            dst.m_groundPiece = src.m_groundPiece;
            dst.m_haveCenter  = src.m_haveCenter;
            dst.m_inCeilingOnly              = src.m_inCeilingOnly;
            dst.m_isUpgrade                  = false;         // export: 0
            dst.m_mustBeAboveConnected       = src.m_mustBeAboveConnected;
            dst.m_mustConnectTo              = src.m_mustConnectTo;
            dst.m_waterPiece = src.m_waterPiece;
            dst.m_vegetationGroundOnly       = false;         // export: 0
            dst.m_targetNonPlayerBuilt       = false;         // export: 0
            dst.m_spaceRequirement           = 0f;            // export: 0.0
            dst.m_placeEffect                = src.m_placeEffect;
            dst.m_returnResourceHeightOffset = src.m_returnResourceHeightOffset;
        }



        /// <summary>
        /// A straight field-by-field copy from src to dst, so fields not listed keep dst's values.
        /// Both arguments must be non-null.
        /// </summary>
        public static void CopyWearNTearSettings(WearNTear dst, WearNTear src){
            // === WearNTear: zniszczalność / ogień / wiatr / wsparcie ===
            dst.m_ashDamageImmune            = src.m_ashDamageImmune;
            dst.m_ashDamageResist            = src.m_ashDamageResist;
            dst.m_ashMaterialValue           = src.m_ashMaterialValue;
            dst.m_ashDamageTime              = src.m_ashDamageTime;
            dst.m_ashroof                    = src.m_ashroof;
            dst.m_autoCreateFragments        = src.m_autoCreateFragments;
            dst.m_biome                       = src.m_biome;  
            dst.m_health                     = src.m_health;
            dst.m_hitEffect                  = src.m_hitEffect;
            dst.m_hitNoise                   = src.m_hitNoise;
            dst.m_minToolTier                = src.m_minToolTier;
            dst.m_burnable                   = src.m_burnable;
            dst.m_destroyedEffect            = src.m_destroyedEffect;
            dst.m_switchEffect               = src.m_switchEffect;
            dst.m_damages                    = src.m_damages;
            dst.m_destroyNoise               = src.m_destroyNoise;
            dst.m_support                    = src.m_support;
            dst.m_staticPosition             = src.m_staticPosition;
            dst.m_noSupportWear              = src.m_noSupportWear;
            dst.m_noRoofWear                 = src.m_noRoofWear;
        }


        /// <summary>
        /// ObjectDB.instance must exist. The old m_resources array is replaced, not extended. For
        /// example, ("Bronze", 2, 0, true) gives one requirement of 2 Bronze, or 2 Wood if Bronze
        /// is not found.
        /// </summary>
        public static void SetSingleRequirement(Piece piece, string resPrefabName, int amount, int amountPerLevel, bool recover){
            var resPrefab = ObjectDB.instance.GetItemPrefab(resPrefabName);
            if (resPrefab == null){
                // Fallback: Wood — nie wywalaj się
                Debug.LogWarning(Launch.projectName + " Cost item not found: " + resPrefabName + " (fallback Wood)");
                resPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            }

            // If Wood is also missing, m_resItem is left null and the requirement names no item.
            var req = new Piece.Requirement { m_resItem = resPrefab != null ? resPrefab.GetComponent<ItemDrop>() : null, m_amount = amount, m_amountPerLevel = amountPerLevel, m_recover = recover };
            piece.m_resources = new Piece.Requirement[] { req };
        }



    }
}
