using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BuildMaterials;

// Older copies (1.0.6) of the classes in BuildMaterialsPlugin.cs, kept out of the build: nothing defines this symbol.
#if BUILDMATERIALS_1_0_6
// Right-click a piece in the build menu to pull its materials out of nearby storage:
// Dvergr Automation chests and/or AzuCraftyBoxes containers.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Dverger.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(CraftyBoxes.Guid, BepInDependency.DependencyFlags.SoftDependency)]
public class BuildMaterialsPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.drabevex.buildmaterials";
    public const string PluginName = "Build Materials";
    public const string PluginVersion = "1.0.6";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> Multiplier;
    internal static ConfigEntry<bool> PullEvenIfCarrying;
    internal static ConfigEntry<bool> PlaySound;
    internal static ConfigEntry<bool> ShowMessage;
    internal static ConfigEntry<bool> UseDverger;
    internal static ConfigEntry<bool> UseCraftyBoxes;

    private void Awake()
    {
        Log = Logger;

        Enabled = Config.Bind("General", "Enabled", true,
            "Right-click a piece in the build menu to pull the materials out of nearby storage (Dvergr Automation and/or AzuCraftyBoxes).");
        Multiplier = Config.Bind("General", "Multiplier", 1, new ConfigDescription(
            "How many pieces' worth of materials one right-click pulls (see PullEvenIfCarrying).",
            new AcceptableValueRange<int>(1, 100)));
        PullEvenIfCarrying = Config.Bind("General", "PullEvenIfCarrying", true,
            "On: every right-click pulls a full piece's worth of materials (times Multiplier), even if you already carry them. " +
            "Off: only pull what you're short of, so you end up carrying enough for Multiplier pieces.");
        PlaySound = Config.Bind("General", "PlaySound", true,
            "Play the build menu's select sound (the one a left-click makes) when a right-click pulls materials.");
        ShowMessage = Config.Bind("General", "ShowMessage", true,
            "Show a message in the top left corner listing the materials you pulled. When nothing is pulled, a message there always says why.");
        UseDverger = Config.Bind("Storage", "UseDvergrAutomation", true,
            "Pull from the chests Dvergr Automation's AutoSorter links.");
        UseCraftyBoxes = Config.Bind("Storage", "UseAzuCraftyBoxes", true,
            "Pull from the containers AzuCraftyBoxes reaches (same range and per-container item rules it uses for building).");

        bool dvergerReady = Dverger.Init();
        bool craftyReady = CraftyBoxes.Init();
        // If only one of the two mods is present, pulling still works through that one.
        if (!dvergerReady && !craftyReady)
        {
            Logger.LogError(
                $"Neither Dvergr Automation (tested {Dverger.TestedVersion}) nor AzuCraftyBoxes (tested {CraftyBoxes.TestedVersion}) was found, or their internals changed; right-click pulling is turned off.");
            return;
        }

        // Patches are applied only when at least one storage mod is usable, so with neither
        // present the right-click keeps the game's behaviour.
        new Harmony(PluginGuid).PatchAll(typeof(BuildMaterialsPlugin).Assembly);
    }

    private void Update()
    {
        // Also polled from BuildUi.Update's prefix. HandledThisFrame makes whichever call comes
        // second in a frame do nothing.
        RightClick.Poll();
        Pull.Tick();
    }
}

// Takes over the right-click when it was handled this frame or a pull is started for it.
[HarmonyPatch(typeof(Hud), nameof(Hud.OnRightClickPiece))]
internal static class HudOnRightClickPiecePatch
{
    private static bool Prefix(Hud __instance, UIInputHandler ih)
    {
        // Poll may already have handled this click earlier in the frame. Skipping the game's
        // handler here keeps the click from also doing its normal right-click action.
        if (RightClick.HandledThisFrame)
        {
            return false;
        }
        // When Handle declines, for example with no hammer or no piece, the game's own right-click
        // runs as usual.
        return !RightClick.Handle(__instance, ih);
    }
}

[HarmonyPatch(typeof(BuildUi), nameof(BuildUi.Update))]
internal static class BuildUiUpdatePatch
{
    /// <summary>
    /// Running first lets Poll see the click before BuildUi's own update reacts to it.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        RightClick.Poll();
    }
}

