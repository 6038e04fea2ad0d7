// Stand-in for the game's assemblies: prototypes, products, entities and buildings, as plain data that
// the host and the tests set. Only the members that src/, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
        public readonly struct Str
        {
            public readonly LocStr Name;
            public Str(LocStr name) { Name = name; }
        }

        public readonly string Id;
        public readonly Str Strings;
        public string? IconPath;

        protected Proto(string id, string name, string? iconPath)
        {
            Id = id;
            Strings = new Str(new LocStr(name));
            IconPath = iconPath;
        }
    }

    public sealed class ProtosDb
    {
        private readonly List<Proto> m_protos = new List<Proto>();

        public void Add(Proto proto) { m_protos.Add(proto); }

        public bool TryFindProtoIgnoreCase<T>(string id, out T proto) where T : class
        {
            proto = m_protos.OfType<T>().FirstOrDefault(p => string.Equals(((Proto)(object)p).Id, id, StringComparison.OrdinalIgnoreCase))!;
            return proto != null;
        }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public class LayoutEntityProto : Proto
    {
        public LayoutEntityProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }
}

namespace Mafi.Core.Products
{
    public class ProductProto : Proto
    {
        public ProductProto(string id, string name, string? iconPath = null) : base(id, name, iconPath) { }
    }

    public sealed class FluidProductProto : ProductProto
    {
        public FluidProductProto(string id, string name, string? iconPath = null) : base(id, name, iconPath) { }
    }

    public readonly struct ProductQuantity
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;
        public ProductQuantity(ProductProto product, int quantity) { Product = product; Quantity = new Quantity(quantity); }
        public static ProductQuantity None => default;
        public bool IsEmpty => Product == null || Quantity.Value == 0;
        public bool IsNotEmpty => !IsEmpty;
    }

    public readonly struct PartialProductQuantity
    {
        public readonly ProductProto Product;
        public readonly PartialQuantity Quantity;
        public PartialProductQuantity(ProductProto product, double quantity) { Product = product; Quantity = new PartialQuantity(quantity); }
    }

    public interface IProductBufferReadOnly
    {
        ProductProto Product { get; }
        Quantity Quantity { get; }
        Quantity Capacity { get; }
    }

    public interface IProductBuffer : IProductBufferReadOnly { }

    public sealed class ProductBuffer : IProductBuffer
    {
        public ProductProto Product { get; }
        public Quantity Quantity { get; }
        public Quantity Capacity { get; }
        public ProductBuffer(ProductProto product, int capacity, int quantity = 0)
        {
            Product = product;
            Capacity = new Quantity(capacity);
            Quantity = new Quantity(quantity);
        }
    }
}

namespace Mafi.Core.Entities
{
    public interface IAreaSelectableEntity
    {
        bool IsDestroyed { get; }
        /// <summary>The tile the building stands on, set by the host.</summary>
        Tile2i Position { get; }
    }

    public interface IConstructionChildEntity { }

    public interface IEntitiesManager
    {
        IEnumerable<IAreaSelectableEntity> Entities { get; }
    }

    public sealed class EntitiesManager : IEntitiesManager
    {
        private readonly List<IAreaSelectableEntity> m_entities = new List<IAreaSelectableEntity>();
        public IEnumerable<IAreaSelectableEntity> Entities => m_entities;
        public T Add<T>(T entity) where T : IAreaSelectableEntity { m_entities.Add(entity); return entity; }
    }
}

namespace Mafi.Core.Entities.Static
{
    public enum ConstructionState { WaitingForBuilderModule, InConstruction, Constructed }

    public interface IStaticEntity : IAreaSelectableEntity
    {
        bool IsConstructed { get; }
        ConstructionState ConstructionState { get; }
    }

    /// <summary>A building on the map: its prototype, tile and construction state.</summary>
    public abstract class StaticEntity<TProto> : IStaticEntity where TProto : LayoutEntityProto
    {
        public readonly TProto Prototype;
        public bool IsDestroyed { get; set; }
        public Tile2i Position { get; set; }
        public ConstructionState ConstructionState { get; set; } = ConstructionState.Constructed;
        public bool IsConstructed => ConstructionState == ConstructionState.Constructed;
        protected StaticEntity(TProto prototype) { Prototype = prototype; }
    }
}

