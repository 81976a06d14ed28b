namespace PassingVessel
{
    /// <summary>
    /// Information about displacement and center of buoyancy
    /// </summary>
    public class VesselGeometry
    {
        /// <summary>
        /// Displacement 
        /// </summary>
        public double volm;
        /// <summary>
        /// center of buoyancy at which displacement is acting
        /// </summary>
        public double[] xcb;
    }
}
