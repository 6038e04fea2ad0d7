using System;
using System.Collections.Generic;
using System.Globalization;
using Mafi;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Ui;
using Mafi.Unity.UiStatic;
using Mafi.Unity.UiStatic.Cursors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Column = Mafi.Unity.UiToolkit.Library.Column;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace ZoneAnalyzer;

/// <summary>
/// The "Zone Analyzer" panel, built entirely with the game's own UI toolkit. It only displays
/// a report: its position, width and list height are adjustable (and remembered), and it
/// can be pinned to stay open.
/// </summary>
[GlobalDependency(RegistrationMode.AsSelf)]
public sealed class ZoneAnalyzerWindow : FrostedPanelWithHeader {
	// --------------------------------------------------------------------------- layout tuning
	private const int DEFAULT_WIDTH = 420;
	private const int MIN_WIDTH = 320;
	private const int MAX_WIDTH = 900;
	private const int DEFAULT_LIST_HEIGHT = 460;
	private const int MIN_LIST_HEIGHT = 160;
	private const int MAX_LIST_HEIGHT = 1200;
	private const int RESIZE_EDGE_WIDTH = 12; // width (px) of the logical resize strips (vertical then horizontal)
	private const int RESIZE_EDGE_HEIGHT = 14; // height (px) of the horizontal resize strip (a bit thicker than the vertical one)
	private const int DEFAULT_TOP = 200; // px from the top (just under the analysis-mode buttons)
	private const int DEFAULT_LEFT = 20; // px from the left screen edge = gap with the zone panel
	private static readonly ColorRgba SECTION_HEADER_BG = new(0x1F2122, 100); // subtle dark tint, 39%
	private static readonly ColorRgba TOGGLE_ACTIVE_BG = new(0x4A5054, 255); // grey tint of the selected mode button
	private static readonly ColorRgba ROW_ALT_BG = ColorRgba.Black.SetA(40); // very light darkening on alternating rows
	private static readonly ColorRgba DIM_COLOR = new(0x9A9A9A, 255); // greyed text
	private static readonly ColorRgba SHORT_COLOR = new(0xE87A7A, 255); // red = shortage
	private static readonly ColorRgba SURPLUS_COLOR = new(0x8FD18F, 255); // muted green = surplus
	private static readonly ColorRgba WARN_COLOR = new(0xFFDF60, 255); // yellow = warnings
	private static readonly ColorRgba BAR_TRACK_BG = ColorRgba.Black.SetA(120); // background behind the coverage bar
	private static readonly ColorRgba BAR_RED = new(0xC9503C, 255); // coverage bar < 50%
	private static readonly ColorRgba BAR_ORANGE = new(0xD4913B, 255); // coverage bar 50–99%
	private static readonly ColorRgba BAR_GREEN = new(0x6FA653, 255); // coverage bar 100% (target reached)

	private const string PREF_WIDTH = "ZoneAnalyzer_Width";
	private const string PREF_LIST_HEIGHT = "ZoneAnalyzer_ListHeight";
	private const string PREF_OFFSET_X = "ZoneAnalyzer_OffsetX";
	private const string PREF_OFFSET_Y = "ZoneAnalyzer_OffsetY";

	// --------------------------------------------------------------------------- icons (SVG paths)
	private const string ICON_TITLE = "Assets/Unity/UserInterface/Toolbar/Stats.svg"; // add-on title icon
	private const string ICON_PIN = "Assets/Unity/UserInterface/General/Pin.svg";
	private const string ICON_CLOSE = "Assets/Unity/UserInterface/General/CloseThin.svg";
	private const string ICON_WARNING = "Assets/Unity/UserInterface/General/Warning-v2.svg";
	private const string POLLUTED_AIR_PROTO_ID =
		"Product_Virtual_PollutedAir"; // id of the "Polluted Air" product (Product_ prefix, virtual product)
	private const string ICON_POLLUTION_FALLBACK =
		"Assets/Unity/UserInterface/General/Pollution.svg"; // fallback if the product is absent from the DB
	private const string ICON_ARROW_DOWN = "Assets/Unity/UserInterface/General/ArrowDown.svg";
	private const string ICON_ARROW_RIGHT = "Assets/Unity/UserInterface/General/ArrowRight.svg";
	private const string ICON_INFO = "Assets/Unity/UserInterface/General/InfoBubble.svg";
	private const string ICON_ALL = "Assets/Unity/UserInterface/General/Checkmark.svg"; // all buildings selected
	private const string ICON_NONE = "Assets/Unity/UserInterface/General/Blocked.svg"; // no building selected
	private const string ICON_ELECTRICITY = "Assets/Unity/UserInterface/General/ElectricityColored.svg"; // power icon in the summary
	private const string ICON_RESEARCH =
		"Assets/Unity/UserInterface/General/ResearchPoint.svg"; // research/science icon in the summary

	private const int BAR_HEIGHT = 5;
	private const int BAR_WIDTH_INLINE = 70;
	private const int NUM_CELL_WIDTH = 52;
	private const int NET_CELL_WIDTH = 80;
	private const string DASH = "–";
	private const double KW_PER_MW = 1000.0; // electricity globals are displayed in kW below 1 MW, then MW

	public bool IsPinned { get; private set; }
	public bool IsWindowVisible => m_isVisible;

	/// <summary>Triggered when the player asks to start selecting an area.</summary>
	public event Action? SelectAreaRequested;

	/// <summary>Whether the "Include Polluted Air" mode is active (fetch/sink layers are then included in the analysis).</summary>
	public bool IncludePollution { get; private set; }

	/// <summary>Triggered when the "Polluted Air" button is toggled (input mode + summary re-analysis).</summary>
	public event Action? PollutionToggled;

	// --------------------------------------------------------------------------- UI elements
	private readonly Row m_summary;
	private readonly Label m_summaryBuildings;
	private readonly Icon m_summaryPowerIcon;
	private readonly Label m_summaryPower;
	private readonly Icon m_summaryResearchIcon;
	private readonly Label m_summaryResearch;
	private readonly BuildingsSection m_buildingsSection;
	private readonly Section m_notesSection;
	private readonly Section m_shortSection;
	private readonly Section m_okSection;
	private readonly Label m_placeholder;
	private readonly Column m_helpSection;
	private bool m_isHelpVisible;
	/// <summary>
	/// Kept across refills, and emptied whenever a different report is shown or the panel is
	/// cleared.
	/// </summary>
	private readonly HashSet<string> m_expandedRows = new(); // keys (product id) of product rows currently expanded
	private ZoneReport? m_lastReport; // last displayed report (to refresh the view without recomputing)
	/// <summary>
	/// Only changes how rows are displayed. The report itself is the same in both modes.
	/// </summary>
	private bool m_showRightNow; // true = right-now figures; false = at full-speed (target blueprint) figures
	private readonly Column m_togglesHost;
	private readonly ScrollColumn m_scroll;
	private int m_width;
	private int m_listHeight;
	/// <summary>
	/// The translation added to the fixed top-left position. It is saved to preferences when a drag
	/// ends.
	/// </summary>
	private UnityEngine.Vector2 m_offset; // cumulative drag offset (px, right/down = positive)
	private List<BuildingGroup> m_buildingGroups = new(); // building tiles of the last analysis (kept to rebuild the grid)
	/// <summary>
	/// Empty means every type is included. ShowReport, clear and "select all" reset it.
	/// </summary>
	private readonly HashSet<LayoutEntityProto> m_excludedTypes = new(); // building types excluded from the analysis (everything included by default)
	/// <summary>The building types excluded from the analysis (live set, read by the controller for the final report).</summary>
	public ISet<LayoutEntityProto> ExcludedBuildingTypes => m_excludedTypes;
	/// <summary>Triggered when the building inclusion selection changes (summary refresh).</summary>
	public event Action? BuildingFilterChanged;
	private readonly Cursoor? m_resizeCursor; // cursor shown when hovering over or dragging the resize bars
	private bool m_isVisible;

