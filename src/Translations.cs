/*
 * Supplies every text the mod displays, looked up by id in a table that starts as the built-in
 * English set and can be replaced by a translation file. Load reads the file name of the language
 * chosen in the game, parses translations/<that name> under the mod root as a JSON list of [id,
 * text] pairs, and lays those pairs over a copy of the English table before making it active. All
 * accessors read through get, which shows the English text for any id the active table lacks or
 * holds empty. Some accessors wrap the text in LocStrFormatted for the game's UI, others return
 * plain strings, and those with arguments fill {0}/{1} placeholders through string.Format. Until
 * Load succeeds, or after it fails, English is shown.
 */
using Mafi;
using Mafi.Localization;
using Mafi.Serialization;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZoneAnalyzer
{
    /// <summary>
    /// Interface texts, following the language the player chose in the game settings.
    ///
    /// Ship a translations/&lt;language&gt;.json (same folder as resources/) made of [id, text] pairs to
    /// translate: an unknown language simply stays in English, and a missing id too.
    /// </summary>
    public static class Translations
    {
        // Every text the mod displays, by id. Keep translations/<language>.json in step: the ids are
        // what the translations reference, not the English wording.
        private const string TOOL_NAME   = "ZoneAnalyzer_ToolName";
        private const string WINDOW_TITLE = "ZoneAnalyzer_WindowTitle";
        private const string HINT        = "ZoneAnalyzer_Hint";
        private const string EMPTY       = "ZoneAnalyzer_Empty";

        /// <summary>
        /// Summary texts: each holds a single {0}, filled with a string the caller has already
        /// formatted, so units and rounding are decided outside this class.
        /// </summary>
        private const string SUMMARY_BUILDINGS = "ZoneAnalyzer_SummaryBuildings";
        private const string POWER_USED        = "ZoneAnalyzer_PowerUsed";
        private const string POWER_MADE        = "ZoneAnalyzer_PowerMade";
        private const string RESEARCH_MADE     = "ZoneAnalyzer_ResearchMade";

        /// <summary>
        /// Section titles take counts; the buildings title takes two, type count as {0} and
        /// included count as {1}, and a translation may place them in either order.
        /// </summary>
        private const string SECTION_NOTES    = "ZoneAnalyzer_SectionNotes";
        private const string SECTION_SHORTAGE = "ZoneAnalyzer_SectionShortage";
        private const string SECTION_OK       = "ZoneAnalyzer_SectionOk";
        private const string SECTION_BUILDINGS = "ZoneAnalyzer_SectionBuildings";

        private const string SELECT_ALL   = "ZoneAnalyzer_SelectAll";
        private const string SELECT_NONE  = "ZoneAnalyzer_SelectNone";
        private const string SELECT_ALL_TOOLTIP  = "ZoneAnalyzer_SelectAllTooltip";
        private const string SELECT_NONE_TOOLTIP = "ZoneAnalyzer_SelectNoneTooltip";

        private const string BUILDING_COUNT = "ZoneAnalyzer_BuildingCount";

        private const string LABEL_FULL_SPEED = "ZoneAnalyzer_LabelFullSpeed";
        private const string LABEL_RIGHT_NOW  = "ZoneAnalyzer_LabelRightNow";
        private const string COL_MAKES = "ZoneAnalyzer_ColMakes";
        private const string COL_NEEDS = "ZoneAnalyzer_ColNeeds";
        private const string COL_NET   = "ZoneAnalyzer_ColNet";

        /// <summary>
        /// Fragments each hold one {0}. A translation must use only the placeholder indexes its
        /// accessor supplies, and must double any literal brace, or string.Format throws when the
        /// text is read.
        /// </summary>
        private const string FRAG_MAKES      = "ZoneAnalyzer_FragMakes";
        private const string FRAG_NEEDS      = "ZoneAnalyzer_FragNeeds";
        private const string FRAG_USES       = "ZoneAnalyzer_FragUses";
        private const string FRAG_DISPOSE    = "ZoneAnalyzer_FragDispose";
        private const string FRAG_ALSO_TAKES = "ZoneAnalyzer_FragAlsoTakes";
        private const string STARVED     = "ZoneAnalyzer_Starved";
        private const string BACKED_UP   = "ZoneAnalyzer_BackedUp";
        private const string IMPORT_NEEDED = "ZoneAnalyzer_ImportNeeded";

        /// <summary>
        /// Most warnings take a building count as {0}; WARN_NO_HISTORY and WARN_SKIPPED also take a
        /// list of building names as {1}, and WARN_MAINTENANCE takes none because it is read
        /// unformatted.
        /// </summary>
        private const string WARN_GHOSTS         = "ZoneAnalyzer_WarnGhosts";
        private const string WARN_MULTI_RECIPE   = "ZoneAnalyzer_WarnMultiRecipe";
        private const string WARN_NO_RECIPE      = "ZoneAnalyzer_WarnNoRecipe";
        private const string WARN_NO_HISTORY     = "ZoneAnalyzer_WarnNoHistory";
        private const string WARN_RAIN_HARVESTER = "ZoneAnalyzer_WarnRainHarvester";
        private const string WARN_WASTE_SORTING  = "ZoneAnalyzer_WarnWasteSorting";
        private const string WARN_ORE_SORTING    = "ZoneAnalyzer_WarnOreSorting";
        private const string WARN_SETTLEMENT     = "ZoneAnalyzer_WarnSettlement";
        private const string WARN_MAINTENANCE    = "ZoneAnalyzer_WarnMaintenance";
        /// <summary>
        /// Two strings fill this line: what the base needs now as {0}, and what it would need with
        /// nothing idle as {1}.
        /// </summary>
        private const string MAINTENANCE_WHOLE_BASE = "ZoneAnalyzer_MaintenanceWholeBase";
        private const string WARN_SKIPPED        = "ZoneAnalyzer_WarnSkipped";

        /// <summary>
        /// Help texts are shown as written, never passed through string.Format, so braces in them
        /// would appear literally.
        /// </summary>
        private const string HELP_TOOLTIP = "ZoneAnalyzer_HelpTooltip";
        private const string HELP_TITLE   = "ZoneAnalyzer_HelpTitle";
        private const string HELP_FULL_SPEED  = "ZoneAnalyzer_HelpFullSpeed";
        private const string HELP_RIGHT_NOW   = "ZoneAnalyzer_HelpRightNow";
        private const string HELP_RAIN        = "ZoneAnalyzer_HelpRain";
        private const string HELP_NO_COUNTERS = "ZoneAnalyzer_HelpNoCounters";
        private const string HELP_POWER       = "ZoneAnalyzer_HelpPower";

        private const string SELECT_AREA = "ZoneAnalyzer_SelectArea";
        private const string SELECT_AREA_TOOLTIP = "ZoneAnalyzer_SelectAreaTooltip";
        private const string ROW_TOOLTIP      = "ZoneAnalyzer_RowTooltip";
        private const string COLLAPSE_TOOLTIP = "ZoneAnalyzer_CollapseTooltip";
        private const string CLOSE_TOOLTIP    = "ZoneAnalyzer_CloseTooltip";
        private const string PIN_TOOLTIP      = "ZoneAnalyzer_PinTooltip";
        private const string RESIZE_TOOLTIP         = "ZoneAnalyzer_ResizeTooltip";
        private const string RESIZE_HEIGHT_TOOLTIP  = "ZoneAnalyzer_ResizeHeightTooltip";

        private const string POLLUTION_LABEL   = "ZoneAnalyzer_PollutionLabel";
        private const string POLLUTION_TOOLTIP = "ZoneAnalyzer_PollutionTooltip";

        /// <summary>English texts, by id. The fallback for any language without its own file, and the
        /// reference the translations are written against.</summary>
        private static readonly Dictionary<string, string> ENGLISH = new Dictionary<string, string>
        {
            { TOOL_NAME,   "Zone Analyzer" },
            { WINDOW_TITLE, "Zone Analyzer" },
            { HINT,        "<i>Drag a box over your factory to analyse it.</i>" },
            { EMPTY,       "No production building in that selection." },

            { SUMMARY_BUILDINGS, "{0} buildings" },
            { POWER_USED,        "{0} used" },
            { POWER_MADE,        "{0} made" },
            { RESEARCH_MADE,     "{0} research" },

            { SECTION_NOTES,     "How to read this ({0})" },
            { SECTION_SHORTAGE,  "Shortages ({0})" },
            { SECTION_OK,        "Balanced and surplus ({0})" },
            { SECTION_BUILDINGS, "Buildings ({0} types, {1} included)" },

            { SELECT_ALL,   "All" },
            { SELECT_NONE,  "None" },
            { SELECT_ALL_TOOLTIP,  "Count every type of building" },
            { SELECT_NONE_TOOLTIP, "Leave every type of building out, then pick the ones you want" },

            { BUILDING_COUNT, "×{0}" },

            { LABEL_FULL_SPEED, "full speed:" },
            { LABEL_RIGHT_NOW,  "right now:" },
            { COL_MAKES, "Makes" },
            { COL_NEEDS, "Needs" },
            { COL_NET,   "Net" },

            { FRAG_MAKES,      "makes {0}" },
            { FRAG_NEEDS,      "needs {0}" },
            { FRAG_USES,       "uses {0}" },
            { FRAG_ALSO_TAKES, "can also take {0}" },
            { FRAG_DISPOSE,    "can dispose of {0}" },
            { STARVED,     "{0} building(s) idle up to {1}% of the time for lack of it" },
            { BACKED_UP,   "{0} building(s) idle up to {1}% of the time, nowhere to put it" },
            { IMPORT_NEEDED, "{0}/min must come in from outside" },

            { WARN_GHOSTS,       "{0} building(s) are not built yet. They count towards capacity, never towards measured figures." },
            { WARN_MULTI_RECIPE, "{0} building(s) have several recipes assigned. For those, only the recipe running right now is counted." },
            { WARN_NO_RECIPE,    "{0} building(s) have no recipe assigned and count for nothing." },
            { WARN_NO_HISTORY,   "{0} building(s) show capacity only, because the game keeps no time counters for them: {1}." },
            { WARN_MAINTENANCE,  "Maintenance parts go into one pool shared by the whole base, so they cannot balance out inside an area. The line shows only what this area makes; open it for what the base needs." },
            { MAINTENANCE_WHOLE_BASE, "whole base:   needs {0}  ·  {1} if nothing were idle" },
            { WARN_SETTLEMENT,   "{0} settlement service module(s). What they use follows the population, not a recipe, so the figures are what they actually took in and gave out last month. Hospitals, housing and food modules are left out on purpose: their needs belong to the settlement as a whole." },
            { WARN_ORE_SORTING,  "{0} ore sorting plant(s). They only count as producers: they take nothing from a belt or a pipe, only truck deliveries of mixed ore. Their output is read from what they actually sorted last month, not worked out from a recipe." },
            { WARN_WASTE_SORTING,"{0} waste sorting plant(s). What comes out of them depends on what the waste held, so their output is read from what they actually recycled last month, not worked out from a recipe. What they take in is exact." },
            { WARN_RAIN_HARVESTER,"{0} building(s) are rainwater harvesters. They show the same average the game itself estimates from the weather, not a measured figure: a dry spell or a storm will collect less or more." },
            { WARN_SKIPPED,      "{0} building(s) count for nothing in this balance, because they handle no product the mod can measure: {1}." },

            { HELP_TOOLTIP, "How these numbers are worked out" },
            { HELP_TITLE,   "How these numbers are worked out" },
            { HELP_FULL_SPEED, "\"Full speed\" is what the buildings would do if they never stopped. It comes straight from their recipe." },
            { HELP_RIGHT_NOW,  "\"Right now\" comes from the game's own timers: it records how long each machine spends working, and that share is applied to its recipe. Averaged over the last 12 months." },
            { HELP_RAIN,       "Rainwater harvesters have no such timer. They follow the game's own formula: effective rainy days per year, times the daily collection, divided by 12 months. That is around 42 rainy days a year on a normal game. Being a yearly average, a drought or a storm will give something else." },
            { HELP_NO_COUNTERS,"Farms and the generators that burn a product, such as the diesel generator, keep no timers either. Only their capacity is shown, and the warnings above name the ones found in your selection." },
            { HELP_POWER,      "Electricity compares two capacities: what the buildings draw at full speed against what the generators in the area could put out. Solar panels count at their peak, which they only reach in full sun." },

            { SELECT_AREA, "Select an area" },
            { SELECT_AREA_TOOLTIP, "Then drag a box over your factory. Right-click cancels." },
            { ROW_TOOLTIP, "\"Full speed\" is what the buildings could do flat out. \"Right now\" is measured by the game over the last 12 months, not estimated." },
            { COLLAPSE_TOOLTIP, "Click to fold or unfold this section" },
            { CLOSE_TOOLTIP,    "Close" },
            { PIN_TOOLTIP,      "Keep the window open" },
            { RESIZE_TOOLTIP,        "Drag to adjust the width" },
            { RESIZE_HEIGHT_TOOLTIP, "Drag to adjust the height" },

            { POLLUTION_LABEL,   "Pollution" },
            { POLLUTION_TOOLTIP, "Include pollution in the balance. Off by default: it is neither a need nor a usable surplus." },
        };

        /// <summary>The table the texts are read from: English, or the translations file loaded on top
        /// of it.</summary>
        private static Dictionary<string, string> s_active = ENGLISH;

        /// <summary>
        /// Loads the translation file matching the language chosen in the game settings, from the
        /// translations folder next to resources/. Never throws: a missing or broken file falls back
        /// to English and is reported in the log.
        /// </summary>
        public static void Load(string modRootPath)
        {
            // The whole body sits in the try, so no parse or file error reaches the caller.
            try
            {
                string fileName = LocalizationManager.CurrentLangInfo.FileName; // "en.json", "fr.json", ...
                // An empty file name returns before the reset to English below, so whatever table
                // was active stays active.
                if (string.IsNullOrEmpty(fileName)) { return; }
                // A later load starts from English, so a language with no file, or a file that is
                // not a list, does not keep the texts of an earlier one.
                s_active = ENGLISH;

                // The folder sits in the mod root, beside resources/.
                string path = Path.Combine(modRootPath, "translations", fileName);
                // s_active was already put back to English above, so returning here is all it
                // takes to show English.
                if (!File.Exists(path))
                {
                    Log.Info("[ZoneAnalyzer] Pas de traduction pour '" + fileName + "', affichage en anglais.");
                    return;
                }

                // Working on a copy keeps ENGLISH unchanged and gives every id the file leaves out
                // its English text.
                var table = new Dictionary<string, string>(ENGLISH);
                // Counts accepted pairs, not distinct ids: an id listed twice counts twice, and
                // the later text wins.
                int loaded = 0;
                using (var reader = new StreamReader(path))
                {
                    // Any top-level value other than a JSON array yields null from this cast and
                    // is rejected below.
                    var entries = new JsonParser().Parse(reader) as object[];
                    if (entries == null)
                    {
                        // Returning here leaves s_active on English, so a file that is not a
                        // list is ignored as a whole.
                        Log.Warning("[ZoneAnalyzer] '" + fileName + "' n'est pas une liste JSON, ignore.");
                        return;
                    }
                    foreach (object entry in entries)
                    {
                        // Entries that are not arrays or have fewer than two elements are skipped;
                        // elements past the second are ignored, so ["ZoneAnalyzer_Hint", "text",
                        // "x"] still loads.
                        var pair = entry as object[];
                        if (pair == null || pair.Length < 2) { continue; }
                        string id = pair[0] as string;
                        string text = pair[1] as string;
                        // An entry with an empty id or a non-string text is skipped. An empty text
                        // is stored, but get still shows English for it. An id no accessor asks
                        // for is stored too, and is simply never read.
                        if (string.IsNullOrEmpty(id) || text == null) { continue; }
                        // The indexer adds or overwrites, so the file only replaces the ids it
                        // names.
                        table[id] = text;
                        loaded++;
                    }
                }

                // The table is swapped in only after every entry was read, so a failure partway
                // through never leaves a half-filled table active.
                s_active = table;
                Log.Info(string.Format("[ZoneAnalyzer] Traduction '{0}' chargee ({1} chaine(s)).", fileName, loaded));
            }
            catch (Exception e)
            {
                // Any exception, from opening, reading or parsing the file, ends with English
                // active.
                s_active = ENGLISH;
                Log.Warning("[ZoneAnalyzer] Echec du chargement de la traduction, retour a l'anglais : " + e.Message);
            }
        }

        /// <summary>
        /// The text for an id, in the active language. This is the only place used to read the table, so
        /// tests that never call Load still see plain English.
        /// </summary>
        private static string get(string id)
        {
            string text;
            // Takes the active text when it exists and is not empty, otherwise the English one.
            // For example, a file mapping ZoneAnalyzer_Hint to "" still shows the English hint.
            // ENGLISH[id] throws for an id with no English entry, so every id constant needs one
            // in ENGLISH.
            return s_active.TryGetValue(id, out text) && !string.IsNullOrEmpty(text) ? text : ENGLISH[id];
        }

        private static LocStrFormatted str(string id)
        {
            // No formatting here: the text reaches the UI exactly as stored, braces included.
            return new LocStrFormatted(get(id));
        }

        private static LocStrFormatted fmt(string id, params object[] args)
        {
            // Formats first and wraps the finished sentence, so LocStrFormatted receives plain
            // text with the arguments already in place.
            return new LocStrFormatted(string.Format(get(id), args));
        }

        // UI

        public static LocStrFormatted ToolName { get { return str(TOOL_NAME); } }
        public static LocStrFormatted WindowTitle { get { return str(WINDOW_TITLE); } }
        public static LocStrFormatted Hint { get { return str(HINT); } }
        public static LocStrFormatted Empty { get { return str(EMPTY); } }

        public static LocStrFormatted SelectArea { get { return str(SELECT_AREA); } }
        public static LocStrFormatted SelectAreaTooltip { get { return str(SELECT_AREA_TOOLTIP); } }
        public static LocStrFormatted RowTooltip { get { return str(ROW_TOOLTIP); } }
        public static LocStrFormatted CollapseTooltip { get { return str(COLLAPSE_TOOLTIP); } }
        public static LocStrFormatted CloseTooltip { get { return str(CLOSE_TOOLTIP); } }
        public static LocStrFormatted PinTooltip { get { return str(PIN_TOOLTIP); } }
        public static LocStrFormatted ResizeTooltip { get { return str(RESIZE_TOOLTIP); } }
        public static LocStrFormatted ResizeHeightTooltip { get { return str(RESIZE_HEIGHT_TOOLTIP); } }

        public static LocStrFormatted HelpTooltip { get { return str(HELP_TOOLTIP); } }
        public static LocStrFormatted HelpTitle { get { return str(HELP_TITLE); } }
        public static LocStrFormatted HelpFullSpeed { get { return str(HELP_FULL_SPEED); } }
        public static LocStrFormatted HelpRightNow { get { return str(HELP_RIGHT_NOW); } }
        public static LocStrFormatted HelpRain { get { return str(HELP_RAIN); } }
        public static LocStrFormatted HelpNoCounters { get { return str(HELP_NO_COUNTERS); } }
        public static LocStrFormatted HelpPower { get { return str(HELP_POWER); } }

        public static LocStrFormatted PollutionLabel { get { return str(POLLUTION_LABEL); } }
        public static LocStrFormatted PollutionTooltip { get { return str(POLLUTION_TOOLTIP); } }

        /// <summary>
        /// The argument is inserted as given into {0}, e.g. "14" gives "14 buildings" in English.
        /// </summary>
        public static LocStrFormatted SummaryBuildings(string buildings)
        {
            return fmt(SUMMARY_BUILDINGS, buildings);
        }

        /// <summary>
        /// Returns a plain string rather than LocStrFormatted; the power value is inserted exactly
        /// as the caller formatted it.
        /// </summary>
        public static string PowerUsed(string power)
        {
            return string.Format(get(POWER_USED), power);
        }

        public static string PowerMade(string power)
        {
            return string.Format(get(POWER_MADE), power);
        }

        public static string ResearchMade(string rate)
        {
            return string.Format(get(RESEARCH_MADE), rate);
        }

        public static LocStrFormatted SectionNotes(int count)
        {
            return fmt(SECTION_NOTES, count);
        }

        public static LocStrFormatted SectionShortage(int count)
        {
            return fmt(SECTION_SHORTAGE, count);
        }

        public static LocStrFormatted SectionOk(int count)
        {
            return fmt(SECTION_OK, count);
        }

        /// <summary>
        /// types goes to {0} and included to {1}: SectionBuildings(5, 3) gives "Buildings (5 types,
        /// 3 included)".
        /// </summary>
        public static LocStrFormatted SectionBuildings(int types, int included)
        {
            return fmt(SECTION_BUILDINGS, types, included);
        }

        public static LocStrFormatted SelectAll { get { return str(SELECT_ALL); } }
        public static LocStrFormatted SelectNone { get { return str(SELECT_NONE); } }
        public static LocStrFormatted SelectAllTooltip { get { return str(SELECT_ALL_TOOLTIP); } }
        public static LocStrFormatted SelectNoneTooltip { get { return str(SELECT_NONE_TOOLTIP); } }
        /// <summary>
        /// BuildingCount(3) gives "×3".
        /// </summary>
        public static LocStrFormatted BuildingCount(int count) { return fmt(BUILDING_COUNT, count); }

        public static LocStrFormatted ImportNeeded(string perMin) { return fmt(IMPORT_NEEDED, perMin); }
        /// <summary>
        /// The percentage is an int, so any rounding is done by the caller: Starved(2, 35) gives "2
        /// building(s) idle up to 35% of the time for lack of it".
        /// </summary>
        public static LocStrFormatted Starved(int count, int percent) { return fmt(STARVED, count, percent); }
        public static LocStrFormatted BackedUp(int count, int percent) { return fmt(BACKED_UP, count, percent); }

        // The same sentences, as plain strings.
        public static string StarvedText(int count, int percent) { return string.Format(get(STARVED), count, percent); }
        /// <summary>
        /// Reads the same id as BackedUp, so a translation of it changes both the wrapped and the
        /// plain form.
        /// </summary>
        public static string BackedUpText(int count, int percent) { return string.Format(get(BACKED_UP), count, percent); }

        public static LocStrFormatted WarnGhosts(int count) { return fmt(WARN_GHOSTS, count); }
        public static LocStrFormatted WarnMultiRecipe(int count) { return fmt(WARN_MULTI_RECIPE, count); }
        public static LocStrFormatted WarnNoRecipe(int count) { return fmt(WARN_NO_RECIPE, count); }
        /// <summary>
        /// The names arrive as one preformatted string and fill {1} after the count.
        /// </summary>
        public static LocStrFormatted WarnNoHistory(int count, string buildingNames) { return fmt(WARN_NO_HISTORY, count, buildingNames); }
        public static LocStrFormatted WarnRainHarvester(int count) { return fmt(WARN_RAIN_HARVESTER, count); }
        public static LocStrFormatted WarnWasteSorting(int count) { return fmt(WARN_WASTE_SORTING, count); }
        public static LocStrFormatted WarnOreSorting(int count) { return fmt(WARN_ORE_SORTING, count); }
        public static LocStrFormatted WarnSettlement(int count) { return fmt(WARN_SETTLEMENT, count); }
        /// <summary>
        /// A property without arguments, read through str, so its text is never formatted.
        /// </summary>
        public static LocStrFormatted WarnMaintenance { get { return str(WARN_MAINTENANCE); } }
        /// <summary>
        /// now fills {0} and max fills {1}, in the order the parameters are declared.
        /// </summary>
        public static LocStrFormatted MaintenanceWholeBase(string now, string max) { return fmt(MAINTENANCE_WHOLE_BASE, now, max); }
        public static LocStrFormatted WarnSkipped(int count, string buildingNames) { return fmt(WARN_SKIPPED, count, buildingNames); }

        // Plain strings.
        public static string LabelFullSpeed { get { return get(LABEL_FULL_SPEED); } }
        public static string LabelRightNow { get { return get(LABEL_RIGHT_NOW); } }
        public static string ColMakes { get { return get(COL_MAKES); } }
        public static string ColNeeds { get { return get(COL_NEEDS); } }
        public static string ColNet { get { return get(COL_NET); } }

        /// <summary>"Full speed" / "right now", without the trailing ':' of the labels.</summary>
        public static string ModeFullSpeed { get { return trimColon(get(LABEL_FULL_SPEED)); } }
        /// <summary>
        /// Derived from the label ids, so translating a label also translates the mode name.
        /// </summary>
        public static string ModeRightNow { get { return trimColon(get(LABEL_RIGHT_NOW)); } }
        /// <summary>
        /// Strips trailing spaces, then every trailing colon, then the spaces left before them:
        /// "full speed:" becomes "full speed", and "right now :" becomes "right now". Case is left
        /// as it is.
        /// </summary>
        private static string trimColon(string text) { return text.TrimEnd().TrimEnd(':').TrimEnd(); }

        /// <summary>
        /// Each fragment puts its one value into {0}: FragMakes("12/min") gives "makes 12/min" in
        /// English.
        /// </summary>
        public static string FragMakes(string value) { return string.Format(get(FRAG_MAKES), value); }
        public static string FragNeeds(string value) { return string.Format(get(FRAG_NEEDS), value); }
        public static string FragUses(string value) { return string.Format(get(FRAG_USES), value); }
        public static string FragDispose(string value) { return string.Format(get(FRAG_DISPOSE), value); }
        public static string FragAlsoTakes(string value) { return string.Format(get(FRAG_ALSO_TAKES), value); }
    }
}
