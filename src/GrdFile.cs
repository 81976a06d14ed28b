/*
 * Plain field container for GRD file contents: header, scaling, symmetry flags, panel count and
 * array SS.
 */
namespace PassingVessel
{
    /// <summary>
    /// GRD file object
    /// </summary>
    public class GrdFile
    {
        public string fileHeader;
        public double vesselScaling;
        public double g;
        public int symX;
        public int symY;
        public int nPanels;
        public double[,] SS;
    }
}
