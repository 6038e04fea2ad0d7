/*
 * Builds a production report for a set of selected entities. Analyze checks each entity's concrete
 * type, skips destroyed or excluded ones, and sends the rest to a type-specific handler. Every
 * handler adds counters to the shared ZoneReport and adds capacity, built capacity and actual
 * throughput to one ProductLine per product, created on demand by lineFor in a dictionary that all
 * handlers share. Where there is history, the handlers read time fractions from productivity
 * counters (the yearly rolling window first, then the current month) and check buffer fill levels
 * to flag starved inputs and backed-up outputs. After the loop, lines that match maintenance
 * products are annotated, and the lines are sorted with deficits first. GroupByType counts the
 * same selection by prototype on its own.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Base.Prototypes.Machines;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Buildings.ResearchLab;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Environment;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Maintenance;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;

namespace ZoneAnalyzer
{
    public static partial class ZoneAnalysis
    {
        /// <summary>
        /// Fill ratios for buffer tests: a buffer at or below 25% of capacity counts as nearly
        /// empty, and at or above 75% as nearly full. The 10% ratio is the stricter empty test that
        /// the research lab uses when it is not currently working.
        /// </summary>
        private const double EMPTY_BUFFER_RATIO = 0.25;
        private const double TRULY_EMPTY_BUFFER_RATIO = 0.10;
        private const double FULL_BUFFER_RATIO = 0.75;
        private const double TRULY_FULL_BUFFER_RATIO = 0.90;
        /// <summary>
        /// When a counter window holds fewer than this many samples, tryFractions keeps the working
        /// fraction but reports starved and backed-up as zero, so a few blocked ticks right after
        /// construction cannot raise a flag.
        /// </summary>
        private const long MIN_SAMPLE_TICKS = 600;
        /// <summary>
        /// A starved or backed-up flag needs more than 2% of the sampled time spent in that blocked
        /// state, and also a buffer fill level that agrees.
        /// </summary>
        private const double STARVED_TIME_THRESHOLD = 0.02;
        private const int DAYS_PER_FORTNIGHT = 14;
        /// <summary>
        /// Mechanical power is handled as a virtual product. Analyze resolves it through ProtosDb,
        /// while IsMechPowerProduct compares the raw id string, so that check works even without a
        /// ProtosDb.
        /// </summary>
        private const string MECH_POWER_PROTO_ID = "Product_Virtual_MechPower";

        // Analyse les entites visees. On delegue a chaque systeme son API d'etat
        // historique quand elle existe plutot que d'inferer depuis les buffers.
        public static ZoneReport Analyze(IReadOnlyList<IAreaSelectableEntity> entities, bool includePollution, ISet<LayoutEntityProto> excludedTypes = null, WeatherManager weatherManager = null, ProtosDb protosDb = null, MaintenanceManager maintenanceManager = null)
        {
            // The report and byProduct are the only state the handlers share. Each handler mutates
            // both, and byProduct is copied into report.Lines only after every entity has been
            // visited.
            var report = new ZoneReport();
            var byProduct = new Dictionary<ProductProto, ProductLine>();

            // Without a protosDb, or when the id is not found, mechProto stays null and
            // mech-to-electric generators add no consumption line, though they still count as
            // analyzed and add their electrical output.
            ProductProto mechProto = null;
            ProductProto p;
            if (protosDb != null && protosDb.TryFindProtoIgnoreCase(MECH_POWER_PROTO_ID, out p))
                mechProto = p;

            // Pluviosite effective, lue UNE fois pour toute l'analyse. 0 si weatherManager absent.
            int effectiveRainyDaysPerYear = getEffectiveRainyDaysPerYear(weatherManager);

            // Each entity ends up in exactly one of three states: analyzed (counted by the
            // handler), excluded (no counter at all), or skipped (SkippedCount, plus its prototype
            // when one is known).
            for (int i = 0; i < entities.Count; i++)
            {
                IAreaSelectableEntity ent = entities[i];
                if (ent == null || ent.IsDestroyed)
                {
                    report.SkippedCount++;
                    continue;
                }
                Machine machine;
                ElectricityGeneratorFromProduct elGen;
                MechPowerGeneratorFromProduct mechGen;
                ElectricityGeneratorFromMechPower mechEl;
                SolarElectricityGenerator solarGen;
                Farm farm;
                WasteSortingPlant wasteSorting;
                OreSortingPlant oreSorting;
                AnimalFarm animalFarm;
                SettlementServiceModule settlement;
                ResearchLab researchLab;
                RainwaterHarvester rainwaterHarvester;
                LayoutEntityProto proto;
                // The as-casts are tried in a fixed order and the first match wins. prototypeOf
                // tests the same types in the same order, so a newly supported type has to be
                // added to both chains.
                if ((machine = ent as Machine) != null)
                {
                    if (isExcluded(excludedTypes, machine.Prototype))
                        continue;
                    analyzeMachine(machine, report, byProduct, includePollution);
                }
                else if ((elGen = ent as ElectricityGeneratorFromProduct) != null)
                {
                    if (isExcluded(excludedTypes, elGen.Prototype))
                        continue;
                    // Fuel-burning generators reuse the fixed-recipe path with the prototype's
                    // inputs, outputs and duration. Their electrical output is then added
                    // separately, and only once the generator is built.
                    analyzeFixedRecipe(ent, elGen.Prototype.AllUserVisibleInputs,
                        elGen.Prototype.AllUserVisibleOutputs, elGen.Prototype.Duration, report, byProduct,
                        includePollution);
                    addPowerProduced(report, ent, elGen.MaxGenerationCapacity);
                }
                else if ((mechGen = ent as MechPowerGeneratorFromProduct) != null)
                {
                    if (isExcluded(excludedTypes, mechGen.Prototype))
                        continue;
                    analyzeMechPowerGenerator(mechGen, report, byProduct, includePollution);
                }
                else if ((mechEl = ent as ElectricityGeneratorFromMechPower) != null)
                {
                    if (isExcluded(excludedTypes, mechEl.Prototype))
                        continue;
                    report.AnalyzedCount++;
                    if (!isBuilt(ent))
                        report.GhostCount++;
                    addPowerProduced(report, ent, mechEl.MaxGenerationCapacity);
                    // The mech power input stays in raw engine units, not MW. Use
                    // MechPowerRawPerMw to convert it for display. Only ConsCapacity is raised
                    // here, so built and actual values stay zero for this line.
                    Mafi.MechPower mechIn = mechEl.Prototype.InputMechPower;
                    if (mechIn.Value > 0 && mechProto != null)
                    {
                        ProductLine line = lineFor(byProduct, mechProto);
                        line.ConsCapacity += mechIn.Value; // raw
                        line.ConsumerCount++;
                    }
                }
                else if ((solarGen = ent as SolarElectricityGenerator) != null)
                {
                    if (isExcluded(excludedTypes, solarGen.Prototype))
                        continue;
                    report.AnalyzedCount++;
                    if (!isBuilt(ent))
                        report.GhostCount++;
                    addPowerProduced(report, ent, solarGen.MaxOutputElectricity);
                    // Pas d'intrant => pas de ligne materielle.
                }
                else if ((farm = ent as Farm) != null)
                {
                    if (isExcluded(excludedTypes, farm.Prototype))
                        continue;
                    analyzeFarm(farm, report, byProduct);
                }
                else if ((wasteSorting = ent as WasteSortingPlant) != null)
                {
                    if (isExcluded(excludedTypes, wasteSorting.Prototype))
                        continue;
                    analyzeWasteSortingPlant(wasteSorting, report, byProduct);
                }
                else if ((oreSorting = ent as OreSortingPlant) != null)
                {
                    if (isExcluded(excludedTypes, oreSorting.Prototype))
                        continue;
                    analyzeOreSortingPlant(oreSorting, report, byProduct);
                }
                else if ((animalFarm = ent as AnimalFarm) != null)
                {
                    if (isExcluded(excludedTypes, animalFarm.Prototype))
                        continue;
                    analyzeAnimalFarm(animalFarm, report, byProduct);
                }
                else if ((settlement = ent as SettlementServiceModule) != null)
                {
                    if (isExcluded(excludedTypes, settlement.Prototype))
                        continue;
                    analyzeSettlementServiceModule(settlement, report, byProduct);
                }
                else if ((researchLab = ent as ResearchLab) != null)
                {
                    if (isExcluded(excludedTypes, researchLab.Prototype))
                        continue;
                    analyzeResearchLab(researchLab, report, byProduct);
                }
                else if ((rainwaterHarvester = ent as RainwaterHarvester) != null)
                {
                    if (isExcluded(excludedTypes, rainwaterHarvester.Prototype))
                        continue;
                    analyzeRainwaterHarvester(rainwaterHarvester, report, byProduct, effectiveRainyDaysPerYear);
                }
                else
                {
                    // Type non gere -> compteur des entites ignorees (sauf type exclu).
                    proto = prototypeOf(ent);
                    // A null prototype is always counted as skipped. A known prototype is skipped
                    // only when it is not excluded, so excluded unsupported types disappear from
                    // every counter.
                    if (proto == null || !isExcluded(excludedTypes, proto))
                    {
                        report.SkippedCount++;
                        if (proto != null)
                            report.SkippedProtos.Add(proto);
                    }
                }
            }

            // This has to run after the loop, because markMaintenanceLines only annotates lines
            // that already exist in byProduct and never creates new ones.
            markMaintenanceLines(maintenanceManager, byProduct, report);
            report.Lines.AddRange(byProduct.Values);
            // Sorting comes last, after all accumulation and maintenance flags, because
            // compareLines orders lines by their final Net value.
            report.Lines.Sort(compareLines);
            return report;
        }

        // Regroupe les entites visees par type (prototype), hors entites detruites.
        // Tri par nom de type, pour un decompte homogene des batiments selectionnes.
        public static List<BuildingGroup> GroupByType(IReadOnlyList<IAreaSelectableEntity> entities)
        {
            // Groups are keyed by prototype reference, so two prototypes that share a translated
            // name stay as separate groups that end up next to each other after the sort.
            var groups = new Dictionary<LayoutEntityProto, BuildingGroup>();
            for (int i = 0; i < entities.Count; i++)
            {
                IAreaSelectableEntity ent = entities[i];
                if (ent == null || ent.IsDestroyed)
                    continue;
                // Entities of types that prototypeOf does not handle are left out without being
                // counted, unlike in Analyze.
                LayoutEntityProto proto = prototypeOf(ent);
                if (proto == null)
                    continue;
                BuildingGroup group;
                if (!groups.TryGetValue(proto, out group))
                {
                    group = new BuildingGroup {Prototype = proto};
                    groups[proto] = group;
                }
                group.Count++;
            }
            var list = new List<BuildingGroup>(groups.Values);
            // Ordinal comparison of translated names gives a stable order that does not depend on
            // the culture, but it is case-sensitive, so capitalised names sort before lowercase
            // ones.
            list.Sort((a, b) =>
                string.Compare(a.Prototype.Strings.Name.TranslatedString, b.Prototype.Strings.Name.TranslatedString, StringComparison.Ordinal));
            return list;
        }

        /// <summary>
        /// Returns the layout prototype for each entity type that Analyze supports, and null for
        /// anything else. Analyze uses the null to count unsupported entities as skipped without
        /// recording a prototype.
        /// </summary>
        private static LayoutEntityProto prototypeOf(IAreaSelectableEntity entity)
        {
            Machine m;
            ElectricityGeneratorFromProduct elGen;
            MechPowerGeneratorFromProduct mechGen;
            ElectricityGeneratorFromMechPower mechEl;
            SolarElectricityGenerator solarGen;
            Farm farm;
            WasteSortingPlant wasteSorting;
            OreSortingPlant oreSorting;
            AnimalFarm animalFarm;
            SettlementServiceModule settlement;
            ResearchLab researchLab;
            RainwaterHarvester rainwaterHarvester;

            if ((m = entity as Machine) != null) return m.Prototype;
            if ((elGen = entity as ElectricityGeneratorFromProduct) != null) return elGen.Prototype;
            if ((mechGen = entity as MechPowerGeneratorFromProduct) != null) return mechGen.Prototype;
            if ((mechEl = entity as ElectricityGeneratorFromMechPower) != null) return mechEl.Prototype;
            if ((solarGen = entity as SolarElectricityGenerator) != null) return solarGen.Prototype;
            if ((farm = entity as Farm) != null) return farm.Prototype;
            if ((wasteSorting = entity as WasteSortingPlant) != null) return wasteSorting.Prototype;
            if ((oreSorting = entity as OreSortingPlant) != null) return oreSorting.Prototype;
            if ((animalFarm = entity as AnimalFarm) != null) return animalFarm.Prototype;
            if ((settlement = entity as SettlementServiceModule) != null) return settlement.Prototype;
            if ((researchLab = entity as ResearchLab) != null) return researchLab.Prototype;
            if ((rainwaterHarvester = entity as RainwaterHarvester) != null) return rainwaterHarvester.Prototype;

            return null;
        }

        /// <summary>
        /// Ghost entities contribute no generation. The raw Electricity value is divided by the raw
        /// value of one kW, so a capacity of 2 MW adds 2000 to PowerProducedKw.
        /// </summary>
        private static void addPowerProduced(ZoneReport report, IAreaSelectableEntity entity, Electricity capacity)
        {
            if (!isBuilt(entity))
                return;
            report.PowerProducedKw += (double)capacity.Value / Electricity.OneKw.Value;
        }

        /// <summary>
        /// A null set or a null prototype means not excluded, so callers may pass null for
        /// excludedTypes to analyze everything.
        /// </summary>
        private static bool isExcluded(ISet<LayoutEntityProto> excludedTypes, LayoutEntityProto proto)
        {
            return excludedTypes != null && proto != null && excludedTypes.Contains(proto);
        }

        // Usine de tri de dechets : recycle les basiques, elimine les alternatifs, consomme les dechets.
        private static void analyzeWasteSortingPlant(WasteSortingPlant plant, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct)
        {
            report.AnalyzedCount++;
            // Ghosts still add nominal capacity to the lines, but add no power draw, no built or
            // actual figures and no starved or backed-up flags.
            bool built = plant.IsConstructed;
            if (!built)
                report.GhostCount++;
            WasteSortingPlantProto proto = plant.Prototype;

            if (built)
            {
                report.PowerKw += (double)proto.ElectricityConsumed.Value / Electricity.OneKw.Value;
                report.WasteSortingCount++;
            }

            // Recipe duration in minutes, used as the divisor for per-minute rates. For example, a
            // 20-second duration gives 1/3, so an input of 6 per cycle becomes 18 per minute. A
            // zero or negative duration stops the analysis here to avoid dividing by it.
            double baseMin = (double)proto.Duration.Ticks / Duration.OneMinute.Ticks;
            if (baseMin <= 0)
                return;

            double working = 0, blockedStarved = 0, blockedBackedUp = 0;
            if (built)
            {
                // The working fraction comes from the yearly rolling history, or from the current
                // month as a fallback.
                getTimeFractions(plant.ProductivityCounterHistory, plant.OngoingMonthlyData,
                    out working, out blockedStarved, out blockedBackedUp);
                // This call replaces the blocked fractions from the previous call with the current
                // month's values only, so starved and backed-up flags reflect recent behaviour
                // while the working fraction stays averaged over a long window.
                getBlockedFractionsThisMonth(plant.OngoingMonthlyData, out blockedStarved, out blockedBackedUp);
            }

            // Intrants : priorite au recycle basique, avec repli si buffer vide.
            ImmutableArray<ProductQuantity> supported = proto.SupportedInputs;
            if (supported.Length > 1)
                report.MultiRecipeCount++; // tri configurable : base "Minimum 1" non traduite
            // The input treated as active is the first supported input whose buffer holds at least
            // one cycle's worth. When no buffer qualifies, the first supported input is used, so a
            // starved plant still shows a consumer on its primary waste.
            ProductQuantity chosen = ProductQuantity.None;
            for (int i = 0; i < supported.Length; i++)
            {
                IProductBufferReadOnly buf = findBuffer(plant.InputBuffers, supported[i].Product);
                if (buf != null && buf.Quantity.Value >= supported[i].Quantity.Value)
                {
                    chosen = supported[i];
                    break;
                }
            }
            if (chosen.IsEmpty && supported.Length > 0)
                chosen = supported[0];

            // Alternatifs (tri configurable) : utilisation non modelisee, mais on les
            // expose en capacite PERDUE pour pointer le dechet que le module n'arrive
            // pas a recycler.
            for (int i = 0; i < supported.Length; i++)
            {
                // Each supported input other than the chosen one goes into AltIntakeCapacity
                // instead of ConsCapacity, so it does not change the line's Net but still shows
                // the intake the plant could take.
                if (supported[i].Product == chosen.Product)
                    continue;
                double x = supported[i].Quantity.Value / baseMin;
                if (x <= 0)
                    continue;
                ProductLine alt = lineFor(byProduct, supported[i].Product);
                alt.AltIntakeCapacity += x;
                alt.AltIntakeCount++;
            }

            if (!chosen.IsEmpty)
            {
                double cap = chosen.Quantity.Value / baseMin;
                ProductLine line = lineFor(byProduct, chosen.Product);
                line.ConsCapacity += cap;
                line.ConsumerCount++;
                if (built)
                {
                    line.ConsCapacityBuilt += cap;
                    // Actual consumption is the nominal rate scaled by the working fraction. For
                    // example, 18 per minute at 0.6 working gives 10.8.
                    line.ConsActual += cap * working;
                    IProductBufferReadOnly buf = findBuffer(plant.InputBuffers, chosen.Product);
                    // Both conditions are required: more than 2% of this month blocked waiting for
                    // input, and the chosen buffer at or below a quarter of its capacity. A
                    // missing buffer never counts as starved.
                    if (blockedStarved > STARVED_TIME_THRESHOLD && isNearlyEmpty(buf))
                    {
                        line.StarvedCount++;
                        line.StarvedFractionMax = Math.Max(line.StarvedFractionMax, blockedStarved);
                    }
                }
            }

            // Sorties : quantite recyclee le mois dernier, ramenee a la minute.
            // On ecarte les buffers sans produit.
            double monthMin = (double)Duration.OneMonth.Ticks / Duration.OneMinute.Ticks;
            if (monthMin <= 0)
                return;
            IIndexable<IProductBuffer> outputs = plant.OutputBuffers;
            for (int i = 0; i < outputs.Count; i++)
            {
                IProductBuffer buf = outputs[i];
                if (buf == null || buf.Product == null)
                    continue;
                // Output rates come from last month's recycled totals, not from the recipe, so
                // ProdActual equals ProdCapacity here and is not scaled by the working fraction.
                PartialQuantityLarge recycledRaw = plant.GetRecycledLastMonth(buf.Product);
                double recycled = recycledRaw.Value.ToDouble() / monthMin;

                bool backedUp = built && blockedBackedUp > STARVED_TIME_THRESHOLD && isNearlyFull(buf);
                // An output buffer with nothing recycled last month still gets a line when it is
                // backed up, so a blocked output product stays visible.
                if (recycled <= 0 && !backedUp)
                    continue;

                ProductLine line = lineFor(byProduct, buf.Product);
                line.ProdCapacity += recycled;
                line.ProducerCount++;
                if (built)
                {
                    line.ProdCapacityBuilt += recycled;
                    line.ProdActual += recycled;
                    if (backedUp)
                    {
                        line.BackedUpCount++;
                        line.BackedUpFractionMax = Math.Max(line.BackedUpFractionMax, blockedBackedUp);
                    }
                }
            }
        }

        // Tri de minerai : sorties triees le mois dernier.
        private static void analyzeOreSortingPlant(OreSortingPlant plant, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct)
        {
            report.AnalyzedCount++;
            bool built = plant.IsConstructed;
            if (!built)
                report.GhostCount++;

            if (built)
            {
                report.PowerKw += (double)plant.Prototype.ElectricityConsumed.Value / Electricity.OneKw.Value;
                report.OreSortingCount++;
            }

            // Ore sorting has no recipe input modelled here. Only this month's backed-up fraction
            // is read, and the starved value is discarded.
            double backedUp = 0;
            if (built)
            {
                getBlockedFractionsThisMonth(plant.OngoingMonthlyData, out _, out backedUp);
            }

            // Quantites triees le mois dernier, ramenees a la minute.
            double monthMin = (double)Duration.OneMonth.Ticks / Duration.OneMinute.Ticks;
            if (monthMin <= 0)
                return;

            IIndexable<IProductBuffer> outputs = plant.OutputBuffers;
            for (int i = 0; i < outputs.Count; i++)
            {
                IProductBuffer buf = outputs[i];
                if (buf == null || buf.Product == null)
                    continue;
                // Per-minute rate from last month's sorted total. For example, 1200 sorted over a
                // 60-minute month gives 20 per minute.
                double sorted = plant.GetSortedLastMonth(buf.Product).Value / monthMin;

                bool backed = built && backedUp > STARVED_TIME_THRESHOLD && isNearlyFull(buf);
                // Products with no sorted output last month are left out unless their buffer is
                // backed up, which matches the waste sorting output rule.
                if (sorted <= 0 && !backed)
                    continue;

                ProductLine line = lineFor(byProduct, buf.Product);
                line.ProdCapacity += sorted;
                line.ProducerCount++;
                if (built)
                {
                    line.ProdCapacityBuilt += sorted;
                    line.ProdActual += sorted;
                    if (backed)
                    {
                        line.BackedUpCount++;
                        line.BackedUpFractionMax = Math.Max(line.BackedUpFractionMax, backedUp);
                    }
                }
            }
        }

        /// <summary>
        /// Settlement modules report nothing but counters until they are built. Ghosts return early
        /// and add no line. Built modules convert last month's input and output totals into
        /// per-minute rates and count them in full as actual, because no working fraction is
        /// applied to them.
        /// </summary>
        private static void analyzeSettlementServiceModule(SettlementServiceModule module, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct)
        {
            report.AnalyzedCount++;
            bool built = module.IsConstructed;
            if (!built)
            {
                report.GhostCount++;
                return;
            }
            report.SettlementCount++;

            double monthMin = (double)Duration.OneMonth.Ticks / Duration.OneMinute.Ticks;
            if (monthMin <= 0)
                return;

            // The module's input product and its optional output product each get a line only when
            // last month's total gives a positive rate, so an idle module adds a consumer or
            // producer to no line.
            ProductProto input = module.InputProduct.Product;
            if (input != null)
            {
                double cap = module.TotalInputLastMonth.Value / monthMin;
                if (cap > 0)
                {
                    ProductLine line = lineFor(byProduct, input);
                    line.ConsCapacity += cap;
                    line.ConsumerCount++;
                    line.ConsCapacityBuilt += cap;
                    // Pas d'etat/historique fiable : on n'infere pas la famine depuis le buffer.
                    line.ConsActual += cap;
                }
            }

            ProductQuantity? output = module.OutputProduct;
            if (output.HasValue && output.Value.Product != null)
            {
                double cap = module.TotalOutputLastMonth.Value / monthMin;
                if (cap > 0)
                {
                    ProductLine line = lineFor(byProduct, output.Value.Product);
                    line.ProdCapacity += cap;
                    line.ProducerCount++;
                    line.ProdCapacityBuilt += cap;
                    line.ProdActual += cap;
                }
            }
        }

        private static void analyzeResearchLab(ResearchLab lab, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct)
        {
            report.AnalyzedCount++;
            bool built = lab.IsConstructed;
            if (!built)
                report.GhostCount++;
            ResearchLabProto proto = lab.Prototype;

            if (built)
                report.PowerKw += (double)proto.ElectricityConsumed.Value / Electricity.OneKw.Value;

            // Lab cycle length in minutes. Every per-recipe quantity and the science rate below
            // are divided by it, and a zero or negative value ends the analysis before any line is
            // touched.
            double baseMin = (double)proto.DurationOfRecipe.Ticks / Duration.OneMinute.Ticks;
            if (baseMin <= 0)
                return;

            // Science produite par le laboratoire.
            if (built)
                report.SciencePerMin += lab.StepsPerRecipe.ToDouble() / baseMin;

            double working = 0, blockedStarved = 0;
            if (built)
            {
                getTimeFractions(lab.ProductivityCounterHistory, lab.OngoingMonthlyData,
                    out working, out _, out _);
                getBlockedFractionsThisMonth(lab.OngoingMonthlyData, out blockedStarved, out _);
            }

            // Intrant consomme.
            ProductQuantity consumed = proto.ConsumedPerRecipe;
            if (consumed.IsNotEmpty)
            {
                double cap = consumed.Quantity.Value / baseMin;
                ProductLine line = lineFor(byProduct, consumed.Product);
                line.ConsCapacity += cap;
                line.ConsumerCount++;
                if (built)
                {
                    line.ConsCapacityBuilt += cap;
                    line.ConsActual += cap * working;
                    // A lab that is working right now is judged against the 25% threshold, and an
                    // idle one only against the stricter 10% threshold. For example, with a
                    // capacity of 40, a working lab is flagged at 10 or fewer units and an idle
                    // one at 4 or fewer.
                    bool isWorking = lab.CurrentState == ResearchLab.State.WorkingAndProducing;
                    IProductBuffer buf = lab.InputBuffer.ValueOrNull;
                    if (blockedStarved > STARVED_TIME_THRESHOLD &&
                        isBufferBelow(buf, isWorking ? EMPTY_BUFFER_RATIO : TRULY_EMPTY_BUFFER_RATIO))
                    {
                        line.StarvedCount++;
                        line.StarvedFractionMax = Math.Max(line.StarvedFractionMax, blockedStarved);
                    }
                }
            }

            // Sortie produite (buffer de sortie optionnel).
            ProductQuantity produced = proto.ProducedPerRecipe;
            // A produced product is counted only when the lab actually has an output buffer.
            // Otherwise the recipe output is ignored for this lab.
            if (produced.IsNotEmpty && lab.OutputBuffer.HasValue)
            {
                double cap = produced.Quantity.Value / baseMin;
                ProductLine line = lineFor(byProduct, produced.Product);
                line.ProdCapacity += cap;
                line.ProducerCount++;
                if (built)
                {
                    line.ProdCapacityBuilt += cap;
                    line.ProdActual += cap * working;
                }
            }
        }

        // Ferme a betail : consomme nourriture + eau, produit viande et carcasses. Sans
        // historique fiable, on retient la capacite absolue et on marque les lignes non suivies.
        private static void analyzeAnimalFarm(AnimalFarm farm, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct)
        {
            report.AnalyzedCount++;
            bool built = farm.IsConstructed;
            if (!built)
            {
                report.GhostCount++;
            }
            else
            {
                // Built animal farms are listed as having no history: their figures are nominal
                // capacities only, with no built, actual or starved data.
                report.NoHistoryCount++;
                report.NoHistoryProtos.Add(farm.Prototype);
            }

            // With no animals, no consumption or production line is added, although the farm still
            // counts as analyzed.
            int animals = farm.AnimalsCount;
            if (animals <= 0)
                return;

            AnimalFarmProto proto = farm.Prototype;

            // Consommation : nourriture + eau (PartialProductQuantity.Quantity = /mois pour 1 animal).
            addAnimalNeed(byProduct, proto.FoodPerAnimalPerMonth, animals);
            addAnimalNeed(byProduct, proto.WaterPerAnimalPerMonth, animals);

            // Production par animal.
            if (proto.ProducedPerAnimalPerMonth.HasValue)
            {
                PartialProductQuantity produced = proto.ProducedPerAnimalPerMonth.Value;
                double perMonth = produced.Quantity.Value.ToDouble() * animals;
                if (produced.Product != null && perMonth > 0)
                {
                    ProductLine line = lineFor(byProduct, produced.Product);
                    line.ProdCapacity += perMonth;
                    line.ProducerCount++;
                }
            }

            // Carcasse mensuelle si definie.
            double carcassPerMonth = farm.CarcassPerMonth.ToDouble();
            if (proto.CarcassProto != null && carcassPerMonth > 0)
            {
                ProductLine line = lineFor(byProduct, proto.CarcassProto);
                line.ProdCapacity += carcassPerMonth;
                line.ProducerCount++;
            }
        }

        /// <summary>
        /// Adds one animal need to its product line. A null product or a non-positive total adds
        /// nothing, so the consumer count only includes needs that are actually present.
        /// </summary>
        private static void addAnimalNeed(Dictionary<ProductProto, ProductLine> byProduct,
            PartialProductQuantity need, int animals)
        {
            if (need.Product == null)
                return;
            double perMonth = need.Quantity.Value.ToDouble() * animals;
            if (perMonth <= 0)
                return;
            ProductLine line = lineFor(byProduct, need.Product);
            line.ConsCapacity += perMonth;
            line.ConsumerCount++;
        }

        // Annote chaque produit que le MaintenanceManager demande pour l'entretien et
        // qui figure deja parmi les lignes analysees : la demande globale est affichee
        // a cote de la capacite de la zone. Rien n'est ajoute a byProduct.
        private static void markMaintenanceLines(MaintenanceManager maintenanceManager,
            Dictionary<ProductProto, ProductLine> byProduct, ZoneReport report)
        {
            // Without a MaintenanceManager no line is marked and MaintenanceLineCount stays at
            // zero.
            if (maintenanceManager == null)
                return;
            foreach (IMaintenanceBufferReadonly mb in maintenanceManager.MaintenanceBuffers)
            {
                if (mb == null || mb.Product == null)
                    continue;
                if (!byProduct.TryGetValue(mb.Product, out ProductLine line))
                    continue; // produit maintenance non demande par les entites analysees
                // The demand values are assigned, not added, so if several buffers name the same
                // product the last one wins, while the count still goes up once for each matched
                // buffer.
                line.IsMaintenance = true;
                line.GlobalDemandPerMin = mb.MonthlyNeededMaintenance.Value.ToDouble();
                line.GlobalDemandMaxPerMin = mb.MonthlyNeededMaintenanceMax.Value.ToDouble();
                report.MaintenanceLineCount++;
            }
        }

        /// <summary>
        /// Linear search that returns the first non-null buffer whose product is the same instance
        /// as the one given. A null collection or a miss returns null, which the fill tests treat
        /// as neither empty nor full.
        /// </summary>
        private static IProductBufferReadOnly findBuffer(IEnumerable<IProductBuffer> buffers, ProductProto product)
        {
            if (buffers == null)
                return null;
            foreach (IProductBuffer buf in buffers)
            {
                if (buf != null && buf.Product == product)
                    return buf;
            }
            return null;
        }

        private static bool isNearlyEmpty(IProductBufferReadOnly buffer)
        {
            return isBufferBelow(buffer, EMPTY_BUFFER_RATIO);
        }

        /// <summary>
        /// Inclusive test against a fraction of capacity. With a capacity of 40 and a ratio of
        /// 0.25, a quantity of 10 or less counts as below. A null buffer or zero capacity never
        /// counts as below.
        /// </summary>
        private static bool isBufferBelow(IProductBufferReadOnly buffer, double ratio)
        {
            if (buffer == null)
                return false;
            int capacity = buffer.Capacity.Value;
            return capacity > 0 && buffer.Quantity.Value <= capacity * ratio;
        }

        /// <summary>
        /// Inclusive test at 75% of capacity. For example, a buffer of capacity 40 counts as nearly
        /// full from 30 units upward. A null buffer or zero capacity never counts as full.
        /// </summary>
        private static bool isNearlyFull(IProductBufferReadOnly buffer)
        {
            if (buffer == null)
                return false;
            int capacity = buffer.Capacity.Value;
            return capacity > 0 && buffer.Quantity.Value >= capacity * FULL_BUFFER_RATIO;
        }

        /// <summary>
        /// Crop farms have only average plans, so they add nominal consumption and production
        /// capacity, including for ghosts, and never fill in the built, actual or starved fields.
        /// </summary>
        private static void analyzeFarm(Farm farm, ZoneReport report, Dictionary<ProductProto, ProductLine> byProduct)
        {
            report.AnalyzedCount++;
            if (!isBuilt(farm))
                report.GhostCount++;
            else
            {
                report.NoHistoryCount++;
                report.NoHistoryProtos.Add(farm.Prototype);
            }

            double monthMinutes = (double)Duration.OneMonth.Ticks / Duration.OneMinute.Ticks;
            double yearMinutes = (double)Duration.OneYear.Ticks / Duration.OneMinute.Ticks;

            // Eau importee : besoin moyen mensuel.
            IProductBufferReadOnly water = farm.ImportedWaterBuffer;
            if (water != null && water.Product != null && monthMinutes > 0)
            {
                PartialQuantity need = farm.AvgWaterNeedPerMonth;
                // Average monthly water need turned into a per-minute rate by dividing by the
                // minutes in one month.
                double perMin = need.Value.ToDouble() / monthMinutes;
                if (perMin > 0)
                {
                    ProductLine line = lineFor(byProduct, water.Product);
                    line.ConsCapacity += perMin;
                    line.ConsumerCount++;
                }
            }

            // Recolte : moyenne annuelle des rendements de plantation.
            ReadOnlyArray<ProductQuantity> yield = farm.AvgYieldPerYear;
            if (yearMinutes > 0)
            {
                // Each positive average annual crop yield is divided by the minutes in one year.
                // Entries with a null product or zero quantity are skipped.
                for (int i = 0; i < yield.Length; i++)
                {
                    ProductQuantity q = yield[i];
                    if (q.Product == null || q.Quantity.Value <= 0)
                        continue;
                    ProductLine line = lineFor(byProduct, q.Product);
                    line.ProdCapacity += q.Quantity.Value / yearMinutes;
                    line.ProducerCount++;
                }
            }
        }

        /// <summary>
        /// Rainwater harvesters, built or not, add a nominal production capacity. Ghosts count
        /// toward GhostCount and built ones toward RainHarvesterCount.
        /// </summary>
        private static void analyzeRainwaterHarvester(RainwaterHarvester harvester, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct, int effectiveRainyDaysPerYear)
        {
            report.AnalyzedCount++;
            if (!isBuilt(harvester))
                report.GhostCount++;
            else
                report.RainHarvesterCount++;
            FluidProductProto product = harvester.Prototype.WaterProto;
            if (product == null)
                return;

            double rawPerDayFullRain = harvester.WaterCollectedPerDayFullRain.Value.ToDouble();
            if (rawPerDayFullRain <= 0)
                return;

            // Eau collectee : debit journalier pleine pluie x jours pluvieux par an,
            // reparti sur le nombre de mois de l'annee.
            double monthsPerYear = (double)Duration.OneYear.Ticks / Duration.OneMonth.Ticks;
            if (monthsPerYear <= 0)
                return;
            // The full-rain daily amount times the rainy days per year, divided by the months per
            // year. When the weather could not be read, effectiveRainyDaysPerYear is 0 and the
            // harvester adds no line.
            double capMin = rawPerDayFullRain * effectiveRainyDaysPerYear / monthsPerYear;
            if (capMin <= 0)
                return;

            ProductLine line = lineFor(byProduct, product);
            line.ProdCapacity += capMin;
            line.ProducerCount++;
        }

        // Pluviosite effective : somme des fortnights pluvieux (GetSumOfRainyFortnights),
        // x14 jours. 0 si indisponible ou en cas d'erreur de lecture.
        private static int getEffectiveRainyDaysPerYear(WeatherManager weatherManager)
        {
            // Without a weather manager rainfall is treated as zero, so no rainwater is counted.
            if (weatherManager == null)
                return 0;
            try
            {
                // The summed rainy-fortnight Percent is applied to 14, which converts fortnights
                // into a whole number of days.
                Percent sumOfRainyFortnights = weatherManager.GetSumOfRainyFortnights();
                return sumOfRainyFortnights.Apply(DAYS_PER_FORTNIGHT);
            }
            catch (Exception ex)
            {
                // Any exception while reading the weather is logged and turned into zero rainfall,
                // so one weather failure cannot abort the whole analysis.
                Log.Warning("[ZoneAnalyzer] Meteo illisible, eau de pluie non comptee : " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// An entity that is not an IStaticEntity has no construction state and is always treated
        /// as built.
        /// </summary>
        private static bool isBuilt(IAreaSelectableEntity entity)
        {
            var staticEntity = entity as IStaticEntity;
            return staticEntity == null || staticEntity.IsConstructed;
        }

        /// <summary>
        /// A recipe counts as disposal when it has at least one visible input and every visible
        /// output is pollution. A recipe with inputs and no visible outputs therefore also
        /// qualifies.
        /// </summary>
        private static bool isDisposalRecipe(RecipeProto recipe)
        {
            if (recipe.AllUserVisibleInputs.Length == 0)
                return false;
            ImmutableArray<RecipeOutput> outputs = recipe.AllUserVisibleOutputs;
            for (int i = 0; i < outputs.Length; i++)
            {
                if (!outputs[i].IsPollution)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Finds a machine's binding for the given recipe by reference equality. On a miss it
        /// returns false and sets the binding to its default value.
        /// </summary>
        private static bool tryFindBinding(MachineProto proto, RecipeProto recipe,
            out MachineRecipeBinding binding)
        {
            IIndexable<MachineRecipeBinding> bindings = proto.RecipeBindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].Recipe == recipe)
                {
                    binding = bindings[i];
                    return true;
                }
            }
            binding = default(MachineRecipeBinding);
            return false;
        }
        /// <summary>
        /// Shortcut that reads a machine's counter history and ongoing month and passes them to the
        /// general overload.
        /// </summary>
        private static void getTimeFractions(Machine machine, out double working, out double starved,
            out double backedUp)
        {
            getTimeFractions(machine.ProductivityCounterHistory, machine.OngoingMonthlyData, out working,
                out starved, out backedUp);
        }

        /// <summary>
        /// The yearly rolling window is used whenever it holds any samples at all. The current
        /// month is used only when that window is empty or the history is null. When both are
        /// empty, all three outputs stay at zero.
        /// </summary>
        private static void getTimeFractions(ProductivityCounterHistory history, ProductivityCounterHistory.Data ongoingMonth,
            out double working, out double starved, out double backedUp)
        {
            working = 0;
            starved = 0;
            backedUp = 0;
            if (history != null)
            {
                ProductivityCounterHistory.Data d = history.YearlyRolling;
                if (tryFractions(d.CategoryA, d.CategoryB, d.CategoryC, d.CategoryD, out working, out starved, out backedUp))
                    return; // fenetre roulante annuelle : la plus stable
            }
            // Repli : mois en cours seul.
            tryFractions(ongoingMonth.CategoryA, ongoingMonth.CategoryB, ongoingMonth.CategoryC,
                ongoingMonth.CategoryD, out working, out starved, out backedUp);
        }

        private static void getBlockedFractionsThisMonth(ProductivityCounterHistory.Data ongoingMonth,
            out double starvedNow, out double backedUpNow)
        {
            tryFractions(ongoingMonth.CategoryA, ongoingMonth.CategoryB, ongoingMonth.CategoryC,
                ongoingMonth.CategoryD, out _, out starvedNow, out backedUpNow);
        }

        /// <summary>
        /// Category A counts as working, B as starved and C as backed up. D only adds to the total.
        /// The sum is taken as a long so that four large int counters cannot overflow.
        /// </summary>
        private static bool tryFractions(int a, int b, int c, int d, out double working,
            out double starved, out double backedUp)
        {
            // For example, a=300, b=200, c=100, d=0 gives a total of 600 and fractions of 0.5,
            // 0.333 and 0.167. With a total of 500 instead, working becomes 0.6 and the two
            // blocked fractions are forced to 0.
            long total = (long)a + b + c + d;
            if (total <= 0)
            {
                working = 0;
                starved = 0;
                backedUp = 0;
                // False only when no samples exist, which tells getTimeFractions to try the
                // current month instead.
                return false;
            }
            working = (double)a / total;
            if (total < MIN_SAMPLE_TICKS)
            {
                starved = 0;
                backedUp = 0;
                return true;
            }
            starved = (double)b / total;
            backedUp = (double)c / total;
            return true;
        }

        /// <summary>
        /// Same fill test as isBufferBelow, but asking a recipe executor for one product's input
        /// capacity and quantity. A null executor, zero capacity or any exception from the executor
        /// gives false.
        /// </summary>
        private static bool isInputBufferBelow(IRecipeExecutorForUi executor, ProductProto product,
            double ratio)
        {
            if (executor == null)
                return false;
            try
            {
                int capacity = executor.GetInputCapacityFor(product).Value;
                if (capacity <= 0)
                    return false;
                int quantity = executor.GetInputQuantityFor(product).Value;
                return quantity <= capacity * ratio;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Mirror of isInputBufferBelow for output buffers, using an inclusive at-or-above
        /// comparison. A null executor, zero capacity or any exception gives false.
        /// </summary>
        private static bool isOutputBufferAbove(IRecipeExecutorForUi executor, ProductProto product,
            double ratio)
        {
            if (executor == null)
                return false;
            try
            {
                int capacity = executor.GetOutputCapacityFor(product).Value;
                if (capacity <= 0)
                    return false;
                int quantity = executor.GetOutputQuantityFor(product).Value;
                return quantity >= capacity * ratio;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Raw mechanical power units in 1 MW, for converting the raw mech power values stored in
        /// ConsCapacity into MW.
        /// </summary>
        public static double MechPowerRawPerMw
        {
            get { return MechPowerExtensions.MwMech(1).Value; }
        }

        public static bool IsMechPowerProduct(ProductProto product)
        {
            return product != null && product.Id.ToString() == MECH_POWER_PROTO_ID;
        }

        /// <summary>
        /// Returns the line for a product, creating it on first use. IsMechPower is set only when
        /// the line is created, from the product's id string.
        /// </summary>
        private static ProductLine lineFor(Dictionary<ProductProto, ProductLine> byProduct,
            ProductProto product)
        {
            ProductLine line;
            if (!byProduct.TryGetValue(product, out line))
            {
                line = new ProductLine {Product = product, IsMechPower = IsMechPowerProduct(product)};
                byProduct[product] = line;
            }
            return line;
        }

        /// <summary>
        /// Sort rule: every line with negative Net comes before every other line, and a zero Net
        /// counts as non-deficit. Deficits are ordered from most to least negative, and the rest by
        /// ordinal translated name.
        /// </summary>
        private static int compareLines(ProductLine x, ProductLine y)
        {
            // Deficitaires d'abord (Net plus negatif en tête), puis le reste trié par nom.
            bool xDeficit = x.Net < 0;
            bool yDeficit = y.Net < 0;
            if (xDeficit != yDeficit)
                return xDeficit ? -1 : 1;
            if (xDeficit)
                return x.Net.CompareTo(y.Net); // Net est < 0 : -800 passe avant -50
            return string.Compare(x.Product.Strings.Name.TranslatedString, y.Product.Strings.Name.TranslatedString,
                StringComparison.Ordinal);
        }
    }
}