// Reads the right-click on a build-menu piece and starts the pull for it.
internal static class RightClick
{
    // Name token of the hammer's item.
    private const string HammerName = "$item_hammer";
    // The build menu's grid width.
    private const int GridColumns = 15;

    private static System.Reflection.PropertyInfo? unityInputCurrent;
    private static bool unityInputLookedUp;

    // Whether a right-click was already handled this frame.
    internal static bool HandledThisFrame => handledFrame == Time.frameCount;

    internal static void Poll()
    {
        if (HandledThisFrame || !BuildMaterialsPlugin.Enabled.Value)
        {
            return;
        }
        if (!ZInput.GetMouseButtonDown(1) || !Hud.IsPieceSelectionVisible())
        {
            return;
        }
        Hud? hud = Hud.instance;
        if (hud == null)
        {
            return;
        }
        Handle(hud, null);
    }

    internal static bool Handle(Hud hud, UIInputHandler? icon)
    {
        if (!BuildMaterialsPlugin.Enabled.Value)
        {
            return false;
        }
        Player? player = Player.m_localPlayer;
        // A dead or missing player, or no hammer in hand, lets the game handle the click normally.
        if (player == null || player.IsDead() || !HoldingHammer(player))
        {
            return false;
        }

        Piece? piece = FindPiece(hud, icon, player);
        if (piece == null)
        {
            return false;
        }

        // Marked before the requirement check, so the refusal message also counts as handled. This
        // keeps Poll and the Hud patch from acting twice on the same click.
        handledFrame = Time.frameCount;
        // A piece the player cannot build right now is refused with a message and pulls nothing.
        // Only what the player knows counts here: the materials are what the pull fetches.
        if (!player.HaveRequirements(piece, Player.RequirementMode.IsKnown))
        {
            Pull.Notify(player, $"You can't build {piece.m_name} right now");
            return true;
        }
        PlaySelectSound(hud);
        Pull.Start(player, piece);
        return true;
    }

    // Requires the hammer item itself in the right hand.
    private static bool HoldingHammer(Player player)
    {
        // Only the exact item name of the hammer counts. Any other tool in the right hand declines
        // the click.
        ItemDrop.ItemData? right = GetRightItem!.Invoke(player);
        return right != null && right.m_shared != null && right.m_shared.m_name == HammerName;
    }

    private static Piece? FindPiece(Hud hud, UIInputHandler? icon, Player player)
    {
        BuildUiPieceButton? hoveredButton = ButtonUnderCursor();
        if (hoveredButton != null && hoveredButton.Piece != null)
        {
            return hoveredButton.Piece;
        }

        hoveredButton = hud.m_buildUi != null ? HoveredButton(hud.m_buildUi) : null;
        if (hoveredButton != null && hoveredButton.Piece != null)
        {
            return hoveredButton.Piece;
        }

        Piece? underCursor = PieceUnderCursor(hud, player);
        if (underCursor != null)
        {
            return underCursor;
        }

        if (icon != null)
        {
            Vector2Int grid = GetSelectedGrid!.Invoke(hud, icon);
            // An x of -1 means the icon maps to no grid cell.
            if (grid.x != -1)
            {
                Piece? cell = player.GetPiece(grid);
                if (cell != null)
                {
                    return cell;
                }
            }
        }

        // Last fallback: the piece the Hud itself tracks as hovered, which may be null.
        return HoveredPiece(hud);
    }

    private static BuildUiPieceButton? ButtonUnderCursor()
    {
        EventSystem? system = EventSystem.current;
        if (system == null || !CursorPosition(out Vector2 position))
        {
            return null;
        }
        // The list is shared and reused across calls, so it must be cleared before each raycast.
        raycastResults.Clear();
        try
        {
            system.RaycastAll(new PointerEventData(system) { position = position }, raycastResults);
        }
        catch (System.Exception)
        {
            return null;
        }
        foreach (RaycastResult result in raycastResults)
        {
            if (result.gameObject == null)
            {
                continue;
            }
            BuildUiPieceButton? button = result.gameObject.GetComponentInParent<BuildUiPieceButton>();
            // The first hit that belongs to an enabled button with a piece wins. Hits on other UI
            // elements are skipped.
            if (button != null && button.isActiveAndEnabled && button.Piece != null)
            {
                return button;
            }
        }
        return null;
    }

