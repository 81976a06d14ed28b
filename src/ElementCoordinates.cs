namespace PassingVessel
{
    /// <summary>
    /// Object for handling the coordinates of linear element.
    /// </summary>
    public class ElementCoordinates
    {
        /// <summary>
        /// X, Y and Z are parallel arrays indexed by element.
        /// </summary>
        public double[] X;
        public double[] Y;
        public double[] Z;
    }
}
