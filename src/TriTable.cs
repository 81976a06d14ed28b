namespace PassingVessel
{
    /// <summary>
    /// Tables of Node connectivity and triangle adjacency.
    /// </summary>
    public class TriTable
    {
        /// <summary>
        /// node to element connectivity table for each triangle node.
        /// </summary>
        public double[,] NtoE;
        /// <summary>
        /// Element to element connectivity table for each edge (face) of each triangle.
        /// </summary>
        public double[,] EtoE;
    }
}
