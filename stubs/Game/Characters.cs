// Stand-in for the game's characters (global namespace): messages, the humanoid's inventory and
// equipment, and the local Player's building as the game does it: the wheel turns the game's
// placement rotation, the ghost follows what the placement ray hits (state the host sets), and
// the place input places the selected piece and pays its cost.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid }

    /// <summary>What the placement ray hits; null when it hits nothing. The host sets it.</summary>
    public sealed class RayHit
    {
        public Vector3 point;
        public Vector3 normal = Vector3.up;
        public Piece piece;
    }

    public static Player m_localPlayer;

    public float m_scrollAmountThreshold = 0.1f;
    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] public bool m_noPlacementCost;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public GameObject m_placementMarkerInstance;
    [NonSerialized] public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] public int m_placeRotation;
    [NonSerialized] public float m_scrollCurrAmount;
    [NonSerialized] public RayHit m_rayHit;

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item.m_shared.m_buildPieces;
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable();
    }

    public bool InPlaceMode() => m_buildPieces != null;

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    private void Update()
    {
        if (this != m_localPlayer) return;
        UpdatePlacementGhost(false);
        UpdatePlacement(true, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput || Hud.IsPieceSelectionVisible()) return;
        m_scrollCurrAmount += ZInput.GetMouseScrollWheel();
        if (m_scrollCurrAmount > m_scrollAmountThreshold)
        {
            m_scrollCurrAmount = 0f;
            m_placeRotation++;
        }
        else if (m_scrollCurrAmount < -m_scrollAmountThreshold)
        {
            m_scrollCurrAmount = 0f;
            m_placeRotation--;
        }
        Piece selected = GetSelectedPiece();
        if (ZInput.GetButtonDown("Attack") && selected != null) TryPlacePiece(selected);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = InPlaceMode() ? GetSelectedPiece() : null;
        if (selected == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            if (m_placementMarkerInstance != null) m_placementMarkerInstance.SetActive(false);
            return;
        }
        if (m_placementGhost == null || Utils.GetPrefabName(m_placementGhost) != selected.gameObject.name)
            SetupPlacementGhost(selected);
        if (m_placementMarkerInstance == null) m_placementMarkerInstance = new GameObject("PlaceMarker");
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider water, selected.m_waterPiece))
        {
            m_placementStatus = PlacementStatus.Invalid;
            m_placementGhost.SetActive(false);
            m_placementMarkerInstance.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementMarkerInstance.SetActive(true);
        m_placementMarkerInstance.transform.position = point;
        m_placementMarkerInstance.transform.rotation = Quaternion.LookRotation(normal);
        WearNTear under = piece != null ? piece.GetComponent<WearNTear>() : null;
        // Only the support flag of the piece under the point and private-area access decide
        // validity here; the game also checks space, build zones, biome, station extensions and
        // more, each with its own PlacementStatus value.
        m_placementStatus = (under != null && !under.m_supports) || !PrivateArea.CheckAccess(point, 0f, flashGuardStone)
            ? PlacementStatus.Invalid : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetupPlacementGhost(Piece selected)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(selected.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = selected.gameObject.name;
        ItemDrop item = m_placementGhost.GetComponent<ItemDrop>();
        if (item != null) item.MakePiece();
    }

    /// <summary>Tints the ghost; nothing is drawn here.</summary>
    public void SetPlacementGhostValid(bool valid) { }

    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = m_rayHit != null ? m_rayHit.point : Vector3.zero;
        normal = m_rayHit != null ? m_rayHit.normal : Vector3.up;
        piece = m_rayHit?.piece;
        heightmap = null;
        waterSurface = null;
        return m_rayHit != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        Transform ghost = m_placementGhost.transform;
        GameObject placed = Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        ItemDrop item = placed.GetComponent<ItemDrop>();
        if (item != null) item.MakePiece(true);
        piece.m_placeEffect.Create(ghost.position, ghost.rotation);
        // Nothing checks beforehand that the player holds the cost: RemoveItem takes whatever is
        // there, while the game refuses the placement with a missing-requirement message.
        if (!m_noPlacementCost && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem != null) GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        return true;
    }
}