    // The grid icon whose rect holds the cursor.
    private static Piece? PieceUnderCursor(Hud hud, Player player)
    {
        if (!(PieceIconsField!.GetValue(hud) is System.Collections.IList icons))
        {
            return null;
        }
        if (!CursorPosition(out Vector2 position))
        {
            return null;
        }
        for (int i = 0; i < icons.Count; i++)
        {
            GameObject? go = icons[i] == null ? null : IconGameObjectField!.GetValue(icons[i]) as GameObject;
            if (go == null || !go.activeInHierarchy)
            {
                continue;
            }
            // A null camera is what RectangleContainsScreenPoint expects for an overlay canvas.
            if (go.transform is RectTransform rect && RectTransformUtility.RectangleContainsScreenPoint(rect, position, UiCamera(go)))
            {
                // The list index maps row-major onto the grid: with 15 columns, index 17 is cell
                // (2, 1).
                return player.GetPiece(new Vector2Int(i % GridColumns, i / GridColumns));
            }
        }
        return null;
    }

    // On Linux the game's pointer position; elsewhere BepInEx's UnityInput when present,
    // otherwise Unity's Input.
    private static bool CursorPosition(out Vector2 position)
    {
        if (Application.platform == RuntimePlatform.LinuxPlayer)
        {
            Vector3 pointer = ZInput.pointerPosition;
            position = new Vector2(pointer.x, pointer.y);
            return true;
        }

        position = Vector2.zero;
        try
        {
            if (!unityInputLookedUp)
            {
                // Set before the lookup so that a missing UnityInput is searched for only once,
                // not every click.
                unityInputLookedUp = true;
                System.Type? unityInput = AccessTools.TypeByName("BepInEx.UnityInput");
                if (unityInput != null)
                {
                    unityInputCurrent = unityInput.GetProperty("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                }
            }
            // With no UnityInput, or a null Current, this stays null and the code falls back to
            // Input.mousePosition.
            object? inputSource = unityInputCurrent?.GetValue(null, null);
            System.Reflection.PropertyInfo? mouse = inputSource?.GetType().GetProperty("mousePosition");
            if (mouse != null && mouse.GetValue(inputSource, null) is Vector3 unityPosition)
            {
                position = new Vector2(unityPosition.x, unityPosition.y);
                return true;
            }
        }
        catch (System.Exception)
        {
            // fall through to the Input API below
        }
        try
        {
            Vector3 mousePosition = Input.mousePosition;
            position = new Vector2(mousePosition.x, mousePosition.y);
            return true;
        }
        catch (System.Exception)
        {
            // False means no cursor position could be read, and callers treat that as nothing
            // under the cursor.
            return false;
        }
    }

    // Null for an overlay canvas, which the pointer events are then handled against.
    private static Camera? UiCamera(GameObject iconObject)
    {
        Canvas? canvas = iconObject.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            return null;
        }
        canvas = canvas.rootCanvas;
        // Only the root canvas decides the render mode, which is why a nested canvas is not
        // checked.
        return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    }

    // The build menu's select sound.
    private static void PlaySelectSound(Hud hud)
    {
        if (!BuildMaterialsPlugin.PlaySound.Value || hud.m_selectItemEffect == null)
        {
            return;
        }
        hud.m_selectItemEffect.Create(hud.transform.position, Quaternion.identity, null, 1f);
    }

    private static readonly AccessTools.FieldRef<Hud, Piece?> HoveredPiece = AccessTools.FieldRefAccess<Hud, Piece?>("m_hoveredPiece");
    private static readonly AccessTools.FieldRef<BuildUi, BuildUiPieceButton?> HoveredButton = AccessTools.FieldRefAccess<BuildUi, BuildUiPieceButton?>("m_currentHoveredPieceButton");
    private static readonly System.Reflection.FieldInfo? PieceIconsField = AccessTools.Field(typeof(Hud), "m_pieceIcons");
    private static readonly System.Reflection.FieldInfo? IconGameObjectField = AccessTools.Field(AccessTools.Inner(typeof(Hud), "PieceIconData")!, "m_go");
    private static readonly System.Func<Hud, UIInputHandler, Vector2Int>? GetSelectedGrid = AccessTools.MethodDelegate<System.Func<Hud, UIInputHandler, Vector2Int>>(AccessTools.Method(typeof(Hud), "GetSelectedGrid"));
    private static readonly System.Func<Humanoid, ItemDrop.ItemData?>? GetRightItem = AccessTools.MethodDelegate<System.Func<Humanoid, ItemDrop.ItemData?>>(AccessTools.Method(typeof(Humanoid), "GetRightItem"));

    private static int handledFrame = -1;

    private static readonly List<RaycastResult> raycastResults = new List<RaycastResult>();
}
#endif

// Pulls a piece's materials out of storage, waiting while Dvergr Automation answers
// Pending, and says what happened in the top left corner.
internal static class Pull
{
    // How long a Pending answer is waited out before pulling what is there.
    private const float Patience = 5f;

