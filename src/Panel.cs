namespace PassingVessel
{
    /// <summary>
    /// Object for handling panel geometry.
    /// </summary>
    public class Panel
    {
        public double[] xctp; // panel centroids (xptmd in wigley.for)
        /// <summary>
        /// Each row of dirp pairs with the same index in xctp and s.
        /// </summary>
        public double[,] dirp; // unit vectors normal to the panel (dirpmd in wigley.for)
        public double[] xvp; // x-values of the vertices of the panels (xvpmd in wigley.for)
        public double[] yvp; // y-values of the vertices of the panels
        public double[] s; // area of each panel
        public double[] side; // length of side to side of panel
        /// <summary>
        /// The rows of gaussx pair with the weights in gaussw, so both arrays must have the same
        /// node count.
        /// </summary>
        public double[,] gaussx; // gauss quadrature nodes for integration
        public double[] gaussw; // gauss quadrature weights for integration
        public int iquad;
        public int ier;
    }
}