	public ZoneAnalyzerWindow(UiContext context, ProtosDb protosDb, CursorManager cursorManager)
		: base(context.UiRoot, showPinButton: false, fillParent: true) {
		try {
			// The cursor is optional. If registration fails the panel still works, only without
			// the move cursor, and every use checks for null.
			m_resizeCursor = cursorManager.RegisterCursor(CursorsStyles.Move);
		} catch (Exception ex) {
			Log.Warning($"[ZoneAnalyzer] Curseur de redimensionnement indisponible : {ex.Message}");
		}
		string pollutionIcon = ICON_POLLUTION_FALLBACK;
		// The product's own icon is preferred. The fallback icon is used when the product is
		// missing or its icon path is empty.
		if (protosDb.TryFindProtoIgnoreCase<ProductProto>(POLLUTED_AIR_PROTO_ID, out ProductProto? pollutedAir) &&
			pollutedAir!.IconPath != null && pollutedAir.IconPath.Length > 0) {
			pollutionIcon = pollutedAir.IconPath!;
		} else {
			Log.Warning("[ZoneAnalyzer] Produit 'Product_Virtual_PollutedAir' introuvable, icone de repli utilisee.");
		}
		// Saved sizes are clamped again on load, so a bad or old preference cannot produce an
		// unusable panel.
		m_width = MafiMath.Clamp(PlayerPrefs.GetInt(PREF_WIDTH, DEFAULT_WIDTH), MIN_WIDTH, MAX_WIDTH);
		m_listHeight = MafiMath.Clamp(PlayerPrefs.GetInt(PREF_LIST_HEIGHT, DEFAULT_LIST_HEIGHT), MIN_LIST_HEIGHT, MAX_LIST_HEIGHT);
		// The offset is not clamped, so a saved offset can place the panel partly off screen.
		m_offset = new UnityEngine.Vector2(PlayerPrefs.GetFloat(PREF_OFFSET_X, 0f), PlayerPrefs.GetFloat(PREF_OFFSET_Y, 0f));

		// Top-left position, then shifted by the saved drag offset.
		AbsolutePosition(top: DEFAULT_TOP.px(), right: null, bottom: null, left: DEFAULT_LEFT.px());
		Width(m_width.px());
		applyOffset();

		Header.AlignItemsCenter().JustifyItemsSpaceBetween();
		Header.Add(
			new Row(1.pt()) {
				new Icon(ICON_TITLE).Small().MarginRight(2.pt()),
				new Label(Translations.WindowTitle).FontBold(),
				new ButtonIcon(Button.IconOnly, ICON_INFO, null).IconSize(16.px()).MarginLeft(2.pt()).OnClick(toggleHelp)
					.ObserveSelected(() => m_isHelpVisible).Tooltip(Translations.HelpTooltip),
			},
			new Row(1.pt()) {
				new ButtonIcon(Button.IconOnly, ICON_ALL, null).IconSize(16.px()).OnClick(onSelectAllBuildings)
					.ObserveSelected(() => isAllIncluded).Tooltip(Translations.SelectAllTooltip),
				new ButtonIcon(Button.IconOnly, ICON_NONE, null).IconSize(16.px()).OnClick(onSelectNoneBuildings)
					.ObserveSelected(() => isNoneIncluded).Tooltip(Translations.SelectNoneTooltip),
				new ButtonIcon(Button.IconOnly, pollutionIcon, null).IconSize(20.px()).OnClick(togglePollution)
					.ObserveSelected(() => IncludePollution).Tooltip(Translations.PollutionTooltip),
				new ButtonIcon(Button.IconOnly, ICON_PIN, null).IconSize(16.px()).OnClick(togglePinned)
					.ObserveSelected(() => IsPinned).Tooltip(Translations.PinTooltip),
				new ButtonIcon(Button.IconOnly, ICON_CLOSE, null).IconSize(16.px()).OnClick(hideFromCloseButton).Tooltip(Translations.CloseTooltip),
			});
		// Dragging: grab the title band.
		Header.RootElement.AddManipulator(new PanelDragger(this));

		// Summary row: analyzed buildings, electricity and research.
		m_summaryBuildings = new Label().FontBold();
		m_summaryPowerIcon = new Icon(ICON_ELECTRICITY).Size(14.px());
		m_summaryPower = new Label().FontBold();
		m_summaryResearchIcon = new Icon(ICON_RESEARCH).Size(14.px());
		m_summaryResearch = new Label().FontBold();
		m_summary = new Row(2.pt()) { m_summaryBuildings, m_summaryPowerIcon, m_summaryPower, m_summaryResearchIcon, m_summaryResearch }
			.AlignItemsCenter().Padding(1.pt(), 2.pt());

		m_placeholder = new Label(Translations.Hint).TextCenterMiddle().Color(DIM_COLOR).FontItalic().Padding(4.pt());

		m_buildingsSection = new BuildingsSection();
		// Notices are secondary information: displayed collapsed by default to avoid overloading the panel.
		m_notesSection = new Section(startCollapsed: true);
		m_shortSection = new Section();
		m_okSection = new Section();

		m_helpSection = createHelpSection();
		m_helpSection.Visible(false);

		// Mode toggles and column headers (rebuilt by rebuildToggles()).
		m_togglesHost = new Column().AlignItemsStretch();
		rebuildToggles();
		m_togglesHost.Visible(false);

		m_scroll = new ScrollColumn().AlignItemsStretch().MaxHeight(m_listHeight.px());
		m_scroll.Gap(2.pt());
		m_scroll.Add(m_summary, m_helpSection, m_togglesHost, m_placeholder, m_shortSection, m_okSection, m_buildingsSection, m_notesSection);
		Body.Add(m_scroll);

		Footer.AlignItemsCenter();
		Footer.Add(new ButtonText(Button.Primary, Translations.SelectArea, requestSelectArea).FlexGrow(1).MarginBottom(14.px())
			.Tooltip(Translations.SelectAreaTooltip));

		Add(createResizeEdge()); // logical panel resize bar (right edge)
		Add(createResizeEdgeBottom()); // logical panel resize bar (bottom edge)

		context.UiRoot.AddComponent(this);
		// Built hidden and in the cleared state. The first Show comes from ShowHint or ShowReport.
		this.Hide();
		clear();
		Log.Info($"[ZoneAnalyzer] Fenetre construite (largeur {m_width} px).");
	}

	// --------------------------------------------------------------------------- public API

