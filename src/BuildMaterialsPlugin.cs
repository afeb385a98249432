/*
 * Turns a right-click on a build-menu piece, made while the hammer is held, into a pull of that
 * piece's materials from storage. Awake binds the settings and runs every storage bridge's Init,
 * and it applies the patches only when at least one bridge is usable. A right-click can arrive
 * three ways: the prefix on Hud.OnRightClickPiece, polling from Update and from BuildUi.Update, or
 * a prefix on the other menu's RightPick handler. All three meet in RightClick, which records the
 * frame it acted in so the other paths skip that frame. RightClick finds the piece by asking the
 * menu bridges first, then by raycasting the UI, then from the vanilla grid, and hands it to Pull.
 * SeneaLStorage, JatifyStorage and ValheimanStorage wrap reflected storage members, and any
 * failure in them counts as nothing taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BuildMaterials
{
	/// <summary>
	/// The soft dependencies make BepInEx load each listed add-on before this one when it is
	/// present, so its types can be resolved when Awake runs the Init calls; none of them is
	/// required.
	/// </summary>
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	[BepInDependency(Dverger.Guid, BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency(CraftyBoxes.Guid, BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency(JatifyCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency(SeneaLCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
	public class BuildMaterialsPlugin : BaseUnityPlugin
	{
		public const string PluginGuid = "com.drabevex.buildmaterials";
		public const string PluginName = "Build Materials";
		public const string PluginVersion = "1.0.13";
		/// <summary>
		/// These are the Multiplier bounds: AcceptableValueRange keeps the bound value within 1 to
		/// 100, and the default is 1.
		/// </summary>
		private const int DefaultMultiplier = 1;
		private const int MinMultiplier = 1;
		private const int MaxMultiplier = 100;

		/// <summary>
		/// These are static so the patch classes and helper classes can read the settings and the
		/// log without holding a plugin reference.
		/// </summary>
		internal static ManualLogSource Log;
		internal static ConfigEntry<bool> Enabled;
		internal static ConfigEntry<int> Multiplier;
		internal static ConfigEntry<bool> PullEvenIfCarrying;
		internal static ConfigEntry<bool> PlaySound;
		internal static ConfigEntry<bool> ShowMessage;
		internal static ConfigEntry<bool> UseDverger;
		internal static ConfigEntry<bool> UseCraftyBoxes;
		internal static ConfigEntry<bool> UseSeneaL;
		internal static ConfigEntry<bool> UseJatify;
		internal static ConfigEntry<bool> UseValheiman;

		private void Awake()
		{
			Log = Logger;
			Enabled = Config.Bind("General", "Enabled", true, "Right-click a piece in the build menu to pull the materials out of nearby storage (Dvergr Automation and/or AzuCraftyBoxes).");
			Multiplier = Config.Bind("General", "Multiplier", DefaultMultiplier, new ConfigDescription("How many pieces' worth of materials one right-click pulls (see PullEvenIfCarrying).", new AcceptableValueRange<int>(MinMultiplier, MaxMultiplier)));
			PullEvenIfCarrying = Config.Bind("General", "PullEvenIfCarrying", true, "On: every right-click pulls a full piece's worth of materials (times Multiplier), even if you already carry them. Off: only pull what you're short of, so you end up carrying enough for Multiplier pieces.");
			PlaySound = Config.Bind("General", "PlaySound", true, "Play the build menu's select sound (the one a left-click makes) when a right-click pulls materials.");
			ShowMessage = Config.Bind("General", "ShowMessage", true, "Show a message in the top left corner listing the materials you pulled. When nothing is pulled, a message there always says why.");
			UseDverger = Config.Bind("Storage", "UseDvergrAutomation", true, "Pull from the chests Dvergr Automation's AutoSorter links.");
			UseCraftyBoxes = Config.Bind("Storage", "UseAzuCraftyBoxes", true, "Pull from the containers AzuCraftyBoxes reaches (same range and per-container item rules it uses for building).");
			UseSeneaL = Config.Bind("Storage", "UseSeneaLUI", true, "Pull from nearby chests through SeneaL UI, with its chest range, access and excluded chests. Only while SeneaL UI's crafting or building from chests is on and allowed by the server.");
			UseJatify = Config.Bind("Storage", "UseJatifyUI", true, "Pull from nearby chests through Jatify UI, with its chest range, ward access and chests excluded from crafting. Only while Jatify UI's craft or build from chests is on.");
			UseValheiman = Config.Bind("Storage", "UsePathOfValheiman", true, "Pull from nearby chests through Path of Valheiman, with its chest radius and access rules. Only once your character has its From Nearby Chests ability for that piece.");

			// Each result goes into its own variable so every Init runs; a single || chain would
			// stop at the first true and leave the later bridges uninitialized.
			bool dverger = Dverger.Init();
			bool craftyBoxes = CraftyBoxes.Init();
			bool seneaL = SeneaLStorage.Init();
			bool jatify = JatifyStorage.Init();
			bool valheiman = ValheimanStorage.Init();
			// With no usable bridge, Awake stops the polling Update and returns before patching, so
			// no right-click is ever intercepted and the game's own right-click handling stays unchanged.
			if (!dverger && !craftyBoxes && !seneaL && !jatify && !valheiman)
			{
				Logger.LogError("None of Dvergr Automation (tested " + Dverger.TestedVersion + "), AzuCraftyBoxes (tested " + CraftyBoxes.TestedVersion + "), SeneaL UI (tested " + SeneaLStorage.TestedVersion + "), Jatify UI (tested " + JatifyStorage.TestedVersion + ") or Path of Valheiman (tested " + ValheimanStorage.TestedVersion + ") was found, or their internals changed; right-click pulling is turned off.");
				enabled = false;
				return;
			}

			var harmony = new Harmony(PluginGuid);
			harmony.PatchAll(typeof(BuildMaterialsPlugin).Assembly);
			// This add-on's patch is applied by hand because its target type exists only when that
			// add-on is loaded; PatchRightPick returns quietly otherwise.
			JatifyCompat.PatchRightPick(harmony);
		}

		/// <summary>
		/// Poll also runs from the BuildUi.Update prefix; once either call has acted,
		/// HandledThisFrame turns the other call in the same frame into a no-op.
		/// </summary>
		private void Update()
		{
			RightClick.Poll();
			Pull.Tick();
		}
	}

	[HarmonyPatch(typeof(Hud), "OnRightClickPiece")]
	internal static class HudOnRightClickPiecePatch
	{
		/// <summary>
		/// Returning false skips the game's OnRightClickPiece. If a poll already acted this frame,
		/// the original is skipped without pulling again; otherwise Handle runs with the clicked
		/// icon, and the original runs only when Handle did nothing.
		/// </summary>
		private static bool Prefix(Hud __instance, UIInputHandler ih)
		{
			if (RightClick.HandledThisFrame)
			{
				return false;
			}
			return !RightClick.Handle(__instance, ih);
		}
	}

	[HarmonyPatch(typeof(BuildUi), "Update")]
	internal static class BuildUiUpdatePatch
	{
		/// <summary>
		/// Priority.First puts this prefix ahead of lower-priority prefixes on BuildUi.Update, so
		/// the poll runs first in that call.
		/// </summary>
		[HarmonyPriority(Priority.First)]
		private static void Prefix()
		{
			RightClick.Poll();
		}
	}

	internal static class RightClick
	{
		/// <summary>
		/// This is compared with the shared name of the item in the right hand, so any other tool
		/// makes every entry point return false.
		/// </summary>
		private const string HammerName = "$item_hammer";
		/// <summary>
		/// An icon's list index i maps to grid cell (i % 15, i / 15); for example, index 17 becomes
		/// column 2, row 1.
		/// </summary>
		private const int GridColumns = 15;
		private const int RightMouseButton = 1;
		private const int NoGridCell = -1;
		/// <summary>
		/// Time.frameCount is never negative, so this starting value never matches it and no frame
		/// counts as handled before the first pull.
		/// </summary>
		private const int NotHandled = -1;

		private static readonly AccessTools.FieldRef<Hud, Piece> HoveredPiece = AccessTools.FieldRefAccess<Hud, Piece>("m_hoveredPiece");
		private static readonly AccessTools.FieldRef<BuildUi, BuildUiPieceButton> HoveredButton = AccessTools.FieldRefAccess<BuildUi, BuildUiPieceButton>("m_currentHoveredPieceButton");
		private static readonly FieldInfo PieceIconsField = AccessTools.Field(typeof(Hud), "m_pieceIcons");
		private static readonly FieldInfo IconGameObjectField = AccessTools.Field(AccessTools.Inner(typeof(Hud), "PieceIconData"), "m_go");
		private static readonly Func<Hud, UIInputHandler, Vector2Int> GetSelectedGrid = AccessTools.MethodDelegate<Func<Hud, UIInputHandler, Vector2Int>>(AccessTools.Method(typeof(Hud), "GetSelectedGrid"));
		private static readonly Func<Humanoid, ItemDrop.ItemData> GetRightItem = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetRightItem"));

		/// <summary>
		/// This is the frame of the last pull attempt, refused ones included; all three entry
		/// points compare it with Time.frameCount.
		/// </summary>
		private static int handledFrame = NotHandled;
		/// <summary>
		/// The list is reused and cleared on each raycast instead of being allocated per click.
		/// </summary>
		private static readonly List<RaycastResult> raycastResults = new List<RaycastResult>();

		private static PropertyInfo unityInputCurrent;
		/// <summary>
		/// This flag makes the reflective lookup run only once, even when it finds nothing;
		/// unityMouseDown is filled in from the first non-null input object.
		/// </summary>
		private static bool unityInputLookedUp;
		private static MethodInfo unityMouseDown;

		internal static bool HandledThisFrame => handledFrame == Time.frameCount;

		/// <summary>
		/// Checks run cheapest first: already handled or disabled, then a fresh right-button press
		/// with the piece menu visible. Passing null as the icon makes FindPiece skip the grid-cell
		/// lookup.
		/// </summary>
		internal static void Poll()
		{
			if (HandledThisFrame || !BuildMaterialsPlugin.Enabled.Value)
			{
				return;
			}
			if (!RightMouseDown() || !Hud.IsPieceSelectionVisible())
			{
				return;
			}
			if (Hud.instance == null)
			{
				return;
			}
			Handle(Hud.instance, null);
		}

		/// <summary>
		/// Returns true only when a piece was found and TryPull claimed the click; false lets the
		/// game's handler run. A missing or dead player, or any tool other than the hammer, gives
		/// false without touching handledFrame.
		/// </summary>
		internal static bool Handle(Hud hud, UIInputHandler icon)
		{
			if (!BuildMaterialsPlugin.Enabled.Value)
			{
				return false;
			}
			Player player = Player.m_localPlayer;
			if (player == null || player.IsDead() || !HoldingHammer(player))
			{
				return false;
			}
			Piece piece = FindPiece(hud, icon, player);
			return TryPull(hud, player, piece);
		}

		/// <summary>
		/// The piece is already known here. When this frame was already handled, it returns true so
		/// the menu's own handler is still suppressed, but it does not pull a second time.
		/// </summary>
		internal static bool HandlePiece(Piece piece)
		{
			if (HandledThisFrame)
			{
				return true;
			}
			if (!BuildMaterialsPlugin.Enabled.Value || Hud.instance == null)
			{
				return false;
			}
			Player player = Player.m_localPlayer;
			if (player == null || player.IsDead() || !HoldingHammer(player))
			{
				return false;
			}
			return TryPull(Hud.instance, player, piece);
		}

		/// <summary>
		/// The frame is marked handled before the requirement check, so even a refused piece blocks
		/// the other entry points this frame. When the player can't build the piece, only a message
		/// is shown, with no sound and no pull, yet true is still returned so the click is
		/// consumed. The check asks what the player knows, not what is carried: the materials are
		/// what the pull fetches.
		/// </summary>
		private static bool TryPull(Hud hud, Player player, Piece piece)
		{
			if (piece == null)
			{
				return false;
			}
			handledFrame = Time.frameCount;
			if (!player.HaveRequirements(piece, Player.RequirementMode.IsKnown))
			{
				Pull.Notify(player, "You can't build " + piece.m_name + " right now");
				return true;
			}
			PlaySelectSound(hud);
			Pull.Start(player, piece);
			return true;
		}

		private static bool HoldingHammer(Player player)
		{
			ItemDrop.ItemData item = GetRightItem(player);
			return item != null && item.m_shared != null && item.m_shared.m_name == HammerName;
		}

		/// <summary>
		/// Sources go from most specific to most general. An open SeneaL menu wins even when its
		/// hovered piece is null, which returns null and so means no pull. After that come the
		/// other menu's hover, a raycast-hit vanilla button, the button BuildUi records as hovered,
		/// a rectangle test over the Hud icons, the cell GetSelectedGrid reports for the clicked
		/// icon, and last m_hoveredPiece.
		/// </summary>
		private static Piece FindPiece(Hud hud, UIInputHandler icon, Player player)
		{
			if (SeneaLCompat.MenuShown(out Piece seneaLPiece))
			{
				return seneaLPiece;
			}
			Piece jatifyPiece = JatifyCompat.PieceUnderCursor();
			if (jatifyPiece != null)
			{
				return jatifyPiece;
			}
			BuildUiPieceButton button = ButtonUnderCursor();
			if (button != null && button.Piece != null)
			{
				return button.Piece;
			}
			button = hud.m_buildUi != null ? HoveredButton(hud.m_buildUi) : null;
			if (button != null && button.Piece != null)
			{
				return button.Piece;
			}
			Piece piece = PieceUnderCursor(hud, player);
			if (piece != null)
			{
				return piece;
			}
			if (icon != null)
			{
				Vector2Int cell = GetSelectedGrid(hud, icon);
				if (cell.x != NoGridCell)
				{
					piece = player.GetPiece(cell);
					if (piece != null)
					{
						return piece;
					}
				}
			}
			return HoveredPiece(hud);
		}

		/// <summary>
		/// Takes the first hit, in the order RaycastAll sorts them, whose parent chain holds an
		/// active button with a piece. An exception from any raycaster is treated as no hit.
		/// </summary>
		private static BuildUiPieceButton ButtonUnderCursor()
		{
			EventSystem eventSystem = EventSystem.current;
			if (eventSystem == null || !CursorPosition(out Vector2 position))
			{
				return null;
			}
			raycastResults.Clear();
			try
			{
				eventSystem.RaycastAll(new PointerEventData(eventSystem) { position = position }, raycastResults);
			}
			catch (Exception)
			{
				return null;
			}
			foreach (RaycastResult result in raycastResults)
			{
				if (result.gameObject == null)
				{
					continue;
				}
				BuildUiPieceButton button = result.gameObject.GetComponentInParent<BuildUiPieceButton>();
				if (button != null && button.isActiveAndEnabled && button.Piece != null)
				{
					return button;
				}
			}
			return null;
		}

		/// <summary>
		/// m_pieceIcons is read as a plain IList because its element type is non-public. The first
		/// active icon whose rectangle contains the cursor has its index turned into a grid cell
		/// with GridColumns.
		/// </summary>
		private static Piece PieceUnderCursor(Hud hud, Player player)
		{
			IList icons = PieceIconsField.GetValue(hud) as IList;
			if (icons == null)
			{
				return null;
			}
			if (!CursorPosition(out Vector2 position))
			{
				return null;
			}
			for (int i = 0; i < icons.Count; i++)
			{
				GameObject iconObject = icons[i] == null ? null : IconGameObjectField.GetValue(icons[i]) as GameObject;
				if (iconObject == null || !iconObject.activeInHierarchy)
				{
					continue;
				}
				RectTransform rect = iconObject.transform as RectTransform;
				if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, position, UiCamera(iconObject)))
				{
					return player.GetPiece(new Vector2Int(i % GridColumns, i / GridColumns));
				}
			}
			return null;
		}

		/// <summary>
		/// ZInput is asked first. If it reports no press, the button is checked through
		/// BepInEx.UnityInput.Current by reflection, and any failure along that path counts as not
		/// pressed.
		/// </summary>
		private static bool RightMouseDown()
		{
			if (ZInput.GetMouseButtonDown(RightMouseButton))
			{
				return true;
			}
			try
			{
				LookUpUnityInput();
				object input = unityInputCurrent?.GetValue(null, null);
				if (input == null)
				{
					return false;
				}
				if (unityMouseDown == null)
				{
					unityMouseDown = input.GetType().GetMethod("GetMouseButtonDown", new[] { typeof(int) });
				}
				return unityMouseDown != null && (bool)unityMouseDown.Invoke(input, new object[] { RightMouseButton });
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// If the type or its public static Current property is missing, unityInputCurrent stays
		/// null and callers fall through to their fallback.
		/// </summary>
		private static void LookUpUnityInput()
		{
			if (unityInputLookedUp)
			{
				return;
			}
			unityInputLookedUp = true;
			Type unityInput = AccessTools.TypeByName("BepInEx.UnityInput");
			if (unityInput != null)
			{
				unityInputCurrent = unityInput.GetProperty("Current", BindingFlags.Static | BindingFlags.Public);
			}
		}

		/// <summary>
		/// On the Linux player, ZInput.pointerPosition is used directly. Elsewhere it tries
		/// UnityInput.Current.mousePosition, then Input.mousePosition, and returns false only if
		/// that last read throws, leaving position at zero.
		/// </summary>
		internal static bool CursorPosition(out Vector2 position)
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
				LookUpUnityInput();
				object input = unityInputCurrent?.GetValue(null, null);
				PropertyInfo mousePosition = input?.GetType().GetProperty("mousePosition");
				if (mousePosition != null)
				{
					Vector3 mouse = (Vector3)mousePosition.GetValue(input, null);
					position = new Vector2(mouse.x, mouse.y);
					return true;
				}
			}
			catch (Exception)
			{
			}
			try
			{
				Vector3 mouse = Input.mousePosition;
				position = new Vector2(mouse.x, mouse.y);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// RectangleContainsScreenPoint takes a null camera for overlay canvases, so null is
		/// returned for those and for icons outside any canvas. Other render modes use the root
		/// canvas's worldCamera.
		/// </summary>
		private static Camera UiCamera(GameObject iconObject)
		{
			Canvas canvas = iconObject.GetComponentInParent<Canvas>();
			if (canvas == null)
			{
				return null;
			}
			canvas = canvas.rootCanvas;
			if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
			{
				return canvas.worldCamera;
			}
			return null;
		}

		/// <summary>
		/// The effect is created at the Hud's own position and only when the PlaySound setting is
		/// on.
		/// </summary>
		private static void PlaySelectSound(Hud hud)
		{
			if (!BuildMaterialsPlugin.PlaySound.Value || hud.m_selectItemEffect == null)
			{
				return;
			}
			hud.m_selectItemEffect.Create(hud.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
		}
	}

	internal static class JatifyCompat
	{
		internal const string Guid = "jatify.ui";

		private static readonly List<RaycastResult> results = new List<RaycastResult>();
		/// <summary>
		/// PatchRightPick sets this field and the prefix reads it to get the clicked tile's piece.
		/// </summary>
		private static FieldInfo rightPickPiece;
		private static bool lookedUp;
		private static Type tileType;
		private static FieldInfo tilePiece;
		private static FieldInfo hoverField;
		private static FieldInfo rootField;

		/// <summary>
		/// Patches only when the add-on's GUID is loaded and both OnPointerDown and the Piece field
		/// resolve; otherwise it skips without a warning.
		/// </summary>
		internal static void PatchRightPick(Harmony harmony)
		{
			if (!Chainloader.PluginInfos.ContainsKey(Guid))
			{
				return;
			}
			Type rightPick = AccessTools.TypeByName("Jatify.UI.RightPick");
			MethodInfo onPointerDown = rightPick != null ? AccessTools.Method(rightPick, "OnPointerDown") : null;
			rightPickPiece = rightPick != null ? AccessTools.Field(rightPick, "Piece") : null;
			if (onPointerDown == null || rightPickPiece == null)
			{
				return;
			}
			harmony.Patch(onPointerDown, prefix: new HarmonyMethod(typeof(JatifyCompat), nameof(RightPickPrefix)));
		}

		/// <summary>
		/// Non-right buttons pass straight through. On a right-click, the menu's own OnPointerDown
		/// is skipped only when HandlePiece returns true, and any exception lets it run.
		/// </summary>
		private static bool RightPickPrefix(object __instance, PointerEventData e)
		{
			try
			{
				if (e == null || e.button != PointerEventData.InputButton.Right)
				{
					return true;
				}
				return !RightClick.HandlePiece(rightPickPiece.GetValue(__instance) as Piece);
			}
			catch (Exception)
			{
				return true;
			}
		}

		/// <summary>
		/// Reads the menu's static hovered piece only while its static root component is active in
		/// the hierarchy; when there is no root field, the menu counts as visible.
		/// </summary>
		private static Piece Hovered()
		{
			if (hoverField == null)
			{
				return null;
			}
			try
			{
				bool visible;
				if (rootField != null)
				{
					Component root = rootField.GetValue(null) as Component;
					visible = root != null && root.gameObject.activeInHierarchy;
				}
				else
				{
					visible = true;
				}
				if (!visible)
				{
					return null;
				}
				return hoverField.GetValue(null) as Piece;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// On the first call it resolves the reflected members and warns once if neither source
		/// exists. After that it prefers the static hover, then raycasts for a tile component and
		/// reads its Piece field.
		/// </summary>
		internal static Piece PieceUnderCursor()
		{
			if (!lookedUp)
			{
				lookedUp = true;
				if (Chainloader.PluginInfos.ContainsKey(Guid))
				{
					tileType = AccessTools.TypeByName("Jatify.UI.TileHover");
					tilePiece = tileType != null ? AccessTools.Field(tileType, "Piece") : null;
					Type buildMenu = AccessTools.TypeByName("Jatify.UI.BuildMenu");
					hoverField = buildMenu != null ? AccessTools.Field(buildMenu, "_hover") : null;
					rootField = buildMenu != null ? AccessTools.Field(buildMenu, "_root") : null;
					if (tilePiece == null && hoverField == null)
					{
						BuildMaterialsPlugin.Log.LogWarning("Jatify UI is installed but its build menu has changed; right-click pulling won't work in it.");
					}
				}
			}
			Piece hovered = Hovered();
			if (hovered != null)
			{
				return hovered;
			}
			if (tilePiece == null)
			{
				return null;
			}
			EventSystem eventSystem = EventSystem.current;
			if (eventSystem == null || !RightClick.CursorPosition(out Vector2 position))
			{
				return null;
			}
			results.Clear();
			try
			{
				eventSystem.RaycastAll(new PointerEventData(eventSystem) { position = position }, results);
			}
			catch (Exception)
			{
				return null;
			}
			foreach (RaycastResult result in results)
			{
				if (result.gameObject == null)
				{
					continue;
				}
				Component tile = result.gameObject.GetComponentInParent(tileType);
				if (tile != null)
				{
					Piece piece = tilePiece.GetValue(tile) as Piece;
					if (piece != null)
					{
						return piece;
					}
				}
			}
			return null;
		}
	}

	internal static class SeneaLCompat
	{
		internal const string Guid = "seneaL.valheim.ui";

		private static bool lookedUp;
		private static FieldInfo instanceField;
		private static FieldInfo shownField;
		private static FieldInfo hoverPieceField;

		/// <summary>
		/// Returns true whenever the static instance exists and its shown flag is true, even when
		/// the hovered piece is null, and FindPiece then stops there. A non-bool flag or a
		/// reflection failure counts as not shown.
		/// </summary>
		internal static bool MenuShown(out Piece hovered)
		{
			hovered = null;
			LookUp();
			if (instanceField == null)
			{
				return false;
			}
			try
			{
				object instance = instanceField.GetValue(null);
				if (instance == null || !(shownField.GetValue(instance) is bool shown) || !shown)
				{
					return false;
				}
				hovered = hoverPieceField.GetValue(instance) as Piece;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// instanceField is assigned only when all three fields resolved, so the single null check
		/// in MenuShown also guards the other two.
		/// </summary>
		private static void LookUp()
		{
			if (lookedUp)
			{
				return;
			}
			lookedUp = true;
			if (!Chainloader.PluginInfos.ContainsKey(Guid))
			{
				return;
			}
			Type buildMenuView = AccessTools.TypeByName("SeneaLUI.Hud.BuildMenuView");
			FieldInfo instance = buildMenuView != null ? AccessTools.Field(buildMenuView, "_instance") : null;
			shownField = buildMenuView != null ? AccessTools.Field(buildMenuView, "_shown") : null;
			hoverPieceField = buildMenuView != null ? AccessTools.Field(buildMenuView, "_hoverPiece") : null;
			if (instance == null || shownField == null || hoverPieceField == null)
			{
				BuildMaterialsPlugin.Log.LogWarning("SeneaL UI is installed but its build menu has changed; right-click pulling won't work in it.");
				return;
			}
			instanceField = instance;
		}
	}

	internal static class SeneaLStorage
	{
		internal const string TestedVersion = "1.2.8";

		private static MethodInfo buildFromChests;
		private static MethodInfo craftFromChests;
		private static MethodInfo takeByName;

		internal static bool Available { get; private set; }

		/// <summary>
		/// Needs both setting getters and a TakeByName(Player, string, int) that returns int;
		/// Available records whether all of them were found.
		/// </summary>
		internal static bool Init()
		{
			if (!Chainloader.PluginInfos.ContainsKey(SeneaLCompat.Guid))
			{
				return false;
			}
			Type stock = AccessTools.TypeByName("SeneaLUI.Core.Stock");
			buildFromChests = stock != null ? AccessTools.PropertyGetter(stock, "BuildOn") : null;
			craftFromChests = stock != null ? AccessTools.PropertyGetter(stock, "CraftOn") : null;
			takeByName = stock != null ? AccessTools.Method(stock, "TakeByName", new[] { typeof(Player), typeof(string), typeof(int) }) : null;
			Available = buildFromChests != null && craftFromChests != null && takeByName != null && takeByName.ReturnType == typeof(int);
			if (!Available)
			{
				BuildMaterialsPlugin.Log.LogWarning("SeneaL UI is installed but its chest storage doesn't match " + TestedVersion + "; not pulling from its chests.");
			}
			return Available;
		}

		/// <summary>
		/// Either setting being on is enough, and the craft getter is invoked first. A reflection
		/// failure counts as not allowed.
		/// </summary>
		internal static bool ChestsAllowed()
		{
			try
			{
				return (bool)craftFromChests.Invoke(null, null) || (bool)buildFromChests.Invoke(null, null);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns whatever int TakeByName gives back. On an exception it logs and returns 0, so
		/// callers see nothing taken.
		/// </summary>
		internal static int Take(Player player, string name, int amount)
		{
			try
			{
				return (int)takeByName.Invoke(null, new object[] { player, name, amount });
			}
			catch (Exception ex)
			{
				BuildMaterialsPlugin.Log.LogWarning("SeneaL UI: taking " + name + " from its chests failed: " + ex.Message);
				return 0;
			}
		}
	}

	internal static class JatifyStorage
	{
		internal const string TestedVersion = "0.3.0";
		/// <summary>
		/// Both values go to CountItems and to RemoveItem, so counting and removal match the same
		/// set of items.
		/// </summary>
		private const int AnyQuality = -1;
		private const bool MatchWorldLevel = true;

		/// <summary>
		/// These accessors reach a Container's private network view and access check for the
		/// per-chest tests in Take.
		/// </summary>
		private static readonly AccessTools.FieldRef<Container, ZNetView> viewOf = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
		private static readonly Func<Container, long, bool> mayUse = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) }));

		private static MethodInfo nearbyChests;
		private static MethodInfo wardAllows;
		private static MethodInfo otherModHandles;
		private static FieldInfo craftSetting;
		private static FieldInfo buildSetting;

		internal static bool Available { get; private set; }

		/// <summary>
		/// Returns false with a warning when either type is missing, and succeeds only when all
		/// five members resolve.
		/// </summary>
		internal static bool Init()
		{
			if (!Chainloader.PluginInfos.ContainsKey(JatifyCompat.Guid))
			{
				return false;
			}
			Type stock = AccessTools.TypeByName("Jatify.UI.Stock");
			Type cfg = AccessTools.TypeByName("Jatify.UI.Cfg");
			if (stock == null || cfg == null)
			{
				Warn();
				return false;
			}
			nearbyChests = AccessTools.Method(stock, "Near", new[] { typeof(Player) });
			wardAllows = AccessTools.Method(stock, "Ward", new[] { typeof(Container) });
			otherModHandles = AccessTools.PropertyGetter(stock, "Other");
			craftSetting = AccessTools.Field(cfg, "CraftFromChests");
			buildSetting = AccessTools.Field(cfg, "BuildFromChests");
			Available = nearbyChests != null && wardAllows != null && otherModHandles != null && craftSetting != null && buildSetting != null;
			if (!Available)
			{
				Warn();
			}
			return Available;
		}

		private static void Warn()
		{
			BuildMaterialsPlugin.Log.LogWarning("Jatify UI is installed but its chest storage doesn't match " + TestedVersion + "; not pulling from its chests.");
		}

		/// <summary>
		/// A missing entry, or one that is not a ConfigEntry&lt;bool&gt;, counts as off.
		/// </summary>
		private static bool SettingOn(FieldInfo setting)
		{
			ConfigEntry<bool> entry = setting.GetValue(null) as ConfigEntry<bool>;
			return entry != null && entry.Value;
		}

		/// <summary>
		/// When the Other getter returns true, chests are refused whatever the settings say;
		/// otherwise the craft or the build setting is enough.
		/// </summary>
		internal static bool ChestsAllowed()
		{
			try
			{
				if ((bool)otherModHandles.Invoke(null, null))
				{
					return false;
				}
				return SettingOn(craftSetting) || SettingOn(buildSetting);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Works on a copy of the list from Near, so changes to that list during the loop can't
		/// invalidate the enumeration. Each chest gives the smaller of what it holds and what is
		/// still needed: for an amount of 10 with chest A holding 6 and chest B holding 7, A gives
		/// 6 and B gives min(7, 4) = 4, and the loop stops at 10. Counting comes before the access
		/// checks, so empty chests never reach the reflected ward call.
		/// </summary>
		internal static int Take(Player player, string name, int amount)
		{
			int taken = 0;
			try
			{
				List<Container> chests = nearbyChests.Invoke(null, new object[] { player }) as List<Container>;
				if (chests == null)
				{
					return 0;
				}
				long playerId = player.GetPlayerID();
				foreach (Container chest in new List<Container>(chests))
				{
					if (taken >= amount)
					{
						break;
					}
					Inventory inventory = chest != null ? chest.GetInventory() : null;
					if (inventory == null)
					{
						continue;
					}
					int count = Mathf.Min(inventory.CountItems(name, AnyQuality, MatchWorldLevel), amount - taken);
					if (count <= 0)
					{
						continue;
					}
					ZNetView view = viewOf(chest);
					if (view == null || !view.IsValid() || !(bool)wardAllows.Invoke(null, new object[] { chest }) || !mayUse(chest, playerId))
					{
						continue;
					}
					// Ownership is claimed before RemoveItem when this peer is not the owner. An
					// exception later in the loop still returns the amount already removed.
					if (!view.IsOwner())
					{
						view.ClaimOwnership();
					}
					inventory.RemoveItem(name, count, AnyQuality, MatchWorldLevel);
					taken += count;
				}
			}
			catch (Exception ex)
			{
				BuildMaterialsPlugin.Log.LogWarning("Jatify UI: taking " + name + " from its chests failed: " + ex.Message);
			}
			return taken;
		}
	}

	/// <summary>
	/// Path of Valheiman's chests: its Take applies its own chest radius and access rules, and
	/// its ability check says whether the character has From Nearby Chests for a piece.
	/// </summary>
	internal static class ValheimanStorage
	{
		internal const string TestedVersion = "5.3.6";

		private static MethodInfo abilityUnlocked;
		private static MethodInfo takeFromChests;

		internal static bool Available { get; private set; }

		/// <summary>
		/// Needs Unlocked(Player, Piece) that returns bool and Take(Player, string, int) that
		/// returns int; Available records whether both were found.
		/// </summary>
		internal static bool Init()
		{
			if (!Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman"))
			{
				return false;
			}
			Type chests = AccessTools.TypeByName("PathOfValheiman.NearbyChests");
			abilityUnlocked = chests != null ? AccessTools.Method(chests, "Unlocked", new[] { typeof(Player), typeof(Piece) }) : null;
			takeFromChests = chests != null ? AccessTools.Method(chests, "Take", new[] { typeof(Player), typeof(string), typeof(int) }) : null;
			Available = abilityUnlocked != null && abilityUnlocked.ReturnType == typeof(bool) && takeFromChests != null && takeFromChests.ReturnType == typeof(int);
			if (!Available)
			{
				BuildMaterialsPlugin.Log.LogWarning("Path of Valheiman is installed but its chest storage doesn't match " + TestedVersion + "; not pulling from its chests.");
			}
			return Available;
		}

		/// <summary>
		/// True once the character has the From Nearby Chests ability for this piece. A reflection
		/// failure counts as not allowed.
		/// </summary>
		internal static bool ChestsAllowed(Player player, Piece piece)
		{
			try
			{
				return (bool)abilityUnlocked.Invoke(null, new object[] { player, piece });
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns whatever int Take gives back. On an exception it logs and returns 0, so callers
		/// see nothing taken.
		/// </summary>
		internal static int Take(Player player, string name, int amount)
		{
			try
			{
				return (int)takeFromChests.Invoke(null, new object[] { player, name, amount });
			}
			catch (Exception ex)
			{
				BuildMaterialsPlugin.Log.LogWarning("Path of Valheiman: taking " + name + " from its chests failed: " + ex.Message);
				return 0;
			}
		}
	}
}
