/*
 * Shows or hides meshes inside a VRM avatar so they follow the helmet, chest and legs items a
 * player wears. Install finds private members of the avatar assembly and of VisEquipment and
 * Humanoid by reflection, then patches avatar creation with a prefix and equipment visual updates
 * with a postfix. The prefix scans the new avatar clone for garment nodes, underwear nodes and
 * mask blend shapes, and attaches a WardrobeView holding them. The postfix keeps per-VisEquipment
 * state, refinds that view every RetryFrames frames and decides which garment each slot shows. The
 * view applies that choice every LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LocalValheimFixes;

internal static class Wardrobe
{
    /// <summary>
    /// One toggleable mesh node. Item and Level come from a name of the form
    /// Garment_&lt;item&gt;_Q&lt;level&gt;, and stay null and 0 for underwear. Masks lists blend
    /// shapes, as renderer and index pairs, that are driven together with this garment.
    /// </summary>
    internal sealed class Garment
    {
        internal GameObject Node;
        internal Renderer Renderer;
        internal string Item;
        internal int Level;
        internal readonly List<KeyValuePair<SkinnedMeshRenderer, int>> Masks = new List<KeyValuePair<SkinnedMeshRenderer, int>>();
    }
    private const string Prefix = "Garment_";
    private const string MaskPrefix = "Mask_";
    private const string UnderwearPrefix = "Underwear_";
    private static ManualLogSource Log;
    private static ConfigEntry<bool> GiveTestGarments;
    /// <summary>
    /// ZDO keys through which the ZDO owner publishes each slot's item quality, so non-owners read
    /// the same quality.
    /// </summary>
    private static readonly int HelmetQualityKey = "NordicHelmetQuality".GetStableHashCode();
    private static readonly int ChestQualityKey = "NordicChestQuality".GetStableHashCode();
    private static readonly int LegQualityKey = "NordicLegQuality".GetStableHashCode();
    /// <summary>
    /// Player custom data key holding a semicolon-separated list of "item:level" entries that were
    /// already handled.
    /// </summary>
    private const string GivenKey = "NordicTestGarmentsGivenItems";
    /// <summary>
    /// Frame interval between avatar lookups in AfterEquipment, and the delay after BeforeCreate
    /// before the first lookup.
    /// </summary>
    private const int RetryFrames = 30;

    /// <summary>
    /// Cache per VisEquipment. NoPlayer marks equipment without a Player so it is skipped from then
    /// on. The hash and quality fields hold the last applied selection. Applied is cleared whenever
    /// View changes, which forces the next update to pick again.
    /// </summary>
    private sealed class State
    {
        internal Player Player;
        internal bool NoPlayer;
        internal WardrobeView View;
        internal int NextLookup;
        internal int Helmet;
        internal int Chest;
        internal int Leg;
        internal int HelmetQuality;
        internal int ChestQuality;
        internal int LegQuality;
        internal bool Applied;
    }

    /// <summary>
    /// Weak keys let each State be collected together with its VisEquipment.
    /// </summary>
    private static readonly ConditionalWeakTable<VisEquipment, State> States =
        new ConditionalWeakTable<VisEquipment, State>();
    private static MethodInfo FindInstance;
    private static MethodInfo GetGameObject;
    private static FieldInfo Clone;
    private static FieldInfo Owner;
    private static AccessTools.FieldRef<VisEquipment, int> HelmetHash;
    private static AccessTools.FieldRef<VisEquipment, int> ChestHash;
    private static AccessTools.FieldRef<VisEquipment, int> LegHash;
    private static AccessTools.FieldRef<VisEquipment, ZNetView> NView;
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem;
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem;
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem;
    /// <summary>
    /// Failed stops the postfix for the rest of the session after any exception. WarnedFull limits
    /// repeated full-inventory warnings.
    /// </summary>
    private static bool Failed, WarnedFull;

    internal static void Install(Assembly enhancedAssembly, ConfigFile config, ManualLogSource log)
    {
        Log = log;
        GiveTestGarments = config.Bind("Wardrobe", "GiveTestGarments", false,
            "Test only: put one item for every garment level found in the avatar into the inventory, once per level and character, as free slots allow.");

        Type controller = enhancedAssembly.GetType("EnhancedValheimVRM.VrmController", false);
        Type vrmInstance = enhancedAssembly.GetType("EnhancedValheimVRM.VrmInstance", false);
        FindInstance = controller == null ? null : AccessTools.DeclaredMethod(
            controller, "FindInstance", new[] { typeof(Player) });
        GetGameObject = vrmInstance == null ? null : AccessTools.DeclaredMethod(vrmInstance, "GetGameObject", Type.EmptyTypes);
        MethodInfo create = vrmInstance == null ? null : AccessTools.DeclaredMethod(
            vrmInstance, "CreateVrmGo", Type.EmptyTypes);
        Clone = vrmInstance == null ? null : AccessTools.DeclaredField(vrmInstance, "_vrmGo");
        Owner = vrmInstance == null ? null : AccessTools.DeclaredField(vrmInstance, "_player");
        MethodInfo equipment = AccessTools.DeclaredMethod(
            typeof(VisEquipment), "UpdateEquipmentVisuals", Type.EmptyTypes);
        FieldInfo helmetHash = AccessTools.DeclaredField(typeof(VisEquipment), "m_currentHelmetItemHash");
        FieldInfo chestHash = AccessTools.DeclaredField(typeof(VisEquipment), "m_currentChestItemHash");
        FieldInfo legHash = AccessTools.DeclaredField(typeof(VisEquipment), "m_currentLegItemHash");
        FieldInfo zNetView = AccessTools.DeclaredField(typeof(VisEquipment), "m_nview");
        FieldInfo helmetItem = AccessTools.DeclaredField(typeof(Humanoid), "m_helmetItem");
        FieldInfo chestItem = AccessTools.DeclaredField(typeof(Humanoid), "m_chestItem");
        FieldInfo legItem = AccessTools.DeclaredField(typeof(Humanoid), "m_legItem");
        // Checks static-ness and return and field types, not only presence. Any mismatch throws
        // before anything is patched.
        if (FindInstance == null || !FindInstance.IsStatic || FindInstance.ReturnType != vrmInstance
            || GetGameObject == null || GetGameObject.IsStatic
            || GetGameObject.ReturnType != typeof(GameObject) || Owner?.FieldType != typeof(Player)
            || create == null || create.IsStatic || Clone?.FieldType != typeof(GameObject)
            || equipment == null || helmetHash?.FieldType != typeof(int) || chestHash?.FieldType != typeof(int)
            || legHash?.FieldType != typeof(int) || zNetView?.FieldType != typeof(ZNetView)
            || helmetItem?.FieldType != typeof(ItemDrop.ItemData) || chestItem?.FieldType != typeof(ItemDrop.ItemData)
            || legItem?.FieldType != typeof(ItemDrop.ItemData))
        {
            throw new MissingMethodException("Expected avatar or equipment hooks were not found.");
        }
        HelmetHash = AccessTools.FieldRefAccess<VisEquipment, int>(helmetHash);
        ChestHash = AccessTools.FieldRefAccess<VisEquipment, int>(chestHash);
        LegHash = AccessTools.FieldRefAccess<VisEquipment, int>(legHash);
        NView = AccessTools.FieldRefAccess<VisEquipment, ZNetView>(zNetView);
        HelmetItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(helmetItem);
        ChestItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(chestItem);
        LegItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(legItem);
        Harmony harmony = new Harmony("local.valheim.vrm1springclonefix.wardrobe");
        try
        {
            // Patches avatar creation with a prefix so garment nodes are collected before
            // CreateVrmGo runs.
            harmony.Patch(create, prefix: new HarmonyMethod(typeof(Wardrobe), nameof(BeforeCreate)));
            harmony.Patch(equipment, postfix: new HarmonyMethod(typeof(Wardrobe), nameof(AfterEquipment)));
        }
        catch
        {
            // If the second patch fails, the first is removed before rethrowing, so the hooks are
            // never left half installed.
            harmony.UnpatchAll(harmony.Id);
            throw;
        }
        log.LogInfo("Avatar wardrobe enabled: Garment_<item>_Q<level> meshes follow worn helmet, chest and legs items; "
            + "Underwear_* meshes hide under a legs garment."
            + (GiveTestGarments.Value ? " Test garments will be given once per level and character." : ""));
    }

    /// <summary>
    /// Runs before CreateVrmGo and works on the clone already stored in _vrmGo. Returns early when
    /// there is no clone, when the clone already has a view, or when it has no garments and no
    /// underwear.
    /// </summary>
    private static void BeforeCreate(object __instance)
    {
        try
        {
            GameObject clone = Clone.GetValue(__instance) as GameObject;
            if (clone == null || clone.GetComponent<WardrobeView>() != null)
                return;
            List<Garment> plain = Collect(clone, out List<Garment> under);
            if (plain.Count == 0 && under.Count == 0)
                return;
            var view = clone.AddComponent<WardrobeView>();
            view.Garments = plain;
            view.Underwear = under;
            Player player = Owner.GetValue(__instance) as Player;
            VisEquipment equipment = player == null ? null : player.GetComponent<VisEquipment>();
            if (equipment != null)
            {
                // Links the view to the owner's equipment state at once and clears Applied so the
                // next postfix picks again. It also pushes the next root lookup RetryFrames frames
                // out.
                State state = States.GetValue(equipment, _ => new State());
                state.View = view;
                state.Applied = false;
                state.NextLookup = Time.frameCount + RetryFrames;
            }
            Log.LogInfo("Avatar garments" + (player == null ? "" : $" on {player.GetPlayerName()}") + ": " +
                string.Join(", ", plain.Concat(under).Select(g => g.Node.name +
                    (g.Masks.Count > 0 ? $" (skin masks: {g.Masks.Count})" : ""))));
        }
        catch (Exception ex) { Log.LogError("Wardrobe could not prepare a new avatar: " + ex); }
    }

    private static void AfterEquipment(VisEquipment __instance)
    {
        // Only VisEquipment belonging to players is handled.
        if (Failed || !__instance.m_isPlayer)
            return;
        try
        {
            State state = States.GetValue(__instance, _ => new State());
            if (state.NoPlayer)
                return;
            if (state.Player == null)
            {
                state.Player = __instance.GetComponent<Player>();
                if (state.Player == null)
                {
                    state.NoPlayer = true;
                    return;
                }
            }
            // Root lookups are throttled to one per RetryFrames frames. A different view from the
            // one cached, including null once the avatar is gone, clears Applied.
            if (Time.frameCount >= state.NextLookup)
            {
                state.NextLookup = Time.frameCount + RetryFrames;
                GameObject root = AvatarRoot(state.Player);
                WardrobeView view = root == null ? null : root.GetComponent<WardrobeView>();
                if (view != state.View)
                {
                    state.View = view;
                    state.Applied = false;
                }
                if (view != null)
                    GiveOnce(state.Player, view.Garments);
            }
            // A frozen view, or one without garments, gets no further selection changes. Underwear
            // is still toggled by the view itself.
            if (state.View == null || state.View.Frozen || state.View.Garments.Count == 0)
                return;
            // zdo is null when there is no network view or no ZDO. Quality then reads the local
            // item only.
            ZDO zdo = NView.Invoke(__instance)?.GetZDO();
            int helmetHash = HelmetHash.Invoke(__instance);
            int chestHash = ChestHash.Invoke(__instance);
            int legHash = LegHash.Invoke(__instance);
            int helmetQuality = Quality(state.Player, zdo, HelmetItem, HelmetQualityKey);
            int chestQuality = Quality(state.Player, zdo, ChestItem, ChestQualityKey);
            int legQuality = Quality(state.Player, zdo, LegItem, LegQualityKey);
            // Nothing changed since the last applied selection, so the pick is skipped.
            if (state.Applied && helmetHash == state.Helmet && chestHash == state.Chest
                && legHash == state.Leg && helmetQuality == state.HelmetQuality
                && chestQuality == state.ChestQuality && legQuality == state.LegQuality)
            {
                return;
            }
            // On death the view keeps its last selection. Only a new avatar view, found by a later
            // lookup, replaces it.
            if (state.Player.IsDead())
            {
                state.View.Frozen = true;
                return;
            }
            state.Helmet = helmetHash;
            state.Chest = chestHash;
            state.Leg = legHash;
            state.HelmetQuality = helmetQuality;
            state.ChestQuality = chestQuality;
            state.LegQuality = legQuality;
            // An empty slot has hash 0, so ItemName and Pick return null and the view shows no
            // garment for that slot.
            state.View.Helmet = Pick(state.View.Garments, ItemName(helmetHash), helmetQuality);
            state.View.Chest = Pick(state.View.Garments, ItemName(chestHash), chestQuality);
            state.View.Leg = Pick(state.View.Garments, ItemName(legHash), legQuality);
            state.Applied = true;
        }
        catch (Exception ex)
        {
            // One error disables the postfix for all players.
            Failed = true;
            Log.LogError("Wardrobe disabled after an error: " + ex);
        }
    }

    /// <summary>
    /// Calls the static FindInstance with the player, then GetGameObject on the result. Returns
    /// null when the player has no avatar.
    /// </summary>
    private static GameObject AvatarRoot(Player player)
    {
        object avatar = FindInstance.Invoke(null, new object[] { player });
        return avatar == null ? null : GetGameObject.Invoke(avatar, null) as GameObject;
    }

    /// <summary>
    /// When there is no ZDO or this client owns it, reads the quality of the equipped item, or 0
    /// for an empty slot. It writes that value to the ZDO only when it differs. A non-owner returns
    /// what the owner published, defaulting to 0.
    /// </summary>
    private static int Quality(Player player, ZDO zdo,
        AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> itemField, int key)
    {
        if (zdo == null || zdo.IsOwner())
        {
            int value = itemField.Invoke(player)?.m_quality ?? 0;
            if (zdo != null && zdo.GetInt(key, 0) != value)
                zdo.Set(key, value);
            return value;
        }
        return zdo.GetInt(key, 0);
    }

    private static string ItemName(int hash)
    {
        if (hash == 0 || ObjectDB.instance == null)
            return null;
        GameObject item = ObjectDB.instance.GetItemPrefab(hash);
        return item == null ? null : item.name;
    }

    /// <summary>
    /// Returns the highest level at or below the quality, with quality treated as at least 1. If
    /// every level is higher, it returns the lowest. With levels 2 and 4: quality 3 gives 2,
    /// quality 5 gives 4, and quality 0 or 1 finds none at or below 1, so it falls back to 2. An
    /// item with no garments gives null.
    /// </summary>
    private static Garment Pick(List<Garment> garments, string item, int quality)
    {
        if (item == null)
            return null;
        List<Garment> same = garments.Where(g => g.Item == item).OrderBy(g => g.Level).ToList();
        return same.LastOrDefault(g => g.Level <= Math.Max(1, quality))
            ?? same.FirstOrDefault();
    }

    private static List<Garment> Collect(GameObject root, out List<Garment> underwear)
    {
        var result = new List<Garment>();
        underwear = new List<Garment>();
        // Includes inactive nodes, so garments that start hidden are still found.
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            string name = transform.name;
            // Underwear nodes only need a renderer. No item or level is parsed for them.
            if (name.StartsWith(UnderwearPrefix, StringComparison.Ordinal))
            {
                Renderer r = transform.GetComponent<Renderer>();
                if (r != null)
                    underwear.Add(new Garment { Node = transform.gameObject, Renderer = r });
                continue;
            }
            // The last "_Q" marks the level, and it must come after the prefix so the item name is
            // never empty. For example, "Garment_Cape_Q2" gives item "Cape" and level 2.
            int marker = name.LastIndexOf("_Q", StringComparison.Ordinal);
            if (!name.StartsWith(Prefix, StringComparison.Ordinal) || marker <= Prefix.Length)
                continue;
            int end = marker + 2, level;
            // Only the digits right after "_Q" form the level, so "Garment_Cape_Q2_lod" still
            // gives level 2. No digits, or a number too large for int, skips the node.
            while (end < name.Length && char.IsDigit(name[end]))
                end++;
            if (end == marker + 2 || !int.TryParse(
                name.Substring(marker + 2, end - marker - 2), out level))
            {
                continue;
            }
            Renderer renderer = transform.GetComponent<Renderer>();
            if (renderer == null)
                continue;
            result.Add(new Garment
            {
                Node = transform.gameObject, Renderer = renderer,
                Item = name.Substring(Prefix.Length, marker - Prefix.Length), Level = level
            });
        }
        // Without any garment or underwear, the blend shape scan is skipped.
        if (result.Count == 0 && underwear.Count == 0)
            return result;
        foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = renderer.sharedMesh;
            if (mesh == null)
                continue;
            for (int i = 0; i < mesh.blendShapeCount; i++)
            {
                string name = mesh.GetBlendShapeName(i);
                // A blend shape named Mask_<node name> attaches to the garment whose node name
                // matches exactly. Garments are searched before underwear, and the first match
                // wins. Shapes with no match are ignored.
                if (!name.StartsWith(MaskPrefix, StringComparison.Ordinal))
                    continue;
                string target = name.Substring(MaskPrefix.Length);
                Garment owner = result.Find(g => g.Node.name == target) ??
                    underwear.Find(g => g.Node.name == target);
                owner?.Masks.Add(new KeyValuePair<SkinnedMeshRenderer, int>(renderer, i));
            }
        }
        // Underwear is returned through the out parameter.
        return result;
    }

    private static void GiveOnce(Player player, List<Garment> garments)
    {
        // Only runs for the local player, and only when the test option is on.
        if (!GiveTestGarments.Value || garments.Count == 0 || player != Player.m_localPlayer)
            return;
        Inventory inventory = player.GetInventory();
        if (inventory == null || ObjectDB.instance == null)
            return;
        player.m_customData.TryGetValue(GivenKey, out string saved);
        var given = new HashSet<string>((saved ?? "").Split(new[] { ';' },
            StringSplitOptions.RemoveEmptyEntries));
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        var added = new List<string>();
        var failed = new List<string>();
        int waiting = 0;
        foreach (Garment garment in garments.OrderBy(g => g.Item).ThenBy(g => g.Level))
        {
            string key = garment.Item + ":" + garment.Level;
            if (given.Contains(key))
                continue;
            // A matching item and level already in the inventory counts as given, and no copy is
            // added.
            if (items.Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == garment.Item
                && i.m_quality == garment.Level))
            {
                given.Add(key);
                continue;
            }
            // With no free slot the entry is not marked, so a later lookup retries it.
            if (inventory.GetEmptySlots() == 0)
            {
                waiting++;
                continue;
            }
            // The entry is marked before AddItem, so an item that cannot be created is not
            // retried.
            given.Add(key);
            if (inventory.AddItem(garment.Item, 1, garment.Level, 0,
                player.GetPlayerID(), player.GetPlayerName()) != null)
            {
                added.Add(garment.Item + " quality " + garment.Level);
            }
            else
            {
                failed.Add(key);
            }
        }
        // Sorted with ordinal comparison so the same set always gives the same string. It is
        // stored only when it changed.
        string text = string.Join(";", given.OrderBy(s => s, StringComparer.Ordinal).ToArray());
        if (text != (saved ?? ""))
            player.m_customData[GivenKey] = text;
        if (added.Count > 0)
            Log.LogInfo("Test garments given to " + player.GetPlayerName() + ": " + string.Join(", ", added.ToArray()));
        if (failed.Count > 0)
            Log.LogWarning("Test garments could not be created: " + string.Join(", ", failed.ToArray()));
        if (waiting > 0)
        {
            // The full-inventory warning repeats only after items were added or after a call with
            // nothing waiting.
            if (!WarnedFull || added.Count > 0)
                Log.LogWarning(waiting + " test garments wait for free inventory slots.");
            WarnedFull = true;
        }
        else
        {
            WarnedFull = false;
        }
    }
}

/// <summary>
/// Applies the selection made by AfterEquipment every frame, after other updates.
/// </summary>
internal sealed class WardrobeView : MonoBehaviour
{
    internal List<Wardrobe.Garment> Garments = new List<Wardrobe.Garment>();
    internal List<Wardrobe.Garment> Underwear = new List<Wardrobe.Garment>();
    internal Wardrobe.Garment Helmet;
    internal Wardrobe.Garment Chest;
    internal Wardrobe.Garment Leg;
    internal bool Frozen;

    private void LateUpdate()
    {
        // A garment is shown only when it is exactly one of the three picked slot garments.
        foreach (Wardrobe.Garment garment in Garments)
            Show(garment, ReferenceEquals(garment, Helmet)
                || ReferenceEquals(garment, Chest) || ReferenceEquals(garment, Leg));
        // Underwear shows only when no leg garment is picked, its renderer is gone, or that
        // renderer has forceRenderingOff set.
        bool hide = Leg == null || Leg.Renderer == null || Leg.Renderer.forceRenderingOff;
        foreach (Wardrobe.Garment underwear in Underwear)
            Show(underwear, hide);
    }

    /// <summary>
    /// Writes enabled and blend shape weights only when they differ. Masks get weight 100 while the
    /// garment is shown and not forced off, and 0 otherwise. Destroyed mask renderers are skipped.
    /// </summary>
    private static void Show(Wardrobe.Garment garment, bool show)
    {
        if (garment.Renderer != null && garment.Renderer.enabled != show)
            garment.Renderer.enabled = show;
        float weight = show && garment.Renderer != null
            && !garment.Renderer.forceRenderingOff ? 100f : 0f;
        foreach (KeyValuePair<SkinnedMeshRenderer, int> mask in garment.Masks)
        {
            if (mask.Key != null && mask.Key.GetBlendShapeWeight(mask.Value) != weight)
                mask.Key.SetBlendShapeWeight(mask.Value, weight);
        }
    }
}
