using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using System.Collections.Generic;

namespace ZoneAnalyzer
{
    /// <summary>
    /// One product: what the selection makes and needs of it, at full speed and as measured.
    /// </summary>
    public sealed class ProductLine
    {
        public ProductProto Product;

        // Set when the line stands for mechanical power rather than a product.
        public bool IsMechPower;

        // Set for the maintenance line: maintenance parts go into one pool shared by the whole base.
        public bool IsMaintenance;

        /// <summary>Per minute, what the whole base needs of the product.</summary>
        public double GlobalDemandPerMin;

        /// <summary>Per minute, what the whole base would need if nothing were idle.</summary>
        public double GlobalDemandMaxPerMin;

        /// <summary>Per minute, at full speed.</summary>
        public double ProdCapacity;
        /// <summary>Per minute, at full speed.</summary>
        public double ConsCapacity;
        /// <summary>Per minute, what the buildings can dispose of at full speed.</summary>
        public double DisposalCapacity;

        /// <summary>ProdCapacity and ConsCapacity counting built buildings only.</summary>
        public double ProdCapacityBuilt;
        public double ConsCapacityBuilt;
        public double ProdActual;
        public double ConsActual;

        /// <summary>
        /// Per minute, what the selection can also take in by a route left out of ConsCapacity, such as
        /// an alternative recipe that accepts the product.
        /// </summary>
        public double AltIntakeCapacity;
        public int AltIntakeCount;

        /// <summary>How many buildings stand on each side.</summary>
        public int ProducerCount;
        public int ConsumerCount;
        public int DisposalCount;

        /// <summary>
        /// Buildings idle for lack of the product, or with nowhere to put it, and the largest share of
        /// time one of them spent so.
        /// </summary>
        public int StarvedCount;
        public double StarvedFractionMax;
        public int BackedUpCount;
        public double BackedUpFractionMax;

        /// <summary>
        /// A product the selection only gets rid of: nothing consumes it, but something can take it in.
        /// </summary>
        public bool IsWaste
        {
            // Waste means no consumer at all but at least one disposal building or alternative
            // intake; a product with any regular consumer is never waste.
            get { return ConsumerCount == 0 && DisposalCount + AltIntakeCount > 0; }
        }

        /// <summary>Everything that can take the product in, per minute.</summary>
        public double AbsorbCapacity { get { return DisposalCapacity + AltIntakeCapacity; } }

        /// <summary>
        /// Positive: the product piles up. Negative: the selection needs more of it than it makes.
        /// For waste, what can be taken in against what is made.
        /// </summary>
        public double Net
        {
            // The sign stays meaningful for waste: positive means the selection can take in more
            // than it makes. For example with 30 made and 50 absorbable, Net is 20.
            get { return IsWaste ? AbsorbCapacity - ProdCapacity : ProdCapacity - ConsCapacity; }
        }

        /// <summary>How much has to come in from outside, per minute. None for waste.</summary>
        public double ImportNeeded
        {
            // Clamped at zero, so a surplus never shows as a negative import; for example 40
            // needed against 25 made gives 15.
            get { return IsWaste ? 0 : System.Math.Max(0, ConsCapacity - ProdCapacity); }
        }
    }

    /// <summary>The whole result of one analysis.</summary>
    public sealed class ZoneReport
    {
        /// <summary>
        /// One line per product or per power or maintenance line; the flags on ProductLine tell
        /// them apart.
        /// </summary>
        public readonly List<ProductLine> Lines = new List<ProductLine>();

        /// <summary>Buildings taken into account, ghosts included.</summary>
        public int AnalyzedCount;

        /// <summary>Buildings that exist on the map but are not built yet. They count towards capacity,
        /// never towards the measured figures.</summary>
        public int GhostCount;

        /// <summary>Buildings that handle no product the mod can measure, and their types.</summary>
        public int SkippedCount;
        public readonly HashSet<LayoutEntityProto> SkippedProtos = new HashSet<LayoutEntityProto>();

        /// <summary>
        /// Buildings the game keeps no time counters for: only their capacity is shown.
        /// </summary>
        public int NoHistoryCount;

        /// <summary>Which building types are among them, so the warning can name them.</summary>
        public readonly HashSet<LayoutEntityProto> NoHistoryProtos = new HashSet<LayoutEntityProto>();

        /// <summary>Buildings with no recipe assigned.</summary>
        public int NoRecipeCount;

        /// <summary>Rainwater harvesters in the selection.</summary>
        public int RainHarvesterCount;

        /// <summary>Ore and waste sorting plants in the selection.</summary>
        public int OreSortingCount;

        public int WasteSortingCount;

        /// <summary>Settlement service modules in the selection.</summary>
        public int SettlementCount;

        /// <summary>Maintenance lines in the report.</summary>
        public int MaintenanceLineCount;

        public int MultiRecipeCount;

        /// <summary>Research made, per minute.</summary>
        public double SciencePerMin;

        /// <summary>What the buildings draw at full speed, in kW.</summary>
        public double PowerKw;

        /// <summary>What the generators in the selection could put out, in kW.</summary>
        public double PowerProducedKw;

        /// <summary>
        /// Empty only when no building was taken into account; skipped buildings alone still leave
        /// the report empty.
        /// </summary>
        public bool IsEmpty { get { return AnalyzedCount == 0; } }
    }

    /// <summary>One building type and how many of that type the selection holds.</summary>
    public sealed class BuildingGroup
    {
        public LayoutEntityProto Prototype;
        public int Count;
    }
}
