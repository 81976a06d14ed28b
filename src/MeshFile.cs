namespace PassingVessel
{
    /// <summary>
    /// Object for handling a triangular mesh.
    /// </summary>
    public class MeshFile
    {
        public double[] Xn; // Node X coordinate in a mesh.
        public double[] Yn; // Node Y coordinate in a mesh.
        public double[] Zn; // Node Z coordinate in a mesh.
        /// <summary>
        /// Each row of tn holds the node indices of one triangle, which index into Xn, Yn and Zn.
        /// </summary>
        public int[,] tn; // node index for each triangle.
        public string WKTString; // Projection string for hosting mesh.
        /// <summary>
        /// The error and errorStr fields report read failures instead of throwing.
        /// </summary>
        public int error;
        public string errorStr;
    }
}