namespace Mafi.Core.Factory
{
    /// <summary>Time counters: A working, B starved of input, C backed up on output, D anything else.</summary>
    public sealed class ProductivityCounterHistory
    {
        public struct Data
        {
            public int CategoryA, CategoryB, CategoryC, CategoryD;
            public Data(int a, int b, int c, int d) { CategoryA = a; CategoryB = b; CategoryC = c; CategoryD = d; }
        }

        public Data YearlyRolling;
    }
}

namespace Mafi.Core.Factory.Recipes
{
    public sealed class RecipeInput
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;
        public RecipeInput(ProductProto product, int quantity) { Product = product; Quantity = new Quantity(quantity); }
    }

    public sealed class RecipeOutput
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;
        public readonly bool IsPollution;
        public RecipeOutput(ProductProto product, int quantity, bool isPollution = false)
        {
            Product = product;
            Quantity = new Quantity(quantity);
            IsPollution = isPollution;
        }
    }

    public sealed class RecipeProto : Proto
    {
        public ImmutableArray<RecipeInput> AllUserVisibleInputs = ImmutableArray<RecipeInput>.Empty;
        public ImmutableArray<RecipeOutput> AllUserVisibleOutputs = ImmutableArray<RecipeOutput>.Empty;
        public RecipeProto(string id, string name) : base(id, name, null) { }
    }

    /// <summary>What a machine holds of each product, read by the game's UI.</summary>
    public interface IRecipeExecutorForUi
    {
        Quantity GetInputCapacityFor(ProductProto product);
        Quantity GetInputQuantityFor(ProductProto product);
        Quantity GetOutputCapacityFor(ProductProto product);
        Quantity GetOutputQuantityFor(ProductProto product);
    }
}

namespace Mafi.Core.Factory.Machines
{
    /// <summary>A recipe the machine can run, and how long one run takes on it.</summary>
    public readonly struct MachineRecipeBinding
    {
        public readonly RecipeProto Recipe;
        public readonly Duration Duration;
        public MachineRecipeBinding(RecipeProto recipe, Duration duration) { Recipe = recipe; Duration = duration; }
    }

    public sealed class MachineProto : LayoutEntityProto
    {
        public Electricity ElectricityConsumed;
        public Lyst<MachineRecipeBinding> RecipeBindings = new Lyst<MachineRecipeBinding>();
        public MachineProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public class Machine : StaticEntity<MachineProto>, IRecipeExecutorForUi
    {
        public enum State { Idle, Working }

        public readonly Lyst<RecipeProto> RecipesAssigned = new Lyst<RecipeProto>();
        /// <summary>The recipe running now, if any.</summary>
        public RecipeProto? CurrentRecipe;
        public State CurrentState;
        public ProductivityCounterHistory? ProductivityCounterHistory;
        public ProductivityCounterHistory.Data OngoingMonthlyData;
        public readonly Lyst<ProductBuffer> InputBuffers = new Lyst<ProductBuffer>();
        public readonly Lyst<ProductBuffer> OutputBuffers = new Lyst<ProductBuffer>();

        public Machine(MachineProto prototype) : base(prototype) { }

        public Quantity GetInputCapacityFor(ProductProto product) { return buffer(InputBuffers, product)?.Capacity ?? default; }
        public Quantity GetInputQuantityFor(ProductProto product) { return buffer(InputBuffers, product)?.Quantity ?? default; }
        public Quantity GetOutputCapacityFor(ProductProto product) { return buffer(OutputBuffers, product)?.Capacity ?? default; }
        public Quantity GetOutputQuantityFor(ProductProto product) { return buffer(OutputBuffers, product)?.Quantity ?? default; }

        private static ProductBuffer? buffer(Lyst<ProductBuffer> buffers, ProductProto product)
        {
            return buffers.FirstOrDefault(b => b.Product == product);
        }
    }
}

namespace Mafi.Base.Prototypes.Machines.PowerGenerators
{
    using Mafi.Core.Factory.Recipes;

