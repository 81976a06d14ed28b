namespace PassingVessel
{
    /// <summary>
    /// Information about the ship position over time.
    /// </summary>
    public class XYShipTime
    {
        /// <summary>
        /// x,y-coordinate at current timestep
        /// </summary>
        public double[,] xy;
        /// <summary>
        /// ship tmie at current timestep
        /// </summary>
        public double[] shipTime;
        /// <summary>
        /// error condition set by C++ and used by C#
        /// </summary>
        public int error;
        /// <summary>
        /// Text form of the error condition above
        /// </summary>
        public string errorStr;
    }
}
