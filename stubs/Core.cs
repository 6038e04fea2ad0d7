// Stand-in for the game's assemblies: the core values, collections, texts and dependency injection
// that the mod uses. Only what src/, the example and the tests call; the game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Mafi
{
    public static class Log
    {
        public static void Info(string message) { Console.WriteLine("[info] " + message); }
        public static void Warning(string message) { Console.WriteLine("[warning] " + message); }
    }

    public static class MafiMath
    {
        public static int Clamp(int value, int min, int max) { return Math.Min(Math.Max(value, min), max); }
    }

    public readonly struct ColorRgba
    {
        public readonly int Rgb;
        public readonly int A;
        public ColorRgba(int rgb, int alpha) { Rgb = rgb & 0xFFFFFF; A = alpha; }
        public static ColorRgba Black => new ColorRgba(0x000000, 255);
        public static ColorRgba White => new ColorRgba(0xFFFFFF, 255);
        public ColorRgba SetA(int alpha) { return new ColorRgba(Rgb, alpha); }
        public override string ToString() { return "#" + Rgb.ToString("X6"); }
    }

    public readonly struct Option<T>
    {
        private readonly T m_value;
        public bool HasValue { get; }
        private Option(T value) { m_value = value; HasValue = value != null; }
        public static Option<T> None => default;
        public T ValueOrNull => m_value;
        public static implicit operator Option<T>(T value) { return new Option<T>(value); }
    }

    /// <summary>A whole number of ticks. The game clock runs 10 ticks a second and a month lasts one real minute.</summary>
    public readonly struct Duration
    {
        public readonly int Ticks;
        public Duration(int ticks) { Ticks = ticks; }
        public static Duration FromSec(int seconds) { return new Duration(seconds * 10); }
        public static Duration OneMinute => new Duration(600);
        public static Duration OneMonth => new Duration(600);
        public static Duration OneYear => new Duration(7200);
    }

    /// <summary>Whole kW.</summary>
    public readonly struct Electricity
    {
        public readonly int Value;
        public Electricity(int kw) { Value = kw; }
        public static Electricity OneKw => new Electricity(1);
    }

    /// <summary>Whole kW of mechanical power.</summary>
    public readonly struct MechPower
    {
        public readonly int Value;
        public MechPower(int kw) { Value = kw; }
    }

    public static class MechPowerExtensions
    {
        public static MechPower MwMech(int mw) { return new MechPower(mw * 1000); }
    }

    public readonly struct Percent
    {
        private readonly int m_percent;
        public Percent(int percent) { m_percent = percent; }
        /// <summary>The rounded share of the number.</summary>
        public int Apply(int value) { return (int)Math.Round(value * m_percent / 100.0, MidpointRounding.AwayFromZero); }
    }

    public readonly struct Quantity
    {
        public readonly int Value;
        public Quantity(int value) { Value = value; }
    }

    /// <summary>Fixed point number with 16 fractional bits.</summary>
    public readonly struct Fix64
    {
        private readonly long m_raw;
        private Fix64(long raw) { m_raw = raw; }
        public static Fix64 FromDouble(double value) { return new Fix64((long)Math.Round(value * 65536.0)); }
        public double ToDouble() { return m_raw / 65536.0; }
    }

    public readonly struct PartialQuantity
    {
        public readonly Fix64 Value;
        public PartialQuantity(double value) { Value = Fix64.FromDouble(value); }
    }

    public readonly struct PartialQuantityLarge
    {
        public readonly Fix64 Value;
        public PartialQuantityLarge(double value) { Value = Fix64.FromDouble(value); }
    }

    public readonly struct Tile2i
    {
        public readonly int X;
        public readonly int Y;
        public Tile2i(int x, int y) { X = x; Y = y; }
        public override string ToString() { return "(" + X + ", " + Y + ")"; }
    }

    public sealed class VersionSlim { }

    public enum RegistrationMode { AsSelf, AsEverything }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalDependencyAttribute : Attribute
    {
        public readonly RegistrationMode Mode;
        public GlobalDependencyAttribute(RegistrationMode mode) { Mode = mode; }
    }

    /// <summary>Collects the host's instances and the mod's [GlobalDependency] classes.</summary>
    public sealed class DependencyResolverBuilder
    {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();
        private readonly List<Type> m_globalDependencies = new List<Type>();

        /// <summary>Registers a host service under its class, its base classes and its interfaces.</summary>
        public void RegisterInstance(object instance) { DependencyResolver.Register(m_instances, instance, RegistrationMode.AsEverything); }

        public void RegisterAllGlobalDependencies(Assembly assembly, Predicate<Type> filter)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.GetCustomAttribute<GlobalDependencyAttribute>() != null && filter(type))
                    m_globalDependencies.Add(type);
            }
        }

        /// <summary>Creates every registered global dependency once, as the game does at load.</summary>
        public DependencyResolver BuildResolver()
        {
            var resolver = new DependencyResolver(new Dictionary<Type, object>(m_instances), m_globalDependencies);
            foreach (Type type in m_globalDependencies)
                resolver.Resolve(type);
            return resolver;
        }
    }

    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances;
        private readonly List<Type> m_globalDependencies;

        internal DependencyResolver(Dictionary<Type, object> instances, List<Type> globalDependencies)
        {
            m_instances = instances;
            m_globalDependencies = globalDependencies;
        }

        public T Resolve<T>() { return (T)Resolve(typeof(T)); }

        internal object Resolve(Type type)
        {
            if (m_instances.TryGetValue(type, out object? found))
                return found;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NewInstanceOf<>))
                return Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null)!;
            Type? global = m_globalDependencies.FirstOrDefault(t => t == type
                || (t.GetCustomAttribute<GlobalDependencyAttribute>()!.Mode == RegistrationMode.AsEverything && type.IsAssignableFrom(t)));
            if (global == null)
                throw new InvalidOperationException("Nothing registered for " + type.Name);
            object instance = Instantiate(global);
            Register(m_instances, instance, global.GetCustomAttribute<GlobalDependencyAttribute>()!.Mode);
            return instance;
        }

        /// <summary>A new instance, each constructor parameter resolved from what is registered.</summary>
        internal object Instantiate(Type type)
        {
            ConstructorInfo ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            object[] args = ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            return ctor.Invoke(args);
        }

        internal static void Register(Dictionary<Type, object> instances, object instance, RegistrationMode mode)
        {
            Type type = instance.GetType();
            instances[type] = instance;
            if (mode == RegistrationMode.AsSelf)
                return;
            foreach (Type iface in type.GetInterfaces())
                instances[iface] = instance;
            for (Type? b = type.BaseType; b != null && b != typeof(object); b = b.BaseType)
                instances[b] = instance;
        }
    }

    /// <summary>Hands a new T, created by the resolver.</summary>
    public sealed class NewInstanceOf<T>
    {
        private readonly DependencyResolver m_resolver;
        internal NewInstanceOf(DependencyResolver resolver) { m_resolver = resolver; }
        public T Instance => (T)m_resolver.Instantiate(typeof(T));
    }
}

