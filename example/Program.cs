// The start: does the host's part. It builds a small factory as the game's world would hold it, loads the
// mod through its lifecycle, then reads commands from standard input, runs one frame after each and prints
// the screen. The game's language file name is the first argument (en.json by default).
using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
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
using ZoneAnalyzer;

LocalizationManager.CurrentLangInfo.FileName = args.Length > 0 ? args[0] : "en.json";

// The world: products, prototypes and buildings on tiles.
var protos = new ProtosDb();
ProductProto ore = product("Product_IronOre", "Iron ore");
ProductProto coal = product("Product_Coal", "Coal");
ProductProto iron = product("Product_Iron", "Iron");
ProductProto diesel = product("Product_Diesel", "Diesel");
ProductProto exhaust = product("Product_Exhaust", "Exhaust");
// The result is not kept. The given icon path replaces the derived one, which would be
// Assets/Icons/Pollutedair.svg with a lower-case a.
product("Product_Virtual_PollutedAir", "Polluted air", "Assets/Icons/PollutedAir.svg");

var smelting = new RecipeProto("Recipe_Smelting", "Iron smelting")
{
    AllUserVisibleInputs = new ImmutableArray<RecipeInput>(new RecipeInput(ore, 12), new RecipeInput(coal, 4)),
    AllUserVisibleOutputs = new ImmutableArray<RecipeOutput>(new RecipeOutput(iron, 8), new RecipeOutput(exhaust, 2, isPollution: true)),
};
var smelterProto = new MachineProto("Smelter", "Smelter", "Assets/Icons/Smelter.svg") { ElectricityConsumed = new Electricity(150) };
// One cycle takes 20 s, which is 200 ticks, or 1/3 of a 600-tick minute. The analysis therefore
// triples each quantity: 36 ore, 12 coal, 24 iron and 6 exhaust a minute.
smelterProto.RecipeBindings.Add(new MachineRecipeBinding(smelting, Duration.FromSec(20)));
// Inputs, outputs and duration sit on the prototype itself, with no recipe binding, unlike the
// smelter. Its 2 diesel per 10 s works out to 12 a minute.
var generatorProto = new ElectricityGeneratorFromProductProto("DieselGenerator", "Diesel generator", "Assets/Icons/DieselGenerator.svg")
{
    AllUserVisibleInputs = new ImmutableArray<RecipeInput>(new RecipeInput(diesel, 2)),
    AllUserVisibleOutputs = new ImmutableArray<RecipeOutput>(new RecipeOutput(exhaust, 1, isPollution: true)),
    Duration = Duration.FromSec(10),
};
protos.Add(smelterProto);
protos.Add(generatorProto);

var entities = new EntitiesManager();
// The smelter at (2, 2) is the only one given a working state, run history and an ore buffer. The
// others keep their defaults.
Machine working = entities.Add(smelter(2, 2));
working.CurrentState = Machine.State.Working;
working.ProductivityCounterHistory = new ProductivityCounterHistory { YearlyRolling = new ProductivityCounterHistory.Data(4800, 1200, 0, 0) };
working.OngoingMonthlyData = new ProductivityCounterHistory.Data(400, 200, 0, 0);
working.InputBuffers.Add(new ProductBuffer(ore, 60, 6));
// The listing below marks this smelter as not built. A machine that isBuilt rejects adds capacity
// in analyzeMachine but no power, built capacity or actual rate.
entities.Add(smelter(4, 2)).ConstructionState = ConstructionState.InConstruction;
entities.Add(new ElectricityGeneratorFromProduct(generatorProto) { Position = new Tile2i(6, 2), MaxGenerationCapacity = new Electricity(2000) });
// This smelter stands far from the others, so a box such as select 0 0 10 10 takes the first three
// buildings but not this one.
entities.Add(smelter(30, 30));

// The host's services, then the mod's lifecycle.
var inputMgr = new UnityInputMgr();
var toolbar = new ToolbarHud(inputMgr);
var ui = new UiContext();
var cursors = new CursorManager();
var areaTool = new AreaSelectionToolFactory();
var mod = new ZoneAnalyzerMod(new ModManifest(Directory.GetCurrentDirectory()));
mod.RegisterPrototypes(new ProtoRegistrator());
var builder = new DependencyResolverBuilder();
// Each instance is registered under its class, its base classes and its interfaces. The mod can
// therefore ask for IEntitiesManager or IUnityInputMgr, and it gets the same inputMgr the toolbar
// holds.
foreach (object service in new object[] { toolbar, ui, new CursorPickingManager(), cursors, areaTool, entities, inputMgr,
    new WeatherManager(), protos, new MaintenanceManager() })
    builder.RegisterInstance(service);
