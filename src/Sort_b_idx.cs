/*
 * Holds a double array and an int array together, with no logic.
 */
namespace PassingVessel
{
    public class Sort_b_idx
    {
        public double[] b; 

        public int[] idx; 
    }
}
