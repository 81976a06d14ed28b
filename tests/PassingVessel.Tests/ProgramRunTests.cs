/*
 * End-to-end xUnit tests that run the program on the example inputs and check its log and outputs
 * against figures worked by hand for a box hull. ExampleFixture runs the unchanged example once
 * and shares it through IClassFixture. A test that changes an input builds its own ExampleRun,
 * rewrites setup.pfs, domain.mesh or track.dfs0, and runs again. Failing setups are judged by
 * their message in the log and by the log ending in the abnormal completion line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PassingVessel.Tests
{
    /// <summary>The example of example/ run once, as the README starts it.</summary>
    public sealed class ExampleFixture
    {
        /// <summary>
        /// Every test of the class shares this run, so tests only read from it; a test that edits
        /// inputs makes its own ExampleRun.
        /// </summary>
        public readonly ExampleRun Run = new ExampleRun();
        public readonly string Log;

        public ExampleFixture()
        {
            Log = Run.Run();
        }
    }

    public class ProgramRunTests : IClassFixture<ExampleFixture>
    {
        private const double Rho = 1025, Grav = 9.81, Ambient = 1013.25;
        private readonly ExampleFixture example;

        public ProgramRunTests(ExampleFixture example)
        {
            this.example = example;
        }

        private static double LoggedNumber(string log, string label)
        {
            // The label is escaped so that its colon matches literally, and the captured run of
            // digits, dots, E, + and - is parsed invariantly; for example, "Ship Displacement:
            // 28800" gives 28800.
            Match match = Regex.Match(log, Regex.Escape(label) + @"\s*(-?[0-9.E+-]+)");
            Assert.True(match.Success, label + " is not in the log");
            return double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void ExampleWritesHydrostaticPressureUnderTheHullAndAShipLogAlongTheTrack()
        {
            Assert.Contains("Normal run completion", example.Log);
            foreach (string output in new[] { "pressure.dfsu", "initial_water_level.dfsu", "orientation.dfs0", "ship_log.dfs0", "local_water_level.dfs2", "soft_start.dfsu" })
            {
                Assert.True(File.Exists(example.Run.PathOf(output)), output);
            }

            // The box hull (120 m x 40 m) starts centred on (500150, 6200150), heading east, over 12 x 4
            // elements of 10 m.
            var toolbox = new ToolBox();
            MeshFile mesh = toolbox.MzReadMesh(example.Run.PathOf("domain.mesh"));
            ElementCoordinates centres = toolbox.MzCalcElmtCenterCoords(mesh.tn, mesh.Xn, mesh.Yn, mesh.Zn);
            double[] pressure = example.Run.Read("pressure.dfsu", 3)[0];
            // Pressures are in hPa: Rho * Grav * draft in Pa is divided by 100. For a draft of 6
            // m, 1025 * 9.81 * 6 = 60331.5 Pa, or 603.315 hPa, plus 1013.25 gives 1616.565 hPa.
            double hydrostatic = Ambient + Rho * Grav * LoggedNumber(example.Log, "New Draft:") / 100;
            int under = 0;
            for (int e = 0; e < pressure.Length; e++)
            {
                double dx = Math.Abs(centres.X[e] - 500150), dy = Math.Abs(centres.Y[e] - 6200150);
                // The limits are half of 120 m and 40 m. Centres closer than that lie under the
                // hull, a band out to 90 m and 50 m is left unchecked, and everything beyond it
                // must stay at ambient pressure.
                if (dx < 60 && dy < 20)
                {
                    Assert.Equal(hydrostatic, pressure[e], 2);
                    under++;
                }
                else if (dx > 90 || dy > 50)
                {
                    Assert.Equal(Ambient, pressure[e], 3);
                }
            }
            Assert.Equal(12 * 4, under);

            // Track records every 30 s; the run has 19 steps of 10 s from the track's start.
            double[] trackX = { 500150, 500195, 500240, 500285, 500324, 500363, 500402, 500441 };
            double[] trackY = { 6200150, 6200150, 6200150, 6200150, 6200172.5, 6200195, 6200217.5, 6200240 };
            double[][] logX = example.Run.Read("ship_log.dfs0", 1), logY = example.Run.Read("ship_log.dfs0", 2);
            double[][] heading = example.Run.Read("ship_log.dfs0", 3);
            for (int step = 0; step < 19; step++)
            {
                // Each 30 s record spans three 10 s steps. Step 5 gives record 1 at fraction 2/3,
                // so x = 500195 + 2/3 * 45 = 500225. Step 18 falls exactly on record 6, so record
                // + 1 stays within the eight points.
                int record = step / 3;
                double fraction = (step % 3) / 3.0;
                Assert.Equal(trackX[record] + fraction * (trackX[record + 1] - trackX[record]), logX[step][0], 1);
                Assert.Equal(trackY[record] + fraction * (trackY[record + 1] - trackY[record]), logY[step][0], 1);
            }
            // The smoothed heading (compass degrees) turns from east to the last leg's 60 degrees.
            Assert.Equal(90, heading[0][0], 2);
            // The last leg moves 39 m east and 22.5 m north per record, and atan2(39, 22.5)
            // measured from north is 60 degrees.
            Assert.Equal(60, heading[18][0], 1);
        }

        [Fact]
        public void ShipDisplacementOfTheBoxHullIsLengthTimesBeamTimesDraft()
        {
            Assert.Equal(120 * 40 * 6, LoggedNumber(example.Log, "Ship Displacement:"), 6);
        }

        [Fact]
        public void DensityFromTemperatureAndSalinityIsLoggedAndTheRunCompletes()
        {
            var run = new ExampleRun();
            // Edit throws if setup.pfs lacks the old text, so the test cannot pass on an unchanged
            // setup.
            run.Edit("setup.pfs", "density_type = 1", "density_type = 2");
            string log = run.Run();
            Assert.InRange(LoggedNumber(log, "Density from temperature and salinity model ="), 1026.9, 1027.0);
            Assert.Contains("Normal run completion", log);
        }

        [Fact]
        public void RunWithoutMaxPressureDifferenceWritesEveryStep()
        {
            var run = new ExampleRun();
            run.Edit("setup.pfs", "include_max_pressure_difference = 1", "include_max_pressure_difference = 0");
            string log = run.Run();
            Assert.Contains("Normal run completion", log);
            // Step 18 falls exactly on track record 6, y = 6200217.5, and its pressure field holds
            // all 1800 element values.
            Assert.Equal(6200217.5, run.Read("ship_log.dfs0", 2)[18][0], 1);
            Assert.Equal(30 * 60, run.Read("pressure.dfsu", 3)[18].Length);
        }

        [Fact]
        public void ElementsListedInReverseOrderGetTheSamePressures()
        {
            var run = new ExampleRun();
            string[] lines = File.ReadAllLines(run.PathOf("domain.mesh"));
            // The node count is the third field of the first line. The node lines follow, and one
            // more line heads the elements, so the element lines start at index nodes + 2.
            int nodes = int.Parse(lines[0].Split(' ')[2]);
            // Each element keeps its nodes but is renumbered 1, 2, ... by replacing the text
            // before its first space.
            var elements = lines.Skip(nodes + 2).Reverse().Select((l, i) => (i + 1) + l.Substring(l.IndexOf(' ')));
            File.WriteAllLines(run.PathOf("domain.mesh"), lines.Take(nodes + 2).Concat(elements));
            Assert.Contains("Normal run completion", run.Run());
            double[][] expected = example.Run.Read("pressure.dfsu", 3), reversed = run.Read("pressure.dfsu", 3);
            for (int step = 0; step < 19; step++)
            {
                // Element e of the reversed mesh is element count - 1 - e of the fixture's, so the
                // values at each step must match in reverse order.
                Assert.Equal(expected[step], reversed[step].Reverse());
            }
        }

        private static void AssertAbnormalEnd(string log, string message)
        {
            Assert.Contains(message, log);
            Assert.EndsWith("Abnormal run completion", log.Trim());
        }

        /// <summary>
        /// Removing "draft = 6" leaves the keyword missing. 40 steps of 10 s reach 390 s, past the
        /// 210 s that the eight track records of the first test span.
        /// </summary>
        [Theory]
        [InlineData("draft = 6", "", "Error Reading PFS file: Keyword 'draft'")]
        [InlineData("number_of_time_steps = 19", "number_of_time_steps = 40", "simulation end date")]
        public void SetupThatCannotRunEndsWithItsMessage(string oldText, string newText, string message)
        {
            var run = new ExampleRun();
            run.Edit("setup.pfs", oldText, newText);
            AssertAbnormalEnd(run.Run(), message);
        }

        [Fact]
        public void VesselStartingOverTriangularElementsStopsTheRun()
        {
            var run = new ExampleRun();
            // Every quadrilateral "id a b c d" becomes the triangles (a b c) and (a c d).
            string[] lines = File.ReadAllLines(run.PathOf("domain.mesh"));
            int nodes = int.Parse(lines[0].Split(' ')[2]);
            var triangles = lines.Skip(nodes + 2).Select(l => l.Split(' ')).SelectMany((q, i) => new[]
            {
                (2 * i + 1) + " " + q[1] + " " + q[2] + " " + q[3] + " 0",
                (2 * i + 2) + " " + q[1] + " " + q[3] + " " + q[4] + " 0"
            }).ToList();
            // The old element header at index nodes + 1 is replaced by one with the doubled count,
            // and each triangle's fourth node column is written as 0 so that the line keeps five
            // fields.
            File.WriteAllLines(run.PathOf("domain.mesh"), lines.Take(nodes + 1)
                .Concat(new[] { triangles.Count + " 4 25" }).Concat(triangles));
            AssertAbnormalEnd(run.Run(), "Vessel starts inside triangular mesh region");
        }

        [Fact]
        public void VesselLeavingTheMeshStopsTheRun()
        {
            var run = new ExampleRun();
            // The eight x values step 90 m, from 500150 to 500780, with y held fixed; these legs
            // are twice the example's first legs of 45 m.
            double[] x = Enumerable.Range(0, 8).Select(i => 500150 + 90.0 * i).ToArray();
            TrackFile.Write(run.PathOf("track.dfs0"), new DateTime(2024, 1, 1), 30, x, x.Select(v => 6200150.0).ToArray());
            AssertAbnormalEnd(run.Run(), "Vessel may have left the domain");
        }
    }
}
