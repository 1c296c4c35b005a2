// Stand-in for the game's building pieces (global namespace): Piece with its requirements and
// refund, the build tool's PieceTable, WearNTear's support and highlight.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains }
}

public static class HitData
{
    [Serializable]
    public struct DamageModifiers { }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Food, Meads }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    /// <summary>The build menu tag the game lists the piece under; 0 for none.</summary>
    public int m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_allowAltGroundPlacement;
    public bool m_allowedInDungeons;
    public bool m_allowRotatedOverlap;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public float m_blockRadius;
    public bool m_notOnTiltingSurface;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_clipEverything;
    public bool m_clipGround;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public float m_connectRadius;
    public CraftingStation m_craftingStation;
    public bool m_cultivatedGroundOnly;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_haveCenter;
    public bool m_inCeilingOnly;
    public bool m_isUpgrade;
    public bool m_mustBeAboveConnected;
    public Piece m_mustConnectTo;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_vegetationGroundOnly;
    public bool m_targetNonPlayerBuilt = true;
    public float m_spaceRequirement;
    public EffectList m_placeEffect = new EffectList();
    public float m_returnResourceHeightOffset = 1f;

    /// <summary>The world key under which building costs nothing.</summary>
    public string FreeBuildKey() => "nobuildcost";

    /// <summary>The game's refund: the recoverable requirements drop where the piece stood.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        Vector3 position = transform.position + Vector3.up * m_returnResourceHeightOffset;
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = req.m_resItem.gameObject;
            ItemDrop.DropItem(item, req.m_amount, position, Quaternion.identity);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    /// <summary>The pieces the player can build now, filled by the game from m_pieces.</summary>
    [NonSerialized] public List<Piece> m_availablePieces = new List<Piece>();
    /// <summary>Index of the selected piece in m_availablePieces.</summary>
    [NonSerialized] public int m_selectedPiece;

    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null) m_availablePieces.Add(piece);
        }
    }

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;

    public void SetSelected(Piece piece) => m_selectedPiece = m_availablePieces.IndexOf(piece);
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    /// <summary>Whether pieces may be built resting on this one.</summary>
    public bool m_supports = true;
    public float m_support = 100f;
    public bool m_staticPosition;
    public bool m_ashDamageImmune;
    public bool m_ashDamageResist;
    public float m_ashMaterialValue;
    public float m_ashDamageTime;
    public bool m_ashroof;
    public bool m_autoCreateFragments = true;
    public Heightmap.Biome m_biome;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public float m_hitNoise;
    public float m_destroyNoise;
    public int m_minToolTier;
    public bool m_burnable = true;
    public HitData.DamageModifiers m_damages;
    /// <summary>The frame the piece was last highlighted on, -1 for never.</summary>
    [NonSerialized] public int m_highlightFrame = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight() => m_highlightFrame = Time.frameCount;
}
