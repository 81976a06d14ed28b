// Stand-in for the maker's EUM (item and unit) types: only the items and units that src/ names.
namespace DHI.Generic.MikeZero.EUM
{
    public enum eumUnit
    {
        eumUsec,
        eumUdegree,
        eumUmeter,
        eumUm3,
        eumUmeterPerSec,
        eumUhectoPascal
    }

    public enum eumItem
    {
        eumIFloating,
        eumIWaterLevel,
        eumIGeographicalCoordinate,
        eumIPollutionConc,
        eumIFlowVelocity,
        eumIWindSpeed,
        eumISurfacePressure
    }

    public class eumQuantity
    {
        public eumItem Item { get; private set; }
        public eumUnit Unit { get; private set; }

        public static eumQuantity Create(eumItem item, eumUnit unit)
        {
            return new eumQuantity { Item = item, Unit = unit };
        }
    }
}
