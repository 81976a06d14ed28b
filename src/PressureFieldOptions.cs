/*
 * Groups the pressure field run settings into nested structs for the domain, vessel, simulation
 * time, trajectory, physical data, computational settings and output, each held in one public
 * field. The class holds data only and runs no code beyond creating its default groups.
 */
using System;

namespace PassingVessel
{
	/// <summary>
	/// Object for holding all the pressure field options.
	/// </summary>
	public class PressureFieldOptions
	{
		public struct Domain
        {
            public string mesh;
		}

		public struct Vessel
        {
			public string gridFile;
			public double draft;
			public double[] scaling;
		}

		public struct SimulationTime
        {
			public int[] startTimeVec;
			/// <summary>
			/// Defaults to DateTime.MinValue, since new SimulationTime() leaves every member at its
			/// default.
			/// </summary>
			public DateTime startDateTime;
			public int nts;
			public double ts;
		}

		public struct VesselTrajectoryData
        {
			public int type; // 0 std, 1 line, 2 position
			public string proj;
			public string vesselTrack;
			public int[] items;
			public int smooth; // 0 no smoothing, 1 acc smoothing, 2 pos smoothing, 3 acc and pos smoothing.
			public double maxAplha;
        }

        public struct PhysicalData
        {
            public double grav;
            public double ambPressure;
            public int densityType;
            public double rho;
            public double temp;
            public double sal;
        }

        public struct ComputationalSettings
        {
            public int nCores;
            public double dxx;
            public double dyy;
			public double interpThreshhold;
            public int includeMaxPressureDiff;
            public double maxPressureDiff;
			public int includeSoftStart;
			public int ssTime;
		}

		public struct Output
        { 
			public int firstTS;
			public int lastTS;
			public int TSFreq;
			public string pressureField;
			public string initialWaterLevel;
			public int includeVesselOrientation;
			public string vesselOrientation;
			public int includeLog;
			public string log;
			public int includeLocalWaterLevel;
			public string localWaterLevel;
			public int includeLocalSoftStart;
			public string softstart;
		}

		/// <summary>
		/// Each group is a struct in a field, not a property, so members can be set in place, as in
		/// vessel.draft; copying a group to a local variable makes a copy whose changes do not
		/// reach this object. new() leaves strings and arrays null and numbers zero.
		/// </summary>
		public Domain domain = new Domain();
		public Vessel vessel = new Vessel();
		public SimulationTime simulationTime = new SimulationTime();
		public VesselTrajectoryData vesselTrajectoryData = new VesselTrajectoryData();
		public PhysicalData physicalData = new PhysicalData();
		public ComputationalSettings computationalSettings = new ComputationalSettings();
		public Output output = new Output();
		public string pfsfile;
        /// <summary>
        /// Starts at 0 with errorStr null; nothing in this class sets either.
        /// </summary>
        public int error;
        public string errorStr;
	}
}
