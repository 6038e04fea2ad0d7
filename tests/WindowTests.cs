/*
 * Checks the Zone Analyzer window end to end through TestHost by reading the text it renders.
 * xUnit builds a new WindowTests for each test, so the constructor clears PlayerPrefs and rebuilds
 * the same small world every time: a smelter working half the year and starved 30% of this month,
 * an unfinished copy of it and a diesel generator, after which Load starts the mod. Most tests
 * open the report with analysed and then click labels or drag edges. The later ones skip the area
 * tool and give show a hand-built report to pin down number formats, colours and bar thresholds.
 */
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static ZoneAnalyzer.Tests.World;

namespace ZoneAnalyzer.Tests
{
    public class WindowTests
    {
        private readonly TestHost host = new TestHost();
        private readonly ProductProto ore = Product("Iron ore"), iron = Product("Iron"), diesel = Product("Diesel");

        /// <summary>A smelter working half the time, a ghost smelter and a diesel generator, analysed from F9.</summary>
        public WindowTests()
        {
            // Width and list height live in PlayerPrefs, which outlive a host; clearing them keeps
            // a resize in one test from changing another test's layout.
            PlayerPrefs.DeleteAll();
            // One 60 s run takes 10 ore and gives 5 iron and 1 exhaust; the exhaust is marked as
            // pollution, so it stays out of the list until pollution is included.
            Machine smelter = host.Entities.Add(Counters(Machine("Smelter", 60,
                Recipe(new[] { In(ore, 10) }, Out(iron, 5), Out(Product("Exhaust"), 1, pollution: true))), working: 0.5, starvedNow: 0.3));
            smelter.InputBuffers.Add(new ProductBuffer(ore, 100));
            // Same prototype and recipe, but still in construction; it counts among the 3
            // buildings, while the folded notes speak of something not built yet.
            var ghost = new Machine(smelter.Prototype) { ConstructionState = ConstructionState.InConstruction };
            ghost.RecipesAssigned.Add(smelter.RecipesAssigned[0]);
            host.Entities.Add(ghost);
            // Nothing produces diesel, so Diesel joins Iron ore among the shortages.
            host.Entities.Add(new ElectricityGeneratorFromProduct(new ElectricityGeneratorFromProductProto("Gen", "Diesel generator")
            {
                AllUserVisibleInputs = new ImmutableArray<RecipeInput>(In(diesel, 1)),
                Duration = Duration.FromSec(60),
            }));
            // Load comes last because the mod expects the world to be in place when it starts.
            host.Load();
        }

        /// <summary>
        /// Opens the window with F9 and drags a one-tile box at the origin, after which the report
        /// counts all three buildings.
        /// </summary>
        private TestHost analysed()
        {
            host.F9();
            host.Select(0, 0, 0, 0);
            return host;
        }

        /// <summary>
        /// The two-space padding keeps "Iron" from matching the Iron ore row; First throws when no
        /// line holds the name.
        /// </summary>
        private string row(string name) { return host.Screen.Split('\n').First(l => l.Contains("  " + name + "  ")); }

        private ZoneAnalyzerWindow window => host.Resolver.Resolve<ZoneAnalyzerWindow>();

        /// <summary>
        /// Bypasses the selection and hands the window a report of one analysed building, with
        /// hand-set lines and no building groups.
        /// </summary>
        private void show(params ProductLine[] lines)
        {
            var report = new ZoneReport { AnalyzedCount = 1 };
            report.Lines.AddRange(lines);
            window.ShowReport(report, new List<BuildingGroup>());
        }

