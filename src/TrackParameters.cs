/*
 * Plain container that groups four two-dimensional double arrays and a one-dimensional shipTime
 * array, with no behaviour.
 */
namespace PassingVessel
{
    public class TrackParameters
    {
        public double[,] origionalPoints;
        public double[,] center;
        public double[,] nbound;
        public double[,] sbound;
        public double[] shipTime;
    }
}
