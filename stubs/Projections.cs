// Stand-in for the maker's DHI.Projections (not used here): WKT projection strings are parsed and
// transformed by the ProjNET package. A PROJCS string converts between its projected coordinates
// and lon/lat in degrees of its geographic system; a GEOGCS string is geographic (identity).
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace DHI.Projections
{
    public static class MapProjection
    {
        public static bool IsGeographical(string wktProjectionString)
        {
            return Parse(wktProjectionString) is GeographicCoordinateSystem;
        }

        public static bool AreIdentical(string wktProjectionString1, string wktProjectionString2)
        {
            return Parse(wktProjectionString1).EqualParams(Parse(wktProjectionString2));
        }

        internal static CoordinateSystem Parse(string wktProjectionString)
        {
            return new CoordinateSystemFactory().CreateFromWkt(wktProjectionString.Trim());
        }
    }

    public class Cartography
    {
        private readonly MathTransform toGeo;
        private readonly MathTransform toProj;

        // Lon/lat are always given in degrees here, so the second argument changes nothing.
        public Cartography(string wktProjectionString, bool validateProjection)
        {
            CoordinateSystem system = MapProjection.Parse(wktProjectionString);
            var projected = system as ProjectedCoordinateSystem;
            if (projected != null)
            {
                var factory = new CoordinateTransformationFactory();
                toGeo = factory.CreateFromCoordinateSystems(projected, projected.GeographicCoordinateSystem).MathTransform;
                toProj = factory.CreateFromCoordinateSystems(projected.GeographicCoordinateSystem, projected).MathTransform;
            }
        }

        public void Proj2Geo(double x, double y, out double lon, out double lat)
        {
            lon = x;
            lat = y;
            if (toGeo != null)
            {
                toGeo.Transform(ref lon, ref lat);
            }
        }

        public void Geo2Proj(double lon, double lat, out double x, out double y)
        {
            x = lon;
            y = lat;
            if (toProj != null)
            {
                toProj.Transform(ref x, ref y);
            }
        }
    }
}