// Must come before BuildResolver, which creates every global dependency registered by then.
mod.RegisterDependencies(builder, protos, false);
DependencyResolver resolver = builder.BuildResolver();
mod.EarlyInit(resolver);
mod.Initialize(resolver, false);

Console.WriteLine("Buildings:");
foreach (IAreaSelectableEntity e in entities.Entities)
{
    // The cast requires every entity to be an IStaticEntity; any other entity would throw here.
    var s = (IStaticEntity)e;
    Console.WriteLine("  " + e.GetType().Name + " at " + e.Position + (s.IsConstructed ? "" : " (not built)"));
}
Console.WriteLine("Commands: key F9 | select X1 Y1 X2 Y2 | click TEXT | drag TEXT DX DY | show | quit");

string? input;
while ((input = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries collapses repeated spaces, so "click  Zone  report" gives the text "Zone
    // report".
    string[] w = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string rest = string.Join(' ', w.Skip(1));
    if (w.Length == 0)
        continue;
    if (w[0] == "quit")
        break;
    // The bool is discarded. A failing arm prints through say, and any command whose guard fails,
    // such as a key name KeyCode lacks, falls to the usage line.
    _ = w[0] switch
    {
        "key" when w.Length == 2 && Enum.TryParse(w[1], out KeyCode key) => toolbar.PressKey(key) || say("no button has that key"),
        "select" when w.Length == 5 && w.Skip(1).All(x => int.TryParse(x, out _)) =>
            areaTool.Drag(new Tile2i(int.Parse(w[1]), int.Parse(w[2])), new Tile2i(int.Parse(w[3]), int.Parse(w[4]))) || say("no area tool is active"),
        "click" when w.Length > 1 => ui.UiRoot.Click(rest) || toolbar.Click(rest) || say("nothing to click holds that text"),
        "drag" when w.Length > 3 && float.TryParse(w[^2], out float dx) && float.TryParse(w[^1], out float dy) =>
            ui.UiRoot.Drag(string.Join(' ', w.Skip(1).SkipLast(2)), dx, dy) || say("nothing shown holds that text"),
        "show" => true,
        _ => say("usage: key F9 | select X1 Y1 X2 Y2 | click TEXT | drag TEXT DX DY | show | quit"),
    };
    // One frame runs after every command, failed ones included, and it calls the active
    // controller's InputUpdate.
    inputMgr.Update();
    // The buttons are listed in Order, as AddToolButton sorts them. The active tool is the button
    // whose controller is the input manager's active one.
    Console.WriteLine("== toolbar: " + string.Join("  ", toolbar.Buttons.Select(b => "[" + b.Name + " (" + b.Bindings.Key + ")]"))
        + "   active tool: " + (toolbar.Buttons.FirstOrDefault(b => b.Controller == inputMgr.ActiveController)?.Name.Value ?? "none"));
    Console.Write(ui.UiRoot.Render());
    foreach (Cursoor c in cursors.Cursors.Where(c => c.IsShown))
        Console.WriteLine("cursor: " + c.Style.Name + " shown");
}

ProductProto product(string id, string name, string? icon = null)
{
    // Without an icon, the path comes from the name with its spaces removed: "Iron ore" gives
    // Assets/Icons/Ironore.svg.
    var p = new ProductProto(id, name, icon ?? "Assets/Icons/" + name.Replace(" ", "") + ".svg");
    protos.Add(p);
    return p;
}

// This reads smelterProto and smelting, so it is called only after both are assigned.
Machine smelter(int x, int y)
{
    var m = new Machine(smelterProto) { Position = new Tile2i(x, y) };
    m.RecipesAssigned.Add(smelting);
    return m;
}

// It returns false so it can end a || chain and every switch arm stays a bool.
static bool say(string message)
{
    Console.WriteLine(message);
    return false;
}
