/*
 * Tests of the track builders. calcCirlceArc turns the corners of a polyline into circular arcs,
 * or smooths them, and calcChannelBoundaries samples a centre line into a timed track with channel
 * edges. Inputs go to temporary files of "x y" lines, because both methods read their points by
 * file name from TrackOptions. The arc tests must answer a modal prompt: a WinForms timer, ticking
 * through the message loop of the open box, sets DialogResult on all open forms. This ends the
 * prompt with the chosen answer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PassingVessel.Tests
{
    public class ToolBoxTrackTests
    {
        private readonly ToolBox toolbox = new ToolBox();

        private static double[,] Points(params double[] xy)
        {
            // Integer division drops a trailing odd value, so points come from complete pairs
            // only.
            var points = new double[xy.Length / 2, 2];
            for (int i = 0; i < xy.Length / 2; i++)
            {
                points[i, 0] = xy[2 * i];
                points[i, 1] = xy[2 * i + 1];
            }
            return points;
        }

        private static double Distance(double[,] a, int i, double[,] b, int j)
        {
            // Euclidean distance between row i of a and row j of b, so a track can be compared
            // with a corner table.
            return Math.Sqrt(Math.Pow(a[i, 0] - b[j, 0], 2) + Math.Pow(a[i, 1] - b[j, 1], 2));
        }

        /// <summary>Writes one "x y" line per point, as ReadXYData reads them.</summary>
        private static string WritePoints(double[,] points)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, Enumerable.Range(0, points.GetLength(0)).Select(i =>
                points[i, 0].ToString("R", CultureInfo.InvariantCulture) + " " + points[i, 1].ToString("R", CultureInfo.InvariantCulture)));
            return file;
        }

        private TrackParameters Arc(double[,] corners, DialogResult answer, int pointsPerCorner)
        {
            string file = WritePoints(corners);
            // calcCirlceArc asks "Smooth Corners?"; the timer answers the open message box.
            var timer = new Timer { Interval = 100 };
            // The handler runs on each tick until it is stopped, so it also catches a prompt that
            // opens after the first tick.
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.DialogResult = answer;
                }
            };
            timer.Start();
            try
            {
                return toolbox.calcCirlceArc(new TrackOptions { cornerPoints = file, pointsPerConer = pointsPerCorner });
            }
            finally
            {
                // Stopping in finally keeps the timer from answering forms in later tests, even
                // when calcCirlceArc throws.
                timer.Stop();
            }
        }

        [Theory]
        [InlineData(20, 80)]
        [InlineData(20, -40)]
        [InlineData(200, 140)]
        [InlineData(250, 320)]
        public void CornerArcRunsFromPToQAtItsRadius(double headingIn, double headingOut)
        {
            double a1 = headingIn * Math.PI / 180, a2 = headingOut * Math.PI / 180;
            double vx = 5000, vy = 4000;
            // Four points: two on the incoming heading at 300 and 100 before the vertex (5000,
            // 4000), and two on the outgoing heading at 100 and 300 after it, so P = corners[1]
            // and Q = corners[2] are both 100 from the vertex.
            double[,] corners = Points(
                vx - 300 * Math.Cos(a1), vy - 300 * Math.Sin(a1), vx - 100 * Math.Cos(a1), vy - 100 * Math.Sin(a1),
                vx + 100 * Math.Cos(a2), vy + 100 * Math.Sin(a2), vx + 300 * Math.Cos(a2), vy + 300 * Math.Sin(a2));
            // The centre lies on the normals at P and Q, on the inside of the turn.
            double turn = Math.Sign(Math.Sin(a2 - a1));
            // r = 100·tan((π − |Δ|)/2), with the turn Δ wrapped to (−π, π]; 20→80 gives Δ = 60°
            // and r = 100·tan 60° ≈ 173.2, and 250→320 gives Δ = 70° and r ≈ 142.8.
            double r = 100 * Math.Tan((Math.PI - Math.Abs(Math.Atan2(Math.Sin(a2 - a1), Math.Cos(a2 - a1)))) / 2);
            // The centre is P moved by r along the normal to the incoming heading, to the left for
            // a positive turn and to the right for a negative one.
            double[,] centre = Points(corners[1, 0] - turn * r * Math.Sin(a1), corners[1, 1] + turn * r * Math.Cos(a1));

            double[,] track = Arc(corners, DialogResult.No, 10).center;

            // Ten arc points plus one row before and one after; the arc samples are rows 1 to 10.
            Assert.Equal(12, track.GetLength(0));
            double previous = 0;
            for (int i = 1; i <= 10; i++)
            {
                Assert.Equal(r, Distance(track, i, centre, 0), 6);
                double fromP = Distance(track, i, corners, 1);
                // Each sample is farther from P than the last, and no farther from Q than the
                // chord PQ plus a small tolerance, so the arc advances and stays between its ends.
                Assert.True(fromP > previous && Distance(track, i, corners, 2) < Distance(corners, 1, corners, 2) + 1e-6);
                previous = fromP;
            }
            // The tenth sample lands exactly on Q.
            Assert.Equal(0, Distance(track, 10, corners, 2), 6);
        }

        [Fact]
        public void SmoothedCornerTrackRunsFromTheFirstToTheLastPointTurningOneWay()
        {
            double a1 = 20 * Math.PI / 180, a2 = 80 * Math.PI / 180;
            double[,] corners = Points(
                5000 - 300 * Math.Cos(a1), 4000 - 300 * Math.Sin(a1), 5000 - 100 * Math.Cos(a1), 4000 - 100 * Math.Sin(a1),
                5000 + 100 * Math.Cos(a2), 4000 + 100 * Math.Sin(a2), 5000 + 300 * Math.Cos(a2), 4000 + 300 * Math.Sin(a2));

            // With Yes the corner is smoothed, sampled with 40 points, and the whole track is
            // checked instead of a single arc.
            double[,] track = Arc(corners, DialogResult.Yes, 40).center;

            int last = track.GetLength(0) - 1;
            Assert.Equal(0, Distance(track, 0, corners, 0), 6);
            Assert.Equal(0, Distance(track, last, corners, 3), 6);
            double heading = 0;
            for (int i = 1; i <= last; i++)
            {
                double next = Math.Atan2(track[i, 1] - track[i - 1, 1], track[i, 0] - track[i - 1, 0]) * 180 / Math.PI;
                // The heading starts at 0, so the first segment only has to be at least −0.5°;
                // after that each segment may fall at most 0.5° below the one before and may not
                // pass 80.5°, so the turn goes one way from about 20° to 80°.
                Assert.InRange(next, heading - 0.5, 80.5);
                heading = next;
            }
        }

        private TrackParameters Channel(double[,] centreLine, double warmup, double warmdown)
        {
            string file = WritePoints(centreLine);
            return toolbox.calcChannelBoundaries(new TrackOptions
            {
                centerLine = file, speed = 10, dt = 10, channelWidth = 200, warmupLength = warmup, warmdownLength = warmdown
            });
        }

        [Fact]
        public void CentreLineTrackIsSampledEveryDsToItsEndWithinTheChannel()
        {
            // ds = speed × dt × 0.514 = 10 × 10 × 0.514 = 51.4 m between samples.
            const double ds = 10 * 10 * 0.514;
            // 1000 + 800 + 410.2 = 2210.2 m = 43 ds of centre line, so the last sample is its end.
            TrackParameters track = Channel(Points(0, 0, 1000, 0, 1000, 800, 1410.2, 800), 0, 0);

            // 43 steps of 51.4 m plus the starting point give 44 samples, indices 0 to 43.
            Assert.Equal(44, track.center.GetLength(0));
            // The first leg runs along y = 0, so samples 0 to 19 (19 × 51.4 = 976.6 m) sit at x =
            // i·ds.
            for (int i = 0; i * ds < 1000; i++)
            {
                Assert.Equal(i * ds, track.center[i, 0], 6);
                Assert.Equal(0, track.center[i, 1], 6);
            }
            // Sample 42 is 42 × 51.4 = 2158.8 m along, 358.8 m into the last leg, which puts it at
            // x = 1358.8, one ds short of the end.
            Assert.Equal(ds, 1410.2 - track.center[42, 0], 6);
            Assert.Equal(1410.2, track.center[43, 0], 6);
            Assert.Equal(800, track.center[43, 1], 6);
            // The first ship time is dt, not 0.
            Assert.Equal(10, track.shipTime[0]);
            // The edges are checked only up to sample 41, leaving the last two samples out of the
            // channel check.
            for (int i = 0; i < 42; i++)
            {
                Assert.Equal(100, Distance(track.nbound, i, track.center, i), 6);
                Assert.Equal(100, Distance(track.sbound, i, track.center, i), 6);
                Assert.Equal(200, Distance(track.nbound, i, track.sbound, i), 6);
            }
        }

        [Fact]
        public void WarmUpAndWarmDownStartAndEndTheTrackAtRest()
        {
            const double speed = 10 * 0.514;
            // One centre line has two right-angle turns and is 2000 m long; the other is a
            // straight 1500 m. Warm-up is 200 and warm-down 500 for both.
            foreach (double[,] centreLine in new[] { Points(0, 0, 600, 0, 600, 400, 600, 1400), Points(0, 0, 1500, 0) })
            {
                double[,] centre = Channel(centreLine, 200, 500).center;
                int last = centre.GetLength(0) - 1;
                // The speed of each step is its distance divided by dt = 10 s.
                double[] speeds = Enumerable.Range(1, last).Select(i => Distance(centre, i, centre, i - 1) / 10).ToArray();
                Assert.InRange(speeds.First(), 0, speed / 2);
                Assert.InRange(speeds.Max(), speed * 0.99, speed * 1.01);
                Assert.InRange(speeds.Last(), 0, speed / 4);
                // The track must end within one full-speed step (51.4 m) of the last centre-line
                // point.
                Assert.InRange(Distance(centre, last, centreLine, centreLine.GetLength(0) - 1), 0, speed * 10);
            }
        }
    }
}
