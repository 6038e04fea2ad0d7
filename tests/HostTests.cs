/*
 * Drives the mod end to end through TestHost by simulating F9 presses, toolbar clicks and box
 * selections, then checking the rendered text in host.Screen and whether the tool is active.
 * Buildings are placed with the smelter helper, which copies the template machine's prototype and
 * first recipe into each new host entity, so every placed building is of one type. One test
 * reaches the private Matches filter by reflection. Another writes translation files into a
 * temporary folder to check that broken, missing or partial translations leave English text.
 */
using System;
using System.IO;
using System.Reflection;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Unity.InputControl;
using UnityEngine;
using Xunit;
using static ZoneAnalyzer.Tests.World;

namespace ZoneAnalyzer.Tests
{
    public class HostTests
    {
        private readonly TestHost host = new TestHost();
        /// <summary>
        /// Template whose prototype and first recipe every smelter call reuses.
        /// </summary>
        private readonly Machine first = Machine("Smelter", 60, Recipe(new[] { In(Product("Iron ore"), 10) }, Out(Product("Iron"), 5)));

        private Machine smelter(int x, int y, ConstructionState state = ConstructionState.Constructed)
        {
            // Each call adds a new entity to the host, so repeated calls at one tile still create
            // separate buildings.
            Machine m = host.Entities.Add(new Machine(first.Prototype));
            m.RecipesAssigned.Add(first.RecipesAssigned[0]);
            m.Position = new Tile2i(x, y);
            m.ConstructionState = state;
            return m;
        }

        [Fact]
        public void Loading_CreatesTheWindowAndTheTool_WithAnF9ToolbarButton()
        {
            host.Load();

            var button = Assert.Single(host.Toolbar.Buttons);
            Assert.Equal(("Zone Analyzer", KeyCode.F9), (button.Name.Value, button.Bindings.Key));
            // Assert.Same requires the resolver to hand back the same tool instance the button
            // controls.
            Assert.Same(host.Resolver.Resolve<ZoneAnalyzerTool>(), button.Controller);
            Assert.False(host.Resolver.Resolve<ZoneAnalyzerWindow>().IsWindowVisible);
            Assert.Equal("", host.Screen);
        }

        [Fact]
        public void F9OpensTheHint_AndF9WhileTheReportIsShownHidesItAndClosesTheTool()
        {
            smelter(1, 1);
            host.Load();

            host.F9();
            Assert.True(host.ToolActive);
            Assert.Contains("Drag a box over your factory", host.Screen);
            // A second F9 while only the hint shows closes the tool and clears the screen.
            host.F9();
            Assert.False(host.ToolActive);
            Assert.Equal("", host.Screen);

            host.F9();
            // A finished selection shows the report and closes the tool.
            host.Select(0, 0, 5, 5);
            Assert.Contains("Iron ore", host.Screen);
            Assert.False(host.ToolActive);

            // F9 while the report is shown hides it without reopening the tool.
            host.F9();
            Assert.False(host.ToolActive);
            Assert.Equal("", host.Screen);

            // Click returns true when a button of that name exists, and clicking toggles the tool
            // like F9.
            Assert.True(host.Toolbar.Click("Zone Analyzer"));
            Assert.True(host.ToolActive);
            host.Toolbar.Click("Zone Analyzer");
            Assert.False(host.ToolActive);
        }

        [Fact]
        public void ABox_ShowsTheReportOfTheProductionBuildingsInIt_AndClosesTheTool()
        {
            smelter(1, 1);
            // Of four smelters the box holds three, and the one waiting for its builder module is
            // dropped.
            smelter(2, 2, ConstructionState.InConstruction);
            smelter(3, 3, ConstructionState.WaitingForBuilderModule);
            smelter(9, 9);
            host.Load();

            host.F9();
            host.Select(0, 0, 5, 5);

            // The in-construction smelter still counts, so two buildings of one prototype are
            // reported.
            Assert.Contains("2 buildings", host.Screen);
            Assert.Contains("Buildings (1 types, 1 included)", host.Screen);
            Assert.False(host.ToolActive);
        }

