/*
 * Stands in for the game host in tests: it holds the services the mod resolves, builds a
 * dependency resolver from them and drives the mod through registration and initialization. It
 * then plays input (F9, area drags, clicks) and reads the rendered UI back as text. Tests fill
 * Entities first and call Load afterwards, since the resolver is built only there. Each input
 * helper calls Input.Update after its action so the input manager runs a pass before the test
 * reads the screen. World supplies the products, recipes, machines and time counters those tests
 * place in the world.
 */
using System.IO;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Environment;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Game;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.AreaTool;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiStatic.Cursors;
using UnityEngine;
using Xunit;

// Translations, player prefs and pointer capture are static, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZoneAnalyzer.Tests
{
    /// <summary>The host's part, as the example does it: the services, the world and the mod's lifecycle.</summary>
    internal sealed class TestHost
    {
        public readonly ProtosDb Protos = new ProtosDb();
        public readonly EntitiesManager Entities = new EntitiesManager();
        public readonly UnityInputMgr Input = new UnityInputMgr();
        public readonly ToolbarHud Toolbar;
        public readonly UiContext Ui = new UiContext();
        public readonly CursorManager Cursors = new CursorManager();
        public readonly AreaSelectionToolFactory AreaTool = new AreaSelectionToolFactory();
        public readonly MaintenanceManager Maintenance = new MaintenanceManager();
        /// <summary>
        /// Left null until Load builds it, so anything that resolves services must come after Load.
        /// </summary>
        public DependencyResolver Resolver = null!;

        /// <summary>
        /// Built here and not in a field initializer because it needs Input; field initializers
        /// have already run when the constructor body starts.
        /// </summary>
        public TestHost() { Toolbar = new ToolbarHud(Input); }

        /// <summary>Constructs the mod with the given root and runs its lifecycle, the world already set.</summary>
        public TestHost Load(string? modRoot = null, string lang = "en.json")
        {
            // Static, so the chosen language file stays set for any host created later as well.
            LocalizationManager.CurrentLangInfo.FileName = lang;
            // With no root given, the system temp folder is used as the mod root.
            var mod = new ZoneAnalyzerMod(new ModManifest(modRoot ?? Path.GetTempPath()));
            mod.RegisterPrototypes(new ProtoRegistrator());
            var builder = new DependencyResolverBuilder();
            // Every service is registered as a ready instance; the picking and weather managers
            // are created here and not kept, while the others are fields a test can inspect.
            foreach (object service in new object[] { Toolbar, Ui, new CursorPickingManager(), Cursors, AreaTool, Entities, Input,
                new WeatherManager(), Protos, Maintenance })
                builder.RegisterInstance(service);
            // The mod adds its own registrations before the resolver is built, and EarlyInit then
            // runs before Initialize on that same resolver.
            mod.RegisterDependencies(builder, Protos, false);
            Resolver = builder.BuildResolver();
            mod.EarlyInit(Resolver);
            mod.Initialize(Resolver, false);
            return this;
        }

        /// <summary>
        /// The whole UI rendered as text; tests search it for rows, colours and markers.
        /// </summary>
        public string Screen => Ui.UiRoot.Render();
        /// <summary>
        /// True while some input controller, such as the area tool, holds the input.
        /// </summary>
        public bool ToolActive => Input.ActiveController != null;

        public void F9()
        {
            Toolbar.PressKey(KeyCode.F9);
            Input.Update();
        }

        public void Select(int x1, int y1, int x2, int y2)
        {
            AreaTool.Drag(new Tile2i(x1, y1), new Tile2i(x2, y2));
            Input.Update();
        }

        public void Click(string text)
        {
            // Fails the test, naming the text, when no element holding it accepts the click.
            Assert.True(Ui.UiRoot.Click(text), "nothing to click holds " + text);
            Input.Update();
        }
    }

    /// <summary>Small pieces of a world: products, recipes and machines.</summary>
    internal static class World
    {
        /// <summary>
        /// The id drops spaces and the display name keeps them: "Iron ore" gives Product_Ironore.
        /// </summary>
        public static ProductProto Product(string name) { return new ProductProto("Product_" + name.Replace(" ", ""), name); }

        public static RecipeProto Recipe(RecipeInput[] inputs, params RecipeOutput[] outputs)
        {
            // Every recipe made here has the same id and name, so only its inputs and outputs tell
            // it apart.
            return new RecipeProto("Recipe", "Recipe")
            {
                AllUserVisibleInputs = new ImmutableArray<RecipeInput>(inputs),
                AllUserVisibleOutputs = new ImmutableArray<RecipeOutput>(outputs),
            };
        }

        public static RecipeInput In(ProductProto p, int q) { return new RecipeInput(p, q); }
        public static RecipeOutput Out(ProductProto p, int q, bool pollution = false) { return new RecipeOutput(p, q, pollution); }

        /// <summary>A built machine bound to the recipes (each run lasting the given seconds), the first assigned.</summary>
        public static Machine Machine(string name, int seconds, params RecipeProto[] recipes)
        {
            // Each call makes its own prototype drawing 100 of electricity; a machine built later
            // on m.Prototype shares it.
            var proto = new MachineProto(name, name) { ElectricityConsumed = new Electricity(100) };
            var m = new Machine(proto);
            foreach (RecipeProto r in recipes)
            {
                // One duration applies to every recipe, and each recipe is both bound to the
                // prototype and assigned to this machine.
                proto.RecipeBindings.Add(new MachineRecipeBinding(r, Duration.FromSec(seconds)));
                m.RecipesAssigned.Add(r);
            }
            return m;
        }

        /// <summary>Time counters: working share from the year, starved and backed-up shares of this month.</summary>
        public static T Counters<T>(T m, double working, double starvedNow = 0, double backedUpNow = 0) where T : Machine
        {
            // Shares are scaled to thousandths and truncated by the int cast: working 0.5 fills
            // the first two yearly slots with 500 and 500, the other two with zero.
            m.ProductivityCounterHistory = new ProductivityCounterHistory
            {
                YearlyRolling = new ProductivityCounterHistory.Data((int)(working * 1000), (int)((1 - working) * 1000), 0, 0),
            };
            // The monthly slots take what remains, then starved, then backed-up, then zero:
            // starvedNow 0.3 with nothing backed up gives about 700, 300, 0, 0.
            m.OngoingMonthlyData = new ProductivityCounterHistory.Data((int)((1 - starvedNow - backedUpNow) * 1000),
                (int)(starvedNow * 1000), (int)(backedUpNow * 1000), 0);
            return m;
        }
    }
}
