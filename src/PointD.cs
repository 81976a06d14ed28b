namespace PassingVessel
{
    /// <summary>
    /// Object for point data.
    /// </summary>
    public struct PointD
    {
        public double X;
        public double Y;
        /// <summary>
        /// This is a value type, so assigning or passing it copies both coordinates.
        /// </summary>
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