	/// <summary>
	/// Opens the panel with a report AND the contributing building tiles. The building grid is
	/// rebuilt here (not in <see cref="fill"/>): only a fresh new report should reset the
	/// building inclusion selection.
	/// </summary>
	public void ShowReport(ZoneReport report, IReadOnlyList<BuildingGroup> buildingGroups) {
		try {
			// The exclusion set is reset only here. UpdateReport keeps it, so a refresh does not
			// undo the player's selection.
			m_excludedTypes.Clear(); // a freshly opened report includes every building
			m_buildingGroups = new List<BuildingGroup>(buildingGroups);
			// Keys are product ids, so an expanded row would otherwise reopen under a new report
			// for the same product.
			m_expandedRows.Clear(); // expanded rows belong to the previous report
			m_lastReport = report;
			rebuildBuildingTiles();
			fill(report);
		} catch (Exception ex) {
			// Guard: on failure we return to a state equivalent to "no zone".
			Log.Warning($"[ZoneAnalyzer] Echec de l'affichage du bilan : {ex}");
			clear();
		}
		// Reached even after a failure: the panel still opens, showing the cleared hint state.
		m_isVisible = true;
		this.Show();
	}

	/// <summary>Updates an already-open panel with a new report (without rebuilding the panel).</summary>
	public void UpdateReport(ZoneReport report) {
		// After clear() the panel shows the hint: a refresh of the earlier selection stays out.
		if (m_lastReport == null) {
			return;
		}
		try {
			m_lastReport = report;
			fill(report);
		} catch (Exception ex) {
			Log.Warning($"[ZoneAnalyzer] Echec de l'affichage du bilan : {ex}");
			clear();
		}
	}

	/// <summary>Hint state (waiting for the player's selection).</summary>
	public void ShowHint() {
		// A pinned panel keeps its last report on screen while a new area is being chosen.
		if (!IsPinned) {
			clear(); // no stale data shown while waiting for the new selection
		}
		m_isVisible = true;
		this.Show();
	}

	/// <summary>Hides the panel, unless it is pinned.</summary>
	public void HideWindow() {
		if (IsPinned) {
			return;
		}
		ForceHide();
	}

	/// <summary>Hides the panel even if it is pinned (close button, etc.).</summary>
	public void ForceHide() {
		// Unpinning here means the next ShowHint clears the panel again.
		IsPinned = false;
		m_isVisible = false;
		// The resize cursor is hidden because the pointer may have been over a resize edge, and no
		// leave event is guaranteed once the panel is hidden.
		hideResizeCursor();
		this.Hide();
	}

	private void hideFromCloseButton() {
		ForceHide();
	}

	private void requestSelectArea() {
		SelectAreaRequested?.Invoke();
	}

	private void togglePollution() {
		IncludePollution = !IncludePollution;
		PollutionToggled?.Invoke();
	}

	private void toggleHelp() {
		m_isHelpVisible = !m_isHelpVisible;
		m_helpSection.Visible(m_isHelpVisible);
	}

	// --------------------------------------------------------------------------- building selection

	private bool isAllIncluded => m_buildingGroups.Count > 0 && m_excludedTypes.Count == 0;
	/// <summary>
	/// Uses &gt;= because the excluded set can hold the same number of types as there are groups.
	/// Both checks need at least one group, so with an empty area neither header button shows as
	/// selected.
	/// </summary>
	private bool isNoneIncluded => m_buildingGroups.Count > 0 && m_excludedTypes.Count >= m_buildingGroups.Count;

	private void rebuildBuildingTiles() {
		m_buildingsSection.Grid.Clear();
		int included = 0;
		for (int i = 0; i < m_buildingGroups.Count; i++) {
			BuildingGroup g = m_buildingGroups[i];
			bool isIncluded = !m_excludedTypes.Contains(g.Prototype);
			if (isIncluded) {
				included++;
			}
			m_buildingsSection.Grid.Add(createBuildingTile(g, isIncluded));
		}
		m_buildingsSection.Title(Translations.SectionBuildings(m_buildingGroups.Count, included));
		m_buildingsSection.Visible(m_buildingGroups.Count > 0);
	}

	private UiComponent createBuildingTile(BuildingGroup group, bool included) {
		LayoutEntityProto proto = group.Prototype;
		Icon icon = new Icon(proto.IconPath).Size(44.px()).AlignSelfCenter();
		Label name = new Label(proto.Strings.Name.AsFormatted).TextCenterMiddle().NoTextWrap().MinWidth(0.px());
		Label count = new Label(Translations.BuildingCount(group.Count)).TextCenterMiddle().Color(DIM_COLOR);
		if (!included) {
			icon.Color(DIM_COLOR);
			name.Color(DIM_COLOR);
		}
		UiComponent tile = new Column() { icon, name, count }
			.AlignItemsStretch()
			.Padding(2.pt())
			.OnClick(() => toggleBuildingType(proto))
			.Tooltip(proto.Strings.Name.AsFormatted);
		if (included) {
			tile.Background(SECTION_HEADER_BG);
		}
		return tile;
	}

	private void toggleBuildingType(LayoutEntityProto proto) {
		// Remove returns false when the type was not excluded, so a single call flips the state
		// either way.
		if (!m_excludedTypes.Remove(proto)) {
			m_excludedTypes.Add(proto);
		}
		rebuildBuildingTiles();
		// Only the tiles are rebuilt here. The report itself is refreshed by whoever handles the
		// event, through UpdateReport.
		BuildingFilterChanged?.Invoke();
	}

	private void onSelectAllBuildings() {
		m_excludedTypes.Clear();
		rebuildBuildingTiles();
		BuildingFilterChanged?.Invoke();
	}

	private void onSelectNoneBuildings() {
		// Cleared first so that types left over from an earlier group list do not stay in the set.
		m_excludedTypes.Clear();
		for (int i = 0; i < m_buildingGroups.Count; i++) {
			m_excludedTypes.Add(m_buildingGroups[i].Prototype);
		}
		rebuildBuildingTiles();
		BuildingFilterChanged?.Invoke();
	}