    public sealed class ElectricityGeneratorFromProductProto : LayoutEntityProto
    {
        public ImmutableArray<RecipeInput> AllUserVisibleInputs = ImmutableArray<RecipeInput>.Empty;
        public ImmutableArray<RecipeOutput> AllUserVisibleOutputs = ImmutableArray<RecipeOutput>.Empty;
        public Duration Duration;
        public ElectricityGeneratorFromProductProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class ElectricityGeneratorFromProduct : StaticEntity<ElectricityGeneratorFromProductProto>
    {
        public Electricity MaxGenerationCapacity;
        public ElectricityGeneratorFromProduct(ElectricityGeneratorFromProductProto prototype) : base(prototype) { }
    }

    public sealed class MechPowerGeneratorFromProductProto : LayoutEntityProto
    {
        public ImmutableArray<RecipeInput> AllUserVisibleInputs = ImmutableArray<RecipeInput>.Empty;
        public ImmutableArray<RecipeOutput> AllUserVisibleOutputs = ImmutableArray<RecipeOutput>.Empty;
        public Duration Duration;
        public MechPower OutputMechPower;
        public MechPowerGeneratorFromProductProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class MechPowerGeneratorFromProduct : StaticEntity<MechPowerGeneratorFromProductProto>
    {
        public MechPowerGeneratorFromProduct(MechPowerGeneratorFromProductProto prototype) : base(prototype) { }
    }

    public sealed class ElectricityGeneratorFromMechPowerProto : LayoutEntityProto
    {
        public MechPower InputMechPower;
        public ElectricityGeneratorFromMechPowerProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class ElectricityGeneratorFromMechPower : StaticEntity<ElectricityGeneratorFromMechPowerProto>
    {
        public Electricity MaxGenerationCapacity;
        public ElectricityGeneratorFromMechPower(ElectricityGeneratorFromMechPowerProto prototype) : base(prototype) { }
    }

    public sealed class SolarElectricityGenerator : StaticEntity<LayoutEntityProto>
    {
        public Electricity MaxOutputElectricity;
        public SolarElectricityGenerator(LayoutEntityProto prototype) : base(prototype) { }
    }
}

namespace Mafi.Core.Buildings.Farms
{
    public sealed class Farm : StaticEntity<LayoutEntityProto>
    {
        public IProductBufferReadOnly? ImportedWaterBuffer;
        public PartialQuantity AvgWaterNeedPerMonth;
        public ReadOnlyArray<ProductQuantity> AvgYieldPerYear;
        public Farm(LayoutEntityProto prototype) : base(prototype) { }
    }

