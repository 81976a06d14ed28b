namespace PassingVessel
{
    /// <summary>
    /// Object for handling intersection data.
    /// </summary>
    public class Intersection
    {
        public int[] C; // Number of contours for each panel
        /// <summary>
        /// IA and IB are read together with C per panel; a 0 in either means no contours for that
        /// panel.
        /// </summary>
        public int[] IA; // Start index contours for panel, where 0 is not under influence of the vessel.
        public int[] IB; // End index contours for panel, where 0 is not under influence of the vessel.
    }
}
