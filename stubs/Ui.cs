// Stand-in for the game's assemblies: the UI toolkit and the UnityEngine / UIElements pieces the window uses.
// No renderer: a plain component tree that shows as text and takes clicks and pointer events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    }

    public enum TextAnchor { MiddleRight }

    public enum KeyCode { F9 }

    /// <summary>Values kept by key for the run.</summary>
    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this dictionary for the life of the process and start empty on each
        /// run, unlike Unity, which saves PlayerPrefs to disk and reads them back on the next
        /// launch.
        /// </summary>
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue) { return s_values.TryGetValue(key, out object? v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue) { return s_values.TryGetValue(key, out object? v) && v is float f ? f : defaultValue; }
        public static void SetInt(string key, int value) { s_values[key] = value; }
        public static void SetFloat(string key, float value) { s_values[key] = value; }
        public static void DeleteAll() { s_values.Clear(); }
    }
}

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        internal bool m_isPropagationStopped;
        public void StopPropagation() { m_isPropagationStopped = true; }
    }

    public abstract class PointerEventBase : EventBase
    {
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public int button { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { }
    public sealed class PointerLeaveEvent : PointerEventBase { }

    public readonly struct Length
    {
        public readonly float value;
        public readonly bool isPercent;
        private Length(float value, bool isPercent) { this.value = value; this.isPercent = isPercent; }
        public static Length Percent(float value) { return new Length(value, true); }
    }

    public readonly struct StyleLength
    {
        public readonly Length value;
        public StyleLength(Length value) { this.value = value; }
    }

    public sealed class Style
    {
        public StyleLength? width { get; set; }
        public TextAnchor unityTextAlign { get; set; }
    }

    public sealed class ResolvedStyle
    {
        /// <summary>No layout pass runs here, so the height is never resolved.</summary>
        public float height => float.NaN;
    }

    public class VisualElement
    {
        private readonly List<(Delegate callback, Action<EventBase> invoke)> m_callbacks = new List<(Delegate, Action<EventBase>)>();
        public VisualElement? parent { get; internal set; }
        public Style style { get; } = new Style();
        public ResolvedStyle resolvedStyle { get; } = new ResolvedStyle();

        public void RegisterCallback<TEvent>(EventCallback<TEvent> callback) where TEvent : EventBase
        {
            // Registering the same callback twice adds a second entry here, so it runs twice per
            // event; Unity ignores a repeated registration of the same callback.
            m_callbacks.Add((callback, e => { if (e is TEvent t) callback(t); }));
        }

        public void UnregisterCallback<TEvent>(EventCallback<TEvent> callback) where TEvent : EventBase
        {
            m_callbacks.RemoveAll(c => c.callback.Equals(callback));
        }

        public void AddManipulator(Manipulator manipulator) { manipulator.target = this; }

        /// <summary>
        /// Sends the event to this element, or to the element that captured its pointer, then up through the
        /// parents until one stops it.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            VisualElement? element = e is PointerEventBase p ? PointerCaptureHelper.CapturedBy(p.pointerId) ?? this : this;
            // Callbacks run at once, in a single bubble pass up through every ancestor, and
            // pointer enter and leave bubble too; Unity dispatches through the panel, runs a
            // trickle-down pass from the root first, and does not bubble pointer enter and leave
            // events.
            for (; element != null && !e.m_isPropagationStopped; element = element.parent)
            {
                foreach (var c in element.m_callbacks.ToArray())
                    c.invoke(e);
            }
        }
    }

    public enum MouseButton { LeftMouse }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button;
    }

    public abstract class Manipulator
    {
        private VisualElement m_target = null!;

        public VisualElement target
        {
            get { return m_target; }
            set
            {
                if (m_target != null)
                    UnregisterCallbacksFromTarget();
                m_target = value;
                // This registers callbacks even when the new target is null, while Unity's setter
                // registers only when the new target is not null.
                RegisterCallbacksOnTarget();
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public abstract class PointerManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        /// <summary>
        /// Only the button is compared, so any modifier keys and any click count match; Unity's
        /// activation filter also checks modifiers and click count.
        /// </summary>
        protected bool CanStartManipulation(PointerEventBase e) { return activators.Any(a => (int)a.button == e.button); }
    }

    public static class PointerCaptureHelper
    {
        /// <summary>
        /// One capture table is shared by the whole process, and capturing or releasing raises no
        /// event; Unity keeps captures per panel and sends capture and capture-out events when a
        /// capture changes.
        /// </summary>
        private static readonly Dictionary<int, VisualElement> s_captured = new Dictionary<int, VisualElement>();

        public static void CapturePointer(VisualElement target, int pointerId) { s_captured[pointerId] = target; }

        public static void ReleasePointer(VisualElement target, int pointerId)
        {
            if (CapturedBy(pointerId) == target)
                s_captured.Remove(pointerId);
        }

        internal static VisualElement? CapturedBy(int pointerId) { return s_captured.TryGetValue(pointerId, out VisualElement? e) ? e : null; }
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public readonly struct Px
    {
        public readonly float Value;
        public Px(float value) { Value = value; }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public static class PxExtensions
    {
        public static Px px(this int value) { return new Px(value); }
        public static Px pt(this int value) { return new Px(value * 2); }
    }

    /// <summary>A node of the component tree: children, visibility, text and the few styles shown as text.</summary>
    public class UiComponent : IEnumerable
    {
        internal readonly List<UiComponent> m_children = new List<UiComponent>();
        internal UiComponent? m_parent;
        internal bool m_visible = true;
        internal string? m_text;
        internal string? m_iconPath;
        internal LocStrFormatted? m_tooltip;
        internal ColorRgba? m_color;
        internal ColorRgba? m_background;
        internal Action? m_onClick;
        internal Func<bool>? m_selected;
        internal Px? m_top, m_left, m_width, m_maxHeight;
        internal float m_translateX, m_translateY;

        public VisualElement RootElement { get; } = new VisualElement();

        public void Add(params UiComponent[] children)
        {
            foreach (UiComponent child in children)
            {
                child.m_parent = this;
                child.RootElement.parent = RootElement;
                m_children.Add(child);
            }
        }

        public void Clear()
        {
            foreach (UiComponent child in m_children)
            {
                child.m_parent = null;
                child.RootElement.parent = null;
            }
            m_children.Clear();
        }

        protected void Width(Px width) { m_width = width; }
        protected void TranslateX(Px x) { m_translateX = x.Value; }
        protected void TranslateY(Px y) { m_translateY = y.Value; }
        protected void AbsolutePosition(Px? top, Px? right, Px? bottom, Px? left)
        {
            m_top = top;
            m_left = left;
        }

        IEnumerator IEnumerable.GetEnumerator() { return m_children.GetEnumerator(); }

        internal bool IsShown => m_visible && (m_parent == null || m_parent.IsShown);

        internal IEnumerable<UiComponent> SelfAndDescendants()
        {
            yield return this;
            foreach (UiComponent child in m_children)
                foreach (UiComponent c in child.SelfAndDescendants())
                    yield return c;
        }

        /// <summary>The line this component shows as, or null when it shows nothing of its own.</summary>
        internal virtual string? Describe()
        {
            if (RootElement.style.width is StyleLength w && w.value.isPercent)
                return "bar " + m_background + " " + Math.Round(w.value.value) + "%";
            return m_children.Count == 0 && m_tooltip != null ? "\"" + m_tooltip + "\"" : null;
        }

        internal void Render(StringBuilder sb, int indent)
        {
            if (!m_visible)
                return;
            if (this is Row)
            {
                var parts = new List<string>();
                inlineParts(parts);
                if (parts.Count > 0)
                    sb.Append(' ', indent).AppendLine(string.Join("  ", parts));
                return;
            }
            string? line = Describe();
            if (line != null)
                sb.Append(' ', indent).AppendLine(line);
            foreach (UiComponent child in m_children)
                child.Render(sb, indent + 2);
        }

        private void inlineParts(List<string> parts)
        {
            foreach (UiComponent child in m_children)
            {
                if (!child.m_visible)
                    continue;
                string? line = child.Describe();
                if (line != null)
                    parts.Add(line);
                child.inlineParts(parts);
            }
        }
    }

    /// <summary>Fluent calls; they keep the component's own type. Only what is shown as text is kept.</summary>
    public static class UiComponentExtensions
    {
        public static T AbsolutePosition<T>(this T c, Px? top, Px? right, Px? bottom, Px? left) where T : UiComponent { c.m_top = top; c.m_left = left; return c; }
        public static T Width<T>(this T c, Px width) where T : UiComponent { c.m_width = width; return c; }
        public static T Height<T>(this T c, Px height) where T : UiComponent { return c; }
        public static T MinWidth<T>(this T c, Px width) where T : UiComponent { return c; }
        public static T MaxHeight<T>(this T c, Px height) where T : UiComponent { c.m_maxHeight = height; return c; }
        public static T Padding<T>(this T c, Px padding) where T : UiComponent { return c; }
        public static T Padding<T>(this T c, Px vertical, Px horizontal) where T : UiComponent { return c; }
        public static T MarginLeft<T>(this T c, Px margin) where T : UiComponent { return c; }
        public static T MarginRight<T>(this T c, Px margin) where T : UiComponent { return c; }
        public static T MarginBottom<T>(this T c, Px margin) where T : UiComponent { return c; }
        public static T Gap<T>(this T c, Px gap) where T : UiComponent { return c; }
        public static T FlexGrow<T>(this T c, float grow) where T : UiComponent { return c; }
        public static T AlignItemsCenter<T>(this T c) where T : UiComponent { return c; }
        public static T AlignItemsStretch<T>(this T c) where T : UiComponent { return c; }
        public static T JustifyItemsSpaceBetween<T>(this T c) where T : UiComponent { return c; }
        public static T Background<T>(this T c, ColorRgba color) where T : UiComponent { c.m_background = color; return c; }
        public static T Color<T>(this T c, ColorRgba color) where T : UiComponent { c.m_color = color; return c; }
        public static T Tooltip<T>(this T c, LocStrFormatted tooltip) where T : UiComponent { c.m_tooltip = tooltip; return c; }
        public static T OnClick<T>(this T c, Action onClick) where T : UiComponent { c.m_onClick = onClick; return c; }
        public static T Visible<T>(this T c, bool visible) where T : UiComponent { c.m_visible = visible; return c; }
        public static T Show<T>(this T c) where T : UiComponent { c.m_visible = true; return c; }
        public static T Hide<T>(this T c) where T : UiComponent { c.m_visible = false; return c; }
    }

    /// <summary>The screen: the components the UI shows, as text, and the player's clicks and drags.</summary>
    public sealed class UiRoot
    {
        private readonly List<UiComponent> m_components = new List<UiComponent>();

        public void AddComponent(UiComponent component) { m_components.Add(component); }

        /// <summary>The shown components, indented as nested.</summary>
        public string Render()
        {
            var sb = new StringBuilder();
            foreach (UiComponent c in m_components)
                c.Render(sb, 0);
            return sb.ToString();
        }

        /// <summary>Clicks the first shown component whose text or tooltip holds the text and that has a click action on itself or an ancestor.</summary>
        public bool Click(string text)
        {
            for (UiComponent? c = find(text, clickable: true); c != null; c = c.m_parent)
            {
                if (c.m_onClick != null)
                {
                    c.m_onClick();
                    return true;
                }
            }
            return false;
        }

        /// <summary>Pointer enter, down, move by (dx, dy), up and leave on the first shown component whose text or tooltip holds the text.</summary>
        public bool Drag(string text, float dx, float dy)
        {
            UiComponent? c = Find(text);
            if (c == null)
                return false;
            var start = new Vector2(100, 100);
            c.RootElement.SendEvent(new PointerEnterEvent { pointerId = 1, position = start });
            c.RootElement.SendEvent(new PointerDownEvent { pointerId = 1, position = start });
            c.RootElement.SendEvent(new PointerMoveEvent { pointerId = 1, position = start + new Vector2(dx, dy) });
            c.RootElement.SendEvent(new PointerUpEvent { pointerId = 1, position = start + new Vector2(dx, dy) });
            c.RootElement.SendEvent(new PointerLeaveEvent { pointerId = 1, position = start + new Vector2(dx, dy) });
            return true;
        }

        /// <summary>The first shown component whose text or tooltip holds the text.</summary>
        public UiComponent? Find(string text) { return find(text, clickable: false); }

        /// <summary>A text or tooltip equal to the text wins over one that only holds it, so "Iron" is not "Iron ore".</summary>
        private UiComponent? find(string text, bool clickable)
        {
            var shown = m_components.SelectMany(c => c.SelfAndDescendants())
                .Where(c => c.IsShown && (!clickable || ancestorsAndSelf(c).Any(a => a.m_onClick != null))).ToList();
            return shown.FirstOrDefault(c => c.m_text == text || c.m_tooltip?.Value == text)
                ?? shown.FirstOrDefault(c => (c.m_text ?? "").Contains(text) || (c.m_tooltip?.Value ?? "").Contains(text));
        }

        private static IEnumerable<UiComponent> ancestorsAndSelf(UiComponent c)
        {
            for (UiComponent? a = c; a != null; a = a.m_parent)
                yield return a;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    using Mafi.Unity.UiToolkit.Component;

    public class Row : UiComponent
    {
        public Row(Px gap = default) { }
    }

    public class Column : UiComponent { }

    public class ScrollColumn : UiComponent
    {
        internal override string? Describe() { return "list, max height " + m_maxHeight + " px"; }
    }

    public class Label : UiComponent
    {
        public Label() { m_text = ""; }
        public Label(LocStrFormatted text) { m_text = text.Value; }
        public void Value(LocStrFormatted text) { m_text = text.Value; }
        public Label FontBold() { return this; }
        public Label FontItalic() { return this; }
        public Label TextCenterMiddle() { return this; }
        public Label NoTextWrap() { return this; }
        internal override string? Describe() { return m_color == null ? m_text : m_text + " {" + m_color + "}"; }
    }

    public class Icon : UiComponent
    {
        public Icon(string path) { m_iconPath = path; }
        public Icon Size(Px size) { return this; }
        public Icon AlignSelfCenter() { return this; }
        public Icon Small() { return this; }
        public void Value(string path) { m_iconPath = path; }
        internal override string? Describe()
        {
            string file = Path.GetFileName(m_iconPath ?? "");
            if (file.Length == 0)
                return null;
            return m_tooltip == null ? "<" + file + ">" : "<" + file + "> \"" + m_tooltip + "\"";
        }
    }

    public sealed class Button
    {
        public static readonly Button IconOnly = new Button();
        public static readonly Button Primary = new Button();
    }

    public class ButtonIcon : UiComponent
    {
        public ButtonIcon(Button style, string iconPath, Action? onClick)
        {
            m_iconPath = iconPath;
            m_onClick = onClick;
        }

        public ButtonIcon IconSize(Px size) { return this; }
        public ButtonIcon ObserveSelected(Func<bool> isSelected) { m_selected = isSelected; return this; }

        internal override string? Describe()
        {
            return "<" + Path.GetFileName(m_iconPath) + "> button \"" + m_tooltip + "\"" + (m_selected?.Invoke() == true ? " [selected]" : "");
        }
    }

    public class ButtonText : UiComponent
    {
        public ButtonText(Button style, LocStrFormatted text, Action onClick)
        {
            m_text = text.Value;
            m_onClick = onClick;
        }

        internal override string? Describe() { return "[" + m_text + "] button \"" + m_tooltip + "\""; }
    }

    /// <summary>Tiles in rows of a fixed count; here only their order is kept.</summary>
    public sealed class Grid
    {
        public readonly UiComponent Component = new Column();
        public Grid(int columns, Px columnGap, Px rowGap) { }
        public void Add(UiComponent tile) { Component.Add(tile); }
        public void Clear() { Component.Clear(); }
    }

    public class FrostedPanelWithHeader : UiComponent
    {
        protected readonly UiComponent Header = new UiComponent();
        protected readonly Column Body = new Column();
        protected readonly UiComponent Footer = new UiComponent();

        public FrostedPanelWithHeader(UiRoot root, bool showPinButton, bool fillParent)
        {
            Add(Header, Body, Footer);
        }

        internal override string? Describe()
        {
            return "panel at (" + ((m_left?.Value ?? 0) + m_translateX) + ", " + ((m_top?.Value ?? 0) + m_translateY) + ") width " + m_width + " px";
        }
    }
}