        [Fact]
        public void TheReport_ShowsSummary_FoldedNotes_ShortagesThenTheRest()
        {
            string screen = analysed().Screen;

            // Three entities were added, yet only 100 kW is expected, one smelter's draw, although
            // the unbuilt copy shares its prototype.
            Assert.Contains("3 buildings  <ElectricityColored.svg>  100 kW used", screen);
            Assert.Contains("How to read this (2)", screen);
            Assert.DoesNotContain("not built yet", screen);
            // Shortages (Iron ore, Diesel) come before the surplus section (Iron), and within
            // shortages Iron ore comes before Diesel.
            Assert.True(screen.IndexOf("Shortages (2)") < screen.IndexOf("Balanced and surplus (1)"));
            Assert.True(screen.IndexOf("  Iron ore  ") < screen.IndexOf("  Diesel  "));
            // Full-speed figures by default: the row ends with a need of 20 and a red net of -20.
            Assert.EndsWith("20  -20 /min {#E87A7A}", row("Iron ore").TrimEnd());
            // The 30% matches starvedNow 0.3 given to Counters in the constructor.
            Assert.Contains("<Warning-v2.svg> \"1 building(s) idle up to 30% of the time for lack of it\"", row("Iron ore"));
            // Iron has no consumer: a full green bar, 10 made, a grey dash for need and a green
            // net of +10.
            Assert.Contains("bar #6FA653 100%  10  – {#9A9A9A}  +10 /min {#8FD18F}", row("Iron"));
        }

        [Fact]
        public void RightNow_ShowsTheMeasuredFigures_AndFullSpeedTheCapacity()
        {
            // Right now switches to measured rates and cuts the ore figures to 5; Diesel has none,
            // so its three columns are grey dashes.
            analysed().Click("right now");
            Assert.EndsWith("5  -5 /min {#E87A7A}", row("Iron ore").TrimEnd());
            Assert.Contains("– {#9A9A9A}  – {#9A9A9A}  – {#9A9A9A}", row("Diesel"));

            // Switching back to full speed restores the capacity figure of 20.
            host.Click("full speed");
            Assert.EndsWith("20  -20 /min {#E87A7A}", row("Iron ore").TrimEnd());
        }

        [Fact]
        public void AProductRow_OpensItsBreakdown_AndFoldsItAgain()
        {
            // Clicking a product row opens its breakdown beneath it; a second click on the same
            // row folds it away.
            analysed().Click("Iron ore");
            Assert.Contains("full speed:   needs 20", host.Screen);
            Assert.Contains("right now:   uses 5", host.Screen);
            Assert.Contains("20/min must come in from outside", host.Screen);
            Assert.Contains("<Warning-v2.svg>  1 building(s) idle up to 30% of the time for lack of it {#FFDF60}", host.Screen);

            host.Click("Iron ore");
            Assert.DoesNotContain("full speed:", host.Screen);
            host.Click("Iron");
            Assert.Contains("full speed:   makes 10", host.Screen);
        }

        [Fact]
        public void ASectionHeader_FoldsAndUnfoldsItsContent()
        {
            // A section header hides its rows on one click and shows them on the next; the notes
            // section starts folded, so its text appears only after it is opened.
            analysed().Click("Shortages");
            Assert.DoesNotContain("  Iron ore  ", host.Screen);
            host.Click("Shortages");
            Assert.Contains("  Iron ore  ", host.Screen);

            host.Click("How to read this");
            Assert.Contains("not built yet", host.Screen);
        }

        [Fact]
        public void ABuildingTile_LeavesItsTypeOut_AndTakesItBack()
        {
            // Clicking a building tile leaves that type out: Diesel's row goes, the tile turns
            // grey and the header counts 1 of 2 types, the unbuilt smelter sharing the smelter's
            // type.
            analysed().Click("Diesel generator");
            Assert.DoesNotContain("  Diesel  ", host.Screen);
            Assert.Contains("Buildings (2 types, 1 included)", host.Screen);
            Assert.Contains("Diesel generator {#9A9A9A}", host.Screen);

            host.Click("Diesel generator");
            Assert.Contains("  Diesel  ", host.Screen);
            Assert.Contains("Buildings (2 types, 2 included)", host.Screen);
        }

        [Fact]
        public void NoneLeavesEveryTypeOut_AndAllTakesThemBack()
        {
            // With every type left out the report is empty and the pick-your-own choice is marked
            // selected; Count every type brings all back and takes the mark.
            analysed().Click("Leave every type");
            Assert.Contains("No production building in that selection.", host.Screen);
            Assert.Contains("Buildings (2 types, 0 included)", host.Screen);
            Assert.Contains("pick the ones you want\" [selected]", host.Screen);

            host.Click("Count every type");
            Assert.Contains("  Iron ore  ", host.Screen);
            Assert.Contains("Count every type of building\" [selected]", host.Screen);
        }