    private static Piece? pendingPiece;
    private static float pendingUntil;

    internal static void Start(Player player, Piece piece)
    {
        // A new right-click replaces any pull still waiting, so only one piece is ever pending.
        pendingPiece = null;
        if (TryPull(player, piece, false))
        {
            return;
        }
        // Reached only on Pending. Every other outcome, including errors and shortages, returns
        // true from TryPull and ends the pull at once.
        pendingPiece = piece;
        pendingUntil = Time.time + Patience;
        Say(player, $"Fetching materials for {piece.m_name} from storage...");
    }

    internal static void Tick()
    {
        if (pendingPiece == null)
        {
            return;
        }
        Player? player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            pendingPiece = null;
            return;
        }
        bool last = Time.time >= pendingUntil;
        // On the last try TryPull skips the Pending check and pulls whatever is there. Either way,
        // pending is cleared once the deadline has passed, so Tick never waits past Patience.
        if (TryPull(player, pendingPiece, last) || last)
        {
            pendingPiece = null;
        }
    }

    internal static void Say(Player player, string message)
    {
        // Only the success and waiting messages respect ShowMessage. Notify always shows, so the
        // reason nothing was pulled is never hidden.
        if (BuildMaterialsPlugin.ShowMessage.Value)
        {
            player.Message(MessageHud.MessageType.TopLeft, message);
        }
    }

    internal static void Notify(Player player, string message)
    {
        player.Message(MessageHud.MessageType.TopLeft, message);
    }

