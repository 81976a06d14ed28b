namespace PassingVessel
{
    /// <summary>
	/// Object for handling pressure data.
	/// </summary>
    public class PressureData
    {
        /// <summary>
        /// This array is float while the geometry arrays are double, so values are stored at single
        /// precision.
        /// </summary>
        public float[] dData; // pressure deviation from surrounding at the time for every linear element.
        public double displacement2;
        /// <summary>
        /// A value of 0 marks an element outside the vessel footprint, so footprint numbering never
        /// uses 0.
        /// </summary>
        public int[] fpIn; // element number of the footprint, where 0 is not under influence of the vessel.
        public int fpInLen;
        public double[] gridArea; // Length md width of the element.
    }
}