	private void fill(ZoneReport report) {
		// The notes are cleared before the empty check, so an empty report never shows the
		// previous report's notices.
		m_notesSection.Content.Clear();

		// The building section is left untouched on an empty report. Its tiles are only managed by
		// ShowReport and clear.
		if (report.IsEmpty) {
			m_summary.Visible(false);
			m_togglesHost.Visible(false);
			m_placeholder.Value(Translations.Empty);
			m_placeholder.Visible(true);
			m_notesSection.Visible(false);
			m_shortSection.Visible(false);
			m_okSection.Visible(false);
			return;
		}

		m_placeholder.Visible(false);
		m_togglesHost.Visible(true);

		// Summary row: active buildings, then electricity used/produced, then research produced.
		m_summaryBuildings.Value(Translations.SummaryBuildings(report.AnalyzedCount.ToString(CultureInfo.CurrentCulture)));
		var powerParts = new List<string>();
		if (report.PowerKw > 0.0) {
			powerParts.Add(Translations.PowerUsed(formatPower(report.PowerKw)));
		}
		if (report.PowerProducedKw > 0.0) {
			powerParts.Add(Translations.PowerMade(formatPower(report.PowerProducedKw)));
		}
		bool hasPower = powerParts.Count > 0;
		m_summaryPowerIcon.Visible(hasPower);
		m_summaryPower.Visible(hasPower);
		if (hasPower) {
			m_summaryPower.Value(new LocStrFormatted(join(powerParts)));
		}
		bool hasResearch = report.SciencePerMin > 0.0;
		m_summaryResearchIcon.Visible(hasResearch);
		m_summaryResearch.Visible(hasResearch);
		if (hasResearch) {
			m_summaryResearch.Value(new LocStrFormatted(Translations.ResearchMade(formatNumber(report.SciencePerMin) + " /min")));
		}
		m_summary.Visible(true);

		// Informational notices (detail).
		int warnCount = 0;
		if (report.GhostCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnGhosts(report.GhostCount)));
			warnCount++;
		}
		if (report.MultiRecipeCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnMultiRecipe(report.MultiRecipeCount)));
			warnCount++;
		}
		if (report.NoRecipeCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnNoRecipe(report.NoRecipeCount)));
			warnCount++;
		}
		if (report.NoHistoryCount > 0) {
			m_notesSection.Content.Add(
				warningLabel(Translations.WarnNoHistory(report.NoHistoryCount, joinProtoNames(report.NoHistoryProtos))));
			warnCount++;
		}
		if (report.RainHarvesterCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnRainHarvester(report.RainHarvesterCount)));
			warnCount++;
		}
		if (report.WasteSortingCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnWasteSorting(report.WasteSortingCount)));
			warnCount++;
		}
		if (report.OreSortingCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnOreSorting(report.OreSortingCount)));
			warnCount++;
		}
		if (report.SettlementCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnSettlement(report.SettlementCount)));
			warnCount++;
		}
		if (report.MaintenanceLineCount > 0) {
			m_notesSection.Content.Add(warningLabel(Translations.WarnMaintenance));
			warnCount++;
		}
		// Skipped buildings, listed per building type in alphabetical order.
		if (report.SkippedCount > 0 && report.SkippedProtos.Count > 0) {
			m_notesSection.Content.Add(
				warningLabel(Translations.WarnSkipped(report.SkippedCount, joinProtoNames(report.SkippedProtos))));
			warnCount++;
		}
		m_notesSection.Title(Translations.SectionNotes(warnCount));
		m_notesSection.Visible(warnCount > 0);

		// Production rows, one line per product, split in two sections: shortages (Net < 0) first, then OK (Net ≥ 0).
		// The header row above already labels the columns, so they are not repeated per section.
		m_shortSection.Content.Clear();
		m_okSection.Content.Clear();
		int shortCount = 0;
		int okCount = 0;
		foreach (ProductLine line in report.Lines) {
			// Uses the raw Net, so the full-speed figure decides the section even while right-now
			// mode is shown.
			bool isShort = line.Net < 0.0;
			Section target = isShort ? m_shortSection : m_okSection;
			// The index is counted per section, so the alternating shading restarts in each
			// section.
			int index = isShort ? shortCount++ : okCount++;
			target.Content.Add(createRow(line, alternate: index % 2 == 1));
		}
		m_shortSection.Title(Translations.SectionShortage(shortCount));
		m_shortSection.Visible(shortCount > 0);
		m_okSection.Title(Translations.SectionOk(okCount));
		m_okSection.Visible(okCount > 0);
	}

	/// <summary>
	/// One product row: expand arrow, icon, name, optional warning indicator, coverage bar and the
	/// Makes / Needs / Net cells for the active mode. Clicking the row expands its breakdown.
	/// </summary>
	private UiComponent createRow(ProductLine line, bool alternate) {
		// The product id string is the key that keeps expansion state across refills.
		string key = line.Product.Id.ToString();
		bool expanded = m_expandedRows.Contains(key);
		bool produces = line.ProducerCount > 0;
		bool consumes = line.ConsumerCount > 0;
		bool disposes = line.DisposalCount > 0;
		bool alsoTakes = line.AltIntakeCount > 0;

		string makesText;
		string needsText;
		string netText;
		ColorRgba netColor;
		// Maintenance shows only what is made. Its demand covers the whole base, so Needs and Net
		// within the selection are shown as dashes.
		if (line.IsMaintenance) {
			makesText = produces ? formatAmount(line, m_showRightNow ? line.ProdActual : line.ProdCapacity) : DASH;
			needsText = DASH;
			netText = DASH;
			netColor = DIM_COLOR;
		} else if (!m_showRightNow) {
			makesText = produces ? formatAmount(line, line.ProdCapacity) : DASH;
			// With no consumer, disposal or alternative intake capacity fills the Needs column. It
			// is shown greyed further down, because it is an intake rather than a demand.
			needsText = consumes ? formatAmount(line, line.ConsCapacity)
				: (disposes || alsoTakes) ? formatAmount(line, line.AbsorbCapacity) : DASH;
			string net = formatSignedAmount(line, line.Net);
			netText = net + unitSuffix(line);
			// The sign is taken from the formatted text, not the raw value, so a tiny net such as
			// -0.02 shows as a grey "0" rather than a red "0".
			netColor = net == "0" ? DIM_COLOR : line.Net < 0.0 ? SHORT_COLOR : SURPLUS_COLOR;
		} else {
			// A count above zero is not enough: the right-now figures are only used once some
			// capacity is actually built.
			bool hasProd = produces && line.ProdCapacityBuilt > 0.0;
			bool hasCons = consumes && line.ConsCapacityBuilt > 0.0;
			makesText = hasProd ? formatAmount(line, line.ProdActual) : DASH;
			needsText = hasCons ? formatAmount(line, line.ConsActual) : DASH;
			// Waste has no meaningful right-now balance, and with neither side built there is
			// nothing to net.
			if (line.IsWaste || (!hasProd && !hasCons)) {
				netText = DASH;
				netColor = DIM_COLOR;
			} else {
				// A side that is not built counts as 0, so only the figures actually displayed are
				// subtracted.
				double netValue = (hasProd ? line.ProdActual : 0.0) - (hasCons ? line.ConsActual : 0.0);
				string net = formatSignedAmount(line, netValue);
				netText = net + unitSuffix(line);
				netColor = net == "0" ? DIM_COLOR : netValue < 0.0 ? SHORT_COLOR : SURPLUS_COLOR;
			}
		}

		Row header = new Row(2.pt()) {
			new Icon(expanded ? ICON_ARROW_DOWN : ICON_ARROW_RIGHT).Size(10.px()).Color(DIM_COLOR),
			new Icon(line.Product.IconPath).Size(16.px()),
			new Label(line.Product.Strings.Name.AsFormatted).FlexGrow(1).MinWidth(0.px()).NoTextWrap(),
		}.AlignItemsCenter();
		if (line.StarvedCount > 0 || line.BackedUpCount > 0) {
			header.Add(new Icon(ICON_WARNING).Size(12.px()).Color(WARN_COLOR).Tooltip(warningTooltip(line)));
		}
		header.Add(createBar(line));
		Label makesCell = numberCell(makesText, NUM_CELL_WIDTH);
		if (makesText == DASH) {
			makesCell.Color(DIM_COLOR);
		}
		Label needsCell = numberCell(needsText, NUM_CELL_WIDTH);
		// When the same product also has consumers, the column holds a real demand and keeps its
		// normal color.
		bool needsIsIntake = !consumes && (disposes || alsoTakes); // removal/intake capacity, not a demand
		if (needsText == DASH || needsIsIntake) {
			needsCell.Color(DIM_COLOR);
		}
		Label netCell = numberCell(netText, NET_CELL_WIDTH).FontBold().Color(netColor);
		header.Add(makesCell, needsCell, netCell);

		// The whole row handles the click, so clicking the breakdown also collapses it.
		Column row = new Column() { header }
			.AlignItemsStretch()
			.Padding(1.pt(), 2.pt())
			.OnClick(() => toggleRowExpanded(key))
			.Tooltip(Translations.RowTooltip);
		if (expanded) {
			row.Add(createProductBreakdown(line, produces, consumes, disposes, alsoTakes));
		}
		if (alternate) {
			row.Background(ROW_ALT_BG);
		}
		return row;
	}

	/// <summary>
	/// One product's breakdown, rendered under its row when the row is expanded: the full-speed
	/// figures, then the right-now figures, each with its own label.
	/// </summary>
	private UiComponent createProductBreakdown(ProductLine line, bool produces, bool consumes, bool disposes, bool alsoTakes) {
		var column = new Column().AlignItemsStretch().MarginLeft(12.pt());

		var fullParts = new List<string>();
		if (produces) {
			fullParts.Add(Translations.FragMakes(formatAmount(line, line.ProdCapacity)));
		}
		if (consumes) {
			fullParts.Add(Translations.FragNeeds(formatAmount(line, line.ConsCapacity)));
		}
		if (disposes) {
			fullParts.Add(Translations.FragDispose(formatAmount(line, line.DisposalCapacity)));
		}
		if (alsoTakes) {
			fullParts.Add(Translations.FragAlsoTakes(formatAmount(line, line.AltIntakeCapacity)));
		}
		// Maintenance is a whole-base demand (global, not clipped by the selection): show it apart.
		if (line.IsMaintenance) {
			column.Add(new Label(Translations.MaintenanceWholeBase(formatAmount(line, line.GlobalDemandPerMin),
						formatAmount(line, line.GlobalDemandMaxPerMin))).Color(DIM_COLOR));
		}
		column.Add(new Label(new LocStrFormatted(Translations.LabelFullSpeed + "   " + join(fullParts))).Color(DIM_COLOR));

		var liveParts = new List<string>();
		// Uses the same built-capacity test as the table, so the right-now line matches the Makes
		// and Needs cells.
		if (produces && line.ProdCapacityBuilt > 0.0) {
			liveParts.Add(Translations.FragMakes(formatAmount(line, line.ProdActual)));
		}
		if (consumes && line.ConsCapacityBuilt > 0.0) {
			liveParts.Add(Translations.FragUses(formatAmount(line, line.ConsActual)));
		}
		// The right-now line is left out entirely when nothing is built, rather than shown empty.
		if (liveParts.Count > 0) {
			column.Add(new Label(new LocStrFormatted(Translations.LabelRightNow + "   " + join(liveParts))).Color(DIM_COLOR));
		}

		// Not shown for mechanical power, because formatNumber here would show raw internal units
		// with no MW conversion.
		if (line.ImportNeeded > 0.0 && !line.IsMechPower) {
			column.Add(new Label(Translations.ImportNeeded(formatNumber(line.ImportNeeded))).Color(DIM_COLOR));
		}
		if (line.StarvedCount > 0) {
			// The maximum fraction is turned into a whole percentage. For example, 0.426 becomes
			// 43.
			int pct = (int)Math.Round(line.StarvedFractionMax * 100.0);
			column.Add(warningRow(Translations.Starved(line.StarvedCount, pct)));
		}
		if (line.BackedUpCount > 0) {
			int pct = (int)Math.Round(line.BackedUpFractionMax * 100.0);
			column.Add(warningRow(Translations.BackedUp(line.BackedUpCount, pct)));
		}
		return column;
	}

	private void toggleRowExpanded(string key) {
		if (!m_expandedRows.Remove(key)) {
			m_expandedRows.Add(key);
		}
		// Rebuilds every row from the last report. The report is not computed again.
		refill();
	}

	/// <summary>
	/// Compact 70 px coverage bar for one product (filled fraction of 100 %): red below 50 %,
	/// orange below 100 %, green when covered. The fill is a percentage width of its track.
	/// </summary>
	private UiComponent createBar(ProductLine line) {
		if (line.IsMaintenance) {
			// Global, not clipped by the selection: no meaningful selection coverage to draw.
			return new UiComponent().Height(BAR_HEIGHT.px()).Width(BAR_WIDTH_INLINE.px());
		}
		double fraction = coverageFraction(line);
		// 0.999 rather than 1.0 lets a ratio that lands just under 1 still show green.
		ColorRgba color = fraction >= 0.999 ? BAR_GREEN : fraction >= 0.5 ? BAR_ORANGE : BAR_RED;
		var fill = new UiComponent().Background(color);
		float widthPercent = (float)(fraction * 100.0);
		// Coverage of 0.01 would be only 1% of the 70 px track, under one pixel, so it is raised
		// to 3%. Zero coverage stays at zero.
		if (widthPercent > 0f && widthPercent < 3f) {
			widthPercent = 3f; // a sliver of color must stay visible for tiny nonzero coverage
		}
		fill.RootElement.style.width = new StyleLength(Length.Percent(widthPercent));
		var track = new Row(0.pt());
		track.Add(fill);
		return track.AlignItemsStretch().Height(BAR_HEIGHT.px()).Width(BAR_WIDTH_INLINE.px())
			.Background(BAR_TRACK_BG);
	}

	/// <summary>
	/// Coverage fraction in [0, 1] under the active mode: full-speed capacities or today's
	/// actual flows. See <see cref="createBar"/>.
	/// </summary>
	private double coverageFraction(ProductLine line) {
		double consVal, prodVal;
		// Waste lines always use capacities, even in right-now mode: for them production is the
		// demand to cover and what they can take in is the supply, so the roles are swapped below.
		if (line.IsWaste || !m_showRightNow) {
			// Capacities; waste lines compare what they can take in (disposal and alternative
			// intake, as Net does) against production.
			consVal = line.IsWaste ? line.ProdCapacity : line.ConsCapacity;
			prodVal = line.IsWaste ? line.AbsorbCapacity : line.ProdCapacity;
		} else {
			// Today's buildings: actual consumption vs actual production, zero when none are built.
			consVal = (line.ConsumerCount > 0 && line.ConsCapacityBuilt > 0.0) ? line.ConsActual : 0.0;
			prodVal = (line.ProducerCount > 0 && line.ProdCapacityBuilt > 0.0) ? line.ProdActual : 0.0;
		}
		// Zero or negative demand counts as fully covered, which also keeps the division below
		// from dividing by zero.
		if (consVal <= 0.0) {
			return 1.0; // nothing to cover
		}
		// Capped at 1 so a surplus never draws past the track. For example, making 30 against
		// needing 40 gives 0.75, an orange bar.
		return Math.Min(1.0, prodVal / consVal);
	}

	/// <summary>Tooltip of the warning indicator: one line per shortfall aggregate (starved / backed up).</summary>
	private static LocStrFormatted warningTooltip(ProductLine line) {
		var parts = new List<string>();
		if (line.StarvedCount > 0) {
			parts.Add(Translations.StarvedText(line.StarvedCount, (int)Math.Round(line.StarvedFractionMax * 100.0)));
		}
		if (line.BackedUpCount > 0) {
			parts.Add(Translations.BackedUpText(line.BackedUpCount, (int)Math.Round(line.BackedUpFractionMax * 100.0)));
		}
		return new LocStrFormatted(string.Join("\n", parts));
	}

	/// <summary>
	/// Header row of the product list: the two mode toggles, then the Makes/Needs/Net column
	/// headers aligned over the row cells.
	/// </summary>
	private void rebuildToggles() {
		m_togglesHost.Clear();
		// Mode toggles on the left, a spacer, an empty cell over the bar column, then the number headers.
		var row = new Row(2.pt());
		row.Add(toggleLabel(Translations.ModeFullSpeed, !m_showRightNow, () => setMode(false)));
		row.Add(toggleLabel(Translations.ModeRightNow, m_showRightNow, () => setMode(true)));
		row.Add(new UiComponent().FlexGrow(1).MinWidth(0.px()));
		row.Add(new UiComponent().Width(BAR_WIDTH_INLINE.px()));
		row.Add(headerCell(Translations.ColMakes, NUM_CELL_WIDTH));
		row.Add(headerCell(Translations.ColNeeds, NUM_CELL_WIDTH));
		row.Add(headerCell(Translations.ColNet, NET_CELL_WIDTH));
		var host = row.AlignItemsCenter().Background(SECTION_HEADER_BG).Padding(1.pt(), 2.pt());
		m_togglesHost.Add(host);
	}

	/// <summary>A "radio-style" text toggle: active = bold + highlighted background, otherwise greyed.</summary>
	private Label toggleLabel(string text, bool active, Action onClick) {
		var label = new Label(new LocStrFormatted(text)).NoTextWrap().Padding(1.pt(), 2.pt()).OnClick(onClick);
		if (active) {
			label.FontBold().Background(TOGGLE_ACTIVE_BG);
		} else {
			label.Color(DIM_COLOR);
		}
		return label;
	}

	/// <summary>Column-header cell: fixed width, muted color, right-aligned text over its number column.</summary>
	private static Label headerCell(string text, int width) {
		return alignRight(new Label(new LocStrFormatted(text)).Color(DIM_COLOR).NoTextWrap().Width(width.px()));
	}

	/// <summary>Numeric cell aligned under its Makes / Needs / Net column.</summary>
	private static Label numberCell(string text, int width) {
		return alignRight(new Label(new LocStrFormatted(text)).NoTextWrap().Width(width.px()));
	}

	private static Label alignRight(Label label) {
		label.RootElement.style.unityTextAlign = TextAnchor.MiddleRight;
		return label;
	}

	/// <summary>Switches the displayed production mode; rebuilds the toggle row and refreshes the table.</summary>
	private void setMode(bool showRightNow) {
		// Clicking the already active toggle does nothing, so it causes no rebuild.
		if (m_showRightNow == showRightNow) {
			return;
		}
		m_showRightNow = showRightNow;
		// The toggle row is rebuilt because the active style is set only when a label is created.
		rebuildToggles();
		refill();
	}

	/// <summary>Refreshes the view for the current mode, using the last displayed report.</summary>
	private void refill() {
		// Null after clear(), so a click still queued against a stale zone draws nothing.
		if (m_lastReport == null) {
			return;
		}
		try {
			fill(m_lastReport);
		} catch (Exception ex) {
			Log.Warning($"[ZoneAnalyzer] Echec du reaffichage du bilan : {ex}");
			clear();
		}
	}

	private static string join(List<string> parts) {
		return string.Join("  ·  ", parts.ToArray());
	}

	/// <summary>Comma-separated, alphabetically sorted list of the localized names of the given building types.</summary>
	private static string joinProtoNames(HashSet<LayoutEntityProto> protos) {
		var names = new List<string>(protos.Count);
		foreach (LayoutEntityProto proto in protos) {
			// Null entries are skipped instead of failing the whole list.
			if (proto != null) {
				names.Add(proto.Strings.Name.TranslatedString);
			}
		}
		// Sorted with the current culture so the order matches the translated names the player
		// reads.
		names.Sort(StringComparer.CurrentCulture);
		return string.Join(", ", names.ToArray());
	}

	/// <summary>Informational line with a warning icon (Warning-v2), displayed in a product's breakdown.</summary>
	private static UiComponent warningRow(LocStrFormatted text) {
		var row = new Row(2.pt());
		row.Add(new Icon(ICON_WARNING).Size(12.px()).Color(WARN_COLOR));
		row.Add(new Label(text).Color(WARN_COLOR).FlexGrow(1).MinWidth(0.px()));
		return row.AlignItemsCenter();
	}

	/// <summary>Purely textual warning (no icon), used inline in the warnings section.</summary>
	private static Label warningLabel(LocStrFormatted text) {
		return new Label(text).Padding(1.pt(), 2.pt()).Color(WARN_COLOR).FontItalic();
	}

	// --------------------------------------------------------------------------- number formatting

	/// <summary>Formatting for production/consumption values (global amounts/min or %).</summary>
	private static string formatNumber(double value) {
		// Three bands. From 10 upward, whole numbers (12.6 becomes "13"). From 0.05, one optional
		// decimal (3.25 becomes "3.2" or "3.3" depending on rounding, 2.0 becomes "2"). Anything
		// smaller shows as "0", including negatives such as -0.01.
		double abs = Math.Abs(value);
		if (abs >= 10.0) {
			return Math.Round(value).ToString("0", CultureInfo.CurrentCulture);
		}
		if (abs >= 0.05) {
			return value.ToString("0.#", CultureInfo.CurrentCulture);
		}
		return "0";
	}

	/// <summary>
	/// Electricity globals come in kW: below 1 MW they are displayed in kW; from 1 MW up, in MW.
	/// </summary>
	private static string formatPower(double kw) {
		// For example, 850 kW shows as "850 kW", and 2,400 kW shows as "2.4 MW".
		if (kw < KW_PER_MW) {
			return formatNumber(kw) + " kW";
		}
		return formatNumber(kw / KW_PER_MW) + " MW";
	}

	/// <summary>An amount as displayed: raw units, converted from internal mechanical-power units to MW for mech lines.</summary>
	private static string formatAmount(ProductLine line, double value) {
		// Mechanical power is stored in raw internal units. Dividing by MechPowerRawPerMw converts
		// it to MW for display.
		return formatNumber(line.IsMechPower ? value / ZoneAnalysis.MechPowerRawPerMw : value);
	}

	private static string formatSignedAmount(ProductLine line, double value) {
		return formatSigned(line.IsMechPower ? value / ZoneAnalysis.MechPowerRawPerMw : value);
	}

	/// <summary>Unit suffix appended to an amount's value: amounts/min for products, MW for mech lines (no "/min").</summary>
	private static string unitSuffix(ProductLine line) {
		return line.IsMechPower ? " MW" : " /min";
	}

	/// <summary>Formatting for net balances: explicit sign (e.g. "+12"); 0 is neutral.</summary>
	private static string formatSigned(double value) {
		string number = formatNumber(value);
		// The "+" is added only when the rounded text is not "0", so 0.02 shows as "0" and not
		// "+0".
		if (value > 0.0 && number != "0") {
			return "+" + number;
		}
		return number;
	}

	private void togglePinned() {
		IsPinned = !IsPinned;
	}

	// --------------------------------------------------------------------------- UI helpers

	/// <summary>Expand/collapse section with a header always visible (arrow + title).</summary>
	private sealed class Section : Column {
		private readonly Label m_title;
		private readonly Icon m_chevron;
		private bool m_isCollapsed;
		public readonly Column Content;

		public Section(bool startCollapsed = false) {
			this.AlignItemsStretch();
			m_chevron = new Icon(ICON_ARROW_DOWN).Size(12.px());
			m_title = new Label().FontBold().FlexGrow(1).MinWidth(0.px());
			var header = new Row(2.pt()) { m_chevron, m_title }.AlignItemsCenter()
				.Background(SECTION_HEADER_BG).Padding(1.pt(), 2.pt()).OnClick(toggle);
			Add(header.Tooltip(Translations.CollapseTooltip));
			Content = new Column().AlignItemsStretch();
			Add(Content);
			if (startCollapsed) {
				// Collapsing goes through toggle(), so the chevron and the content stay in step.
				toggle();
			}
		}

		public void Title(LocStrFormatted text) {
			m_title.Value(text);
		}

		private void toggle() {
			m_isCollapsed = !m_isCollapsed;
			Content.Visible(!m_isCollapsed);
			m_chevron.Value(m_isCollapsed ? ICON_ARROW_RIGHT : ICON_ARROW_DOWN);
		}
	}

	/// <summary>Collapsible "Buildings in area" section whose body is a tile grid.</summary>
	private sealed class BuildingsSection : Column {
		private readonly Label m_title;
		private readonly Icon m_chevron;
		private readonly Column m_content;
		private bool m_isCollapsed;
		public readonly Mafi.Unity.UiToolkit.Library.Grid Grid;

		public BuildingsSection() {
			this.AlignItemsStretch();
			m_chevron = new Icon(ICON_ARROW_DOWN).Size(12.px());
			m_title = new Label().FontBold().FlexGrow(1).MinWidth(0.px());
			var header = new Row(2.pt()) { m_chevron, m_title }.AlignItemsCenter()
				.Background(SECTION_HEADER_BG).Padding(1.pt(), 2.pt()).OnClick(toggle);
			Add(header.Tooltip(Translations.CollapseTooltip));
			Grid = new Mafi.Unity.UiToolkit.Library.Grid(3, 4.px(), 6.px());
			m_content = new Column() { Grid.Component }.AlignItemsStretch();
			Add(m_content);
		}

		public void Title(LocStrFormatted text) {
			m_title.Value(text);
		}

		private void toggle() {
			m_isCollapsed = !m_isCollapsed;
			m_content.Visible(!m_isCollapsed);
			m_chevron.Value(m_isCollapsed ? ICON_ARROW_RIGHT : ICON_ARROW_DOWN);
		}
	}

	private Column createHelpSection() {
		var column = new Column().AlignItemsStretch();
		column.Add(new Label(Translations.HelpTitle).FontBold().Background(SECTION_HEADER_BG).Padding(1.pt(), 2.pt()));
		column.Add(helpLine(Translations.HelpFullSpeed));
		column.Add(helpLine(Translations.HelpRightNow));
		column.Add(helpLine(Translations.HelpRain));
		column.Add(helpLine(Translations.HelpNoCounters));
		column.Add(helpLine(Translations.HelpPower));
		return column;
	}

	private static Label helpLine(LocStrFormatted text) {
		return new Label(text).Padding(1.pt(), 2.pt());
	}

	/// <summary>Invalidates any lingering report: row click → fill() called with a stale zone.</summary>
	private void clear() {
		// The report, expanded rows, building groups and exclusions are all reset here, so this
		// matches a panel that has never shown a report.
		m_summary.Visible(false);
		m_lastReport = null;
		m_expandedRows.Clear();
		m_togglesHost.Visible(false);
		// Clears the copy made in ShowReport. The list the caller passed in is not changed.
		m_buildingGroups.Clear();
		m_excludedTypes.Clear();
		m_buildingsSection.Grid.Clear();
		m_buildingsSection.Visible(false);
		m_notesSection.Content.Clear();
		m_notesSection.Visible(false);
		m_shortSection.Visible(false);
		m_okSection.Visible(false);
		m_placeholder.Value(Translations.Hint);
		m_placeholder.Visible(true);
	}

	/// <summary>
	/// Drags the panel via its title band. A custom <see cref="PointerManipulator"/> with
	/// pointer capture is used.
	/// </summary>
	private sealed class PanelDragger : PointerManipulator {
		private readonly ZoneAnalyzerWindow m_panel;
		private int? m_pointerId;
		private UnityEngine.Vector2 m_startPointer;
		private UnityEngine.Vector2 m_startOffset;

		public PanelDragger(ZoneAnalyzerWindow panel) {
			m_panel = panel;
			activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
		}

		protected override void RegisterCallbacksOnTarget() {
			target.RegisterCallback<PointerDownEvent>(onDown);
			target.RegisterCallback<PointerMoveEvent>(onMove);
			target.RegisterCallback<PointerUpEvent>(onUp);
		}

		protected override void UnregisterCallbacksFromTarget() {
			target.UnregisterCallback<PointerDownEvent>(onDown);
			target.UnregisterCallback<PointerMoveEvent>(onMove);
			target.UnregisterCallback<PointerUpEvent>(onUp);
		}

		private void onDown(PointerDownEvent e) {
			// A drag that is already running ignores any second pointer until its own pointer is
			// released.
			if (m_pointerId != null || !CanStartManipulation(e)) {
				return;
			}
			m_pointerId = e.pointerId;
			m_startPointer = new UnityEngine.Vector2(e.position.x, e.position.y);
			m_startOffset = m_panel.m_offset;
			// Capturing the pointer keeps move and up events coming here even when the cursor
			// leaves the header.
			PointerCaptureHelper.CapturePointer(target, e.pointerId);
		}

		private void onMove(PointerMoveEvent e) {
			if (m_pointerId == null) {
				return;
			}
			// The movement is measured from the press point and added to the offset at that time,
			// so no error builds up across events.
			UnityEngine.Vector2 delta = new UnityEngine.Vector2(e.position.x, e.position.y) - m_startPointer;
			m_panel.moveTo(m_startOffset + delta);
		}

		private void onUp(PointerUpEvent e) {
			if (m_pointerId == null) {
				return;
			}
			PointerCaptureHelper.ReleasePointer(target, m_pointerId.Value);
			m_pointerId = null;
			// The offset is saved only when the button is released, not on every move.
			m_panel.saveOffset();
		}
	}

	private void applyOffset() {
		// Truncated to whole pixels for the translation, while the unrounded offset is what gets
		// saved.
		TranslateX(((int)m_offset.x).px());
		TranslateY(((int)m_offset.y).px());
	}

	private void moveTo(UnityEngine.Vector2 offset) {
		m_offset = offset;
		applyOffset();
	}

	private void saveOffset() {
		PlayerPrefs.SetFloat(PREF_OFFSET_X, m_offset.x);
		PlayerPrefs.SetFloat(PREF_OFFSET_Y, m_offset.y);
	}

	private void setWidth(int width) {
		m_width = MafiMath.Clamp(width, MIN_WIDTH, MAX_WIDTH);
		Width(m_width.px());
	}

	private void saveWidth() {
		PlayerPrefs.SetInt(PREF_WIDTH, m_width);
	}

	private void setListHeight(int height) {
		m_listHeight = MafiMath.Clamp(height, MIN_LIST_HEIGHT, MAX_LIST_HEIGHT);
		applyListHeight();
	}

	private void applyListHeight() {
		m_scroll.MaxHeight(m_listHeight.px());
	}

	/// <summary>
	/// List height as currently rendered (the resolved layout height of the scroll), which may
	/// be smaller than the cap; falls back to the cap before layout.
	/// </summary>
	private int currentListHeight() {
		// The resolved height can be NaN, or close to 0, before the first layout pass.
		float h = m_scroll.RootElement.resolvedStyle.height;
		if (float.IsNaN(h) || h <= 1f) {
			return m_listHeight; // layout not computed yet: fall back to the cap
		}
		return (int)h;
	}

	private void saveListHeight() {
		PlayerPrefs.SetInt(PREF_LIST_HEIGHT, m_listHeight);
	}

	/// <summary>
	/// Slim right-edge strip dragged with the left button to resize the panel (width).
	/// </summary>
	private UiComponent createResizeEdge() {
		// Anchored to the top, right and bottom, so the strip covers the whole right edge.
		var edge = new UiComponent().AbsolutePosition(0.px(), 0.px(), 0.px(), null).Width(RESIZE_EDGE_WIDTH.px())
			.Background(ColorRgba.White.SetA(12))
			.Tooltip(Translations.ResizeTooltip);
		addResizeCursorHover(edge);
		edge.RootElement.AddManipulator(new WidthResizer(this));
		return edge;
	}

	/// <summary>Shows the resize cursor while the pointer hovers a resize edge.</summary>
	private void addResizeCursorHover(UiComponent edge) {
		// Enter and leave handle hover only. During a drag the move handlers show the cursor
		// again.
		edge.RootElement.RegisterCallback<PointerEnterEvent>(_ => showResizeCursor());
		edge.RootElement.RegisterCallback<PointerLeaveEvent>(_ => hideResizeCursor());
	}

	/// <summary>Shows the resize cursor while dragging (or hovering) a resize edge.</summary>
	private void showResizeCursor() {
		m_resizeCursor?.Show();
	}
	private void hideResizeCursor() {
		m_resizeCursor?.Hide();
	}

	/// <summary>Bottom-edge strip dragged downward to resize the scrollable list height.</summary>
	private UiComponent createResizeEdgeBottom() {
		var edge = new UiComponent()
			.AbsolutePosition(null, RESIZE_EDGE_WIDTH.px(), 0.px(), 0.px()).Height(RESIZE_EDGE_HEIGHT.px())
			.Background(ColorRgba.White.SetA(12))
			.Tooltip(Translations.ResizeHeightTooltip);
		addResizeCursorHover(edge);
		edge.RootElement.AddManipulator(new HeightResizer(this));
		return edge;
	}

	private sealed class WidthResizer : PointerManipulator {
		private readonly ZoneAnalyzerWindow m_panel;
		private int? m_pointerId;
		private float m_startPointerX;
		private int m_startWidth;

		public WidthResizer(ZoneAnalyzerWindow panel) {
			m_panel = panel;
			activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
		}

		protected override void RegisterCallbacksOnTarget() {
			target.RegisterCallback<PointerDownEvent>(onDown);
			target.RegisterCallback<PointerMoveEvent>(onMove);
			target.RegisterCallback<PointerUpEvent>(onUp);
		}

		protected override void UnregisterCallbacksFromTarget() {
			target.UnregisterCallback<PointerDownEvent>(onDown);
			target.UnregisterCallback<PointerMoveEvent>(onMove);
			target.UnregisterCallback<PointerUpEvent>(onUp);
		}

		private void onDown(PointerDownEvent e) {
			if (m_pointerId != null || !CanStartManipulation(e)) {
				return;
			}
			m_pointerId = e.pointerId;
			m_startPointerX = e.position.x;
			m_startWidth = m_panel.m_width;
			PointerCaptureHelper.CapturePointer(target, e.pointerId);
			e.StopPropagation(); // don't let the panel drag start at the same time
		}

		private void onMove(PointerMoveEvent e) {
			if (m_pointerId == null) {
				return;
			}
			float deltaX = e.position.x - m_startPointerX;
			// The width is clamped to between 320 and 900 px. Dragging past a limit leaves it at
			// that limit until the pointer comes back.
			m_panel.setWidth(m_startWidth + (int)deltaX);
			m_panel.showResizeCursor();
			// Stopping propagation keeps the header's drag manipulator from also reacting.
			e.StopPropagation();
		}

		private void onUp(PointerUpEvent e) {
			if (m_pointerId == null) {
				return;
			}
			PointerCaptureHelper.ReleasePointer(target, m_pointerId.Value);
			m_pointerId = null;
			// The width is saved only when the button is released.
			m_panel.saveWidth();
			e.StopPropagation();
		}
	}

	private sealed class HeightResizer : PointerManipulator {
		private readonly ZoneAnalyzerWindow m_panel;
		private int? m_pointerId;
		private float m_startPointerY;
		private int m_startHeight;

		public HeightResizer(ZoneAnalyzerWindow panel) {
			m_panel = panel;
			activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
		}

		protected override void RegisterCallbacksOnTarget() {
			target.RegisterCallback<PointerDownEvent>(onDown);
			target.RegisterCallback<PointerMoveEvent>(onMove);
			target.RegisterCallback<PointerUpEvent>(onUp);
		}

		protected override void UnregisterCallbacksFromTarget() {
			target.UnregisterCallback<PointerDownEvent>(onDown);
			target.UnregisterCallback<PointerMoveEvent>(onMove);
			target.UnregisterCallback<PointerUpEvent>(onUp);
		}

		private void onDown(PointerDownEvent e) {
			if (m_pointerId != null || !CanStartManipulation(e)) {
				return;
			}
			m_pointerId = e.pointerId;
			m_startPointerY = e.position.y;
			// Starts from the height actually rendered, not the cap. If the list is shorter than
			// its cap, dragging then starts from what the player sees.
			m_startHeight = m_panel.currentListHeight();
			PointerCaptureHelper.CapturePointer(target, e.pointerId);
			e.StopPropagation();
		}

		private void onMove(PointerMoveEvent e) {
			if (m_pointerId == null) {
				return;
			}
			float deltaY = e.position.y - m_startPointerY;
			// Moving down makes the list taller. The result is clamped to between 160 and 1200 px.
			m_panel.setListHeight(m_startHeight + (int)deltaY);
			m_panel.showResizeCursor();
			e.StopPropagation();
		}

		private void onUp(PointerUpEvent e) {
			if (m_pointerId == null) {
				return;
			}
			PointerCaptureHelper.ReleasePointer(target, m_pointerId.Value);
			m_pointerId = null;
			m_panel.saveListHeight();
			e.StopPropagation();
		}
	}
}