    // True when the pull needs nothing more: pulled (maybe partially) or truly short.
    private static bool TryPull(Player player, Piece piece, bool lastTry)
    {
        Piece.Requirement[] requirements = piece.m_resources;
        if (requirements == null || requirements.Length == 0)
        {
            // A piece with no requirements ends the pull at once with a message, whatever the
            // settings.
            Notify(player, $"{piece.m_name} needs no materials");
            return true;
        }

        // Guards against a multiplier below 1 if the setting was edited outside its allowed range.
        int multiplier = Mathf.Max(1, BuildMaterialsPlugin.Multiplier.Value);
        Inventory inventory = player.GetInventory();
        List<Need> needs = Needs(inventory, requirements, multiplier);
        // This is only reachable with PullEvenIfCarrying off, when everything is already carried.
        if (needs.Count == 0)
        {
            Notify(player, $"You are already carrying the materials for {piece.m_name}");
            return true;
        }

        bool dvergr = BuildMaterialsPlugin.UseDverger.Value && Dverger.Available;
        bool craftyBoxes = BuildMaterialsPlugin.UseCraftyBoxes.Value && CraftyBoxes.Available && CraftyBoxes.PullingAllowed();
        List<Container> pool = dvergr ? Dverger.Pool(player) : new List<Container>();
        List<object> crafty = craftyBoxes ? CraftyBoxes.Nearby(player) : new List<object>();
        bool seneaL = BuildMaterialsPlugin.UseSeneaL.Value && SeneaLStorage.Available && SeneaLStorage.ChestsAllowed();
        bool jatify = BuildMaterialsPlugin.UseJatify.Value && JatifyStorage.Available && JatifyStorage.ChestsAllowed();
        bool valheiman = BuildMaterialsPlugin.UseValheiman.Value && ValheimanStorage.Available && ValheimanStorage.ChestsAllowed(player, piece);

        // No storage in range ends the pull immediately instead of waiting out Patience.
        if (pool.Count == 0 && crafty.Count == 0 && !seneaL && !jatify && !valheiman)
        {
            Notify(player, "No storage in range to pull from");
            return true;
        }

        // A Pending answer only delays the pull when more time is left. On the last try the pull
        // goes ahead with what storage holds.
        if (pool.Count > 0 && !lastTry)
        {
            int covering = DvergerMultiplier(inventory, requirements, multiplier);
            if (Dverger.CheckStorage(player, pool, requirements, multiplier: covering) == Dverger.Readiness.Pending)
            {
                // Returning false leaves the piece pending so that Tick tries again next frame.
                return false;
            }
        }

        var given = new List<string>();
        bool full = false;
        bool starved = false;
        foreach (Need need in needs)
        {
            // Capped by free inventory space so storage is never emptied for items that could not
            // be carried. Any cap marks the result as full.
            int amount = Mathf.Min(need.Amount, Room(inventory, need.Drop.m_itemData));
            if (amount < need.Amount)
            {
                full = true;
            }
            if (amount <= 0)
            {
                continue;
            }
            int got = 0;
            if (pool.Count > 0)
            {
                // Dvergr's reserve is spent first, then its containers, and AzuCraftyBoxes is
                // drawn on only for what is still missing.
                got += Dverger.SpendReserve(need.Name, amount);
                if (got < amount)
                {
                    got += Dverger.RemoveFromContainers(pool, need.Name, amount - got);
                }
            }
            if (got < amount && crafty.Count > 0)
            {
                got += CraftyBoxes.Take(crafty, need.Name, need.Drop.name, amount - got);
            }
            if (got < amount && seneaL)
            {
                got += SeneaLStorage.Take(player, need.Name, amount - got);
            }
            if (got < amount && jatify)
            {
                got += JatifyStorage.Take(player, need.Name, amount - got);
            }
            if (got < amount && valheiman)
            {
                got += ValheimanStorage.Take(player, need.Name, amount - got);
            }
            if (got < amount)
            {
                // Starved means storage gave less than the amount that fits, as opposed to less
                // than needed.
                starved = true;
            }
            if (got <= 0)
            {
                continue;
            }
            int left = Add(inventory, need.Drop.gameObject, need.Drop.m_itemData, got);
            if (left > 0)
            {
                // what did not fit is dropped in front of the player
                Transform playerTransform = player.transform;
                // Dropped one unit forward and one unit up from the player, so the items are not
                // lost.
                ItemDrop.DropItem(need.Drop.m_itemData, left, playerTransform.position + playerTransform.forward + Vector3.up, playerTransform.rotation);
                full = true;
            }
            given.Add($"{got} {need.Name}");
        }

        if (given.Count == 0)
        {
            // When nothing was given, a full inventory is reported ahead of a storage shortage.
            Notify(player, full ? "Your inventory is full" : $"No {MissingList(needs)} in nearby storage");
            return true;
        }
        // Inventory full takes precedence over storage ran short in the suffix.
        string suffix = full ? " (inventory full)" : starved ? " (storage ran short)" : "";
        Say(player, $"Pulled {string.Join(", ", given)}{suffix}");
        return true;
    }

    private static string MissingList(List<Need> needs)
    {
        var names = new List<string>();
        foreach (Need need in needs)
        {
            names.Add(need.Name);
        }
        if (Localization.instance == null)
        {
            return string.Join(", ", names);
        }
        return Localization.instance.Localize(string.Join(", ", names));
    }