        [Fact]
        public void Matches_KeepsOutDestroyedBuildings_ConstructionChildren_AndThoseWaitingForTheirBuilder()
        {
            host.Load();
            var tool = host.Resolver.Resolve<ZoneAnalyzerTool>();
            MethodInfo matches = typeof(ZoneAnalyzerTool).GetMethod("Matches", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Calls the private filter with both of its flag arguments set to true.
            Func<IAreaSelectableEntity, bool> accepts = e => (bool)matches.Invoke(tool, new object[] { e, true, true })!;

            Machine destroyed = smelter(0, 0);
            destroyed.IsDestroyed = true;
            // A Machine that also implements IConstructionChildEntity, rejected even though its
            // prototype matches.
            var child = new ChildMachine(smelter(0, 0).Prototype);

            Assert.True(accepts(smelter(0, 0)));
            Assert.True(accepts(smelter(0, 0, ConstructionState.InConstruction)));
            Assert.False(accepts(smelter(0, 0, ConstructionState.WaitingForBuilderModule)));
            Assert.False(accepts(destroyed));
            Assert.False(accepts(child));
            // An entity that is not a Machine is rejected.
            Assert.False(accepts(new NotAProducer()));
        }

        [Fact]
        public void AnEmptyBox_ShowsTheEmptyMessage()
        {
            smelter(1, 1);
            host.Load();

            host.F9();
            // The box lies away from the only smelter at (1,1).
            host.Select(20, 20, 30, 30);

            Assert.Contains("No production building in that selection.", host.Screen);
        }

        [Fact]
        public void Translations_ChangeTexts_MissingOnesStayEnglish_AndABadFileLeavesEnglish()
        {
            string root = Path.Combine(Path.GetTempPath(), "za-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "translations"));
            Action<string, string> file = (name, text) => File.WriteAllText(Path.Combine(root, "translations", name), text);
            // Holds truncated JSON; object.json holds an object instead of the pairs array;
            // fr.json has one good pair, one empty value and one entry with no value.
            file("broken.json", "[[\"ZoneAnalyzer_ToolName\",");
            file("object.json", "{\"ZoneAnalyzer_ToolName\": \"Objet\"}");
            file("fr.json", "[[\"ZoneAnalyzer_ToolName\", \"Analyseur\"], [\"ZoneAnalyzer_Hint\", \"\"], [\"ZoneAnalyzer_Empty\"]]");
            // Each call loads a fresh host with the given file name under root.
            Func<string, string> toolName = lang => new TestHost().Load(root, lang).Toolbar.Buttons[0].Name.Value;
            try
            {
                Assert.Equal("Zone Analyzer", toolName("broken.json"));
                Assert.Equal("Zone Analyzer", toolName("object.json"));
                Assert.Equal("Analyseur", toolName("fr.json"));
                // de.json does not exist, so English stays.
                Assert.Equal("Zone Analyzer", toolName("de.json"));
                TestHost translated = new TestHost().Load(root, "fr.json");
                translated.F9();
                // The empty and value-less French entries leave the English hint and "[Select an
                // area]" text in place.
                Assert.Contains("Drag a box over your factory", translated.Screen);
                Assert.Contains("[Select an area]", translated.Screen);
            }
            finally
            {
                // Rechecks after the French load that a fresh host with a broken file still shows
                // English, then deletes the temporary folder.
                Assert.Equal("Zone Analyzer", toolName("broken.json"));
                Directory.Delete(root, true);
            }
        }

        private sealed class ChildMachine : Machine, IConstructionChildEntity
        {
            public ChildMachine(MachineProto proto) : base(proto) { }
        }

        private sealed class NotAProducer : IAreaSelectableEntity
        {
            public bool IsDestroyed => false;
            public Tile2i Position => default;
        }
    }
}