        [Fact]
        public void ThePollutionButton_CountsPollutionIn()
        {
            // Including pollution brings the smelter's Exhaust output into the list.
            analysed().Click("Include pollution");

            Assert.Contains("  Exhaust  ", host.Screen);
            Assert.Contains("usable surplus.\" [selected]", host.Screen);
        }

        [Fact]
        public void TheHelpButton_ShowsAndHidesTheHelp()
        {
            // The help opens on the first click and closes on the second.
            analysed().Click("How these numbers");
            Assert.Contains("Electricity compares two capacities", host.Screen);

            host.Click("How these numbers");
            Assert.DoesNotContain("Electricity compares two capacities", host.Screen);
        }

        [Fact]
        public void APinnedPanel_KeepsItsReportForANewSelection_AndCloseHidesItAnyway()
        {
            // A pinned panel keeps the last report while the area tool runs and after F9 ends the
            // tool; Close still hides everything and drops the pin.
            analysed().Click("Keep the window open");
            host.Click("Select an area");
            Assert.True(host.ToolActive);
            Assert.Contains("  Iron ore  ", host.Screen);
            host.F9();
            Assert.False(host.ToolActive);
            Assert.Contains("  Iron ore  ", host.Screen);

            host.Click("Close");
            Assert.Equal("", host.Screen);
            Assert.False(window.IsPinned);
        }

        [Fact]
        public void SelectAnArea_StartsTheTool_AndNeverStopsIt()
        {
            // Starting the tool replaces the report with the drag hint, changing an option
            // meanwhile does not bring the report back, and a second click leaves the tool
            // running.
            analysed().Click("Select an area");
            Assert.True(host.ToolActive);
            Assert.Contains("Drag a box over your factory", host.Screen);
            host.Click("Include pollution");
            Assert.DoesNotContain("  Iron ore  ", host.Screen);

            host.Click("Select an area");
            Assert.True(host.ToolActive);
        }

        [Fact]
        public void DraggingTheTitleBand_MovesThePanel()
        {
            host.F9();
            // Dragging the title by (30, -50) lands the panel at (50, 150), so it starts at (20,
            // 200) with the default width of 420.
            Assert.True(host.Ui.UiRoot.Drag("Zone Analyzer", 30, -50));
            Assert.StartsWith("panel at (50, 150) width 420 px", host.Screen);
        }

        [Fact]
        public void TheEdges_ResizeWithinBounds_AndALaterWindowReadsTheSizesBack()
        {
            host.F9();
            // Reaches the visual element behind a labelled edge so raw pointer events can be sent
            // to it.
            System.Func<string, VisualElement> edge = text => host.Ui.UiRoot.Find(text)!.RootElement;
            // Hovering an edge shows the single resize cursor, and leaving hides it again.
            edge("adjust the width").SendEvent(new PointerEnterEvent());
            Assert.True(host.Cursors.Cursors.Single().IsShown);
            edge("adjust the width").SendEvent(new PointerLeaveEvent());
            Assert.False(host.Cursors.Cursors.Single().IsShown);

            // 420 + 100 gives 520; a 2000 px height drag stops at the 1200 maximum, and -1000 on
            // the width stops at the 320 minimum.
            host.Ui.UiRoot.Drag("adjust the width", 100, 0);
            host.Ui.UiRoot.Drag("adjust the height", 0, 2000);
            Assert.Contains("width 520 px", host.Screen);
            Assert.Contains("list, max height 1200 px", host.Screen);
            host.Ui.UiRoot.Drag("adjust the width", -1000, 0);
            Assert.Contains("width 320 px", host.Screen);

            // A new host does not clear PlayerPrefs, so it reads back the sizes the first one
            // stored.
            TestHost later = new TestHost().Load();
            later.F9();
            Assert.Contains("width 320 px", later.Screen);
            Assert.Contains("list, max height 1200 px", later.Screen);

            // Out-of-range stored values are clamped when read: 5000 becomes 900 and 1 becomes
            // 160.
            PlayerPrefs.SetInt("ZoneAnalyzer_Width", 5000);
            PlayerPrefs.SetInt("ZoneAnalyzer_ListHeight", 1);
            later = new TestHost().Load();
            later.F9();
            Assert.Contains("width 900 px", later.Screen);
            Assert.Contains("list, max height 160 px", later.Screen);
        }