    // The piece's requirements times the multiplier, merged by item name; unless
    // PullEvenIfCarrying is on, less what the player already carries.
    private static List<Need> Needs(Inventory inventory, Piece.Requirement[] requirements, int multiplier)
    {
        var totals = new Dictionary<string, int>();
        var order = new List<Need>();
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement == null || requirement.m_resItem == null)
            {
                continue;
            }
            // GetAmount(0) is the single-piece cost, which is then multiplied. An amount of 0 or
            // less adds nothing.
            int amount = requirement.GetAmount(0) * multiplier;
            if (amount <= 0)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // Requirements that share an item name are merged into one entry, keeping the order of
            // first appearance. Wood 4 and wood 2 become wood 6.
            if (totals.TryGetValue(name, out int index))
            {
                Need joined = order[index];
                joined.Amount += amount;
                order[index] = joined;
                continue;
            }
            totals[name] = order.Count;
            order.Add(new Need { Name = name, Drop = requirement.m_resItem, Amount = amount });
        }
        if (BuildMaterialsPlugin.PullEvenIfCarrying.Value)
        {
            return order;
        }
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            Need need = order[i];
            // Carrying 4 of a need of 6 leaves 2 to pull. Carrying 6 or more drops the entry
            // entirely.
            need.Amount -= inventory.CountItems(need.Name);
            if (need.Amount <= 0)
            {
                order.RemoveAt(i);
            }
            else
            {
                order[i] = need;
            }
        }
        return order;
    }

    // With PullEvenIfCarrying on, the multiplier plus the most pieces' worth of any
    // material already carried, so Dvergr's check covers the carried materials too.
    private static int DvergerMultiplier(Inventory inventory, Piece.Requirement[] requirements, int multiplier)
    {
        if (!BuildMaterialsPlugin.PullEvenIfCarrying.Value)
        {
            return multiplier;
        }
        int extra = 0;
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement == null || requirement.m_resItem == null)
            {
                continue;
            }
            int amount = requirement.GetAmount(0);
            if (amount <= 0)
            {
                continue;
            }
            int carried = inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            // Rounds up, so a partly used stack still counts as a whole piece's worth: carrying 7
            // of a material that costs 3 adds (7 + 3 - 1) / 3 = 3 pieces. The largest such count
            // across all materials wins.
            extra = Mathf.Max(extra, (carried + amount - 1) / amount);
        }
        // A multiplier of 2 plus 3 carried pieces' worth asks Dvergr to cover 5 pieces, because
        // the pull takes its full amount on top of what is already held.
        return multiplier + extra;
    }

    // Room in the stacks already held plus full stacks in the empty slots.
    private static int Room(Inventory inventory, ItemDrop.ItemData item)
    {
        // A stack size of 0 or less is treated as 1, so empty slots still count for something.
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        // Example: 30 free in partial stacks plus 2 empty slots at a stack size of 50 gives 30 +
        // 100 = 130.
        return inventory.FindFreeStackSpace(item.m_shared.m_name, Game.m_worldLevel) + (inventory.GetEmptySlots() * maxStack);
    }

    // AddItem one maximum stack at a time, halving a step the inventory has no room
    // for. Returns the leftovers.
    private static int Add(Inventory inventory, GameObject prefab, ItemDrop.ItemData item, int amount)
    {
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            int step = Mathf.Min(maxStack, amount);
            while (step > 0 && !inventory.CanAddItem(prefab, step))
            {
                // Halving finds a smaller batch that still fits. A 50 stack tries 50, 25, 12, 6,
                // 3, 1, and reaching 0 ends the loop with the rest counted as leftovers.
                step = step > 1 ? step / 2 : 0;
            }
            // CanAddItem saying yes does not guarantee AddItem succeeds, so a failed add also
            // stops the loop rather than spinning.
            if (step == 0 || !inventory.AddItem(prefab, step))
            {
                break;
            }
            amount -= step;
        }
        return amount;
    }

    private struct Need
    {
        internal string Name;
        internal ItemDrop Drop;
        internal int Amount;
    }
}

// Dvergr Automation, reached through reflection. TestedVersion is the release these
// names and signatures were read from.
internal static class Dverger
{
    internal const string Guid = "MidngightsFX.DvergerAutomation";
    internal const string TestedVersion = "0.12.4";

    private static System.Reflection.MethodInfo? containersNearPoint;
    private static System.Reflection.MethodInfo? removeFromContainers;
    private static System.Reflection.MethodInfo? checkStorage;
    private static System.Reflection.MethodInfo? spendReserve;