namespace Mafi.Collections
{
    public class Lyst<T> : List<T>, Mafi.Collections.ReadonlyCollections.IIndexable<T>
    {
        public Lyst() { }
        public Lyst(IEnumerable<T> items) : base(items) { }
    }

    public class Dict<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull { }
}

namespace Mafi.Collections.ReadonlyCollections
{
    public interface IIndexable<out T>
    {
        int Count { get; }
        T this[int index] { get; }
    }

    public readonly struct ReadOnlyArray<T>
    {
        private readonly T[] m_items;
        public ReadOnlyArray(params T[] items) { m_items = items; }
        public int Length => m_items == null ? 0 : m_items.Length;
        public T this[int index] => m_items[index];
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T>
    {
        private readonly T[] m_items;
        public ImmutableArray(params T[] items) { m_items = items; }
        public static ImmutableArray<T> Empty => new ImmutableArray<T>(Array.Empty<T>());
        public int Length => m_items == null ? 0 : m_items.Length;
        public T this[int index] => m_items[index];
    }
}

namespace Mafi.Localization
{
    public readonly struct LocStrFormatted
    {
        public readonly string Value;
        public LocStrFormatted(string value) { Value = value; }
        public override string ToString() { return Value; }
    }

    /// <summary>A translated text; here it is the text the host gave.</summary>
    public sealed class LocStr
    {
        public readonly string TranslatedString;
        public LocStr(string text) { TranslatedString = text; }
        public LocStrFormatted AsFormatted => new LocStrFormatted(TranslatedString);
    }

    public sealed class LangInfo
    {
        public string FileName = "en.json";
    }

    public static class LocalizationManager
    {
        /// <summary>The game's language setting.</summary>
        public static LangInfo CurrentLangInfo { get; set; } = new LangInfo();
    }
}

namespace Mafi.Serialization
{
    public sealed class JsonParser
    {
        /// <summary>object[] for an array, string for a string, null for anything else.</summary>
        public object? Parse(TextReader reader)
        {
            using (JsonDocument doc = JsonDocument.Parse(reader.ReadToEnd()))
                return convert(doc.RootElement);
        }

        private static object? convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Array: return e.EnumerateArray().Select(convert).ToArray();
                case JsonValueKind.String: return e.GetString();
                default: return null;
            }
        }
    }
}