        [Fact]
        public void TheNet_IsColouredBySign_AndATinyNetIsAGreyZero()
        {
            // Tiny nets 10.02 - 10 = 0.02, which shows as a grey 0; Short only consumes 5 and
            // Extra only makes 5.
            show(new ProductLine { Product = Product("Tiny"), ProducerCount = 1, ConsumerCount = 1, ProdCapacity = 10.02, ConsCapacity = 10 },
                new ProductLine { Product = Product("Short"), ConsumerCount = 1, ConsCapacity = 5 },
                new ProductLine { Product = Product("Extra"), ProducerCount = 1, ProdCapacity = 5 });

            Assert.EndsWith("  0 /min {#9A9A9A}", row("Tiny").TrimEnd());
            Assert.EndsWith("  -5 /min {#E87A7A}", row("Short").TrimEnd());
            Assert.EndsWith("  +5 /min {#8FD18F}", row("Extra").TrimEnd());
        }

        [Fact]
        public void TheCoverageBar_IsRedBelowHalf_OrangeBelowFull_GreenWhenCovered()
        {
            // 4.9 of 10 is 49%, red; exactly 5 of 10 is 50%, orange; 9.995 of 10 rounds to 100%,
            // green. Waste has disposal for 2 of 10 made, 20% red; Taken has 20 of intake for 10
            // made, shown as a full green 100%.
            show(new ProductLine { Product = Product("Red"), ProducerCount = 1, ConsumerCount = 1, ProdCapacity = 4.9, ConsCapacity = 10 },
                new ProductLine { Product = Product("Orange"), ProducerCount = 1, ConsumerCount = 1, ProdCapacity = 5, ConsCapacity = 10 },
                new ProductLine { Product = Product("Green"), ProducerCount = 1, ConsumerCount = 1, ProdCapacity = 9.995, ConsCapacity = 10 },
                new ProductLine { Product = Product("Waste"), ProducerCount = 1, DisposalCount = 1, ProdCapacity = 10, DisposalCapacity = 2 },
                new ProductLine { Product = Product("Taken"), ProducerCount = 1, AltIntakeCount = 1, ProdCapacity = 10, AltIntakeCapacity = 20 });

            Assert.Contains("bar #C9503C 49%", row("Red"));
            Assert.Contains("bar #D4913B 50%", row("Orange"));
            Assert.Contains("bar #6FA653 100%", row("Green"));
            Assert.Contains("bar #C9503C 20%", row("Waste"));
            Assert.Contains("bar #6FA653 100%", row("Taken"));
        }

        [Fact]
        public void AMechanicalPowerLine_IsShownInMW()
        {
            // Capacities of 2000 and 2500 appear as 2 and 2.5 MW, with a red net of -0.5.
            show(new ProductLine { Product = Product("Mech"), IsMechPower = true, ProducerCount = 1, ConsumerCount = 1, ProdCapacity = 2000, ConsCapacity = 2500 });

            Assert.EndsWith("  2  2.5  -0.5 MW {#E87A7A}", row("Mech").TrimEnd());
        }

        [Fact]
        public void AMaintenanceLine_ShowsDashes_AndTheWholeBaseNeedWhenOpened()
        {
            // Maintenance shows production of 3 but grey dashes for need and net; its breakdown
            // gives the whole base's demand of 7, and 9 with nothing idle.
            show(new ProductLine { Product = Product("Parts"), IsMaintenance = true, ProducerCount = 1, ProdCapacity = 3, GlobalDemandPerMin = 7, GlobalDemandMaxPerMin = 9 });

            Assert.EndsWith("  3  – {#9A9A9A}  – {#9A9A9A}", row("Parts").TrimEnd());
            host.Click("Parts");
            Assert.Contains("whole base:   needs 7  ·  9 if nothing were idle", host.Screen);
        }
    }
}
