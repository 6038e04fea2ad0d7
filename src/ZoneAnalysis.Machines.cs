/*
 * Turns machines and generators that burn a product into per-minute product rates, summed into the
 * ProductLine entries of a byProduct dictionary and into counters on a ZoneReport. Each rate is a
 * quantity divided by the binding or generator duration in minutes. For built recipe machines,
 * actual rates scale that capacity by the working time fraction, and starved or backed-up flags
 * need both a blocked fraction above STARVED_TIME_THRESHOLD and a buffer check. Alternative
 * recipes add only intake capacity. Each method only adds to the report and dictionary it is
 * given, so passing the same pair for many entities sums them. analyzeMechPowerGenerator reuses
 * analyzeFixedRecipe, then adds mechanical output in raw units.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;

namespace ZoneAnalyzer
{
    public static partial class ZoneAnalysis
    {
        // Machine a recette : capacite depuis la recette en cours, reel depuis les compteurs de temps.
        private static void analyzeMachine(Machine machine, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct, bool includePollution)
        {
            // Counted before any early return, so a machine with no usable recipe or a zero
            // duration still counts as analyzed.
            report.AnalyzedCount++;
            bool built = isBuilt(machine);
            if (!built)
                report.GhostCount++;

            // Only the recipe running now is counted, the first assigned one when none runs.
            IIndexable<RecipeProto> assigned = machine.RecipesAssigned;
            if (assigned.Count > 1)
                report.MultiRecipeCount++;
            // With nothing assigned, the recipe stays null even if CurrentRecipe is set.
            RecipeProto recipe = assigned.Count == 0 ? null : machine.CurrentRecipe ?? assigned[0];
            MachineRecipeBinding binding;
            // A recipe the prototype does not bind cannot run here, so it counts as no recipe.
            if (recipe == null || !tryFindBinding(machine.Prototype, recipe, out binding))
            {
                // Nothing else is recorded for such a machine, not even its power draw when built.
                report.NoRecipeCount++;
                return;
            }

            // Added only once a binding is found. For each built smelter in the example, 150 / 1
            // gives 150 kW.
            if (built)
                report.PowerKw += (double)machine.Prototype.ElectricityConsumed.Value / Electricity.OneKw.Value;

            // The binding time in minutes. The example's smelting binding is 20 s = 200 ticks, and
            // 200 / 600 is 1/3 min, so 12 ore per cycle becomes 12 / (1/3) = 36 ore a minute.
            double baseMin = (double)binding.Duration.Ticks / Duration.OneMinute.Ticks;
            // A zero duration would divide to infinity. The return comes after power is counted
            // but before any product line is touched.
            if (baseMin <= 0)
                return;

            // These stay 0 for a machine that is not built, though such machines only reach the
            // capacity totals below.
            double working = 0, blockedStarved = 0, blockedBackedUp = 0;
            if (built)
            {
                // Only the working fraction is used; the other two fractions are discarded.
                getTimeFractions(machine, out working, out _, out _);
                getBlockedFractionsThisMonth(machine.OngoingMonthlyData, out blockedStarved, out blockedBackedUp);
            }
            // As for the research lab, an idle machine is flagged only on a truly empty or full buffer.
            bool isWorking = machine.CurrentState == Machine.State.Working;
            // A disposal recipe's inputs go to disposal capacity instead of consumption and skip
            // the starved check, but its outputs are still counted below.
            bool isDisposal = isDisposalRecipe(recipe);

            ImmutableArray<RecipeInput> inputs = recipe.AllUserVisibleInputs;
            for (int i = 0; i < inputs.Length; i++)
            {
                ProductProto product = inputs[i].Product;
                double cap = inputs[i].Quantity.Value / baseMin;
                ProductLine line = lineFor(byProduct, product);
                if (isDisposal)
                {
                    line.DisposalCapacity += cap;
                    line.DisposalCount++;
                    continue;
                }
                line.ConsCapacity += cap;
                line.ConsumerCount++;
                if (built)
                {
                    line.ConsCapacityBuilt += cap;
                    // The built capacity scaled by the time worked. For example, 36 ore a minute
                    // at a working fraction of 0.75 adds 27.
                    line.ConsActual += cap * working;
                    if (blockedStarved > STARVED_TIME_THRESHOLD && isInputBufferBelow(machine, product,
                        isWorking ? EMPTY_BUFFER_RATIO : TRULY_EMPTY_BUFFER_RATIO))
                    {
                        line.StarvedCount++;
                        // Keeps the worst single machine's starved fraction, not a sum.
                        line.StarvedFractionMax = Math.Max(line.StarvedFractionMax, blockedStarved);
                    }
                }
            }

            ImmutableArray<RecipeOutput> outputs = recipe.AllUserVisibleOutputs;
            for (int i = 0; i < outputs.Length; i++)
            {
                // For example, the smelter's 2 exhaust per 20 s (6 a minute) counts only when
                // includePollution is set.
                if (outputs[i].IsPollution && !includePollution)
                    continue;
                ProductProto product = outputs[i].Product;
                double cap = outputs[i].Quantity.Value / baseMin;
                ProductLine line = lineFor(byProduct, product);
                line.ProdCapacity += cap;
                line.ProducerCount++;
                if (built)
                {
                    line.ProdCapacityBuilt += cap;
                    line.ProdActual += cap * working;
                    if (blockedBackedUp > STARVED_TIME_THRESHOLD && isOutputBufferAbove(machine, product,
                        isWorking ? FULL_BUFFER_RATIO : TRULY_FULL_BUFFER_RATIO))
                    {
                        line.BackedUpCount++;
                        // Like StarvedFractionMax, this keeps the largest backed-up fraction of
                        // any one machine.
                        line.BackedUpFractionMax = Math.Max(line.BackedUpFractionMax, blockedBackedUp);
                    }
                }
            }

            // Recettes alternatives : ce qu'elles acceptent en plus compte comme admission possible,
            // une fois par produit et par machine.
            var altProducts = new HashSet<ProductProto>();
            // Every other assigned recipe that the prototype binds with a positive duration adds
            // its extra inputs. This is done for machines that are not built too, and it happens
            // after the main rates are counted.
            for (int r = 0; r < assigned.Count; r++)
            {
                MachineRecipeBinding altBinding;
                // The chosen recipe is skipped by reference, and an alternative that the prototype
                // cannot run adds nothing.
                if (assigned[r] == recipe || !tryFindBinding(machine.Prototype, assigned[r], out altBinding))
                    continue;
                double altMin = (double)altBinding.Duration.Ticks / Duration.OneMinute.Ticks;
                if (altMin <= 0)
                    continue;
                ImmutableArray<RecipeInput> altInputs = assigned[r].AllUserVisibleInputs;
                for (int i = 0; i < altInputs.Length; i++)
                {
                    ProductProto product = altInputs[i].Product;
                    // A product the chosen recipe already takes is skipped. Otherwise, the first
                    // alternative in assigned order that takes it sets its rate: if the chosen
                    // recipe takes ore and coal, an alternative taking scrap and coal adds scrap
                    // only.
                    if (takesInput(recipe, product) || !altProducts.Add(product))
                        continue;
                    ProductLine alt = lineFor(byProduct, product);
                    alt.AltIntakeCapacity += altInputs[i].Quantity.Value / altMin;
                    alt.AltIntakeCount++;
                }
            }
        }

        /// <summary>
        /// A linear scan comparing product prototypes with ==. This is true when the recipe lists
        /// the product among its user-visible inputs.
        /// </summary>
        private static bool takesInput(RecipeProto recipe, ProductProto product)
        {
            ImmutableArray<RecipeInput> inputs = recipe.AllUserVisibleInputs;
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].Product == product)
                    return true;
            }
            return false;
        }

        // Generateur qui brule un produit : pas de compteurs de temps, capacite seule. La puissance
        // produite est ajoutee par l'appelant.
        private static void analyzeFixedRecipe(IAreaSelectableEntity ent, ImmutableArray<RecipeInput> inputs,
            ImmutableArray<RecipeOutput> outputs, Duration duration, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct, bool includePollution)
        {
            // Unlike analyzeMachine, no power draw, built capacity or actual rate is recorded. A
            // built generator counts as having no history instead, with its prototype noted.
            report.AnalyzedCount++;
            if (!isBuilt(ent))
                report.GhostCount++;
            else
            {
                report.NoHistoryCount++;
                // When prototypeOf gives null, only the count rises.
                LayoutEntityProto proto = prototypeOf(ent);
                if (proto != null)
                    report.NoHistoryProtos.Add(proto);
            }

            // For example, 2 diesel per 10 s (100 ticks) gives 100 / 600 = 1/6 min and 2 / (1/6) =
            // 12 diesel a minute.
            double baseMin = (double)duration.Ticks / Duration.OneMinute.Ticks;
            // Returns after the counts above, so a zero duration still leaves the entity counted.
            if (baseMin <= 0)
                return;
            // Inputs are counted whether or not the generator is built, as total capacity only.
            for (int i = 0; i < inputs.Length; i++)
            {
                ProductLine line = lineFor(byProduct, inputs[i].Product);
                line.ConsCapacity += inputs[i].Quantity.Value / baseMin;
                line.ConsumerCount++;
            }
            for (int i = 0; i < outputs.Length; i++)
            {
                // Mechanical power is no rate per minute: analyzeMechPowerGenerator adds it raw.
                if ((outputs[i].IsPollution && !includePollution) || IsMechPowerProduct(outputs[i].Product))
                    continue;
                ProductLine line = lineFor(byProduct, outputs[i].Product);
                line.ProdCapacity += outputs[i].Quantity.Value / baseMin;
                line.ProducerCount++;
            }
        }

        // Generateur de puissance mecanique : intrants comme un generateur a recette fixe, sortie
        // mecanique en unites brutes (voir MechPowerRawPerMw).
        private static void analyzeMechPowerGenerator(MechPowerGeneratorFromProduct mechGen, ZoneReport report,
            Dictionary<ProductProto, ProductLine> byProduct, bool includePollution)
        {
            // analyzeFixedRecipe runs first and counts the entity, its inputs and its other
            // outputs. The loop below then adds the mechanical output, even when that call
            // returned early on a zero duration.
            MechPowerGeneratorFromProductProto proto = mechGen.Prototype;
            analyzeFixedRecipe(mechGen, proto.AllUserVisibleInputs, proto.AllUserVisibleOutputs, proto.Duration, report,
                byProduct, includePollution);
            ImmutableArray<RecipeOutput> outputs = proto.AllUserVisibleOutputs;
            for (int i = 0; i < outputs.Length; i++)
            {
                // Each output whose product is mechanical power gets the full OutputMechPower. If
                // there are two such outputs, the power is added twice. Nothing is added when the
                // power is zero or less.
                if (!IsMechPowerProduct(outputs[i].Product) || proto.OutputMechPower.Value <= 0)
                    continue;
                ProductLine line = lineFor(byProduct, outputs[i].Product);
                line.ProdCapacity += proto.OutputMechPower.Value; // raw
                line.ProducerCount++;
            }
        }
    }
}
