/*
 * Reads a PFS setup file into a PressureFieldOptions record and echoes every setting to a .log
 * file beside it. It then turns a vessel hull grid and a ship track into a moving surface-pressure
 * field on a flexible mesh. Main calls ReadPFS, which opens the static logFile that every later
 * step writes to, and then calcVesselPressureField. That method builds a water-level stencil
 * around the submerged hull and tunes its volume to match the hull displacement. It then projects
 * the stencil onto the mesh for each track step, in parallel batches, and writes dfsu and dfs0
 * outputs. Every path ends by closing the log and exiting the process with code 0.
 */
using DHI.Generic.MikeZero.DFS;
using DHI.Generic.MikeZero.DFS.dfs123;
using DHI.Generic.MikeZero.DFS.dfsu;
using DHI.Generic.MikeZero.EUM;
using DHI.PFS;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PassingVessel
{
    /// <summary>
    /// Holds the shared log writer and the two stages of a run: option reading first, then the
    /// computation.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Created in ReadPFS, so nothing may write to it before that call. It is closed only on
        /// the exit paths in Main and calcVesselPressureField.
        /// </summary>
        public static StreamWriter logFile;
        /// <summary>
        /// Expects the PFS file path in args[0]; with no argument the index throws before any log
        /// exists. A nonzero PFOptions.error stops the run after the parser message is logged;
        /// otherwise calcVesselPressureField runs and ends the process itself.
        /// </summary>
        static void Main(string[] args)
        {
            PressureFieldOptions PFOptions = ReadPFS(args[0]);
            if (PFOptions.error > 0)
            {
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("Error Reading PFS file: " + PFOptions.errorStr);
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("Abnormal run completion");
                logFile.Close();
                // The process exits with code 0 here as on every other path, so only the last log
                // line, normal or abnormal run completion, tells the outcome.
                Environment.Exit(0);
            }
            calcVesselPressureField(PFOptions);
        }
        /// <summary>
        /// Parses the M21_PASSING_VESSEL target section by section, storing each value in PFOptions
        /// and echoing it to the log under a dashed header. Any exception is caught and returned as
        /// error = 1 with its message: a missing section or keyword, an unparsable value or an
        /// invalid start date. The caller then decides to stop. The log file is already open when
        /// this happens, so Main can write the reason into it.
        /// </summary>
        static PressureFieldOptions ReadPFS(string pfsFileIn)
        {
            PressureFieldOptions PFOptions = new PressureFieldOptions();

            PFOptions.error = 0;
            PFOptions.pfsfile = pfsFileIn;

            // The log goes in the same folder as the PFS file, with the same base name and a .log
            // extension, and is overwritten on each run. For example, setup.pfs produces
            // setup.log.
            logFile = new StreamWriter(Path.Combine(Path.GetDirectoryName(PFOptions.pfsfile), Path.GetFileNameWithoutExtension(PFOptions.pfsfile) + ".log"), false);

            // totalLen and the two indent levels size the run of dashes after each section header
            // so that the headers end in the same column. For the top-level DOMAIN section, len =
            // 69 - 11 - 6 = 52 dashes. A nested section uses indentLevel2, giving two fewer dashes
            // to make up for its deeper indent.
            int totalLen = 73 - 4;
            string dashes = "------------------------------------------------------------------------------------------------";

            int indentLevel1 = 7 + 4;
            int indentLevel2 = 9 + 4;

            int len;
            DateTime date = DateTime.Now;
            logFile.WriteLine(date.ToShortDateString() + ", " + date.ToShortTimeString());
            logFile.WriteLine("");
            logFile.WriteLine("");
            logFile.WriteLine("======================================================================");

            try
            {
                // Targets, sections and keywords are fetched by name with a 1-based occurrence
                // index, so each lookup takes the first block or keyword of that name.
                // GetParameter is also 1-based, as the six start_time parameters read below show.
                PFSFile pfsfile = new PFSFile(PFOptions.pfsfile, false);

                PFSSection Target = pfsfile.GetTarget("M21_PASSING_VESSEL", 1);
                logFile.WriteLine("Target: " + Target.Name);
                logFile.WriteLine("");
                logFile.WriteLine("");

                // The mesh file named here is read later by MzReadMesh. Its projection string is
                // reused for every spatial output file.
                PFSSection Domain = Target.GetSection("DOMAIN", 1);
                PFOptions.domain.mesh = Domain.GetKeyword("file_name", 1).GetParameter(1).ToFileNamePath();

                len = totalLen - indentLevel1 - Domain.Name.Length;
                logFile.WriteLine("  Section: " + Domain.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("      file_name : " + PFOptions.domain.mesh);
                logFile.WriteLine("");
                logFile.WriteLine("");

                // vessel_grid is the hull panel file read by ReadGridFile. draft is passed to
                // Get_Submerged_Data and is reported again as the old draft if the stencil is
                // tuned.
                PFSSection Vessel = Target.GetSection("VESSEL", 1);
                PFOptions.vessel.gridFile = Vessel.GetKeyword("vessel_grid", 1).GetParameter(1).ToFileNamePath();
                PFOptions.vessel.draft = Vessel.GetKeyword("draft", 1).GetParameter(1).ToDouble();

                PFSSection vesselScaling = Vessel.GetSection("VESSEL_SCALING", 1);
                // The scaling array holds the x, y and z factors in that order and goes as one
                // array to Get_Submerged_Data.
                PFOptions.vessel.scaling = new double[3];
                PFOptions.vessel.scaling[0] = vesselScaling.GetKeyword("x", 1).GetParameter(1).ToDouble();
                PFOptions.vessel.scaling[1] = vesselScaling.GetKeyword("y", 1).GetParameter(1).ToDouble();
                PFOptions.vessel.scaling[2] = vesselScaling.GetKeyword("z", 1).GetParameter(1).ToDouble();

                len = totalLen - indentLevel1 - Vessel.Name.Length;
                logFile.WriteLine("  Section: " + Vessel.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("      vessel_grid : " + PFOptions.vessel.gridFile);
                logFile.WriteLine("      draft : " + PFOptions.vessel.draft);

                len = totalLen - indentLevel2 - vesselScaling.Name.Length;
                logFile.WriteLine("    Section: " + vesselScaling.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("        x : " + PFOptions.vessel.scaling[0]);
                logFile.WriteLine("        y : " + PFOptions.vessel.scaling[1]);
                logFile.WriteLine("        z : " + PFOptions.vessel.scaling[2]);
                logFile.WriteLine("");
                logFile.WriteLine("");

                PFSSection simulationTime = Target.GetSection("SIMULATION_TIME", 1);
                // start_time carries six integer parameters: year, month, day, hour, minute and
                // second, in the DateTime constructor's argument order. An impossible date throws
                // here and is reported as a read error.
                PFOptions.simulationTime.startTimeVec = new int[6];
                PFOptions.simulationTime.startTimeVec[0] = simulationTime.GetKeyword("start_time", 1).GetParameter(1).ToInt();
                PFOptions.simulationTime.startTimeVec[1] = simulationTime.GetKeyword("start_time", 1).GetParameter(2).ToInt();
                PFOptions.simulationTime.startTimeVec[2] = simulationTime.GetKeyword("start_time", 1).GetParameter(3).ToInt();
                PFOptions.simulationTime.startTimeVec[3] = simulationTime.GetKeyword("start_time", 1).GetParameter(4).ToInt();
                PFOptions.simulationTime.startTimeVec[4] = simulationTime.GetKeyword("start_time", 1).GetParameter(5).ToInt();
                PFOptions.simulationTime.startTimeVec[5] = simulationTime.GetKeyword("start_time", 1).GetParameter(6).ToInt();
                PFOptions.simulationTime.startDateTime = new DateTime(PFOptions.simulationTime.startTimeVec[0], PFOptions.simulationTime.startTimeVec[1], PFOptions.simulationTime.startTimeVec[2], PFOptions.simulationTime.startTimeVec[3], PFOptions.simulationTime.startTimeVec[4], PFOptions.simulationTime.startTimeVec[5]);
                // nts is used only in the end-of-run statistics. The number of steps actually
                // computed comes from the track data returned by ReadXYShipTimeData.
                PFOptions.simulationTime.nts = simulationTime.GetKeyword("number_of_time_steps", 1).GetParameter(1).ToInt();
                PFOptions.simulationTime.ts = simulationTime.GetKeyword("time_step_size", 1).GetParameter(1).ToDouble();

                len = totalLen - indentLevel1 - simulationTime.Name.Length;
                logFile.WriteLine("  Section: " + simulationTime.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("      start_time : " + PFOptions.simulationTime.startDateTime.ToShortDateString() + ", " + PFOptions.simulationTime.startDateTime.ToShortTimeString());
                logFile.WriteLine("      number_of_time_steps : " + PFOptions.simulationTime.nts);
                logFile.WriteLine("      time_step_size : " + PFOptions.simulationTime.ts);
                logFile.WriteLine("");
                logFile.WriteLine("");

                PFSSection vesselTrajectoryData = Target.GetSection("VESSEL_TRAJECTORY_DATA", 1);
                // type, projection, vessel_file and the two items indexes are not used here. The
                // whole record goes to ReadXYShipTimeData, which reads the track.
                PFOptions.vesselTrajectoryData.type = vesselTrajectoryData.GetKeyword("type", 1).GetParameter(1).ToInt();
                PFOptions.vesselTrajectoryData.proj = vesselTrajectoryData.GetKeyword("projection", 1).GetParameter(1).ToString();
                PFOptions.vesselTrajectoryData.vesselTrack = vesselTrajectoryData.GetKeyword("vessel_file", 1).GetParameter(1).ToFileNamePath();
                PFOptions.vesselTrajectoryData.items = new int[2];
                PFOptions.vesselTrajectoryData.items[0] = vesselTrajectoryData.GetKeyword("items", 1).GetParameter(1).ToInt();
                PFOptions.vesselTrajectoryData.items[1] = vesselTrajectoryData.GetKeyword("items", 1).GetParameter(2).ToInt();
                // smooth_track is optional, and when it is absent smooth is 0. max_dalpha, in
                // degrees, is required only when smooth is above zero. Heading smoothing later
                // runs only when smooth equals 1.
                if (vesselTrajectoryData.GetKeywordsCount("smooth_track") > 0)
                {
                    PFOptions.vesselTrajectoryData.smooth = vesselTrajectoryData.GetKeyword("smooth_track", 1).GetParameter(1).ToInt();
                }
                else
                {
                    PFOptions.vesselTrajectoryData.smooth = 0;
                }
                if (PFOptions.vesselTrajectoryData.smooth > 0)
                {
                    PFOptions.vesselTrajectoryData.maxAplha = vesselTrajectoryData.GetKeyword("max_dalpha", 1).GetParameter(1).ToDouble();
                }

                len = totalLen - indentLevel1 - vesselTrajectoryData.Name.Length;
                logFile.WriteLine("  Section: " + vesselTrajectoryData.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("      type : " + PFOptions.vesselTrajectoryData.type);
                logFile.WriteLine("      projection : " + PFOptions.vesselTrajectoryData.proj);
                logFile.WriteLine("      vessel_file : " + PFOptions.vesselTrajectoryData.vesselTrack);
                logFile.WriteLine("      items : " + PFOptions.vesselTrajectoryData.items[0] + "," + PFOptions.vesselTrajectoryData.items[1]);
                if (PFOptions.vesselTrajectoryData.smooth > 0)
                {
                    logFile.WriteLine("      smooth_track : " + PFOptions.vesselTrajectoryData.smooth);
                    logFile.WriteLine("      max_dalpha : " + PFOptions.vesselTrajectoryData.maxAplha);
                }
                logFile.WriteLine("");
                logFile.WriteLine("");

                PFSSection physicalData = Target.GetSection("PHYSICAL_DATA", 1);
                PFOptions.physicalData.grav = physicalData.GetKeyword("gravity_constant", 1).GetParameter(1).ToDouble();
                PFOptions.physicalData.ambPressure = physicalData.GetKeyword("ambient_pressure", 1).GetParameter(1).ToDouble();
                // A density_type of 1 reads a fixed rho. Any other value reads temperature and
                // salinity instead, and the density is derived from them at the start of the
                // computation.
                PFOptions.physicalData.densityType = physicalData.GetKeyword("density_type", 1).GetParameter(1).ToInt();
                if (PFOptions.physicalData.densityType == 1)
                {
                    PFOptions.physicalData.rho = physicalData.GetKeyword("rho", 1).GetParameter(1).ToDouble();
                }
                else
                {
                    PFOptions.physicalData.temp = physicalData.GetKeyword("temperature", 1).GetParameter(1).ToDouble();
                    PFOptions.physicalData.sal = physicalData.GetKeyword("salinity", 1).GetParameter(1).ToDouble();
                }

                len = totalLen - indentLevel1 - physicalData.Name.Length;
                logFile.WriteLine("  Section: " + physicalData.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("      gravity_constant : " + PFOptions.physicalData.grav);
                logFile.WriteLine("      ambient_pressure : " + PFOptions.physicalData.ambPressure);
                logFile.WriteLine("      density_type : " + PFOptions.physicalData.densityType);
                if (PFOptions.physicalData.densityType == 1)
                {
                    logFile.WriteLine("      rho : " + PFOptions.physicalData.rho);
                }
                else
                {
                    logFile.WriteLine("      temperature : " + PFOptions.physicalData.temp);
                    logFile.WriteLine("      salinity : " + PFOptions.physicalData.sal);
                }
                logFile.WriteLine("");
                logFile.WriteLine("");

                PFSSection computationalSettings = Target.GetSection("COMPUTATIONAL_SETTINGS", 1);
                // nCores comes from the machine, not from the PFS file. It caps how many track
                // steps are computed in each parallel batch.
                PFOptions.computationalSettings.nCores = Environment.ProcessorCount;
                PFOptions.computationalSettings.dxx = computationalSettings.GetKeyword("mesh_x_resolution", 1).GetParameter(1).ToDouble();
                PFOptions.computationalSettings.dyy = computationalSettings.GetKeyword("mesh_y_resolution", 1).GetParameter(1).ToDouble();
                PFOptions.computationalSettings.interpThreshhold = computationalSettings.GetKeyword("interpolation_threshold", 1).GetParameter(1).ToDouble();
                // Both include flags are compared with 1, so only the value 1 turns a feature on.
                // When a flag is off, its value keyword is not read and the record keeps whatever
                // it already held.
                PFOptions.computationalSettings.includeMaxPressureDiff = computationalSettings.GetKeyword("include_max_pressure_difference", 1).GetParameter(1).ToInt();
                if (PFOptions.computationalSettings.includeMaxPressureDiff == 1)
                {
                    PFOptions.computationalSettings.maxPressureDiff = computationalSettings.GetKeyword("max_pressure_difference", 1).GetParameter(1).ToDouble();
                }
                PFOptions.computationalSettings.includeSoftStart = computationalSettings.GetKeyword("include_soft_start_duration", 1).GetParameter(1).ToInt();
                if (PFOptions.computationalSettings.includeSoftStart == 1)
                {
                    // The soft start duration is read as whole seconds. It shifts the start time
                    // of every step output and sets the time step of the soft start file.
                    PFOptions.computationalSettings.ssTime = computationalSettings.GetKeyword("soft_start_duration", 1).GetParameter(1).ToInt();
                }

                len = totalLen - indentLevel1 - computationalSettings.Name.Length;
                logFile.WriteLine("  Section: " + computationalSettings.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("      mesh_x_resolution : " + PFOptions.computationalSettings.dxx);
                logFile.WriteLine("      mesh_y_resolution : " + PFOptions.computationalSettings.dyy);
                logFile.WriteLine("      interpolation_threshold : " + PFOptions.computationalSettings.interpThreshhold);
                logFile.WriteLine("      include_max_pressure_difference : " + PFOptions.computationalSettings.includeMaxPressureDiff);
                if (PFOptions.computationalSettings.includeMaxPressureDiff == 1)
                {
                    logFile.WriteLine("      max_pressure_difference : " + PFOptions.computationalSettings.maxPressureDiff);
                }
                logFile.WriteLine("      include_soft_start_duration : " + PFOptions.computationalSettings.includeSoftStart);
                if (PFOptions.computationalSettings.includeSoftStart == 1)
                {
                    logFile.WriteLine("      soft_start_duration : " + PFOptions.computationalSettings.ssTime);
                }
                logFile.WriteLine("");
                logFile.WriteLine("");

                // Every output file name below goes through ToResultFileNamePath. Optional outputs
                // read file_name only when their include flag is 1.
                PFSSection Output = Target.GetSection("OUTPUT", 1);

                PFSSection Section = Output.GetSection("MOVING_PRESSURE_FIELD", 1);
                PFOptions.output.pressureField = Section.GetKeyword("file_name", 1).GetParameter(1).ToResultFileNamePath();

                len = totalLen - indentLevel2 - Section.Name.Length;
                logFile.WriteLine("    Section: " + Section.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("        file_name : " + PFOptions.output.pressureField);
                logFile.WriteLine("");
                logFile.WriteLine("");

                Section = Output.GetSection("INITIAL_WATER_LEVEL", 1);
                PFOptions.output.initialWaterLevel = Section.GetKeyword("file_name", 1).GetParameter(1).ToResultFileNamePath();

                len = totalLen - indentLevel2 - Section.Name.Length;
                logFile.WriteLine("    Section: " + Section.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("        file_name : " + PFOptions.output.initialWaterLevel);
                logFile.WriteLine("");
                logFile.WriteLine("");

                Section = Output.GetSection("VESSEL_ORIENTATION", 1);
                PFOptions.output.includeVesselOrientation = Section.GetKeyword("include", 1).GetParameter(1).ToInt();
                if (PFOptions.output.includeVesselOrientation == 1)
                {
                    PFOptions.output.vesselOrientation = Section.GetKeyword("file_name", 1).GetParameter(1).ToResultFileNamePath();
                }

                len = totalLen - indentLevel2 - Section.Name.Length;
                logFile.WriteLine("    Section: " + Section.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("        include : " + PFOptions.output.includeVesselOrientation);
                if (PFOptions.output.includeVesselOrientation == 1)
                {
                    logFile.WriteLine("        file_name : " + PFOptions.output.vesselOrientation);
                }
                logFile.WriteLine("");
                logFile.WriteLine("");

                Section = Output.GetSection("VESSEL_LOG", 1);
                // includeLog is set to 1 rather than read, so the VESSEL_LOG section must always
                // supply file_name. The per-step vessel log dfs0 is always written.
                PFOptions.output.includeLog = 1;
                if (PFOptions.output.includeLog == 1)
                {
                    PFOptions.output.log = Section.GetKeyword("file_name", 1).GetParameter(1).ToResultFileNamePath();
                }

                len = totalLen - indentLevel2 - Section.Name.Length;
                logFile.WriteLine("    Section: " + Section.Name + " " + dashes.Substring(0, len));
                if (PFOptions.output.includeLog == 1)
                {
                    logFile.WriteLine("        file_name : " + PFOptions.output.log);
                }
                logFile.WriteLine("");
                logFile.WriteLine("");

                Section = Output.GetSection("LOCAL_VESSEL_WATER_LEVEL", 1);
                PFOptions.output.includeLocalWaterLevel = Section.GetKeyword("include", 1).GetParameter(1).ToInt();
                if (PFOptions.output.includeLocalWaterLevel == 1)
                {
                    PFOptions.output.localWaterLevel = Section.GetKeyword("file_name", 1).GetParameter(1).ToResultFileNamePath();
                }

                len = totalLen - indentLevel2 - Section.Name.Length;
                logFile.WriteLine("    Section: " + Section.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("        include : " + PFOptions.output.includeLocalWaterLevel);
                if (PFOptions.output.includeLocalWaterLevel == 1)
                {
                    logFile.WriteLine("        file_name : " + PFOptions.output.localWaterLevel);
                }
                logFile.WriteLine("");
                logFile.WriteLine("");

                Section = Output.GetSection("SOFT_START", 1);
                PFOptions.output.includeLocalSoftStart = Section.GetKeyword("include", 1).GetParameter(1).ToInt();
                if (PFOptions.output.includeLocalSoftStart == 1)
                {
                    PFOptions.output.softstart = Section.GetKeyword("file_name", 1).GetParameter(1).ToResultFileNamePath();
                }

                len = totalLen - indentLevel2 - Section.Name.Length;
                logFile.WriteLine("    Section: " + Section.Name + " " + dashes.Substring(0, len));
                logFile.WriteLine("        include : " + PFOptions.output.includeLocalSoftStart);
                if (PFOptions.output.includeLocalSoftStart == 1)
                {
                    logFile.WriteLine("        file_name : " + PFOptions.output.softstart);
                }
                logFile.WriteLine("");
                logFile.WriteLine("");

                logFile.WriteLine("======================= Computing Environment ========================");
                logFile.WriteLine("Computer name       : " + Environment.MachineName);
                logFile.WriteLine("Number of processors: " + PFOptions.computationalSettings.nCores);
                logFile.WriteLine("======================================================================");
                // Flushing makes the echoed settings visible in the log before the long
                // computation starts.
                logFile.Flush();

                return PFOptions;
            }
            catch (Exception e)
            {
                // error and errorStr are the only signals back to Main. The partly filled record
                // is returned as it stands.
                PFOptions.error = 1;
                PFOptions.errorStr = e.Message;
                return PFOptions;
            }
        }

        /// <summary>
        /// Runs the full pipeline and never returns normally, because every path ends in
        /// Environment.Exit. The order matters: submerged hull, stencil grid, volume tuning,
        /// initial water level, then per-step pressure. The track heading alphaShip must be final
        /// before any output uses it. Errors raised after the pressure and log files are open jump
        /// to foundError so those files are closed. The initial-water-level failure jumps straight
        /// to writeCompletion, because those files do not exist yet.
        /// </summary>
        static void calcVesselPressureField(PressureFieldOptions PFOptions)
        {
            logFile.WriteLine("");
            logFile.WriteLine("");
            logFile.WriteLine("======================== COMPUTATION STARTED =========================");

            // Step outputs start at the simulation start plus the soft start duration. The soft
            // start file covers the time from the simulation start up to that point.
            DateTime dataStartTime = PFOptions.simulationTime.startDateTime.AddSeconds(PFOptions.computationalSettings.ssTime);

            ToolBox toolbox = new ToolBox();

            Console.WriteLine("Calculating Vessel Data");

            GrdFile GRD = toolbox.ReadGridFile(PFOptions.vessel.gridFile);

            double rho;
            if (PFOptions.physicalData.densityType == 1)
            {
                rho = PFOptions.physicalData.rho;
            }
            else
            {
                double temp = PFOptions.physicalData.temp;//temperature in celsius
                double sal = PFOptions.physicalData.sal; //psu     
                double sal2 = Math.Sqrt(sal);
                // Density in kg/m^3 is computed as a polynomial in temperature, plus salinity
                // terms in sal, sqrt(sal) and sal squared. At a temperature of 0 and a salinity of
                // 0 it reduces to 999.842594.
                rho = 999.842594 + temp * (0.06793952 - temp * (0.00909529 - temp * (0.0001001685 - temp * (1.120083e-06 - temp * 6.536332e-09)))) + sal * (0.824493 - temp * (0.0040899 - temp * (0.00007643800 - temp * (0.0000008246700 - temp * 0.0000000053875))) - sal2 * (0.00572466 - temp * (0.0001022700 - temp * 0.0000016546)) + sal * 0.00048314); //kg/m^3

                logFile.WriteLine("Density from temperature and salinity model = "+rho);
            }

            // The hull grid stores four corner points per panel, so SS has nPanels * 4 rows. For
            // example, 500 panels give 2000 points.
            int nPoints = GRD.nPanels * 4;

            double[] vXt = new double[nPoints];
            double[] vYt = new double[nPoints];
            double[] vZt = new double[nPoints];
            for (int ip = 0; ip < nPoints; ip++)
            {
                vXt[ip] = GRD.SS[ip, 0];
                vYt[ip] = GRD.SS[ip, 1];
                vZt[ip] = GRD.SS[ip, 2];
            }

            int[] vesselSymmetry = new int[2];
            vesselSymmetry[0] = GRD.symX;
            vesselSymmetry[1] = GRD.symY;

            double displacement = 0.0;
            // These buffers are sized for twice the point count, to leave room for the submerged
            // and mirrored panels that Get_Submerged_Data may return. nSubmergedPoints and
            // nSubmergedPanels come back as the number of points and panels actually used.
            double[] vXts = new double[2 * nPoints];
            double[] vYts = new double[2 * nPoints];
            double[] vZts = new double[2 * nPoints];
            int[,] vvGts = new int[4, 2 * GRD.nPanels];
            int nSubmergedPoints = 0;
            int nSubmergedPanels = 0;

            // The native routine gets the hull points, draft, symmetry flags, scaling, density and
            // gravity. It fills the preallocated submerged buffers and returns the hull
            // displacement and the submerged point and panel counts through its ref arguments.
            // That displacement is the target volume for every later check.
            VesselDllAccess.Get_Submerged_Data(ref nPoints,
                                               vXt,
                                               vYt,
                                               vZt,
                                               ref PFOptions.vessel.draft,
                                               vesselSymmetry,
                                               PFOptions.vessel.scaling,
                                               ref rho,
                                               ref PFOptions.physicalData.grav,
                                               ref displacement,
                                               vXts,
                                               vYts,
                                               vZts,
                                               vvGts,
                                               ref nSubmergedPoints,
                                               ref nSubmergedPanels);

            // A second grid holding only the submerged hull. It shares the file header and g with
            // the original grid.
            GrdFile GRDs = new GrdFile();

            GRDs.fileHeader = GRD.fileHeader;
            GRDs.g = GRD.g;
            GRDs.nPanels = nSubmergedPanels;
            // SS is sized by nSubmergedPoints, but the loop below fills 4 * nSubmergedPanels rows,
            // so the two counts must agree.
            GRDs.SS = new double[nSubmergedPoints, 3];

            int pointIndex = 0;

            // The bounding box starts at plus and minus 1e10, so the first real coordinate
            // replaces both bounds.
            double xMax = -1e10, xMin = 1e10;
            double yMax = -1e10, yMin = 1e10;

            // The submerged points are laid out as four blocks, one per corner, each
            // nSubmergedPanels long. pointIndex walks them contiguously while the x/y bounding box
            // is collected.
            for (int j = 0; j < 4; j++)
            {
                for (int i = 0; i < nSubmergedPanels; i++)
                {
                    if (vXts[pointIndex] > xMax)
                    {
                        xMax = vXts[pointIndex];
                    }
                    if (vXts[pointIndex] < xMin)
                    {
                        xMin = vXts[pointIndex];
                    }
                    if (vYts[pointIndex] > yMax)
                    {
                        yMax = vYts[pointIndex];
                    }
                    if (vYts[pointIndex] < yMin)
                    {
                        yMin = vYts[pointIndex];
                    }
                    GRDs.SS[pointIndex, 0] = vXts[pointIndex];
                    GRDs.SS[pointIndex, 1] = vYts[pointIndex];
                    GRDs.SS[pointIndex, 2] = vZts[pointIndex];
                    pointIndex++;
                }
            }

            // xData is the x midpoint of the submerged hull, and subtracting it centres the hull
            // on x = 0. For example, xMin -10 and xMax 110 give xData 50, and the hull then spans
            // -60 to 60. y is not recentred.
            double xData = (xMax + xMin) / 2.0;
            if (xData != 0.0)
            {
                pointIndex = 0;
                for (int j = 0; j < 4; j++)
                {
                    for (int i = 0; i < nSubmergedPanels; i++)
                    {
                        GRDs.SS[pointIndex, 0] = GRDs.SS[pointIndex, 0] - xData;
                        pointIndex++;
                    }
                }
            }

            GRDs.symX = GRD.symX;
            GRDs.symY = GRD.symY;
            // Scaling was already handed to Get_Submerged_Data, and the new grid records a scaling
            // of 1.
            GRDs.vesselScaling = 1;

            // F, and vVar computed further down, are both derived from the centred submerged grid.
            // They are passed together to GridTriMesh with the interior stencil coordinates.
            int[,] F = toolbox.CalculateF(GRDs);

            int Cnt = GRDs.SS.GetLength(0);
            double[] xVessel = new double[Cnt];
            double[] yVessel = new double[Cnt];
            double[] yRel = new double[Cnt];
            double[] xRel = new double[Cnt];
            double[] absxRel = new double[Cnt];
            double[] absyRel = new double[Cnt];
            double[] vVessel = new double[Cnt];


            // Column 0 of SS is x, column 1 is y and column 2 is z.
            for (int i = 0; i < Cnt; i++)
            {
                xVessel[i] = GRDs.SS[i, 0];
                vVessel[i] = GRDs.SS[i, 2];
                yVessel[i] = GRDs.SS[i, 1];
            }

            // yRelBal keeps the configured draft so the log can show it next to the draft found by
            // tuning.
            double yRelBal = PFOptions.vessel.draft;
            double yRelMin = yVessel.Min();
            // yRel holds y offsets from the smallest y. Its range sets how far the stencil grid
            // extends in y.
            double xRelMin = vVessel.Min();
            for (int i = 0; i < Cnt; i++)
            {
                xRel[i] = vVessel[i] - xRelMin;
                absxRel[i] = Math.Abs(xRel[i]);
                yRel[i] = yVessel[i] - yRelMin;
                absyRel[i] = Math.Abs(yRel[i]);
            }

            Console.WriteLine("Calculating Mesh Data");

            // A failed mesh read stops the run before any output file is created. The error text
            // from MzReadMesh goes to the log.
            MeshFile meshFile = toolbox.MzReadMesh(PFOptions.domain.mesh);
            if (meshFile.error == 1)
            {
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine(meshFile.errorStr);
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("Abnormal run completion");
                logFile.Close();
                Environment.Exit(0);
            }

            // Element centres, the element count tnLen0 and the per-element areas cellAreaA are
            // all indexed by tn row. The later element loops rely on this shared indexing.
            ElementCoordinates elmtCenterCoords = toolbox.MzCalcElmtCenterCoords(meshFile.tn, meshFile.Xn, meshFile.Yn, meshFile.Zn);

            int tnLen0 = meshFile.tn.GetLength(0);

            double[] cellAreaA = toolbox.MzCalcElmtArea(meshFile.tn, meshFile.Xn, meshFile.Yn);

            Console.WriteLine("Calculating Track Data");

            // The mesh's projection string is passed in with the trajectory settings. The result
            // gives one xy row (x, y) per step, plus a matching shipTime value.
            XYShipTime xyTimeData = toolbox.ReadXYShipTimeData(PFOptions.simulationTime, PFOptions.vesselTrajectoryData, meshFile.WKTString);

            if (xyTimeData.error > 0)
            {
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("Error Reading Track File");
                logFile.WriteLine(xyTimeData.errorStr);
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("Abnormal run completion");
                logFile.Close();
                Environment.Exit(0);
            }

            double[,] xy = xyTimeData.xy;
            double[] shipTime = xyTimeData.shipTime;

            // The step count is the number of track rows returned, not number_of_time_steps from
            // the PFS file.
            int timesteps = xy.GetLength(0);

            ///Calculating ship orientation
            double[] alphaShip = new double[timesteps];
            for (int i = 0; i < timesteps - 1; i++)
            {
                // The heading at each step is the direction to the next position: atan2(dy, dx) in
                // radians, measured counter-clockwise from +x. A move from (0,0) to (0,5) gives
                // pi/2. The last step copies the one before it, so the track needs at least two
                // points.
                alphaShip[i] = Math.Atan2(xy[i + 1, 1] - xy[i, 1], xy[i + 1, 0] - xy[i, 0]);
            }
            alphaShip[timesteps - 1] = alphaShip[timesteps - 2];
            // The heading series is smoothed iteratively. Each pass finds the first step whose
            // second difference exceeds max_dalpha, sets it so that the second difference is
            // max_dalpha with the same sign, and restarts the scan, until no step exceeds the limit.
            if (PFOptions.vesselTrajectoryData.smooth == 1)
            {
                bool done = false;
                // maxPlus adds a 0.01 percent margin so that rounding does not flag again a step
                // just set to exactly maxAlpha. With max_dalpha 5, maxAlpha is 0.0873 rad.
                // Headings 0, 0.3, 0.3 give der2 = -0.3, and the middle value becomes (0.3 + 0 +
                // 0.0873) / 2 = 0.1936. Its new second difference is then -0.0873.
                double maxAlpha = PFOptions.vesselTrajectoryData.maxAplha / 180.0 * Math.PI;
                double maxPlus = maxAlpha + (0.0001 * maxAlpha);
                do
                {
                    done = true;
                    for (int i = 1; i < timesteps - 1; i++)
                    {
                        double der2 = alphaShip[i + 1] - 2.0 * alphaShip[i] + alphaShip[i - 1];
                        if (Math.Abs(der2) > maxPlus)
                        {
                            alphaShip[i] = (alphaShip[i + 1] + alphaShip[i - 1] - Math.Sign(der2) * maxAlpha) / 2.0;
                            done = false;
                            break;
                        }
                    }
                }
                while (!done);
            }

            // The first track interval sets the time step of every time axis written below. The
            // files are therefore laid out on an equidistant time axis.
            double shipTimeStep = shipTime[1] - shipTime[0];
            if (PFOptions.output.includeVesselOrientation == 1)
            {
                Console.WriteLine("Writing Vessel Orientation");
                string vesselOrientation = PFOptions.output.vesselOrientation;
                DfsFactory factory = new DfsFactory();
                // Orientation output is a single-item dfs0 time series with no projection,
                // starting at dataStartTime.
                DfsBuilder orientationBuilder = DfsBuilder.Create("Ship Orientation", "dfs0 Ship Orientation Timeseries", 5);
                orientationBuilder.SetDataType(1);
                orientationBuilder.SetGeographicalProjection(factory.CreateProjectionUndefined());
                orientationBuilder.SetTemporalAxis(factory.CreateTemporalEqCalendarAxis(eumUnit.eumUsec, dataStartTime, 0, shipTimeStep));
                orientationBuilder.SetItemStatisticsType(StatType.LargeStat);

                DfsDynamicItemBuilder timeseries = orientationBuilder.CreateDynamicItemBuilder();
                timeseries.Set("Vessel Orientation", eumQuantity.Create(eumItem.eumIFloating, eumUnit.eumUdegree), DfsSimpleType.Float);
                timeseries.SetValueType(DataValueType.Instantaneous);
                timeseries.SetAxis(factory.CreateAxisEqD0());
                timeseries.SetReferenceCoordinates(1, 2, 3);
                orientationBuilder.AddDynamicItem(timeseries.GetDynamicItemInfo());

                // Create an empty dfs0 file
                orientationBuilder.CreateFile(vesselOrientation);
                IDfsFile file = orientationBuilder.GetFile();
                for (int i = 0; i < timesteps - 1; i++)
                {
                    // Each value is the heading change to the next step in degrees, not the
                    // heading itself, so timesteps - 1 values are written. Headings of 0.10 and
                    // 0.12 rad give 1.146.
                    file.WriteItemTimeStep(1, i, shipTime[i], new float[] { (float)(((alphaShip[i + 1] - alphaShip[i]) * 180.0) / Math.PI) });
                }

                file.Close();
            }

            Console.WriteLine("Generating Vessel Mesh");

            // shipX spans the hull's x range padded by 10 cells on each side, with ceil(range /
            // dxx + 1) points. For a hull from -60 to 60 with dxx 2: (120 + 40) / 2 + 1 = 81
            // points from -80 to 80. shipY runs from -dyy to the y range plus 30 cells.
            // Convert.ToInt16 throws if a count exceeds 32767.
            double[] shipX = toolbox.Linspace(-PFOptions.computationalSettings.dxx * 10 + xVessel.Min(), xVessel.Max() + PFOptions.computationalSettings.dxx * 10, Convert.ToInt16(Math.Ceiling((xVessel.Max() - xVessel.Min() + PFOptions.computationalSettings.dxx * 20) / PFOptions.computationalSettings.dxx + 1)));
            double[] shipY = toolbox.Linspace(-PFOptions.computationalSettings.dyy, yRel.Max() - yRel.Min() + PFOptions.computationalSettings.dyy * 30, Convert.ToInt16(Math.Ceiling((yRel.Max() - yRel.Min() + PFOptions.computationalSettings.dyy * 31) / PFOptions.computationalSettings.dyy + 1)));
            // The grid is computed twice with the same inputs, once to take X and once to take Y.
            double[,] SHIPX = toolbox.MeshGridCalc2D(shipX, shipY).X;
            double[,] SHIPY = toolbox.MeshGridCalc2D(shipX, shipY).Y;

            int shipXLnth = SHIPX.GetLength(0);
            int shipYLnth = SHIPX.GetLength(1);

            // Only the interior of the grid is passed to GridTriMesh, without the outer row and
            // column on each side. The border comes back as zeros when shipVar0 is built.
            double[,] shipVar1 = new double[shipXLnth - 2, shipYLnth - 2];
            double[,] shipVar2 = new double[shipXLnth - 2, shipYLnth - 2];
            for (int i = 0; i < shipXLnth - 2; i++)
            {
                for (int j = 0; j < shipYLnth - 2; j++)
                {
                    shipVar1[i, j] = SHIPX[i + 1, j + 1];
                    shipVar2[i, j] = SHIPY[i + 1, j + 1];
                }
            }

            double[,] vVar = toolbox.CalculateV(GRDs);

            double[,] shipVar = toolbox.GridTriMesh(F, vVar, shipVar1, shipVar2);

            int shipVarX = shipVar.GetLength(0);
            int shipVarY = shipVar.GetLength(1);

            // shipVar0 adds the dropped border back as zeros and flips the sign of every sampled
            // value. NaN samples become 0 first. Every later test on the stencil uses value < 0 to
            // mean a cell covered by the vessel.
            double[,] shipVar0 = new double[shipVarX + 2, shipVarY + 2];
            for (int i = 1; i < shipVarX + 1; i++)
            {
                for (int j = 1; j < shipVarY + 1; j++)
                {
                    if (double.IsNaN(shipVar[i - 1, j - 1]))
                    {
                        shipVar[i - 1, j - 1] = 0;
                    }
                    shipVar0[i, j] = -shipVar[i - 1, j - 1];
                }
            }

            int lengthA = shipVarX + 2;
            int lengthB = shipVarY + 2;
            // shipCount[j] counts the negative cells in column j, and shipSum counts the columns
            // that have at least one.
            int[] shipCount = new int[lengthB];
            for (int j = 0; j < lengthB; j++)
            {
                for (int i = 0; i < lengthA; i++)
                {
                    if (shipVar0[i, j] < 0)
                    {
                        shipCount[j]++;
                    }
                }
            }

            int shipSum = 0;
            for (int i = 0; i < lengthB; i++)
            {
                if (shipCount[i] > 0)
                {
                    shipSum++;
                }
            }

            double[,] shipVarP = new double[shipSum, 2];
            double[,] shipVarM = new double[shipSum, 2];
            int lenI = 0;
            int lenJ = 0;
            // For each column with negative cells, countArray collects their row indices in order.
            // The last one, the largest row index, marks the outline point of that column.
            // shipVarP stores it with y negated and shipVarM with y unchanged, giving the mirrored
            // and the original side of the outline.
            for (int j = 0; j < lengthB; j++)
            {
                if (shipCount[j] > 0)
                {
                    int[] countArray = new int[shipCount[j]];
                    for (int i = 0; i < lengthA; i++)
                    {
                        if (shipVar0[i, j] < 0)
                        {
                            countArray[lenI] = i;
                            lenI++;
                        }
                    }
                    shipVarP[lenJ, 0] = SHIPX[countArray[lenI - 1], j];
                    shipVarP[lenJ, 1] = -SHIPY[countArray[lenI - 1], j];
                    shipVarM[lenJ, 0] = SHIPX[countArray[lenI - 1], j];
                    shipVarM[lenJ, 1] = SHIPY[countArray[lenI - 1], j];

                    lenJ++;
                    lenI = 0;
                }
            }

            int shipVarPX = shipVarP.GetLength(0);
            int shipVarMX = shipVarM.GetLength(0);

            // The closed outline holds the P points, then the M points in reverse order, then the
            // first P point again, so it has P + M + 1 rows. shipSLine scales every point away
            // from the origin by 1 + interpolation_threshold, and shipSLine1 scales it towards the
            // origin by 1 - threshold. With a threshold of 0.1, (50, 8) becomes (55, 8.8) and (45,
            // 7.2).
            double[,] shipSLine = new double[shipVarPX + shipVarMX + 1, 2];
            double[,] shipSLine1 = new double[shipVarPX + shipVarMX + 1, 2];

            int rem1 = 1;
            for (int i = 0; i < shipVarPX + shipVarMX + 1; i++)
            {
                if (i < shipVarPX)
                {
                    shipSLine[i, 0] = shipVarP[i, 0] * (1 + PFOptions.computationalSettings.interpThreshhold);
                    shipSLine[i, 1] = shipVarP[i, 1] * (1 + PFOptions.computationalSettings.interpThreshhold);
                    shipSLine1[i, 0] = shipVarP[i, 0] * (1 - PFOptions.computationalSettings.interpThreshhold);
                    shipSLine1[i, 1] = shipVarP[i, 1] * (1 - PFOptions.computationalSettings.interpThreshhold);
                }
                else if (i >= shipVarPX && i < shipVarPX + shipVarMX)
                {
                    shipSLine[i, 0] = shipVarM[shipVarMX - rem1, 0] * (1 + PFOptions.computationalSettings.interpThreshhold);
                    shipSLine[i, 1] = shipVarM[shipVarMX - rem1, 1] * (1 + PFOptions.computationalSettings.interpThreshhold);
                    shipSLine1[i, 0] = shipVarM[shipVarMX - rem1, 0] * (1 - PFOptions.computationalSettings.interpThreshhold);
                    shipSLine1[i, 1] = shipVarM[shipVarMX - rem1, 1] * (1 - PFOptions.computationalSettings.interpThreshhold);
                    rem1++;
                }
                else
                {
                    shipSLine[i, 0] = shipVarP[0, 0] * (1 + PFOptions.computationalSettings.interpThreshhold);
                    shipSLine[i, 1] = shipVarP[0, 1] * (1 + PFOptions.computationalSettings.interpThreshhold);

                    shipSLine1[i, 0] = shipVarP[0, 0] * (1 - PFOptions.computationalSettings.interpThreshhold);
                    shipSLine1[i, 1] = shipVarP[0, 1] * (1 - PFOptions.computationalSettings.interpThreshhold);

                }
            }
            rem1 = 1;
            int shipSLine1X = shipSLine1.GetLength(0);
            // sLinePx and sLinePy form one ring: the inner outline forwards, then the outer
            // outline backwards. This band around the hull edge later selects the mesh nodes near
            // the outline.
            double[] sLinePx = new double[shipSLine1X * 2];
            double[] sLinePy = new double[shipSLine1X * 2];
            for (int i = 0; i < shipSLine1X * 2; i++)
            {

                if (i < shipSLine1X)
                {
                    sLinePx[i] = shipSLine1[i, 0];
                    sLinePy[i] = shipSLine1[i, 1];
                }
                else
                {
                    sLinePx[i] = shipSLine[shipSLine1X - rem1, 0];
                    sLinePy[i] = shipSLine[shipSLine1X - rem1, 1];
                    rem1++;
                }
            }
            rem1 = 1;
            int lengthSHIPY = shipY.Length;
            // s11 mirrors shipY about zero. It takes the negated shipY entries from the last down
            // to index 1, then shipY from index 2 on, so 0 appears once and the -dyy entry is left
            // out. With dyy 1, shipY -1, 0, 1, 2, 3 gives -3, -2, -1, 0, 1, 2, 3, which is 2n - 3
            // = 7 values.
            double[] s11 = new double[lengthSHIPY * 2 - 3];
            for (int i = 0; i < lengthSHIPY * 2 - 3; i++)
            {
                if (i < lengthSHIPY - 1)
                {
                    s11[i] = -shipY[lengthSHIPY - rem1];
                    rem1++;
                }
                else
                {
                    s11[i] = shipY[2 + (i - (lengthSHIPY - 1))];
                }
            }

            MeshGrid2D shipGrid = toolbox.MeshGridCalc2D(shipX, s11);
            double[,] Ship_X = shipGrid.X;
            double[,] Ship_Y = shipGrid.Y;

            double[,] shipV2 = shipVar0;
            // shipV is shipVar0 with its first index reversed. shipV2 refers to the same array as
            // shipVar0, not a copy.
            double[,] shipV = new double[shipVarX + 2, shipVarY + 2];
            for (int i = 0; i < shipVarX + 2; i++)
            {
                for (int j = 0; j < shipVarY + 2; j++)
                {
                    shipV[i, j] = shipVar0[shipVarX + 2 - (i + 1), j];
                }
            }

            int shipFullX = Ship_X.GetLength(0);
            int shipFullY = Ship_X.GetLength(1);
            double[,] shipFull = new double[shipFullX, shipFullY];

            float[] shipDepth = new float[shipFullX * shipFullY];
            int sdCount = 0;

            // For i below shipVarX, row i of shipFull is row shipVarX + 1 - i of shipVar0, running
            // from shipVarX + 1 down to 2. Above that, row i takes row i - shipVarX + 2, starting
            // again at 2. The last row of shipFull and the matching tail of shipDepth stay zero.
            // shipDepth is the same data flattened row by row for the dfs2 file.
            for (int i = 0; i < shipFullX - 1; i++)
            {
                for (int j = 0; j < shipFullY; j++)
                {
                    if (i < shipVarX)
                    {
                        shipFull[i, j] = shipV[i, j];
                        shipDepth[sdCount] = (float)shipV[i, j];
                        sdCount++;
                    }
                    else
                    {
                        shipFull[i, j] = shipV2[i - shipVarX + 2, j];
                        shipDepth[sdCount] = (float)shipV2[i - shipVarX + 2, j];
                        sdCount++;
                    }
                }
            }

            if (PFOptions.output.includeLocalWaterLevel == 1)
            {
                Console.WriteLine("Writing Local Initial Water Level File");
                string vesselInitialFile = PFOptions.output.localWaterLevel;
                // The dfs2 axis spacing is the padded span divided by the point count. In the
                // example above it is 160 / 81 = 1.975.
                double dx = (xVessel.Max() + PFOptions.computationalSettings.dxx * 10 - (-PFOptions.computationalSettings.dxx * 10 + xVessel.Min())) / Convert.ToInt16(Math.Ceiling((xVessel.Max() - xVessel.Min() + PFOptions.computationalSettings.dxx * 20) / PFOptions.computationalSettings.dxx + 1));
                double dy = (yRel.Max() - yRel.Min() + PFOptions.computationalSettings.dyy * 30 - (-PFOptions.computationalSettings.dyy)) / Convert.ToInt16(Math.Ceiling((yRel.Max() - yRel.Min() + PFOptions.computationalSettings.dyy * 31) / PFOptions.computationalSettings.dyy + 1));
                DfsFactory dfsFactory = new DfsFactory();
                Dfs2Builder builderList = Dfs2Builder.Create("", @"C:\Program Files\DHI\2010\bin\nmodel.exe", 0);
                builderList.SetDataType(1);
                builderList.SetGeographicalProjection(dfsFactory.CreateProjection(meshFile.WKTString));
                builderList.SetTemporalAxis(dfsFactory.CreateTemporalEqCalendarAxis(eumUnit.eumUsec, PFOptions.simulationTime.startDateTime, 0, shipTimeStep));
                // The dfs2 origin is at -10 * dxx in x and -dyy in y. It has shipX.Length by
                // s11.Length cells, and its single step is written at time 0.
                builderList.SetSpatialAxis(dfsFactory.CreateAxisEqD2(eumUnit.eumUmeter, shipX.Length, -PFOptions.computationalSettings.dxx * 10, dx, s11.Length, -PFOptions.computationalSettings.dyy, dy));
                builderList.DeleteValueFloat = -1e-30f;
                builderList.AddDynamicItem("Water Level", eumQuantity.Create(eumItem.eumIWaterLevel, eumUnit.eumUmeter), DfsSimpleType.Float, DataValueType.Instantaneous);
                builderList.CreateFile(vesselInitialFile);
                Dfs2File dfs2File = builderList.GetFile();
                dfs2File.WriteItemTimeStep(1, 0, 0, shipDepth);
                dfs2File.Close();
            }

            Console.WriteLine("Calculating Mesh Displacement");
            // sumF integrates the stencil: each cell adds its value times dxx * dyy. Negative
            // cells therefore make sumF minus the stencil volume; 1000 cells at -2 with 2 by 1
            // cells give -4000.
            double sumF = 0;
            for (int i = 0; i < shipFullX; i++)
            {
                for (int j = 0; j < shipFullY; j++)
                {
                    sumF = sumF + shipFull[i, j] * PFOptions.computationalSettings.dxx * PFOptions.computationalSettings.dyy;
                }
            }
            logFile.WriteLine("");
            logFile.WriteLine("");
            logFile.WriteLine("----------------------------------------------");
            logFile.WriteLine("Moving Vessel is Represented as a Moving pressure field");
            logFile.WriteLine("Ship Displacement: " + displacement + "m^3");
            logFile.WriteLine("Interpolated Ship Displacement Stencil: " + -sumF + "m^3");
            // mAbsRat is the relative mismatch (displacement + sumF) / displacement. With a
            // displacement of 4200 and sumF of -4000 it is 0.0476, and perDiff = (1 - 0.0476) *
            // 100 = 95.2, the stencil volume as a percentage of the displacement.
            double mAbsRat = (displacement + sumF) / displacement;
            double perDiff = (1 - mAbsRat) * 100;
            double maxDiff = 1e-4;
            bool iterated = false;
            double paraChange = 1e-2;
            int maxIt = 1000;
            double[] shipFullMin = new double[maxIt];
            int iCount = -1;
            bool converged = true;
            // Tuning runs only when the mismatch exceeds 1e-4. A positive ratio means the stencil
            // is too small, so the negative cells are deepened. A negative ratio means it is too
            // large, so they are made shallower.
            if (Math.Abs(mAbsRat) > maxDiff)
            {
                if (mAbsRat > 0)
                {
                    logFile.WriteLine("Interpolated ship displacement spencil is " + perDiff + "% of Total Ship Displacement. Increaseing Mesh Displacement by increasing draft");
                    iterated = true;
                }
                else
                {
                    logFile.WriteLine("Interpolated ship displacement spencil is " + perDiff + "% of Total Ship Displacement. Decreaseing Mesh Displacement by decreasing draft");
                    iterated = true;
                }
                paraChange = 1e-2;
                mAbsRat = (displacement + sumF) / displacement;
                // Each pass shifts every negative cell by paraChange, then recomputes sumF and the
                // deepest cell. paraChange starts at 0.01: with 1000 cells of 2 m^2, one pass
                // changes the volume by 20. A cell raised to 0 or above is no longer shifted.
                // After maxIt passes, converged is set to false and the last stencil is kept.
                while (Math.Abs(mAbsRat) > maxDiff)
                {
                    if (iCount + 1 >= maxIt)
                    {
                        converged = false;
                        break;
                    }

                    iCount++;
                    // The minimum is reset to 0 on each pass, so it records that pass's deepest
                    // cell. The deepest cell of the last pass is logged as the new draft.
                    shipFullMin[iCount] = 0.0;
                    sumF = 0;
                    for (int i = 0; i < shipFullX; i++)
                    {
                        for (int j = 0; j < shipFullY; j++)
                        {
                            if (shipFull[i, j] < 0 && mAbsRat > maxDiff)
                            {
                                shipFull[i, j] = shipFull[i, j] - paraChange;
                            }
                            else if (shipFull[i, j] < 0 && mAbsRat < -maxDiff)
                            {
                                shipFull[i, j] = shipFull[i, j] + paraChange;
                            }
                            if (shipFull[i, j] < shipFullMin[iCount])
                            {
                                shipFullMin[iCount] = shipFull[i, j];
                            }
                            sumF = sumF + shipFull[i, j] * PFOptions.computationalSettings.dxx * PFOptions.computationalSettings.dyy;
                        }
                    }

                    // The step is halved whenever the ratio moves from above maxDiff to below it,
                    // or from below maxDiff to above it. This narrows in on the target instead of
                    // stepping back and forth across it.
                    if (((mAbsRat > maxDiff) && ((displacement + sumF) / displacement) < maxDiff) || ((mAbsRat < maxDiff) && ((displacement + sumF) / displacement) > maxDiff))
                    {
                        paraChange = paraChange / 2;
                    }

                    mAbsRat = (displacement + sumF) / displacement;
                }

                perDiff = (1 - mAbsRat) * 100;



            }
            if (iterated)
            {
                if (converged)
                {
                    logFile.WriteLine("Displacement Converged");
                }
                else
                {
                    logFile.WriteLine("Displacement Did Not Converge");
                    logFile.WriteLine("Interpolated ship displacement spencil is " + perDiff + "% of Total Ship Displacement");
                }
                // The old draft is the negated configured draft. The new draft is the negated
                // deepest stencil cell of the last tuning pass.
                logFile.WriteLine("Old Draft: " + (-yRelBal));
                logFile.WriteLine("New Draft: " + (-shipFullMin[iCount]));
                logFile.WriteLine("Interpolated Ship Displacement Stencil: " + -sumF + "m^3");
            }
            logFile.WriteLine("----------------------------------------------");




            Console.WriteLine("Writing Global Initial Water Level File");

            int tnNodeNumber = meshFile.Xn.Length;
            int tnNodeRowNumber = meshFile.tn.GetLength(1);

            //Convert Nodes, Elmts, and Coordinates to dfs format.
            int[] nodeIDn = new int[tnNodeNumber];
            float[] Zn = new float[tnNodeNumber];
            // An element row whose fourth node is 0 is a triangle and gets three nodes; any other
            // row is a quad with four. The builders take this jagged array, and the node IDs are
            // numbered from 1.
            int[][] tn = new int[tnLen0][];
            for (int i = 0; i < tnLen0; i++)
            { if (meshFile.tn[i, 3] == 0) { tn[i] = new int[3]; } else { tn[i] = new int[4]; } }

            for (int i = 0; i < tnNodeNumber; i++)
            {
                nodeIDn[i] = i + 1;
                Zn[i] = (float)meshFile.Zn[i];
            }

            for (int i = 0; i < tnLen0; i++)
            {
                for (int j = 0; j < tn[i].Length; j++)
                {
                    tn[i][j] = meshFile.tn[i, j];
                }
            }
            string outputMeshFile = PFOptions.output.initialWaterLevel;
            // The initial water level dfsu uses the mesh nodes, elements and projection, and
            // starts at dataStartTime.
            DfsuBuilder oDfsuBuilder = DfsuBuilder.Create(DfsuFileType.Dfsu2D);
            DfsFactory oDfsFactory = new DfsFactory();
            oDfsuBuilder.SetNodes(meshFile.Xn, meshFile.Yn, Zn, nodeIDn);
            oDfsuBuilder.SetElements(tn);
            oDfsuBuilder.SetProjection(oDfsFactory.CreateProjection(meshFile.WKTString));
            oDfsuBuilder.SetTimeInfo(dataStartTime, shipTimeStep);
            oDfsuBuilder.AddDynamicItem("Water Level", eumQuantity.Create(eumItem.eumIWaterLevel, eumUnit.eumUmeter));
            DfsuFile meshDataFile = oDfsuBuilder.CreateFile(outputMeshFile);

            // With these start indexes set to 1, the rectangle xc, yc lies 2 coordinate units
            // inside the stencil's extent on every side.
            int xStartIndex = 1;
            int yStartIndex = 1;

            string outputFile = PFOptions.output.pressureField;

            double[] xc = new double[4];
            double[] yc = new double[4];
            int shipVecLen = shipFullX * shipFullY;
            double[] shipVecX = new double[shipVecLen];
            double[] shipVecY = new double[shipVecLen];
            double[] shipVec = new double[shipVecLen];
            int shipycount = 0;
            // The stencil is flattened with the second index in the outer loop. shipVecX, shipVecY
            // and shipVec share this order, and the later ind2 lookups depend on it.
            for (int ygridi = 0; ygridi < shipFullY; ygridi++)
            {
                for (int xgridi = 0; xgridi < shipFullX; xgridi++)
                {
                    shipVecX[shipycount] = Ship_X[xgridi, ygridi];
                    shipVecY[shipycount] = Ship_Y[xgridi, ygridi];
                    shipVec[shipycount] = shipFull[xgridi, ygridi];
                    shipycount++;
                }
            }

            // The corners run (xmax, ymax), (xmin, ymax), (xmin, ymin), (xmax, ymin), forming a
            // closed rectangle. xc and yc are also passed to CalcPressureData for every step.
            xc[0] = shipVecX.Max() - 2 * xStartIndex;
            xc[1] = shipVecX.Min() + 2 * xStartIndex;
            xc[2] = xc[1];
            xc[3] = xc[0];
            yc[0] = shipVecY.Max() - 2 * yStartIndex;
            yc[1] = yc[0];
            yc[2] = shipVecY.Min() + 2 * yStartIndex;
            yc[3] = yc[2];

            //transform poly line back to full X-Y cordinates
            double[] xTrans = new double[shipVecLen];
            double[] yTrans = new double[shipVecLen];
            for (int i = 0; i < shipVecLen; i++)
            {
                // Each stencil point is rotated by the first heading and moved to the first track
                // position. With a heading of pi/2, the local point (10, 0) lands 10 units in +y
                // from xy[0].
                xTrans[i] = Math.Cos(alphaShip[0]) * shipVecX[i] - Math.Sin(alphaShip[0]) * shipVecY[i] + xy[0, 0];
                yTrans[i] = Math.Sin(alphaShip[0]) * shipVecX[i] + Math.Cos(alphaShip[0]) * shipVecY[i] + xy[0, 1];
            }

            double[] xRotate = new double[4];
            double[] yRotate = new double[4];
            for (int i = 0; i < xc.Length; i++)
            {
                xRotate[i] = Math.Cos(alphaShip[0]) * xc[i] - Math.Sin(alphaShip[0]) * yc[i] + xy[0, 0];
                yRotate[i] = Math.Sin(alphaShip[0]) * xc[i] + Math.Cos(alphaShip[0]) * yc[i] + xy[0, 1];
            }

            int elmntCntrLen = elmtCenterCoords.X.Length;

            // ind lists the element centres that InPolygon3_V2 places inside the rotated
            // rectangle. Elements outside it keep 0 in shipV2s.
            int[] ind = toolbox.Find(toolbox.InPolygon3_V2(elmtCenterCoords.X, elmtCenterCoords.Y, xRotate, yRotate));

            int ishpLen = ind.Length;
            double[] shipV2s = new double[elmntCntrLen];

            double[] X1s = new double[ishpLen];
            double[] Y1s = new double[ishpLen];
            for (int i = 0; i < ind.Length; i++)
            {
                // The inverse rotation, by -alphaShip[0] after subtracting the first position,
                // brings each selected centre back into the stencil frame before interpolation.
                X1s[i] = Math.Cos(-alphaShip[0]) * (elmtCenterCoords.X[ind[i]] - xy[0, 0]) - Math.Sin(-alphaShip[0]) * (elmtCenterCoords.Y[ind[i]] - xy[0, 1]);
                Y1s[i] = Math.Sin(-alphaShip[0]) * (elmtCenterCoords.X[ind[i]] - xy[0, 0]) + Math.Cos(-alphaShip[0]) * (elmtCenterCoords.Y[ind[i]] - xy[0, 1]);
            }

            double[] intP1 = toolbox.BiLinearInterp(Ship_X, Ship_Y, shipFull, X1s, Y1s);

            for (int i = 0; i < ishpLen; i++)
            {
                shipV2s[ind[i]] = intP1[i];
            }

            int sLinePxLen = sLinePx.Length;
            double[] xGlobal = new double[sLinePxLen];
            double[] yGlobal = new double[sLinePxLen];
            for (int i = 0; i < sLinePxLen; i++)
            {
                // The band ring is transformed to global coordinates the same way as the stencil
                // points.
                xGlobal[i] = Math.Cos(alphaShip[0]) * sLinePx[i] - Math.Sin(alphaShip[0]) * sLinePy[i] + xy[0, 0];
                yGlobal[i] = Math.Sin(alphaShip[0]) * sLinePx[i] + Math.Cos(alphaShip[0]) * sLinePy[i] + xy[0, 1];
            }

            int[] indpClc = toolbox.Find(toolbox.InPolygon3_V2(meshFile.Xn, meshFile.Yn, xGlobal, yGlobal));

            int indpClcLen = indpClc.Length;

            List<int> vGclc = new List<int>();
            // Tests each band node against every element's four corners. tn holds 1-based node
            // numbers, so 1 is added to the 0-based node index. The inner scan breaks whenever the
            // list's total length reaches a multiple of four; duplicates are removed below.
            for (int i = 0; i < indpClcLen; i++)
            {
                for (int j = 0; j < tnLen0; j++)
                {
                    if (indpClc[i] + 1 == meshFile.tn[j, 0] || indpClc[i] + 1 == meshFile.tn[j, 1] || indpClc[i] + 1 == meshFile.tn[j, 2] || indpClc[i] + 1 == meshFile.tn[j, 3])
                    {
                        vGclc.Add(j);
                        if (vGclc.Count % 4 == 0)
                        {
                            break;
                        }
                    }
                }
            }

            int[] vGclcArr = vGclc.Distinct().ToArray();
            Array.Sort(vGclcArr);

            double[] X = new double[4];
            double[] Y = new double[4];

            int vGclcLen = vGclcArr.Length;
            string errMsg = "";
            string runTime = "";
            // In each element that touches the band, the interpolated value is replaced by an
            // area-weighted one. area1 is the convex-hull area of the negative stencil points
            // inside the element, and area2 is the element area. If area1 is under 80 percent of
            // area2, the element gets mean(value) * area1 / area2. A mean of -1.5 with areas 30
            // and 50 gives -0.9. Elements with no such points get 0.
            for (int k = 0; k < vGclcLen; k++)
            {
                int elementIndex = vGclcArr[k];
                try
                {
                    // A triangle row holds 0 as its fourth node, so index -1 throws. That
                    // exception is what signals a triangle in the band.
                    for (int i = 0; i < 4; i++)
                    {
                        X[i] = meshFile.Xn[meshFile.tn[elementIndex, i] - 1];
                        Y[i] = meshFile.Yn[meshFile.tn[elementIndex, i] - 1];
                    }
                }
                catch (System.IndexOutOfRangeException)
                {
                    errMsg = "Vessel starts inside triangular mesh region. Vessel positions are only supported in quadrilateral mesh regions";
                    meshDataFile.Close();
                    // Jumps past foundError, because the pressure and log files it closes are not
                    // created yet.
                    goto writeCompletion;
                }
                int[] ind2 = toolbox.Find(toolbox.InPolygon3_V2(xTrans, yTrans, X, Y));
                int ind2Len = ind2.Length;
                double[] shipV2F = new double[ind2Len];
                List<int> ind3 = new List<int>();
                for (int i = 0; i < ind2Len; i++)
                {
                    shipV2F[i] = shipVec[ind2[i]];
                    if (shipV2F[i] < 0)
                    {
                        ind3.Add(i);
                    }
                }

                int ind3Len = ind3.Count;

                double[] shipV2Fs = new double[ind3Len];
                for (int i = 0; i < ind3Len; i++)
                {
                    shipV2Fs[i] = shipVec[ind2[ind3[i]]];
                }
                double area1;
                try
                {
                    // The elements are assigned field by field without being created, which only
                    // works because PointD is a value type.
                    PointD[] pSPoints = new PointD[ind3Len];
                    for (int i = 0; i < ind3Len; i++)
                    {
                        pSPoints[i].X = xTrans[ind2[ind3[i]]];
                        pSPoints[i].Y = yTrans[ind2[ind3[i]]];
                    }

                    ToolBox.ConvHull convHullData = toolbox.ConvexHull(pSPoints);

                    PointD[] polygonVert = new PointD[convHullData.nvert];
                    for (int i = 0; i < convHullData.nvert; i++)
                    {
                        // The hull vertex indexes point into pSPoints and are mapped back through
                        // ind3 and ind2 to the same global stencil points.
                        polygonVert[i].X = xTrans[ind2[ind3[convHullData.vertex[i]]]];
                        polygonVert[i].Y = yTrans[ind2[ind3[convHullData.vertex[i]]]];
                    }

                    area1 = Math.Abs(toolbox.PolygonArea(polygonVert));
                }
                catch
                {
                    area1 = ind3Len * PFOptions.computationalSettings.dxx * PFOptions.computationalSettings.dyy;
                }

                double area2 = cellAreaA[elementIndex];
                // This zero check comes before Average, which would throw on an empty array.
                if (ind3Len == 0)
                {
                    shipV2s[elementIndex] = 0;
                }
                else if (area1 < area2 * .8)
                {
                    shipV2s[elementIndex] = ((shipV2Fs.Average() * area1) / area2);
                }
            }

            float[] shipV2sf = new float[elmntCntrLen];

            for (int i = 0; i < elmntCntrLen; i++)
            {
                shipV2sf[i] = (float)shipV2s[i];
            }

            meshDataFile.WriteItemTimeStepNext(0, shipV2sf);
            meshDataFile.Close();

            Console.WriteLine("Generating Pressure Field");

            // The pressure dfsu has two wind items and one pressure item in hPa. vDataFSS2 is
            // never filled, so both wind items are written as zeros.
            DfsuBuilder builder = DfsuBuilder.Create(DfsuFileType.Dfsu2D);
            builder.SetNodes(meshFile.Xn, meshFile.Yn, Zn, nodeIDn);
            builder.SetElements(tn);
            builder.SetProjection(oDfsFactory.CreateProjection(meshFile.WKTString));
            builder.SetTimeInfo(dataStartTime, shipTimeStep);
            builder.AddDynamicItem("Wind X", eumQuantity.Create(eumItem.eumIWindSpeed, eumUnit.eumUmeterPerSec));
            builder.AddDynamicItem("Wind Y", eumQuantity.Create(eumItem.eumIWindSpeed, eumUnit.eumUmeterPerSec));
            builder.AddDynamicItem("Pressure", eumQuantity.Create(eumItem.eumISurfacePressure, eumUnit.eumUhectoPascal));
            DfsuFile meshFileNew = builder.CreateFile(outputFile);

            string vLog = PFOptions.output.log;
            DfsFactory factory2 = new DfsFactory();
            // The vessel log dfs0 records the hull displacement in its title. Its five items, in
            // the order they are added, are x, y, direction, displacement and speed.
            DfsBuilder builderAbsolute = DfsBuilder.Create("Ship Log. Actual Displacement = "+displacement, "dfs0 Ship Log", 5);
            builderAbsolute.SetDataType(1);
            builderAbsolute.SetGeographicalProjection(factory2.CreateProjectionUndefined());
            builderAbsolute.SetTemporalAxis(factory2.CreateTemporalEqCalendarAxis(eumUnit.eumUsec, dataStartTime, 0, shipTimeStep));
            builderAbsolute.SetItemStatisticsType(StatType.LargeStat);


            DfsDynamicItemBuilder timeseriesLon = builderAbsolute.CreateDynamicItemBuilder();
            // The Longitude and Latitude items take the raw track x and y, in the mesh's
            // coordinates.
            timeseriesLon.Set("Longitude", eumQuantity.Create(eumItem.eumIGeographicalCoordinate, eumUnit.eumUmeter), DfsSimpleType.Float);
            timeseriesLon.SetValueType(DataValueType.Instantaneous);
            timeseriesLon.SetAxis(factory2.CreateAxisEqD0());
            timeseriesLon.SetReferenceCoordinates(1, 2, 3);
            builderAbsolute.AddDynamicItem(timeseriesLon.GetDynamicItemInfo());

            DfsDynamicItemBuilder timeseriesLat = builderAbsolute.CreateDynamicItemBuilder();
            timeseriesLat.Set("Latitude", eumQuantity.Create(eumItem.eumIGeographicalCoordinate, eumUnit.eumUmeter), DfsSimpleType.Float);
            timeseriesLat.SetValueType(DataValueType.Instantaneous);
            timeseriesLat.SetAxis(factory2.CreateAxisEqD0());
            timeseriesLat.SetReferenceCoordinates(1, 2, 3);
            builderAbsolute.AddDynamicItem(timeseriesLat.GetDynamicItemInfo());

            DfsDynamicItemBuilder timeseriesAlpha = builderAbsolute.CreateDynamicItemBuilder();
            timeseriesAlpha.Set("Vessel Direction", eumQuantity.Create(eumItem.eumIFloating, eumUnit.eumUdegree), DfsSimpleType.Float);
            timeseriesAlpha.SetValueType(DataValueType.Instantaneous);
            timeseriesAlpha.SetAxis(factory2.CreateAxisEqD0());
            timeseriesAlpha.SetReferenceCoordinates(1, 2, 3);
            builderAbsolute.AddDynamicItem(timeseriesAlpha.GetDynamicItemInfo());

            DfsDynamicItemBuilder timeseriesDraft = builderAbsolute.CreateDynamicItemBuilder();
            timeseriesDraft.Set("Displacement", eumQuantity.Create(eumItem.eumIPollutionConc, eumUnit.eumUm3), DfsSimpleType.Float);
            timeseriesDraft.SetValueType(DataValueType.Instantaneous);
            timeseriesDraft.SetAxis(factory2.CreateAxisEqD0());
            timeseriesDraft.SetReferenceCoordinates(1, 2, 3);
            builderAbsolute.AddDynamicItem(timeseriesDraft.GetDynamicItemInfo());

            DfsDynamicItemBuilder timeseriesVelocity = builderAbsolute.CreateDynamicItemBuilder();
            timeseriesVelocity.Set("Velocity", eumQuantity.Create(eumItem.eumIFlowVelocity, eumUnit.eumUmeterPerSec), DfsSimpleType.Float);
            timeseriesVelocity.SetValueType(DataValueType.Instantaneous);
            timeseriesVelocity.SetAxis(factory2.CreateAxisEqD0());
            timeseriesVelocity.SetReferenceCoordinates(1, 2, 3);
            builderAbsolute.AddDynamicItem(timeseriesVelocity.GetDynamicItemInfo());

            builderAbsolute.CreateFile(vLog);
            IDfsFile fileAbsolute = builderAbsolute.GetFile();

            float[] vDataFSS = new float[elmntCntrLen];
            float[] vDataFSS2 = new float[elmntCntrLen];
            float[] vDataFSS3 = new float[elmntCntrLen];
            int vDataFSSLen = vDataFSS.Length;
            double reportTime = 0;
            int xcLen = xc.Length;
            // A batch has at most as many steps as there are cores, and never more than the number
            // of track steps. i2 is the size of the current batch, and outData is reused by every
            // batch.
            int outCount = PFOptions.computationalSettings.nCores;
            if (outCount > timesteps)
            {
                outCount = timesteps;
            }
            int i2 = outCount;
            PressureData[] outData = new PressureData[outCount];

            Stopwatch stopWatch = new Stopwatch();
            Stopwatch stopWatch2 = new Stopwatch();
            TimeSpan ts;
            double elapsedTime = 0.0;


            // Runs only when soft start is both enabled and requested as output. Step 0 is
            // computed on its own and written twice, at time 0 and at ssTime, on an axis with a
            // step of ssTime seconds from the simulation start. This holds the field of the first
            // step constant up to dataStartTime.
            if (PFOptions.output.includeLocalSoftStart == 1 && PFOptions.computationalSettings.includeSoftStart == 1)
            {
                Console.WriteLine("Writing Soft Start File");


                DfsuBuilder builderSS = DfsuBuilder.Create(DfsuFileType.Dfsu2D);
                builderSS.SetNodes(meshFile.Xn, meshFile.Yn, Zn, nodeIDn);
                builderSS.SetElements(tn);
                builderSS.SetProjection(oDfsFactory.CreateProjection(meshFile.WKTString));
                builderSS.SetTimeInfo(PFOptions.simulationTime.startDateTime, PFOptions.computationalSettings.ssTime);
                string outputFileSS = PFOptions.output.softstart;
                builderSS.AddDynamicItem("Wind X", eumQuantity.Create(eumItem.eumIWindSpeed, eumUnit.eumUmeterPerSec));
                builderSS.AddDynamicItem("Wind Y", eumQuantity.Create(eumItem.eumIWindSpeed, eumUnit.eumUmeterPerSec));
                builderSS.AddDynamicItem("Pressure", eumQuantity.Create(eumItem.eumISurfacePressure, eumUnit.eumUhectoPascal));
                DfsuFile meshFileNewSS = builderSS.CreateFile(outputFileSS);

                outData[0] = toolbox.CalcPressureData(0, timesteps, alphaShip, shipVecX, shipVecY, shipVecLen, Ship_X, Ship_Y, shipFull, shipVec, xc, yc, xcLen, xy, elmtCenterCoords, elmntCntrLen, meshFile, tnLen0, sLinePx, sLinePy, sLinePxLen, rho, PFOptions, cellAreaA);
                double newDisplacement = outData[0].displacement2;
                vDataFSS = outData[0].dData;

                // A dData whose length differs from the element count is the signal used for the
                // triangular-region message.
                if (vDataFSS.Length == elmntCntrLen)
                {
                    // A ratio above 0.15 means the interpolated volume is under 85 percent of the
                    // displacement. A displacement of 4200 with newDisplacement -3000 gives 0.286,
                    // which stops the run.
                    if ((displacement + newDisplacement) / displacement > .15)
                    {
                        errMsg = "Interpolation Error at timestep " + (0) + ". Interpolated displacement = " + (-newDisplacement) + ". Vessel may have left the domain.";
                        meshFileNewSS.Close();
                        goto foundError;
                    }

                    meshFileNewSS.WriteItemTimeStep(1, 0, 0, vDataFSS2);
                    meshFileNewSS.WriteItemTimeStep(2, 0, 0, vDataFSS2);
                    meshFileNewSS.WriteItemTimeStep(3, 0, 0, vDataFSS);

                    meshFileNewSS.WriteItemTimeStep(1, 1, PFOptions.computationalSettings.ssTime, vDataFSS2);
                    meshFileNewSS.WriteItemTimeStep(2, 1, PFOptions.computationalSettings.ssTime, vDataFSS2);
                    meshFileNewSS.WriteItemTimeStep(3, 1, PFOptions.computationalSettings.ssTime, vDataFSS);
                }
                else
                {
                    errMsg = "Vessel entered a triangular mesh region at timestep " + 0 + ". Vessel positions are only supported in quadrilateral mesh regions.";
                    meshFileNewSS.Close();
                    goto foundError;
                }
                meshFileNewSS.Close();
            }

            logFile.Flush();


            stopWatch.Start();
            if (PFOptions.computationalSettings.includeMaxPressureDiff == 1)
            {
                bool checkDiff = false;
                // Steps t to t + i2 - 1 are computed in parallel into outData[0..i2-1]. They are
                // then checked and written in step order on this thread, because the clipping
                // compares each step with the one before it.
                for (int t = 0; t < timesteps; t += outCount)
                {

                    stopWatch2.Start();

                    ParallelOptions options = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = outCount
                    };

                    // Each task writes only its own outData slot. Parallel.For returns only after
                    // every task has finished, before the loop moves t on.
                    Action<int> prllRun = (j) =>
                    {
                        outData[j] = toolbox.CalcPressureData(t + j, timesteps, alphaShip, shipVecX, shipVecY, shipVecLen, Ship_X, Ship_Y, shipFull, shipVec, xc, yc, xcLen, xy, elmtCenterCoords, elmntCntrLen, meshFile, tnLen0, sLinePx, sLinePy, sLinePxLen, rho, PFOptions, cellAreaA);
                    };

                    Parallel.For(0, i2, options, prllRun);

                    for (int i = 0; i < i2; i++)
                    {
                        checkDiff = false;

                        double newDisplacement = outData[i].displacement2;
                        vDataFSS = outData[i].dData;

                        if (vDataFSS.Length == elmntCntrLen)
                        {

                            if ((t + i) > 0)
                            {
                                for (int j = 0; j < elmntCntrLen; j++)
                                {
                                    // The limit turns a water-level difference into hPa:
                                    // maxPressureDiff * rho * g / 100. For example, 0.05 * 1025 *
                                    // 9.81 / 100 = 5.03 hPa. vDataFSS3 holds the previous step's
                                    // field.
                                    if (vDataFSS[j] - vDataFSS3[j] > PFOptions.computationalSettings.maxPressureDiff * rho * PFOptions.physicalData.grav / 100)
                                    {
                                        checkDiff = true;
                                        vDataFSS[j] = (float)(vDataFSS3[j] + PFOptions.computationalSettings.maxPressureDiff * rho * PFOptions.physicalData.grav / 100);
                                    }
                                    else if (vDataFSS[j] - vDataFSS3[j] < -(PFOptions.computationalSettings.maxPressureDiff * rho * PFOptions.physicalData.grav / 100))
                                    {
                                        checkDiff = true;
                                        vDataFSS[j] = (float)(vDataFSS3[j] - PFOptions.computationalSettings.maxPressureDiff * rho * PFOptions.physicalData.grav / 100);

                                    }
                                }
                            }
                            // vDataFSS and vDataFSS3 now refer to this step's dData array, which
                            // has just been clipped in place. The next step is therefore compared
                            // with the clipped field, and ReCalcDisp sees the clipped values.
                            vDataFSS3 = outData[i].dData;
                            if (checkDiff)
                            {
                                newDisplacement = toolbox.ReCalcDisp(outData[i], PFOptions, rho);
                            }

                            if ((displacement + newDisplacement) / displacement > .15)
                            {
                                errMsg = "Interpolation Error at timestep " + (t+i) + ". Interpolated displacement = " + (-newDisplacement) + ". Vessel may have left the domain.";
                                goto foundError;
                            }

                            // Each step is written at its track index with its own shipTime value.
                            reportTime = shipTime[t+i];

                            meshFileNew.WriteItemTimeStep(1, t + i, reportTime, vDataFSS2);
                            meshFileNew.WriteItemTimeStep(2, t + i, reportTime, vDataFSS2);
                            meshFileNew.WriteItemTimeStep(3, t + i, reportTime, vDataFSS);

                            if (PFOptions.output.includeLog == 1)
                            {
                                double timeStep;
                                double tVelocity;
                                if (t + i > 0)
                                {
                                    timeStep = reportTime - shipTime[t + i - 1];
                                    // Speed is the distance moved since the previous step divided
                                    // by the time between them: 30 units in 10 s gives 3. Step 0
                                    // gets 0.
                                    tVelocity = Math.Sqrt((xy[t + i, 0] - xy[t + i - 1, 0]) * (xy[t + i, 0] - xy[t + i - 1, 0]) + (xy[t + i, 1] - xy[t + i - 1, 1]) * (xy[t + i, 1] - xy[t + i - 1, 1])) / timeStep;
                                }
                                else
                                {
                                    tVelocity = 0;
                                }
                                fileAbsolute.WriteItemTimeStep(1, t + i, reportTime, new float[] { (float)xy[t + i, 0] });
                                fileAbsolute.WriteItemTimeStep(2, t + i, reportTime, new float[] { (float)xy[t + i, 1] });
                                // 90 - alpha in degrees turns counter-clockwise-from-+x into
                                // clockwise-from-+y. A heading of 0 becomes 90 and pi/2 becomes 0;
                                // negative results, such as -90 for pi, go to FixAngle360.
                                fileAbsolute.WriteItemTimeStep(3, t + i, reportTime, new float[] { (float)(toolbox.FixAngle360(90.0 - (alphaShip[t + i] * 180.0) / Math.PI)) });
                                fileAbsolute.WriteItemTimeStep(4, t + i, reportTime, new float[] { (float)(-newDisplacement) });
                                fileAbsolute.WriteItemTimeStep(5, t + i, reportTime, new float[] { (float)tVelocity });
                            }

                        }
                        else
                        {
                            errMsg = "Vessel entered a triangular mesh region at timestep " + (t + i) + ". Vessel positions are only supported in quadrilateral mesh regions.";
                            goto foundError;
                        }
                    }//END of OUT COUNT
                    // Shrinks the next batch to the steps that remain. With 10 steps and 4 cores:
                    // t = 0 runs 4 steps, and t = 4 runs 4 and sets i2 = 10 - 8 = 2, so t = 8 runs
                    // steps 8 and 9.
                    if (t + outCount + outCount >= timesteps)
                    {
                        i2 = timesteps - (t + outCount);
                    }

                    meshFileNew.Flush();
                    fileAbsolute.Flush();
                    ts = stopWatch2.Elapsed;
                    elapsedTime = ts.TotalSeconds;
                    // stopWatch2 is started on every batch but never reset, so it measures the
                    // time since the first batch. 40 s after 8 of 100 steps projects 500 s in
                    // total, leaving 460 s.
                    double totalTime = (elapsedTime / (t + outCount)) * timesteps;
                    double timeLeft = totalTime - elapsedTime;
                    TimeSpan ts2 = TimeSpan.FromSeconds(timeLeft);
                    string timeRemaining = ts2.Hours.ToString() + "Hrs " + ts2.Minutes.ToString() + "Mins " + ts2.Seconds.ToString() + "Sec";
                    Console.WriteLine("Time Remaining: " + timeRemaining);
                }
            }
            else
            {
                // Same batching as above, but without pressure-difference clipping and without
                // recomputing the displacement.
                for (int t = 0; t < timesteps; t += outCount)
                {

                    stopWatch2.Start();

                    ParallelOptions options = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = outCount
                    };

                    Action<int> prllRun = (j) =>
                    {
                        outData[j] = toolbox.CalcPressureData(t + j, timesteps, alphaShip, shipVecX, shipVecY, shipVecLen, Ship_X, Ship_Y, shipFull, shipVec, xc, yc, xcLen, xy, elmtCenterCoords, elmntCntrLen, meshFile, tnLen0, sLinePx, sLinePy, sLinePxLen, rho, PFOptions, cellAreaA);
                    };

                    Parallel.For(0, i2, options, prllRun);

                    for (int i = 0; i < i2; i++)
                    {
                        double newDisplacement = outData[i].displacement2;
                        vDataFSS = outData[i].dData;

                        if (vDataFSS.Length == elmntCntrLen)
                        {

                            if ((displacement + newDisplacement) / displacement > .15)
                            {
                                errMsg = "Interpolation Error at timestep " + (t + i) + ". Interpolated displacement = " + (-newDisplacement) + ". Vessel may have left the domain.";
                                goto foundError;
                            }

                            reportTime = shipTime[t + i];

                            meshFileNew.WriteItemTimeStep(1, t + i, reportTime, vDataFSS2);
                            meshFileNew.WriteItemTimeStep(2, t + i, reportTime, vDataFSS2);
                            meshFileNew.WriteItemTimeStep(3, t + i, reportTime, vDataFSS);

                            if (PFOptions.output.includeLog == 1)
                            {
                                double timeStep;
                                double tVelocity;
                                if (t + i > 0)
                                {
                                    timeStep = reportTime - shipTime[t + i - 1];
                                    tVelocity = Math.Sqrt((xy[t + i, 0] - xy[t + i - 1, 0]) * (xy[t + i, 0] - xy[t + i - 1, 0]) + (xy[t + i, 1] - xy[t + i - 1, 1]) * (xy[t + i, 1] - xy[t + i - 1, 1])) / timeStep;
                                }
                                else
                                {
                                    tVelocity = 0;
                                }
                                fileAbsolute.WriteItemTimeStep(1, t + i, reportTime, new float[] { (float)xy[t + i, 0] });
                                fileAbsolute.WriteItemTimeStep(2, t + i, reportTime, new float[] { (float)xy[t + i, 1] });
                                fileAbsolute.WriteItemTimeStep(3, t + i, reportTime, new float[] { (float)(toolbox.FixAngle360(90.0 - (alphaShip[t + i] * 180.0) / Math.PI)) });
                                fileAbsolute.WriteItemTimeStep(4, t + i, reportTime, new float[] { (float)(-newDisplacement) });
                                fileAbsolute.WriteItemTimeStep(5, t + i, reportTime, new float[] { (float)tVelocity });
                            }

                        }
                        else
                        {
                            errMsg = "Vessel entered a triangular mesh region at timestep " + (t + i) + ". Vessel positions are only supported in quadrilateral mesh regions.";
                            goto foundError;
                        }
                    }//END of OUT COUNT
                    if (t + outCount + outCount >= timesteps)
                    {
                        i2 = timesteps - (t + outCount);
                    }

                    meshFileNew.Flush();
                    fileAbsolute.Flush();
                    ts = stopWatch2.Elapsed;
                    elapsedTime = ts.TotalSeconds;
                    double totalTime = (elapsedTime / (t + outCount)) * timesteps;
                    double timeLeft = totalTime - elapsedTime;
                    if (timeLeft < 0)
                    {
                        timeLeft = 0;
                    }
                    TimeSpan ts2 = TimeSpan.FromSeconds(timeLeft);
                    string timeRemaining = ts2.Hours.ToString() + "Hrs " + ts2.Minutes.ToString() + "Mins " + ts2.Seconds.ToString() + "Sec";
                    Console.WriteLine("Time Remaining: " + timeRemaining);
                }
            }

        // Reached after the last batch and by every goto foundError. stopWatch started only just
        // before the step loop, so the run time excludes the setup work.
        foundError:
            stopWatch.Stop();
            meshFileNew.Close();
            fileAbsolute.Close();

            TimeSpan ts1 = stopWatch.Elapsed;

            // Format and display the TimeSpan value.
            int compTime = (int)ts1.TotalSeconds;
            runTime = "Run Time = " + compTime.ToString() + " Seconds";

            // The statistics use number_of_time_steps from the PFS file, which can differ from the
            // number of track steps actually computed.
            if (errMsg.Equals(""))
            {
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("========================= COMPUTATION ENDED ==========================");
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("--------------- Run Statistics ------------------------------");
                logFile.WriteLine(" Total number timesteps. : " + PFOptions.simulationTime.nts);
                logFile.WriteLine(" Elapsed time :            " + (compTime) + "[s]");
                logFile.WriteLine(" Sec/Timesteps :           " + ((double)compTime / PFOptions.simulationTime.nts));
                logFile.WriteLine("-------------------------------------------------------------");
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("============================ Performance =============================");
                logFile.WriteLine("Number of threads: " + PFOptions.computationalSettings.nCores);
                logFile.WriteLine("======================================================================");
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("Normal run completion");
            }

        // Reached by every path, including the initial-water-level failure. That failure jumps
        // here directly, so runTime is still empty and only the error text is printed.
        writeCompletion:
            String completionMsg = errMsg + runTime;

            Console.WriteLine(completionMsg);

            if (!errMsg.Equals(""))
            {
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine(errMsg);
                logFile.WriteLine("");
                logFile.WriteLine("");
                logFile.WriteLine("Abnormal run completion");
            }

            logFile.Close();
            Environment.Exit(0);
        }
    }
}
