/*
 * Dresses displayed worn-armor items with a copy of an armor stand's equipment character, so they
 * show as worn instead of folded. A Harmony postfix on ItemDrop.MakePiece keeps only display
 * prefabs of worn types on non-dedicated clients, then Build clones the stand's VisEquipment under
 * an inactive holder. Build picks a pose from the display's ZDO (placed) or the current preview
 * pose, hides the display's own mesh renderers and equips the item. An ArmorRigSettle component on
 * the holder lets the rig animate, then freezes it, stores the measured bounds in ArmorRigBounds
 * and gives placed displays a box collider. SaveLook writes the pose that Build later reads, and
 * Rebuild replaces a rig that already exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BraviNia
{
  /// <summary>
  /// Gives a displayed armor piece a dressed armor stand character, so the piece is shown
  /// as it is worn instead of as its folded item model.
  /// </summary>
  [HarmonyPatch]
  public static class ArmorRig
  {
    /// <summary>The armor stand whose VisEquipment is copied for the rig.</summary>
    private const string StandPrefab = "ArmorStand";
    /// <summary>Used only if the primary stand is missing; its body is hidden.</summary>
    private const string FallbackStandPrefab = "ArmorStand_Male";
    /// <summary>
    /// Child name used to find the rig: the postfix skips displays that already have a child with
    /// this name, and Rebuild looks it up to replace it.
    /// </summary>
    public const string RigName = "WeaponCrateArmorRig";

    /// <summary>
    /// Reflection handle to a private list on VisEquipment; it may be null, which
    /// ClearClothColliders tolerates.
    /// </summary>
    private static readonly FieldInfo ClothColliders =
        AccessTools.Field(typeof(VisEquipment), "m_clothColliders");

    /// <summary>
    /// One flag shared by both warnings in Build, so only the first of either message is ever
    /// logged.
    /// </summary>
    private static bool s_missingLogged;

    private static void ClearClothColliders(VisEquipment vis)
    {
      // Empties the copied stand's cloth collider list, doing nothing when the field, vis or list
      // value is missing.
      IList list = ClothColliders != null && vis != null
          ? ClothColliders.GetValue(vis) as IList
          : null;
      if (list != null)
        list.Clear();
    }

    /// <summary>
    /// Scratch mesh and vertex list reused by every exact measure, so no mesh is allocated per
    /// renderer.
    /// </summary>
    private static Mesh s_baked;
    private static readonly List<Vector3> s_verts = new List<Vector3>();

    // ------------------------------------------------------------------ pose

    /// <summary>ZDO key holding the saved Animator pose value of a placed display.</summary>
    public static readonly int PoseKey = "BraviNia_standPose".GetStableHashCode();

    /// <summary>Pose names and their Animator pose values.</summary>
    public static readonly string[] Poses =
        {"Stand", "A-Pose", "T-Pose", "Upright", "Wave",
         "Hold the mast", "Kickstep", "Thumbs up", "Roar", "Warrior idle"};
    /// <summary>
    /// Parallel to Poses: index i shows the name Poses[i] and stores the value PoseValues[i], e.g.
    /// index 5 "Hold the mast" stores 10. The ZDO keeps the value and the UI uses the index.
    /// </summary>
    public static readonly int[] PoseValues = {0, 1, 2, 3, 4, 10, 11, 12, 13, 14};

    public static int PoseIndexOf(int value)
    {
      // Unknown stored values fall back to index 0 (Stand), e.g. value 7 gives 0 and value 13
      // gives 8.
      int i = Array.IndexOf(PoseValues, value);
      return i < 0 ? 0 : i;
    }

    public static string PoseName(int pose)
    {
      // The index is clamped, so -1 shows "Stand" and 99 shows "Warrior idle".
      return Label("tag_weaponcrate_pose_bal", "Pose")
          + ": "
          + Poses[Mathf.Clamp(pose, 0, Poses.Length - 1)];
    }

    private static string Label(string key, string fallback)
    {
      string text = Localization.instance.Localize("$" + key);
      // An empty result, or one still containing the key (an untranslated token), means no
      // translation, so the fallback is used.
      return string.IsNullOrEmpty(text) || text.Contains(key) ? fallback : text;
    }

    public static void SaveLook(ZDO zdo)
    {
      // Stores the value, not the index: CurrentPose 6 saves 11, and out-of-range indexes are
      // clamped to the first or last pose.
      zdo.Set(PoseKey, PoseValues[Mathf.Clamp(WeaponCrateRotatePatch.CurrentPose, 0,
          PoseValues.Length - 1)]);
    }

    /// <summary>Rebuilds the look of a display that already has one, eg a place ghost
    /// after a pose change, so the armor character follows the pose.</summary>
    public static void Rebuild(ItemDrop display)
    {
      Transform old = display.transform.Find(RigName);
      if (old != null)
      {
        // Destroy only takes effect at frame end, so renaming and deactivating first keeps the old
        // rig hidden and stops Find from returning it.
        old.name = RigName + " (old)";
        old.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(old.gameObject);
      }
      Build(display);
    }

    /// <summary>The worn-equipment types that get the armor stand look.</summary>
    public static bool IsWornType(ItemDrop.ItemData.ItemType type)
    {
      // Weapons and any other type keep the folded item model.
      return type == ItemDrop.ItemData.ItemType.Chest ||
             type == ItemDrop.ItemData.ItemType.Legs ||
             type == ItemDrop.ItemData.ItemType.Helmet ||
             type == ItemDrop.ItemData.ItemType.Shoulder ||
             type == ItemDrop.ItemData.ItemType.Utility;
    }

    private static VisSlot SlotFor(ItemDrop.ItemData.ItemType type)
    {
      if (type == ItemDrop.ItemData.ItemType.Chest) return VisSlot.Chest;
      if (type == ItemDrop.ItemData.ItemType.Legs) return VisSlot.Legs;
      if (type == ItemDrop.ItemData.ItemType.Helmet) return VisSlot.Helmet;
      if (type == ItemDrop.ItemData.ItemType.Shoulder) return VisSlot.Shoulder;
      // Utility is also the answer for any non-worn type, though callers only pass worn ones.
      return VisSlot.Utility;
    }

    /// <summary>Postfix so the rig is built once MakePiece has set the display up.
    /// Idempotent, since it bails when the rig exists.</summary>
    [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void MakePiece_Postfix(ItemDrop __instance)
    {
      try
      {
        // Only display prefabs with complete item data of a worn type get a rig.
        if (!DisplayItems.IsDisplayPrefab(__instance) || __instance.m_itemData == null ||
            __instance.m_itemData.m_shared == null ||
            !IsWornType(__instance.m_itemData.m_shared.m_itemType))
          return;
        // A dedicated server renders nothing, so no rig is built there.
        if (ZNet.instance != null && ZNet.instance.IsDedicated())
          return;
        // Makes the postfix idempotent when MakePiece runs again on the same display.
        if (__instance.transform.Find(RigName) != null)
          return;
        Build(__instance);
      }
      catch (Exception e)
      {
        // Any exception is caught and logged so MakePiece still completes.
        Debug.LogWarning(Launch.projectName + " Armor display look failed, showing the folded model: " + e);
      }
    }

    // ------------------------------------------------------------------ rig

    /// <summary>The runtime animator controller of the Player prefab.</summary>
    public static RuntimeAnimatorController PlayerController()
    {
      // Returns null when the scene is not ready, the Player prefab is absent or it has no
      // Animator.
      GameObject player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
      Animator animator = player != null ? player.GetComponentInChildren<Animator>(true) : null;
      return animator != null ? animator.runtimeAnimatorController : null;
    }

    private static ArmorStand FindStand(string name)
    {
      GameObject root = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
      ArmorStand stand = root != null ? root.GetComponent<ArmorStand>() : null;
      // A stand only counts if it has a VisEquipment, because Build instantiates that object.
      return stand != null && stand.m_visEquipment != null ? stand : null;
    }

    private static void LogMissingOnce(string message)
    {
      if (!s_missingLogged)
      {
        s_missingLogged = true;
        Debug.LogWarning(Launch.projectName + " " + message);
      }
    }

    /// <summary>Union bounds (space-local) of every enabled renderer under rig. exact
    /// enables BakeMesh for readable skinned meshes. report!=null appends per-piece
    /// extents for the debug log.</summary>
    public static bool MeasureDressed(Transform space, GameObject rig, SkinnedMeshRenderer body,
        bool includeBody, bool exact, out Bounds local, StringBuilder report = null)
    {
      // Measures every enabled, active, non-particle renderer, skipping the body unless
      // includeBody; returns false with an empty Bounds when nothing was measured.
      bool any = false;
      Vector3 min = Vector3.zero, max = Vector3.zero;
      foreach (Renderer r in rig.GetComponentsInChildren<Renderer>())
      {
        if (r == body && !includeBody) continue;
        if (r is ParticleSystemRenderer || !r.enabled) continue;
        if (!r.gameObject.activeInHierarchy) continue;
        AddRenderer(space, r, exact, ref any, ref min, ref max, report);
      }
      // With no other renderer measured, the body is the measure.
      if (!any && body != null && body.enabled && body.gameObject.activeInHierarchy)
        AddRenderer(space, body, exact, ref any, ref min, ref max, report);
      // Example: min (-0.3, 0, -0.2) and max (0.3, 1.8, 0.2) give center (0, 0.9, 0) and size
      // (0.6, 1.8, 0.4).
      local = any ? new Bounds((min + max) * 0.5f, max - min) : new Bounds();
      return any;
    }

    private static void AddRenderer(Transform space, Renderer r, bool exact,
        ref bool any, ref Vector3 min, ref Vector3 max, StringBuilder report)
    {
      // Picks one of three measures: baked vertices for readable skinned meshes when exact, the
      // mesh box for mesh renderers, otherwise the world renderer bounds.
      bool piece = false;
      Vector3 pMin = Vector3.zero, pMax = Vector3.zero;
      string what;
      var skinned = r as SkinnedMeshRenderer;
      var mf = r is MeshRenderer ? r.GetComponent<MeshFilter>() : null;
      if (exact && skinned != null && skinned.sharedMesh != null && skinned.sharedMesh.isReadable)
      {
        if (s_baked == null)
        {
          s_baked = new Mesh();
          s_baked.name = "WeaponCrateMeasure";
        }
        // The baked mesh holds the current animated pose, and toDisplay maps each of its vertices
        // into space coordinates.
        skinned.BakeMesh(s_baked, true);
        s_baked.GetVertices(s_verts);
        Matrix4x4 toDisplay = space.worldToLocalMatrix * skinned.transform.localToWorldMatrix;
        foreach (Vector3 v in s_verts)
          Grow(toDisplay.MultiplyPoint3x4(v), ref piece, ref pMin, ref pMax);
        s_verts.Clear();
        what = "vertices";
        if (report != null && piece)
        {
          // Also reports what the renderer bounds would have given.
          bool bindAny = false;
          Vector3 bMin = Vector3.zero, bMax = Vector3.zero;
          // bindAny only feeds the report text, never the returned bounds.
          Corners(space.worldToLocalMatrix, r.bounds, ref bindAny, ref bMin, ref bMax);
          what += " (bounds would be " + (bMax - bMin).ToString("F2") + ")";
        }
      }
      else if (mf != null && mf.sharedMesh != null)
      {
        // The mesh box is local to the mesh, so both matrices are combined; for rotated parts the
        // eight corners give a box larger than the mesh.
        Corners(space.worldToLocalMatrix * r.transform.localToWorldMatrix,
            mf.sharedMesh.bounds, ref piece, ref pMin, ref pMax);
        what = "mesh box";
      }
      else
      {
        // renderer.bounds is an axis-aligned world box, so after conversion to space it can be
        // looser than the mesh itself.
        Corners(space.worldToLocalMatrix, r.bounds, ref piece, ref pMin, ref pMax);
        what = skinned != null && skinned.sharedMesh != null && !skinned.sharedMesh.isReadable
            ? "bounds (mesh not readable)" : "bounds";
      }
      // The piece box is axis-aligned, so its two extreme corners are enough to grow the union.
      if (!piece) return;
      Grow(pMin, ref any, ref min, ref max);
      Grow(pMax, ref any, ref min, ref max);
      if (report != null)
      {
        report.Append(" | ").Append(r.name).Append(": ")
            .Append((pMax - pMin).ToString("F2")).Append(" by ").Append(what);
      }
    }

    private static void Corners(Matrix4x4 m, Bounds b, ref bool any, ref Vector3 min, ref Vector3 max)
    {
      // The three low bits of i choose the sign per axis: i=0 is (-,-,-), i=5 is (+,-,+), i=7 is
      // (+,+,+), covering all eight corners.
      for (int i = 0; i < 8; i++)
      {
        Vector3 c = b.center + Vector3.Scale(b.extents,
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        Grow(m.MultiplyPoint3x4(c), ref any, ref min, ref max);
      }
    }

    private static void Grow(Vector3 p, ref bool any, ref Vector3 min, ref Vector3 max)
    {
      // The first point seeds both min and max, so the starting zeros never enter the result.
      if (!any)
      {
        min = p;
        max = p;
        any = true;
      }
      else
      {
        min = Vector3.Min(min, p);
        max = Vector3.Max(max, p);
      }
    }

    private static void Build(ItemDrop display)
    {
      ZNetView view = display.m_nview;
      // Only a placed display has a valid network view; a placement ghost does not, so it is built
      // as a preview.
      bool placed = view != null && view.IsValid();
      // Placed displays read the stored value and map it to an index; previews use the current
      // pose index, clamped.
      int pose = placed ? PoseIndexOf(view.GetZDO().GetInt(PoseKey, 0))
          : Mathf.Clamp(WeaponCrateRotatePatch.CurrentPose, 0, Poses.Length - 1);
      bool usedFallback = false;
      ArmorStand stand = FindStand(StandPrefab);
      if (stand == null)
      {
        stand = FindStand(FallbackStandPrefab);
        // usedFallback is only true when the fallback stand was found.
        usedFallback = stand != null;
      }
      if (stand == null)
      {
        LogMissingOnce(StandPrefab + " and " + FallbackStandPrefab
                       + " not found; armor displays keep the folded model.");
        return;
      }

      // The rig starts inactive and is switched on once it is set up.
      var holder = new GameObject(RigName);
      holder.SetActive(false);   // before VisEquipment.Awake
      holder.transform.SetParent(display.transform, false);

      // Clones only the stand's VisEquipment object under the inactive holder, so its components
      // do not wake until the holder is activated later.
      GameObject rig = UnityEngine.Object.Instantiate(stand.m_visEquipment.gameObject, holder.transform, false);
      rig.transform.localPosition = Vector3.zero;
      rig.transform.localRotation = Quaternion.identity;
      rig.transform.localScale = Vector3.one;

      var vis = rig.GetComponent<VisEquipment>();

      // An inactive nview of its own, so VisEquipment doesn't use the display's.
      var nview = new GameObject("nview");
      nview.SetActive(false);
      nview.transform.SetParent(holder.transform, false);
      vis.m_nViewOverride = nview.AddComponent<ZNetView>();

      ClearClothColliders(vis);
      // All copied colliders are removed; a placed display later gets one box collider sized to
      // the dressed rig instead.
      foreach (Collider c in rig.GetComponentsInChildren<Collider>(true))
        UnityEngine.Object.Destroy(c);

      if (usedFallback && vis.m_bodyModel != null)
      {
        // The fallback stand's body is hidden so only the armor shows.
        vis.m_bodyModel.enabled = false;
        LogMissingOnce(StandPrefab + " not found; using " + FallbackStandPrefab
                       + " with its body hidden.");
      }

      Animator animator = rig.GetComponentInChildren<Animator>(true);
      int poseValue = PoseValues[pose];
      // Only "Stand" (value 0) swaps in the Player controller. If the Player prefab is not
      // registered, playerController stays null and the else branch below is taken.
      RuntimeAnimatorController playerController = poseValue == 0 ? PlayerController() : null;

      if (animator != null)
      {
        // AlwaysAnimate lets the pose evaluate while off-screen, which the settle measure depends
        // on; fireEvents false stops animation events from being sent.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.fireEvents = false;

        if (playerController != null)
          animator.runtimeAnimatorController = playerController;
      }

      // The display's own renderers step aside for the look.
      var packRenderers = new List<Renderer>();
      foreach (Renderer r in display.GetComponentsInChildren<Renderer>(true))
      {
        // Only enabled mesh and skinned renderers outside the rig are hidden, so the rig's own
        // renderers stay visible.
        if ((r is MeshRenderer || r is SkinnedMeshRenderer) && !r.transform.IsChildOf(holder.transform)
            && r.enabled)
        {
          r.enabled = false;
          packRenderers.Add(r);
        }
      }

      // Activation wakes the cloned VisEquipment and Animator with the setup above already in
      // place.
      holder.SetActive(true);
      if (animator != null)
      {
        // Stand with the Player controller only sets ground flags; otherwise the stand
        // controller's Pose integer is the value minus one, e.g. Wave (4) becomes 3 and Warrior
        // idle (14) becomes 13, and value 0 without that controller uses the stand's start pose.
        if (poseValue == 0 && playerController != null)
        {
          animator.SetBool("wakeup", false);
          animator.SetBool("onGround", true);
        }
        else
        {
          animator.SetInteger("Pose", poseValue > 0 ? poseValue - 1 : stand.m_startPose);
        }
      }

      ItemDrop.ItemData data = display.m_itemData;
      // Without a drop prefab, the item is looked up by the display's prefab name.
      GameObject prefab = data.m_dropPrefab != null ? data.m_dropPrefab
          : ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(display.gameObject));
      // Equips the item in its slot by the hash of the prefab name, with its variant and quality.
      vis.SetItem(SlotFor(data.m_shared.m_itemType), prefab.name.GetStableHashCode(),
          data.m_variant, data.m_quality);

      // The settle component lives on the holder, so destroying the rig also removes it.
      var settle = holder.AddComponent<ArmorRigSettle>();
      settle.Setup(display, rig, vis, animator, placed);

      Launch.Log("Armor display look for " + prefab.name
                + (placed ? " (placed)" : " (preview)") + ", pose " + Poses[pose]);
    }
  }

  /// <summary>The measured dressed bounds, local to the display.</summary>
  public sealed class ArmorRigBounds : MonoBehaviour
  {
    public Bounds Local;
  }

  /// <summary>
  /// Lets the rig animate for a short while after it is built, then freezes it,
  /// measures the dressed bounds and, for placed displays, adds a collider.
  /// </summary>
  public sealed class ArmorRigSettle : MonoBehaviour
  {
    /// <summary>
    /// The measure runs after at least one second once two quiet frames pass, or at three seconds
    /// regardless.
    /// </summary>
    private const float SettleSeconds = 1f;
    private const float Timeout = 3f;

    /// <summary>Frame on which a renderer last turned updateWhenOffscreen on. The measure
    /// waits for two quiet frames after it.</summary>
    private int m_lastNewFrame;
    /// <summary>
    /// Only renderers this component switched on are switched back off after the measure.
    /// </summary>
    private readonly List<SkinnedMeshRenderer> m_turnedOn =
        new List<SkinnedMeshRenderer>();
    /// <summary>
    /// Static scratch list reused every frame by all settling rigs.
    /// </summary>
    private static readonly List<SkinnedMeshRenderer> s_skinned =
        new List<SkinnedMeshRenderer>();
    private ItemDrop m_display;
    private GameObject m_rig;
    private VisEquipment m_vis;
    private Animator m_animator;
    private bool m_placed;
    private float m_start;

    public void Setup(ItemDrop display, GameObject rig, VisEquipment vis, Animator animator,
        bool placed)
    {
      m_display = display;
      m_rig = rig;
      m_vis = vis;
      m_animator = animator;
      m_placed = placed;
      m_start = Time.time;
      // Counts quiet frames from setup, so the first two frames are never quiet.
      m_lastNewFrame = Time.frameCount;
    }

    private void LateUpdate()
    {
      // If the rig or display is destroyed first, the component removes itself without measuring.
      if (m_rig == null || m_display == null)
      {
        Destroy(this);
        return;
      }
      // Skinned renderers keep updating off-screen while the rig settles.
      s_skinned.Clear();
      // Skinned renderers can appear while equipment attaches; each new one is switched on and
      // restarts the quiet count.
      m_rig.GetComponentsInChildren<SkinnedMeshRenderer>(s_skinned);
      foreach (SkinnedMeshRenderer skinned in s_skinned)
      {
        if (!skinned.updateWhenOffscreen)
        {
          skinned.updateWhenOffscreen = true;
          m_turnedOn.Add(skinned);
          m_lastNewFrame = Time.frameCount;
        }
      }
      s_skinned.Clear();
      float elapsed = Time.time - m_start;
      // Example: built at t=0; a renderer switched on at frame 130, t=0.9; at frame 131, t=1.0 it
      // is not yet quiet; at frame 132 it is quiet and the measure runs.
      bool quiet = Time.frameCount - m_lastNewFrame >= 2;
      if (elapsed < Timeout && (elapsed < SettleSeconds || !quiet))
        return;

      try
      {
        // Freezing first keeps the bones from moving between the measure and the collider.
        Freeze();
        ArmorRigBounds measured = null;
        System.Text.StringBuilder pieces = Launch.DebugLog ? new System.Text.StringBuilder() : null;
        Bounds local;
        // The body is left out and exact vertices are used where the mesh is readable.
        if (ArmorRig.MeasureDressed(m_display.transform, m_rig,
                m_vis != null ? m_vis.m_bodyModel : null, false, true, out local, pieces))
        {
          measured = gameObject.AddComponent<ArmorRigBounds>();
          measured.Local = local;
          Launch.Log("Armor display size for " + m_display.name
                    + (m_placed ? " (placed)" : " (preview)")
                    + ": size " + local.size.ToString("F2")
                    + " center " + local.center.ToString("F2")
                    + (pieces != null ? pieces.ToString() : ""));
        }
        foreach (SkinnedMeshRenderer skinned in m_turnedOn)
          if (skinned != null)
            skinned.updateWhenOffscreen = false;
        m_turnedOn.Clear();
        // Only a placed display with a successful measure gets a collider; previews never do.
        if (m_placed && measured != null)
          AddCollider(measured.Local);
      }
      catch (Exception e)
      {
        Debug.LogWarning(Launch.projectName + " Armor display settle failed: " + e);
      }
      // One-shot: the component removes itself after the measure, even if it failed.
      Destroy(this);
    }

    private void Freeze()
    {
      if (m_animator != null)
      {
        // Snapshot the evaluated pose and restore it after disabling the Animator.
        Transform[] bones = m_animator.GetComponentsInChildren<Transform>(true);
        Vector3[] p = new Vector3[bones.Length];
        Quaternion[] q = new Quaternion[bones.Length];
        Vector3[] s = new Vector3[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
          p[i] = bones[i].localPosition;
          q[i] = bones[i].localRotation;
          s[i] = bones[i].localScale;
        }
        m_animator.enabled = false;
        for (int i = 0; i < bones.Length; i++)
        {
          bones[i].localPosition = p[i];
          bones[i].localRotation = q[i];
          bones[i].localScale = s[i];
        }
      }
      // A disabled VisEquipment no longer gets Update calls, so the equipped items stay as they
      // are.
      if (m_vis != null)
        m_vis.enabled = false;
      // Cloth simulation stops so cloth parts keep their settled shape.
      foreach (Cloth cloth in m_rig.GetComponentsInChildren<Cloth>(true))
        cloth.enabled = false;
    }

    /// <summary>Box collider on the "piece" layer around the dressed rig of a placed display.</summary>
    private void AddCollider(Bounds local)
    {
      GameObject proxy = new GameObject("WeaponCrateArmorCollider");
      // The proxy is a child of the display, so the local bounds apply directly as collider center
      // and size.
      proxy.layer = LayerMask.NameToLayer("piece");
      proxy.transform.SetParent(m_display.transform, false);
      var col = proxy.AddComponent<BoxCollider>();
      col.center = local.center;
      // Each axis is at least 0.05, e.g. a measured size of (0.6, 1.8, 0) becomes (0.6, 1.8,
      // 0.05).
      col.size = Vector3.Max(local.size, new Vector3(0.05f, 0.05f, 0.05f));
      Launch.Log("Armor display collider for " + m_display.name + ": size "
                + col.size.ToString("F2") + " center " + col.center.ToString("F2"));
    }
  }
}
