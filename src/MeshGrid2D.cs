namespace PassingVessel
{
    /// <summary>
    /// Object for handling results as a grid format.
    /// </summary>
    public class MeshGrid2D
    {
        /// <summary>
        /// X and Y share the same two-dimensional shape, one cell per grid point.
        /// </summary>
        public double[,] X;
        public double[,] Y;
    }
}