    internal static bool Available { get; private set; }

    internal static bool Init()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid))
        {
            return false;
        }

        System.Type? network = AccessTools.TypeByName("DvergerAutomation.ContainerNetwork");
        System.Type? patches = AccessTools.TypeByName("DvergerAutomation.CraftFromStoragePatches");
        System.Type? ownership = AccessTools.TypeByName("DvergerAutomation.StorageOwnership");
        System.Type? reserve = AccessTools.TypeByName("DvergerAutomation.StorageReserve");
        if (network == null || patches == null || ownership == null || reserve == null)
        {
            return false;
        }

        containersNearPoint = AccessTools.Method(network, "GetContainersNearPoint", new[] { typeof(Vector3) });
        removeFromContainers = AccessTools.Method(patches, "RemoveFromContainers", new[] { typeof(List<Container>), typeof(string), typeof(int), typeof(int) });
        checkStorage = AccessTools.Method(ownership, "CheckStorage", new[] { typeof(Player), typeof(List<Container>), typeof(Piece.Requirement[]), typeof(CraftingStation), typeof(int), typeof(int) });
        spendReserve = AccessTools.Method(reserve, "Spend", new[] { typeof(string), typeof(int), typeof(int) });
        Available = containersNearPoint != null && removeFromContainers != null && checkStorage != null && spendReserve != null;
        if (!Available)
        {
            BuildMaterialsPlugin.Log.LogWarning($"Dvergr Automation is installed but its internals don't match {TestedVersion}; not using it.");
        }
        return Available;
    }

    // The containers near the player, copied so the pull can work on its own list.
    internal static List<Container> Pool(Player player)
    {
        // Any result that is not a List<Container> gives an empty pool, which means no Dvergr
        // storage.
        if (containersNearPoint!.Invoke(null, new object[] { player.transform.position }) is List<Container> pool)
        {
            // The copy means later changes on either side do not touch the other list.
            return new List<Container>(pool);
        }
        return new List<Container>();
    }

    internal static Readiness CheckStorage(Player player, List<Container> pool, Piece.Requirement[] requirements, int multiplier) =>
        (Readiness)System.Convert.ToInt32(checkStorage!.Invoke(null, new object?[] { player, pool, requirements, null, 0, multiplier }));

    internal static int SpendReserve(string name, int amount) =>
        (int)spendReserve!.Invoke(null, new object[] { name, amount, -1 });

    internal static int RemoveFromContainers(List<Container> pool, string name, int amount) =>
        (int)removeFromContainers!.Invoke(null, new object[] { pool, name, amount, -1 });

    // CheckStorage's answers.
    internal enum Readiness
    {
        Covered,
        Pending, // try again
        Short
    }
}

// AzuCraftyBoxes, reached through reflection. TestedVersion is the release these
// names and signatures were read from.
internal static class CraftyBoxes
{
    internal const string Guid = "Azumatt.AzuCraftyBoxes";
    internal const string TestedVersion = "1.8.28";

    private static System.Reflection.MethodInfo? getNearbyContainers;
    private static System.Reflection.MethodInfo? canItemBePulled;
    private static System.Reflection.MethodInfo? shouldPrevent;
    private static System.Reflection.FieldInfo? rangeField;
    private static System.Reflection.MethodInfo? itemCount;
    private static System.Reflection.MethodInfo? processContainerInventory;
    private static System.Reflection.MethodInfo? getPrefabName;

    internal static bool Available { get; private set; }

