/*
 * Checks ZoneAnalysis.Analyze against buildings made with the World helpers, asserting the
 * per-product lines and building counts of the resulting ZoneReport. Each test builds machines,
 * generators or other buildings with known cycle times and quantities. It runs them through the
 * short analyze wrapper or the full Analyze overload, whose arguments are entities, pollution
 * flag, excluded prototypes, weather, prototype database and maintenance. It then reads single
 * lines with the line helper. Expected rates are worked from the recipes: a 20-second cycle runs
 * three times a minute, so 12 ore per cycle gives 36.
 */
using System.Linq;
using Mafi;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Buildings.ResearchLab;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Environment;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Maintenance;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Xunit;
using static ZoneAnalyzer.Tests.World;
using MachineState = Mafi.Core.Factory.Machines.Machine.State;

namespace ZoneAnalyzer.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// Each test gets fresh product prototypes, and the assertions compare lines by these
        /// instances.
        /// </summary>
        private readonly ProductProto ore = Product("Iron ore"), coal = Product("Coal"), iron = Product("Iron"),
            diesel = Product("Diesel"), exhaust = Product("Exhaust"), scrap = Product("Scrap");

        private static ZoneReport analyze(bool includePollution, params IAreaSelectableEntity[] entities)
        {
            return ZoneAnalysis.Analyze(entities, includePollution);
        }

        /// <summary>
        /// Single throws when the product has no line or more than one, so each lookup also asserts
        /// exactly one line per product.
        /// </summary>
        private static ProductLine line(ZoneReport r, ProductProto p) { return r.Lines.Single(l => l.Product == p); }

        /// <summary>
        /// Uses 2 diesel and gives 1 pollution exhaust every 10 seconds, which is 12 diesel and 6
        /// exhaust a minute, with 2000 kW of capacity; built picks the construction state.
        /// </summary>
        private ElectricityGeneratorFromProduct dieselGenerator(bool built = true)
        {
            var proto = new ElectricityGeneratorFromProductProto("DieselGenerator", "Diesel generator")
            {
                AllUserVisibleInputs = new ImmutableArray<RecipeInput>(In(diesel, 2)),
                AllUserVisibleOutputs = new ImmutableArray<RecipeOutput>(Out(exhaust, 1, pollution: true)),
                Duration = Duration.FromSec(10),
            };
            return new ElectricityGeneratorFromProduct(proto)
            {
                MaxGenerationCapacity = new Electricity(2000),
                ConstructionState = built ? ConstructionState.Constructed : ConstructionState.InConstruction,
            };
        }

        [Fact]
        public void SmallFactory_GivesALinePerProduct_ShortagesFirst()
        {
            // A 20-second cycle runs 3 times a minute: 12 ore gives 36, 5 coal gives 15 and 8 iron
            // gives 24, and the working share of 0.5 halves the actual rates.
            Machine smelter = Counters(Machine("Smelter", 20, Recipe(new[] { In(ore, 12), In(coal, 5) }, Out(iron, 8))), working: 0.5);
            var solar = new SolarElectricityGenerator(new LayoutEntityProto("Solar", "Solar panel")) { MaxOutputElectricity = new Electricity(500) };

            ZoneReport r = analyze(false, smelter, dieselGenerator(), solar);

            Assert.Equal(3, r.AnalyzedCount);
            // Only the smelter draws power; the diesel generator and the 500 kW solar panel add to
            // PowerProducedKw instead, 2000 + 500 = 2500.
            Assert.Equal(100, r.PowerKw);
            Assert.Equal(2500, r.PowerProducedKw);
            // The lines come in ascending Net order here, -36, -15, -12, then +24, so shortages
            // lead; exhaust is absent because pollution is excluded.
            Assert.Equal(new[] { ore, coal, diesel, iron }, r.Lines.Select(l => l.Product));
            Assert.Equal(-36, line(r, ore).Net, 6);
            Assert.Equal(18, line(r, ore).ConsActual, 6);
            Assert.Equal(24, line(r, iron).Net, 6);
            Assert.Equal(12, line(r, iron).ProdActual, 6);
            Assert.Equal(-12, line(r, diesel).Net, 6);
        }

        [Fact]
        public void Machine_Unbuilt_AddsCapacityOnly()
        {
            RecipeProto recipe = Recipe(new[] { In(ore, 10) }, Out(iron, 5));
            // With a 30-second cycle each machine takes 20 ore and gives 10 iron a minute.
            Machine built = Counters(Machine("A", 30, recipe), working: 0.75);
            Machine ghost = Counters(Machine("B", 30, recipe), working: 0.75);
            ghost.ConstructionState = ConstructionState.InConstruction;

            ZoneReport r = analyze(false, built, ghost);

            // The unbuilt machine counts as a ghost and adds no power.
            Assert.Equal((2, 1, 100.0), (r.AnalyzedCount, r.GhostCount, r.PowerKw));
            ProductLine o = line(r, ore), i = line(r, iron);
            // Capacity sums both machines (40), built capacity only the constructed one (20), and
            // actual rate is 20 × 0.75 = 15. The ghost's working share is ignored, yet both count
            // as consumers.
            Assert.Equal((40.0, 20.0, 15.0, 2), (o.ConsCapacity, o.ConsCapacityBuilt, o.ConsActual, o.ConsumerCount));
            Assert.Equal((20.0, 10.0, 7.5, 2), (i.ProdCapacity, i.ProdCapacityBuilt, i.ProdActual, i.ProducerCount));
        }

        [Fact]
        public void Machine_WithoutABoundRecipe_CountsForNothing()
        {
            Machine none = Machine("A", 30);
            Machine unbound = Machine("B", 30);
            // Assigning a recipe without making it current still leaves the machine counted as
            // having no recipe.
            unbound.RecipesAssigned.Add(Recipe(new[] { In(ore, 10) }, Out(iron, 5)));

            ZoneReport r = analyze(false, none, unbound);

            Assert.Equal((2, 2, 0.0), (r.AnalyzedCount, r.NoRecipeCount, r.PowerKw));
            Assert.Empty(r.Lines);
        }

        [Fact]
        public void Machine_WithSeveralRecipes_CountsTheRunningOne_AndOthersAsAlternativeIntake()
        {
            RecipeProto fromOre = Recipe(new[] { In(ore, 10) }, Out(iron, 5));
            RecipeProto fromScrap = Recipe(new[] { In(scrap, 20) }, Out(iron, 10));
            Machine running = Machine("A", 60, fromOre, fromScrap);
            running.CurrentRecipe = fromScrap;
            // CurrentRecipe is set on running only; idle keeps what the Machine helper gives it.
            Machine idle = Machine("B", 60, fromOre, fromScrap);

            ZoneReport r = analyze(false, running, idle);

            Assert.Equal(2, r.MultiRecipeCount);
            // Each machine's other recipe shows as alternative intake: running takes 20 scrap and
            // lists ore, while idle is counted on fromOre and lists scrap.
            Assert.Equal((20.0, 1, 20.0, 1), (line(r, scrap).ConsCapacity, line(r, scrap).ConsumerCount, line(r, scrap).AltIntakeCapacity, line(r, scrap).AltIntakeCount));
            Assert.Equal((10.0, 1, 10.0, 1), (line(r, ore).ConsCapacity, line(r, ore).ConsumerCount, line(r, ore).AltIntakeCapacity, line(r, ore).AltIntakeCount));
            // 10 iron from running's scrap recipe plus 5 from idle's ore recipe.
            Assert.Equal(15, line(r, iron).ProdCapacity);
        }

        [Fact]
        public void Machine_WithADisposalRecipe_TakesItsInputAsWaste()
        {
            // The burner's only output is a pollution output, and the expectations treat its scrap
            // intake as disposal rather than consumption.
            Machine burner = Machine("Burner", 60, Recipe(new[] { In(scrap, 30) }, Out(exhaust, 3, pollution: true)));
            Machine maker = Machine("Maker", 60, Recipe(new[] { In(ore, 1) }, Out(scrap, 20)));

            ProductLine waste = line(analyze(false, burner, maker), scrap);

            // Disposal does not raise the consumer count or consumption capacity.
            Assert.Equal((30.0, 1, 0, 0.0), (waste.DisposalCapacity, waste.DisposalCount, waste.ConsumerCount, waste.ConsCapacity));
            Assert.True(waste.IsWaste);
            // On a waste line Net is disposal minus production, 30 − 20 = 10, not production minus
            // consumption.
            Assert.Equal(10, waste.Net);
        }

        [Fact]
        public void PollutionOutputs_CountOnlyWhenIncluded()
        {
            Machine machine = Machine("A", 60, Recipe(new[] { In(ore, 1) }, Out(iron, 1), Out(exhaust, 4, pollution: true)));

            Assert.DoesNotContain(analyze(false, machine, dieselGenerator()).Lines, l => l.Product == exhaust);
            ProductLine e = line(analyze(true, machine, dieselGenerator()), exhaust);
            // 4 exhaust a minute from the machine plus 6 from the generator.
            Assert.Equal((10.0, 2), (e.ProdCapacity, e.ProducerCount));
        }

        /// <summary>
        /// Builds a machine with a working share of 0.5 and the given starved and backed-up shares
        /// and state, plus 100-unit ore input and iron output buffers filled to the given amounts.
        /// </summary>
        private Machine withBuffer(MachineState state, double starvedNow, double backedUpNow, int inputQty, int outputQty)
        {
            Machine m = Counters(Machine("M", 60, Recipe(new[] { In(ore, 10) }, Out(iron, 10))), 0.5, starvedNow, backedUpNow);
            m.CurrentState = state;
            m.InputBuffers.Add(new ProductBuffer(ore, 100, inputQty));
            m.OutputBuffers.Add(new ProductBuffer(iron, 100, outputQty));
            return m;
        }

        [Fact]
        public void StarvedAlert_NeedsAStarvedShareAndAnEmptyInput_StricterWhenIdle()
        {
            // The same 20-of-100 input appears with both states, the idle 0.5 row has a near-empty
            // 5-of-100 input, and the tiny 0.01 share sits on a fully empty input.
            ZoneReport r = analyze(false,
                withBuffer(MachineState.Working, 0.3, 0, inputQty: 20, outputQty: 0),
                withBuffer(MachineState.Idle, 0.4, 0, inputQty: 20, outputQty: 0),
                withBuffer(MachineState.Idle, 0.5, 0, inputQty: 5, outputQty: 0),
                withBuffer(MachineState.Working, 0.01, 0, inputQty: 0, outputQty: 0));

            // Two alerts are expected, and the top share comes from the idle machine at 0.5.
            Assert.Equal((2, 0.5), (line(r, ore).StarvedCount, line(r, ore).StarvedFractionMax));
            // No machine has a full output, so iron raises no backed-up alert.
            Assert.Equal(0, line(r, iron).BackedUpCount);
        }

        [Fact]
        public void BackedUpAlert_NeedsABackedUpShareAndAFullOutput_StricterWhenIdle()
        {
            // Mirrors the starved test on the output side, with outputs at 80 and 95 of 100.
            ZoneReport r = analyze(false,
                withBuffer(MachineState.Working, 0, 0.3, inputQty: 100, outputQty: 80),
                withBuffer(MachineState.Idle, 0, 0.4, inputQty: 100, outputQty: 80),
                withBuffer(MachineState.Idle, 0, 0.5, inputQty: 100, outputQty: 95));

            Assert.Equal((2, 0.5), (line(r, iron).BackedUpCount, line(r, iron).BackedUpFractionMax));
            // Inputs are full and starved shares zero, so ore raises no alert.
            Assert.Equal(0, line(r, ore).StarvedCount);
        }

        [Fact]
        public void ProductBurningGenerator_ShowsCapacityOnly_AndIsNamedAsHavingNoCounters()
        {
            ElectricityGeneratorFromProduct built = dieselGenerator();

            ZoneReport r = analyze(false, built, dieselGenerator(built: false));

            // The ghost generator still counts as analyzed, but only one generator is expected
            // under the no-history count.
            Assert.Equal((2, 1, 1), (r.AnalyzedCount, r.GhostCount, r.NoHistoryCount));
            Assert.Contains(built.Prototype, r.NoHistoryProtos);
            // Only the constructed generator adds its 2000 kW.
            Assert.Equal(2000, r.PowerProducedKw);
            // 12 diesel a minute from each generator gives 24. Built capacity stays 0 even for the
            // constructed one, since generators show capacity only.
            Assert.Equal((24.0, 2, 0.0), (line(r, diesel).ConsCapacity, line(r, diesel).ConsumerCount, line(r, diesel).ConsCapacityBuilt));
        }

        [Fact]
        public void MechanicalChain_GivesAMechanicalPowerLineInRawUnits()
        {
            // The mechanical power product is registered in a ProtosDb that is passed to Analyze.
            var mech = new ProductProto("Product_Virtual_MechPower", "Mechanical power");
            var protos = new ProtosDb();
            protos.Add(mech);
            var engine = new MechPowerGeneratorFromProduct(new MechPowerGeneratorFromProductProto("Engine", "Engine")
            {
                AllUserVisibleInputs = new ImmutableArray<RecipeInput>(In(diesel, 1)),
                AllUserVisibleOutputs = new ImmutableArray<RecipeOutput>(Out(mech, 1)),
                Duration = Duration.FromSec(10),
                OutputMechPower = MechPowerExtensions.MwMech(2),
            });
            // Takes 2500 raw mechanical power against the engine's 2 MW, which the expectations
            // count as 2000 raw.
            var turbine = new ElectricityGeneratorFromMechPower(new ElectricityGeneratorFromMechPowerProto("Turbine", "Turbine")
            {
                InputMechPower = new MechPower(2500),
            }) { MaxGenerationCapacity = new Electricity(2000) };

            ZoneReport r = ZoneAnalysis.Analyze(new IAreaSelectableEntity[] { engine, turbine }, false, null, null, protos);

            ProductLine m = line(r, mech);
            Assert.True(m.IsMechPower);
            Assert.Equal((2000.0, 1, 2500.0, 1), (m.ProdCapacity, m.ProducerCount, m.ConsCapacity, m.ConsumerCount));
            // 2000 − 2500 = −500 raw, expected to read as −0.5 after dividing by
            // MechPowerRawPerMw.
            Assert.Equal(-0.5, m.Net / ZoneAnalysis.MechPowerRawPerMw);
            // The engine burns 1 diesel every 10 seconds, 6 a minute.
            Assert.Equal(6, line(r, diesel).ConsCapacity);
            Assert.Equal((2, 1, 2000.0), (r.AnalyzedCount, r.NoHistoryCount, r.PowerProducedKw));
        }

        [Fact]
        public void OtherBuildingKinds_EachAddTheirLines()
        {
            ProductProto wheat = Product("Wheat"), food = Product("Food"), eggs = Product("Eggs"), meat = Product("Meat"),
                pack = Product("Pack"), waste = Product("Waste"), copper = Product("Copper"), glass = Product("Glass");
            var water = new FluidProductProto("Product_Water", "Water");
            // 1200 wheat a year is expected as 100 on the line, one twelfth, and the 30 monthly
            // water need becomes water consumption.
            var farm = new Farm(new LayoutEntityProto("Farm", "Farm"))
            {
                AvgYieldPerYear = new ReadOnlyArray<ProductQuantity>(new ProductQuantity(wheat, 1200)),
                ImportedWaterBuffer = new ProductBuffer(water, 100),
                AvgWaterNeedPerMonth = new PartialQuantity(30),
            };
            // The harvester's water line depends on the WeatherManager passed to Analyze below.
            var rain = new RainwaterHarvester(new RainwaterHarvesterProto("Rain", "Rain") { WaterProto = water })
            {
                WaterCollectedPerDayFullRain = new PartialQuantity(10),
            };
            // Ten animals eating 2 food and giving 1 egg each make 20 food and 10 eggs; meat comes
            // straight from CarcassPerMonth.
            var animals = new AnimalFarm(new AnimalFarmProto("Chickens", "Chickens")
            {
                FoodPerAnimalPerMonth = new PartialProductQuantity(food, 2),
                ProducedPerAnimalPerMonth = new PartialProductQuantity(eggs, 1),
                CarcassProto = meat,
            }) { AnimalsCount = 10, CarcassPerMonth = Fix64.FromDouble(3) };
            // The settlement module adds its 50 units of last month's intake to food consumption,
            // giving 70 with the animals' 20.
            var settlement = new SettlementServiceModule(new LayoutEntityProto("Module", "Module"))
            {
                InputProduct = new ProductQuantity(food, 1), TotalInputLastMonth = new Quantity(50),
            };
            // One pack per 60-second recipe gives 1 pack a minute, and 2 steps per recipe give 2
            // science a minute; its 300 kW is the only power draw.
            var lab = new ResearchLab(new ResearchLabProto("Lab", "Lab")
            {
                ElectricityConsumed = new Electricity(300), DurationOfRecipe = Duration.FromSec(60),
                ConsumedPerRecipe = new ProductQuantity(pack, 1),
            }) { StepsPerRecipe = Fix64.FromDouble(2) };
            var sorting = new WasteSortingPlant(new WasteSortingPlantProto("WasteSorting", "Waste sorting")
            {
                Duration = Duration.FromSec(60),
                SupportedInputs = new ImmutableArray<ProductQuantity>(new ProductQuantity(waste, 10), new ProductQuantity(scrap, 5)),
            });
            // Waste sits in the input buffer, and the expectations count it as the current intake
            // (10) with scrap (5) as alternative intake.
            sorting.InputBuffers.Add(new ProductBuffer(waste, 100, 10));
            sorting.OutputBuffers.Add(new ProductBuffer(glass, 100));
            // Sorted outputs come from last month's recorded quantities: 120 glass here, 60 copper
            // for the ore sorting plant.
            sorting.RecycledLastMonth[glass] = 120;
            var oreSorting = new OreSortingPlant(new OreSortingPlantProto("OreSorting", "Ore sorting"));
            oreSorting.OutputBuffers.Add(new ProductBuffer(copper, 100));
            oreSorting.SortedLastMonth[copper] = 60;

            ZoneReport r = ZoneAnalysis.Analyze(new IAreaSelectableEntity[] { farm, rain, animals, settlement, lab, sorting, oreSorting }, false,
                null, new WeatherManager { SumOfRainyFortnights = new Percent(300) });

            Assert.Equal(7, r.AnalyzedCount);
            Assert.Equal(100, line(r, wheat).ProdCapacity);
            Assert.Equal((35.0, 30.0), (line(r, water).ProdCapacity, line(r, water).ConsCapacity));
            Assert.Equal((70.0, 2), (line(r, food).ConsCapacity, line(r, food).ConsumerCount));
            Assert.Equal((10.0, 3.0), (line(r, eggs).ProdCapacity, line(r, meat).ProdCapacity));
            Assert.Equal((1.0, 2.0, 300.0), (line(r, pack).ConsCapacity, r.SciencePerMin, r.PowerKw));
            Assert.Equal((10.0, 5.0, 120.0), (line(r, waste).ConsCapacity, line(r, scrap).AltIntakeCapacity, line(r, glass).ProdCapacity));
            Assert.Equal(60, line(r, copper).ProdCapacity);
            // Two buildings are expected to lack history counters, and only the waste sorting
            // plant, with two supported inputs, counts as multi-recipe.
            Assert.Equal((2, 1, 1, 1, 1, 1), (r.NoHistoryCount, r.RainHarvesterCount, r.SettlementCount, r.WasteSortingCount, r.OreSortingCount, r.MultiRecipeCount));
        }

        [Fact]
        public void ExcludedTypesLeaveNoTrace_UnknownOnesAreSkipped_AndMaintenanceLinesAreMarked()
        {
            Machine kept = Machine("Kept", 60, Recipe(new[] { In(ore, 6) }, Out(iron, 3)));
            Machine excluded = Machine("Excluded", 60, Recipe(new[] { In(coal, 1) }, Out(iron, 1)));
            var maintenance = new MaintenanceManager();
            // Iron gets a maintenance buffer with demand 7 and maximum 9; the scrap buffer has no
            // building in the zone using scrap.
            maintenance.MaintenanceBuffers.Add(new MaintenanceBuffer { Product = iron, MonthlyNeededMaintenance = new PartialQuantity(7), MonthlyNeededMaintenanceMax = new PartialQuantity(9) });
            maintenance.MaintenanceBuffers.Add(new MaintenanceBuffer { Product = scrap });

            // The excluded prototype set removes the second machine; the unknown entity and the
            // null entry are both skipped.
            ZoneReport r = ZoneAnalysis.Analyze(new IAreaSelectableEntity[] { kept, excluded, new Unknown(), null! }, false,
                new System.Collections.Generic.HashSet<LayoutEntityProto> { excluded.Prototype }, null, null, maintenance);

            Assert.Equal((1, 2), (r.AnalyzedCount, r.SkippedCount));
            // The excluded machine's coal leaves no line, and the scrap maintenance buffer creates
            // none on its own.
            Assert.DoesNotContain(r.Lines, l => l.Product == coal || l.Product == scrap);
            ProductLine parts = line(r, iron);
            // The iron line carries the global maintenance demand next to the kept machine's 3 a
            // minute, and is the single maintenance line.
            Assert.Equal((true, 7.0, 9.0, 3.0, 1), (parts.IsMaintenance, parts.GlobalDemandPerMin, parts.GlobalDemandMaxPerMin, parts.ProdCapacity, r.MaintenanceLineCount));
        }

        /// <summary>
        /// An entity type the analysis does not recognize, used to check that it is skipped.
        /// </summary>
        private sealed class Unknown : IAreaSelectableEntity
        {
            public bool IsDestroyed => false;
            public Tile2i Position => default;
        }
    }
}
