using DHI.PFS;
using DHI.Generic.MikeZero; 
using DHI.Generic.MikeZero.DFS;
using DHI.Generic.MikeZero.EUM;
using DHI.Projections;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices.WindowsRuntime;
namespace PassingVessel
{
    /// <summary>
    /// Pairs values with their positions; b and idx are parallel arrays, so idx[k] belongs to b[k].
    /// </summary>
    public class Sort_b_idx
    {
        /// <summary>
        /// Sorted values.
        /// </summary>
        public double[] b; 

        /// <summary>
        /// Original index of each value in b, used to map results back to source order.
        /// </summary>
        public int[] idx; 
    }
}