    public sealed class AnimalFarmProto : LayoutEntityProto
    {
        public PartialProductQuantity FoodPerAnimalPerMonth;
        public PartialProductQuantity WaterPerAnimalPerMonth;
        public PartialProductQuantity? ProducedPerAnimalPerMonth;
        public ProductProto? CarcassProto;
        public AnimalFarmProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class AnimalFarm : StaticEntity<AnimalFarmProto>
    {
        public int AnimalsCount;
        public Fix64 CarcassPerMonth;
        public AnimalFarm(AnimalFarmProto prototype) : base(prototype) { }
    }
}

namespace Mafi.Core.Buildings.OreSorting
{
    public sealed class OreSortingPlantProto : LayoutEntityProto
    {
        public Electricity ElectricityConsumed;
        public OreSortingPlantProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class OreSortingPlant : StaticEntity<OreSortingPlantProto>
    {
        public ProductivityCounterHistory.Data OngoingMonthlyData;
        public readonly Lyst<IProductBuffer> OutputBuffers = new Lyst<IProductBuffer>();
        public readonly Dictionary<ProductProto, int> SortedLastMonth = new Dictionary<ProductProto, int>();
        public OreSortingPlant(OreSortingPlantProto prototype) : base(prototype) { }
        public Quantity GetSortedLastMonth(ProductProto product) { return new Quantity(SortedLastMonth.TryGetValue(product, out int q) ? q : 0); }
    }
}

namespace Mafi.Core.Buildings.RainwaterHarvesters
{
    public sealed class RainwaterHarvesterProto : LayoutEntityProto
    {
        public FluidProductProto? WaterProto;
        public RainwaterHarvesterProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class RainwaterHarvester : StaticEntity<RainwaterHarvesterProto>
    {
        public PartialQuantity WaterCollectedPerDayFullRain;
        public RainwaterHarvester(RainwaterHarvesterProto prototype) : base(prototype) { }
    }
}

namespace Mafi.Core.Buildings.ResearchLab
{
    public sealed class ResearchLabProto : LayoutEntityProto
    {
        public Electricity ElectricityConsumed;
        public Duration DurationOfRecipe;
        public ProductQuantity ConsumedPerRecipe;
        public ProductQuantity ProducedPerRecipe;
        public ResearchLabProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class ResearchLab : StaticEntity<ResearchLabProto>
    {
        public enum State { Idle, WorkingAndProducing }

        public Fix64 StepsPerRecipe;
        public ProductivityCounterHistory? ProductivityCounterHistory;
        public ProductivityCounterHistory.Data OngoingMonthlyData;
        public State CurrentState;
        public Option<IProductBuffer> InputBuffer;
        public Option<IProductBuffer> OutputBuffer;
        public ResearchLab(ResearchLabProto prototype) : base(prototype) { }
    }
}

namespace Mafi.Core.Buildings.Settlements
{
    public sealed class SettlementServiceModule : StaticEntity<LayoutEntityProto>
    {
        public ProductQuantity InputProduct;
        public ProductQuantity? OutputProduct;
        public Quantity TotalInputLastMonth;
        public Quantity TotalOutputLastMonth;
        public SettlementServiceModule(LayoutEntityProto prototype) : base(prototype) { }
    }
}

namespace Mafi.Core.Buildings.Waste
{
    public sealed class WasteSortingPlantProto : LayoutEntityProto
    {
        public Electricity ElectricityConsumed;
        public Duration Duration;
        public ImmutableArray<ProductQuantity> SupportedInputs = ImmutableArray<ProductQuantity>.Empty;
        public WasteSortingPlantProto(string id, string name, string iconPath = "") : base(id, name, iconPath) { }
    }

    public sealed class WasteSortingPlant : StaticEntity<WasteSortingPlantProto>
    {
        public ProductivityCounterHistory? ProductivityCounterHistory;
        public ProductivityCounterHistory.Data OngoingMonthlyData;
        public readonly Lyst<IProductBuffer> InputBuffers = new Lyst<IProductBuffer>();
        public readonly Lyst<IProductBuffer> OutputBuffers = new Lyst<IProductBuffer>();
        public readonly Dictionary<ProductProto, double> RecycledLastMonth = new Dictionary<ProductProto, double>();
        public WasteSortingPlant(WasteSortingPlantProto prototype) : base(prototype) { }
        public PartialQuantityLarge GetRecycledLastMonth(ProductProto product) { return new PartialQuantityLarge(RecycledLastMonth.TryGetValue(product, out double q) ? q : 0); }
    }
}

namespace Mafi.Core.Environment
{
    public sealed class WeatherManager
    {
        /// <summary>Rainy fortnights of a year, summed as a share: 300 % is three whole rainy fortnights.</summary>
        public Percent SumOfRainyFortnights;
        public Percent GetSumOfRainyFortnights() { return SumOfRainyFortnights; }
    }
}

namespace Mafi.Core.Maintenance
{
    public interface IMaintenanceBufferReadonly
    {
        ProductProto Product { get; }
        PartialQuantity MonthlyNeededMaintenance { get; }
        PartialQuantity MonthlyNeededMaintenanceMax { get; }
    }

    public sealed class MaintenanceBuffer : IMaintenanceBufferReadonly
    {
        public ProductProto Product { get; set; } = null!;
        public PartialQuantity MonthlyNeededMaintenance { get; set; }
        public PartialQuantity MonthlyNeededMaintenanceMax { get; set; }
    }

    public sealed class MaintenanceManager
    {
        public readonly List<IMaintenanceBufferReadonly> MaintenanceBuffers = new List<IMaintenanceBufferReadonly>();
    }
}