    internal static bool Init()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid))
        {
            return false;
        }

        System.Type? api = AccessTools.TypeByName("AzuCraftyBoxes.API");
        System.Type? plugin = AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
        System.Type? misc = AccessTools.TypeByName("AzuCraftyBoxes.Util.Functions.MiscFunctions");
        System.Type? icontainer = AccessTools.TypeByName("AzuCraftyBoxes.IContainers.IContainer");
        // MiscFunctions is optional. Without it, ShouldPrevent is never consulted.
        if (api == null || plugin == null || icontainer == null)
        {
            return false;
        }

        // Take the <Player> instantiation of the two-parameter generic GetNearbyContainers.
        foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(api))
        {
            if (method.Name != "GetNearbyContainers" || !method.IsGenericMethodDefinition || method.GetParameters().Length != 2)
            {
                continue;
            }
            try
            {
                getNearbyContainers = method.MakeGenericMethod(typeof(Player));
            }
            catch (System.ArgumentException)
            {
                // constrained differently - not the Player instantiation
            }
        }

        canItemBePulled = AccessTools.Method(api, "CanItemBePulled", new[] { typeof(string), typeof(string) });
        shouldPrevent = misc == null ? null : AccessTools.Method(misc, "ShouldPrevent", System.Type.EmptyTypes);
        rangeField = AccessTools.Field(plugin, "mRange");
        itemCount = icontainer.GetMethod("ItemCount", new[] { typeof(string) });
        processContainerInventory = icontainer.GetMethod("ProcessContainerInventory", new[] { typeof(string), typeof(int), typeof(int) });
        getPrefabName = icontainer.GetMethod("GetPrefabName", System.Type.EmptyTypes);

        // CanItemBePulled is optional. Without it, Take pulls from every container regardless of
        // its rules.
        Available = getNearbyContainers != null && rangeField != null && itemCount != null && processContainerInventory != null && getPrefabName != null;
        if (!Available)
        {
            BuildMaterialsPlugin.Log.LogWarning($"AzuCraftyBoxes is installed but its internals don't match {TestedVersion}; not using it.");
        }
        return Available;
    }

    // AzuCraftyBoxes' own gate (MiscFunctions.ShouldPrevent); allowed when it is missing or fails.
    internal static bool PullingAllowed()
    {
        if (shouldPrevent == null)
        {
            return true;
        }
        try
        {
            // True from ShouldPrevent blocks all AzuCraftyBoxes pulling for this try.
            return !(bool)shouldPrevent.Invoke(null, null);
        }
        catch (System.Exception)
        {
            return true;
        }
    }

    internal static List<object> Nearby(Player player)
    {
        var pool = new List<object>();
        // The range is read on each call, so changes to AzuCraftyBoxes' setting apply immediately.
        if (!(rangeField!.GetValue(null) is BepInEx.Configuration.ConfigEntry<float> range))
        {
            return pool;
        }
        if (!(getNearbyContainers!.Invoke(null, new object[] { player, range.Value }) is System.Collections.IEnumerable nearby))
        {
            return pool;
        }
        // Null entries are skipped, so Take never invokes on a null container.
        foreach (object? container in nearby)
        {
            if (container != null)
            {
                pool.Add(container);
            }
        }
        return pool;
    }

    // Moves up to amount of the item out of the containers whose pull rules allow it;
    // returns how much left them.
    internal static int Take(List<object> pool, string name, string itemPrefab, int amount)
    {
        int taken = 0;
        foreach (object container in pool)
        {
            // Stops as soon as the amount is met, so later containers are left untouched.
            if (taken >= amount)
            {
                break;
            }
            try
            {
                if (canItemBePulled != null)
                {
                    string? prefab = getPrefabName!.Invoke(container, null) as string;
                    // The container's prefab and the item's prefab are handed to AzuCraftyBoxes'
                    // own per-container item rule.
                    if (!(bool)canItemBePulled.Invoke(null, new object?[] { prefab, itemPrefab }))
                    {
                        continue;
                    }
                }
                int held = (int)itemCount!.Invoke(container, new object[] { name });
                // Empty containers are skipped without calling ProcessContainerInventory.
                if (held <= 0)
                {
                    continue;
                }
                int move = Mathf.Min(held, amount - taken);
                processContainerInventory!.Invoke(container, new object[] { name, 0, move });
                int left = (int)itemCount.Invoke(container, new object[] { name });
                // The count is taken as before minus after, clamped to 0..move, so a container
                // that moved more or less than asked is never credited wrongly. Held 10, move 4,
                // left 6 gives 4.
                taken += Mathf.Max(0, Mathf.Min(move, held - left));
            }
            catch (System.Exception ex)
            {
                BuildMaterialsPlugin.Log.LogWarning($"AzuCraftyBoxes: taking {name} from a container failed: {ex.Message}");
            }
        }
        return taken;
    }
}
