/*
 * Tests ReadXYShipTimeData, which turns a timed x/y track file into positions at the simulation
 * times. The checks cover linear interpolation between records, errors when the simulation runs
 * outside the track's time span, and reprojection of longitude/latitude into the mesh projection.
 * A last test checks that MzReadMesh refuses a geographic mesh and that a full run reports it.
 * Each track is written with TrackFile at 30 s per record from TrackStart.
 */
using System;
using System.IO;
using Xunit;

namespace PassingVessel.Tests
{
    public class TrackDataTests
    {
        private const string Utm32 = "PROJCS[\"WGS_1984_UTM_Zone_32N\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0],PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",9.0],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]";
        private const string Wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
        private static readonly DateTime TrackStart = new DateTime(2024, 1, 1);

        /// <summary>
        /// The simulation has steps values at intervals of step from start; the items {1, 2} pick
        /// the track's X and Y items.
        /// </summary>
        private static XYShipTime Read(double[] x, double[] y, string projection, DateTime start, int steps, double step)
        {
            string path = Path.GetTempFileName();
            TrackFile.Write(path, TrackStart, 30, x, y);
            var simulation = new PressureFieldOptions.SimulationTime { startDateTime = start, nts = steps, ts = step };
            var trajectory = new PressureFieldOptions.VesselTrajectoryData { vesselTrack = path, proj = projection, items = new[] { 1, 2 } };
            // MzReadMesh hands on the mesh's projection re-joined with a trailing space.
            return new ToolBox().ReadXYShipTimeData(simulation, trajectory, Utm32 + " ");
        }

        [Fact]
        public void PositionsBetweenTrackRecordsAreInterpolatedLinearly()
        {
            // The track is (0,0) at 0 s, (300,0) at 30 s and (300,600) at 60 s; the samples fall
            // at 10, 20, 30 and 40 s, and at 40 s the point is 10/30 of the way up the 600 m leg,
            // y = 200.
            XYShipTime track = Read(new double[] { 0, 300, 300 }, new double[] { 0, 0, 600 }, Utm32, TrackStart.AddSeconds(10), 4, 10);
            Assert.Equal(0, track.error);
            // Ship times count from the simulation start, not from the track start.
            Assert.Equal(new double[] { 0, 10, 20, 30 }, track.shipTime);
            double[] x = { 100, 200, 300, 300 }, y = { 0, 0, 0, 200 };
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(x[i], track.xy[i, 0], 4);
                Assert.Equal(y[i], track.xy[i, 1], 4);
            }
        }

        [Fact]
        public void SimulationOutsideTheTrackPeriodIsAnError()
        {
            double[] x = { 0, 300, 300 }, y = { 0, 0, 600 };
            // This run starts 10 s before the first record.
            XYShipTime early = Read(x, y, Utm32, TrackStart.AddSeconds(-10), 3, 10);
            Assert.Equal(1, early.error);
            Assert.StartsWith("simulation start date", early.errorStr);
            // Seven steps of 10 s from 10 s reach 70 s, beyond the last record at 60 s.
            XYShipTime late = Read(x, y, Utm32, TrackStart.AddSeconds(10), 7, 10);
            Assert.Equal(1, late.error);
            Assert.StartsWith("simulation end date", late.errorStr);
        }

        [Fact]
        public void TrackInLongitudeAndLatitudeIsMovedToTheMeshProjection()
        {
            // UTM zone 32N coordinates of these points, from the Transverse Mercator series.
            double[] lon = { 9.5, 9.51, 9.52 }, lat = { 56.0, 56.002, 56.006 };
            double[] east = { 531183.7592, 531805.7856, 532426.0723 }, north = { 6206192.3912, 6206419.5399, 6206869.3699 };
            XYShipTime geographic = Read(lon, lat, Wgs84, TrackStart, 3, 30);
            XYShipTime projected = Read(east, north, Utm32, TrackStart, 3, 30);
            Assert.Equal(0, geographic.error);
            for (int i = 0; i < 3; i++)
            {
                // A 2 cm tolerance allows for rounding in the reference coordinates.
                Assert.InRange(geographic.xy[i, 0] - projected.xy[i, 0], -0.02, 0.02);
                Assert.InRange(geographic.xy[i, 1] - projected.xy[i, 1], -0.02, 0.02);
            }
        }

        [Fact]
        public void GeographicMeshIsRefusedAndTheRunEndsWithItsMessage()
        {
            var run = new ExampleRun();
            // Once the mesh projection text is changed from UTM to WGS84, MzReadMesh must give
            // error 1 with this exact message, and the full run's log must contain it and end with
            // the abnormal-completion line.
            run.Edit("domain.mesh", Utm32, Wgs84);
            MeshFile mesh = new ToolBox().MzReadMesh(run.PathOf("domain.mesh"));
            Assert.Equal(1, mesh.error);
            Assert.Equal("Geographic projections are not supported in mesh file", mesh.errorStr);
            string log = run.Run();
            Assert.Contains(mesh.errorStr, log);
            Assert.EndsWith("Abnormal run completion", log.Trim());
        }
    }
}
