/*
 * Adds an F9 toolbar tool that lets the player pick a map area, keeps only production-type
 * buildings and shows a ZoneAnalysis report in ZoneAnalyzerWindow. The tool is activated by the
 * toolbar or by the window's select-area button, and Activate then shows a hint. When a selection
 * arrives, it is stored, analyzed and shown. m_disarmRequested is then set, so the next
 * InputUpdate closes the tool. The window's pollution and building-filter events re-run the
 * analysis on the stored selection. Two flags carry state between Activate, Deactivate and
 * InputUpdate and are reset on each deactivation.
 */
using System.Collections.Generic;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Environment;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Maintenance;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.AreaTool;
using Mafi.Unity.InputControl.Factory;
using Mafi.Unity.UiStatic.Cursors;
using Mafi.Unity.UiStatic.Toolbar;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Controllers.Tools;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Terrain;
using UnityEngine;
using Mafi.Base.Prototypes.Machines;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Buildings.ResearchLab;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Buildings.Waste;

namespace ZoneAnalyzer {

    /// <summary>
    /// This attribute lets RegisterAllGlobalDependencies in the mod class register and construct
    /// the tool.
    /// </summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class ZoneAnalyzerTool : BaseEntityCursorInputController<IAreaSelectableEntity>, IHotReloadUi {

        /// <summary>
        /// Each color takes an RGB hex value and an alpha of 0xc0, which is 192 of 255, or about
        /// 75% opacity.
        /// </summary>
        private static readonly ColorRgba COLOR_HIGHLIGHT = new ColorRgba(0x4fa8de, 0xc0);
        private static readonly ColorRgba COLOR_HIGHLIGHT_CONFIRM = new ColorRgba(0x7fd4ff, 0xc0);
        private static readonly ColorRgba COLOR_HIGHLIGHT_ERROR = new ColorRgba(0xe05a5a, 0xc0);

        private const float BUTTON_ORDER = 1100f;
        private const string ICON = "Assets/Unity/UserInterface/Toolbar/Stats.svg";
        private const string SOUND_SUCCESS = "Assets/Unity/UserInterface/Audio/ButtonClick.prefab";

        private readonly ZoneAnalyzerWindow m_window;
        private readonly IUnityInputMgr m_inputMgr;
        private readonly WeatherManager m_weatherManager;
        private readonly ProtosDb m_protosDb;
        private readonly MaintenanceManager m_maintenanceManager;

        /// <summary>
        /// Set when the tool must close itself, either after a selection or after hiding the window
        /// on a repeated toolbar press.
        /// </summary>
        private bool m_disarmRequested;
        /// <summary>
        /// True only between onSelectAreaRequested and the Activate that its activation triggers.
        /// </summary>
        private bool m_activatingFromWindowButton;
        /// <summary>
        /// Stays null until the first selection, so the re-analysis handlers do nothing before
        /// then.
        /// </summary>
        private List<IAreaSelectableEntity> m_lastSelection;

        public ZoneAnalyzerTool(
            ToolbarHud toolbar,
            UiContext context,
            CursorPickingManager cursorPickingManager,
            CursorManager cursorManager,
            AreaSelectionToolFactory areaSelectionToolFactory,
            NewInstanceOf<TerrainAreaOutlineRenderer> terrainOutlineRenderer,
            IEntitiesManager entitiesManager,
            NewInstanceOf<EntityHighlighter> highlighter,
            IUnityInputMgr inputMgr,
            WeatherManager weatherManager,
            ProtosDb protosDb,
            MaintenanceManager maintenanceManager,
            ZoneAnalyzerWindow window)
            : base(toolbar, context, cursorPickingManager, cursorManager, areaSelectionToolFactory, terrainOutlineRenderer, entitiesManager, highlighter, default(Option<NewInstanceOf<TransportTrajectoryHighlighter>>), null, null, SOUND_SUCCESS, default(Option<FilterToolbox>)) {
            m_window = window;
            m_inputMgr = inputMgr;
            m_weatherManager = weatherManager;
            m_protosDb = protosDb;
            m_maintenanceManager = maintenanceManager;
            // The window's controls drive the tool only through these three events.
            m_window.SelectAreaRequested += onSelectAreaRequested;
            m_window.PollutionToggled += onPollutionToggled;
            m_window.BuildingFilterChanged += onBuildingFilterChanged;
            InitHighlightColors(COLOR_HIGHLIGHT, COLOR_HIGHLIGHT_CONFIRM, COLOR_HIGHLIGHT_ERROR);
            
            // The F9 shortcut is global and fires once per press.
            toolbar.AddToolButton(Translations.ToolName, this, ICON, BUTTON_ORDER, bindings => KeyBindings.FromKey(KbCategory.Global, ShortcutMode.JustPressed, KeyCode.F9), null);
            Log.Info($"[ZoneAnalyzer] Outil ajoute dans la barre du bas (ordre {BUTTON_ORDER}, raccourci F9).");
        }

