using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PassingVessel
{
    /**! @class VesselDllWrapper
     * This class provides access to the VesselDLL.
     */
    public static class VesselDllWrapper
    {

        public struct SubmergedVesselData
        {
            public double displacement;
            public double[] Xm;
            public double[] Ym;
            public double[] Zm;
            public int[,] facettem;
            public int npm;
            public int nfm;
        }

        public static bool Get_Submerged_Data(int no_nodes, double[] X, double[] Y, double[] Z, double draft, int[] symmetry, double[] scaling, double rho, double grav, ref double displacement, double[] Xm, double[] Ym, double[] Zm, int[,] facettem, ref int npm, ref int nfm)
        {
            try
            {
                return VesselDllAccess.Get_Submerged_Data(ref no_nodes, X, Y, Z, ref draft, symmetry, scaling, ref rho, ref grav, ref displacement, Xm, Ym, Zm, facettem, ref npm, ref nfm);
            }
            catch (Exception e)
            {
#if DEBUG
                Debug.WriteLine("Error in DLLWrapper Get_Submerged_Data: " + e.Message);

#endif
                return false;
            }
        }
    }

    /**! @class VesselDllAccess
     * This class provides the access to the VesselDLL.
     *
     * This class is used internally by the Vesseldllwrapper.
     */
    internal static class VesselDllAccess
    {

        private const string EngineDllFilePath = "Vessel";

        //Get_Submerged_Data
        [DllImport(EngineDllFilePath, EntryPoint = "GET_SUBMERGED_DATA", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Get_Submerged_Data(ref int no_nodes, double[] X, double[] Y, double[] Z,
                            ref double height, int[] symmetry, double[] scaling, ref double rho, ref double grav, ref double displacement, double[] Xm, double[] Ym, double[] Zm,
                            int[,] facettem, ref int npm, ref int nfm);
    }
}
