// Stand-in for the game's assemblies: mod loading, input, the toolbar, cursors and the area selection tool.
// The host program drives them; highlights, outlines, sounds and cursor picking draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Localization;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.AreaTool;
using Mafi.Unity.InputControl.Factory;
using Mafi.Unity.Terrain;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiStatic.Cursors;
using UnityEngine;

namespace Mafi.Core.Mods
{
    public interface IConfig { }

    public sealed class ModManifest
    {
        public readonly string RootDirectoryPath;
        public ModManifest(string rootDirectoryPath) { RootDirectoryPath = rootDirectoryPath; }
    }

    public sealed class ModJsonConfig
    {
        public ModJsonConfig(IMod mod) { }
    }

    public interface IMod
    {
        void RegisterPrototypes(Mafi.Core.Game.ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
    }
}

namespace Mafi.Core.Game
{
    public sealed class ProtoRegistrator { }
}

namespace Mafi.Core.Factory.Transports
{
    public sealed class SubTransport { }
}

namespace Mafi.Core.Terrain
{
    public readonly struct TileSurfaceCopyPasteData { }

    /// <summary>The tiles of a box dragged between two corner tiles.</summary>
    public readonly struct RectangleTerrainArea2i
    {
        public readonly Tile2i Min;
        public readonly Tile2i Max;
        public RectangleTerrainArea2i(Tile2i a, Tile2i b)
        {
            Min = new Tile2i(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
            Max = new Tile2i(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
        public bool Contains(Tile2i t) { return t.X >= Min.X && t.X <= Max.X && t.Y >= Min.Y && t.Y <= Max.Y; }
    }
}

namespace Mafi.Unity.Entities
{
    public sealed class EntityHighlighter { }
}

namespace Mafi.Unity.Terrain
{
    public sealed class TerrainAreaOutlineRenderer { }
}

namespace Mafi.Unity.InputControl.Factory
{
    public sealed class TransportTrajectoryHighlighter { }
}

namespace Mafi.Unity.InputControl
{
    public sealed class FilterToolbox { }

    public enum KbCategory { Global }
    public enum ShortcutMode { JustPressed }

    public sealed class KeyBindings
    {
        public readonly KeyCode Key;
        private KeyBindings(KeyCode key) { Key = key; }
        public static KeyBindings FromKey(KbCategory category, ShortcutMode mode, KeyCode key) { return new KeyBindings(key); }
    }

    public interface IUnityInputController
    {
        void Activate();
        void Deactivate();
        bool InputUpdate();
    }

    public interface IUnityInputMgr
    {
        IUnityInputController? ActiveController { get; }
        void ActivateNewController(IUnityInputController controller);
        void DeactivateController(IUnityInputController controller);
    }

    /// <summary>Keeps one active controller and runs its input once a frame.</summary>
    public sealed class UnityInputMgr : IUnityInputMgr
    {
        public IUnityInputController? ActiveController { get; private set; }

        public void ActivateNewController(IUnityInputController controller)
        {
            if (ActiveController != null)
                DeactivateController(ActiveController);
            ActiveController = controller;
            controller.Activate();
        }

        public void DeactivateController(IUnityInputController controller)
        {
            if (ActiveController != controller)
                return;
            ActiveController = null;
            controller.Deactivate();
        }

        /// <summary>One frame of the input loop.</summary>
        public void Update() { ActiveController?.InputUpdate(); }
    }
}

namespace Mafi.Unity.InputControl.AreaTool
{
    /// <summary>The box the player drags over the map, handed to the tool that is active.</summary>
    public sealed class AreaSelectionToolFactory
    {
        private Action<Tile2i, Tile2i>? m_receiver;

        internal void SetReceiver(Action<Tile2i, Tile2i>? receiver) { m_receiver = receiver; }

        /// <summary>Drags a box between two tiles; false when no area tool is active.</summary>
        public bool Drag(Tile2i from, Tile2i to)
        {
            if (m_receiver == null)
                return false;
            m_receiver(from, to);
            return true;
        }
    }
}

namespace Mafi.Unity.UiStatic.Toolbar
{
    public sealed class ToolbarButton
    {
        public LocStrFormatted Name;
        public IUnityInputController Controller = null!;
        public string Icon = "";
        public float Order;
        public KeyBindings Bindings = null!;
    }
}

namespace Mafi.Unity.Ui.Hud
{
    using Mafi.Unity.UiStatic.Toolbar;

    public sealed class ToolbarHud
    {
        private readonly IUnityInputMgr m_inputMgr;
        public readonly List<ToolbarButton> Buttons = new List<ToolbarButton>();

        public ToolbarHud(IUnityInputMgr inputMgr) { m_inputMgr = inputMgr; }

        public void AddToolButton(LocStrFormatted name, IUnityInputController controller, string icon, float order,
            Func<object?, KeyBindings> bindings, object? extra)
        {
            Buttons.Add(new ToolbarButton { Name = name, Controller = controller, Icon = icon, Order = order, Bindings = bindings(null) });
            Buttons.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        /// <summary>A key press: the button bound to it is pressed. False when no button has that key.</summary>
        public bool PressKey(KeyCode key) { return press(Buttons.FirstOrDefault(b => b.Bindings.Key == key)); }

        /// <summary>A click on the button of that name.</summary>
        public bool Click(string name) { return press(Buttons.FirstOrDefault(b => b.Name.Value == name)); }

        private bool press(ToolbarButton? button)
        {
            if (button == null)
                return false;
            if (m_inputMgr.ActiveController == button.Controller)
                m_inputMgr.DeactivateController(button.Controller);
            else
                m_inputMgr.ActivateNewController(button.Controller);
            return true;
        }
    }
}

namespace Mafi.Unity.UiStatic.Cursors
{
    public sealed class CursorPickingManager { }

    public sealed class CursorStyle
    {
        public readonly string Name;
        public CursorStyle(string name) { Name = name; }
    }

    public static class CursorsStyles
    {
        public static readonly CursorStyle Move = new CursorStyle("Move");
    }

    public sealed class Cursoor
    {
        public readonly CursorStyle Style;
        public bool IsShown { get; private set; }
        internal Cursoor(CursorStyle style) { Style = style; }
        public void Show() { IsShown = true; }
        public void Hide() { IsShown = false; }
    }

    public sealed class CursorManager
    {
        public readonly List<Cursoor> Cursors = new List<Cursoor>();
        public Cursoor RegisterCursor(CursorStyle style)
        {
            var cursor = new Cursoor(style);
            Cursors.Add(cursor);
            return cursor;
        }
    }
}

namespace Mafi.Unity.Ui
{
    using Mafi.Unity.UiToolkit.Component;

    public interface IHotReloadUi
    {
        void DisposeForHotReload();
    }

    public sealed class UiContext
    {
        public readonly UiRoot UiRoot = new UiRoot();
    }
}

namespace Mafi.Unity.Ui.Controllers.Tools
{
    /// <summary>
    /// A tool that, while active, takes the box dragged over the map and hands on the entities standing in
    /// it that the tool accepts.
    /// </summary>
    public abstract class BaseEntityCursorInputController<T> : IUnityInputController where T : class, IAreaSelectableEntity
    {
        private readonly AreaSelectionToolFactory m_areaTool;
        private readonly IEntitiesManager m_entitiesManager;
        private readonly TerrainAreaOutlineRenderer m_outlineRenderer;
        private readonly EntityHighlighter m_highlighter;

        public bool IsActive { get; private set; }

        protected BaseEntityCursorInputController(ToolbarHud toolbar, UiContext context, CursorPickingManager cursorPickingManager,
            CursorManager cursorManager, AreaSelectionToolFactory areaSelectionToolFactory,
            NewInstanceOf<TerrainAreaOutlineRenderer> terrainOutlineRenderer, IEntitiesManager entitiesManager,
            NewInstanceOf<EntityHighlighter> highlighter, Option<NewInstanceOf<TransportTrajectoryHighlighter>> transportHighlighter,
            object? arg10, object? arg11, string successSound, Option<FilterToolbox> filterToolbox)
        {
            m_areaTool = areaSelectionToolFactory;
            m_entitiesManager = entitiesManager;
            m_outlineRenderer = terrainOutlineRenderer.Instance;
            m_highlighter = highlighter.Instance;
        }

        protected void InitHighlightColors(ColorRgba highlight, ColorRgba confirm, ColorRgba error) { }

        protected abstract bool Matches(T entity, bool isAreaSelection, bool isLeftClick);

        protected abstract void OnEntitiesSelected(IIndexable<T> selectedEntities, IIndexable<SubTransport> selectedPartialTransports,
            ImmutableArray<TileSurfaceCopyPasteData> selectedSurfaces, ImmutableArray<TileSurfaceCopyPasteData> selectedDecals,
            bool isAreaSelection, bool isLeftClick, RectangleTerrainArea2i? area);

        protected abstract bool OnFirstActivated(T hoveredEntity, Lyst<T> selectedEntities, Lyst<SubTransport> selectedPartialTransports);

        public virtual void Activate()
        {
            IsActive = true;
            m_areaTool.SetReceiver(onBoxDragged);
        }

        public virtual void Deactivate()
        {
            IsActive = false;
            m_areaTool.SetReceiver(null);
        }

        public virtual bool InputUpdate() { return false; }

        private void onBoxDragged(Tile2i from, Tile2i to)
        {
            T hovered = m_entitiesManager.Entities.OfType<T>().FirstOrDefault(e => e.Position.X == from.X && e.Position.Y == from.Y)!;
            if (OnFirstActivated(hovered, new Lyst<T>(), new Lyst<SubTransport>()))
                return;
            var area = new RectangleTerrainArea2i(from, to);
            var selected = new Lyst<T>(m_entitiesManager.Entities.OfType<T>().Where(e => area.Contains(e.Position) && Matches(e, true, true)));
            OnEntitiesSelected(selected, new Lyst<SubTransport>(), ImmutableArray<TileSurfaceCopyPasteData>.Empty,
                ImmutableArray<TileSurfaceCopyPasteData>.Empty, true, true, area);
        }
    }
}