        protected override bool Matches(IAreaSelectableEntity entity, bool isAreaSelection, bool isLeftClick) {
            // Destroyed entities and construction child entities are left out of every selection.
            if (entity.IsDestroyed) {
                return false;
            }
            if (entity is IConstructionChildEntity) {
                return false;
            }
            // Only these building kinds count toward the report, and any other entity type is
            // rejected.
            bool isProducer =
                entity is Machine ||
                entity is ElectricityGeneratorFromProduct ||
                entity is MechPowerGeneratorFromProduct ||
                entity is ElectricityGeneratorFromMechPower ||
                entity is SolarElectricityGenerator ||
                entity is Farm ||
                entity is RainwaterHarvester ||
                entity is WasteSortingPlant ||
                entity is OreSortingPlant ||
                entity is AnimalFarm ||
                entity is SettlementServiceModule ||
                entity is ResearchLab;
            if (!isProducer) {
                return false;
            }
            // A matching entity that is not static has no construction state to check, so it is
            // accepted.
            if (!(entity is IStaticEntity staticEntity)) {
                return true;
            }
            // A static building counts if it is constructed or in any construction state other
            // than WaitingForBuilderModule. For example, a building under construction is kept,
            // but one still waiting for its builder module is not.
            return staticEntity.IsConstructed || staticEntity.ConstructionState != ConstructionState.WaitingForBuilderModule;
        }

        protected override void OnEntitiesSelected(IIndexable<IAreaSelectableEntity> selectedEntities, IIndexable<SubTransport> selectedPartialTransports, ImmutableArray<TileSurfaceCopyPasteData> selectedSurfaces, ImmutableArray<TileSurfaceCopyPasteData> selectedDecals, bool isAreaSelection, bool isLeftClick, RectangleTerrainArea2i? area) {
            // The selection is copied into a List so it can be stored and analyzed again when the
            // window's toggles change.
            var list = new List<IAreaSelectableEntity>(selectedEntities.Count);
            for (int i = 0; i < selectedEntities.Count; i++) {
                list.Add(selectedEntities[i]);
            }
            m_lastSelection = list;
            var groups = ZoneAnalysis.GroupByType(list);
            // Null is passed for the excluded types, so the first report covers every type in the
            // selection. The toggle handlers pass the window's current exclusions instead.
            var report = ZoneAnalysis.Analyze(list, m_window.IncludePollution, null, m_weatherManager, m_protosDb, m_maintenanceManager);
            m_window.ShowReport(report, groups);
            // The tool closes itself on the next InputUpdate, and the report stays open.
            m_disarmRequested = true;
        }

        protected override bool OnFirstActivated(IAreaSelectableEntity hoveredEntity, Lyst<IAreaSelectableEntity> selectedEntities, Lyst<SubTransport> selectedPartialTransports) {
            return false;
        }

        public override void Activate() {
            base.Activate();
            // The flag is read and cleared at once, so it affects only this activation.
            bool fromButton = m_activatingFromWindowButton;
            m_activatingFromWindowButton = false;
            // Pressing F9 while the report is visible hides the window and closes the tool instead
            // of starting a new selection.
            if (!fromButton && m_window.IsWindowVisible) {
                m_window.ForceHide();
                m_disarmRequested = true;
                return;
            }
            m_window.ShowHint();
        }

        public override void Deactivate() {
            base.Deactivate();
            // Closed before a box was chosen (F9 again, a cancel or another tool): the hint goes,
            // while a report just shown, or a pinned one, stays.
            if (!m_disarmRequested) {
                m_window.HideWindow();
            }
            // Both flags are reset so the next activation starts from a clean state.
            m_disarmRequested = false;
            m_activatingFromWindowButton = false;
        }

        public override bool InputUpdate() {
            if (m_disarmRequested) {
                // The return value of true marks this frame's input as handled, so the base tool
                // does not process it while it is being deactivated. The flag is cleared after it,
                // so Deactivate still sees that the tool closed itself.
                m_inputMgr.DeactivateController(this);
                m_disarmRequested = false;
                return true;
            }
            return base.InputUpdate();
        }

        /// <summary>
        /// The stored selection is analyzed again with the window's current pollution and filter
        /// settings.
        /// </summary>
        private void onPollutionToggled() {
            if (m_lastSelection != null) {
                m_window.UpdateReport(ZoneAnalysis.Analyze(m_lastSelection, m_window.IncludePollution, m_window.ExcludedBuildingTypes, m_weatherManager, m_protosDb, m_maintenanceManager));
            }
        }

        /// <summary>
        /// This repeats the pollution handler's re-analysis, so either change produces the same
        /// kind of updated report.
        /// </summary>
        private void onBuildingFilterChanged() {
            if (m_lastSelection != null) {
                m_window.UpdateReport(ZoneAnalysis.Analyze(m_lastSelection, m_window.IncludePollution, m_window.ExcludedBuildingTypes, m_weatherManager, m_protosDb, m_maintenanceManager));
            }
        }

        private void onSelectAreaRequested() {
            // If the tool is already active, a selection is in progress, so no flag is set and the
            // tool is not activated again.
            if (IsActive) {
                return;
            }
            // The flag is set before activation so that Activate skips the branch that hides the
            // window.
            m_activatingFromWindowButton = true;
            m_inputMgr.ActivateNewController(this);
        }

        public void DisposeForHotReload() {
        }
    }
}
