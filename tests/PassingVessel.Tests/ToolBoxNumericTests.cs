/*
 * Xunit tests check ToolBox's hull, interpolation and polygon routines against inputs whose exact
 * answers follow from plain geometry. A closed box gives a known volume and centroid. A linear
 * function is reproduced exactly by linear interpolation. Points sit plainly inside or outside a
 * square. Every test builds its own arrays, and no test depends on another. Xunit creates a new
 * class instance per test, so each one gets a fresh ToolBox.
 */
using System;
using Xunit;

namespace PassingVessel.Tests
{
    public class ToolBoxNumericTests
    {
        /// <summary>
        /// Shared by the tests in this class; none of them keeps state between calls.
        /// </summary>
        private readonly ToolBox toolbox = new ToolBox();

        /// <summary>A closed box, x 0..10, y -2..2, z -2..0, four corners a panel, normals outward.</summary>
        private static double[,] Box()
        {
            // 24 rows, six panels of four corners each, which is why callers pass 6 as the panel
            // count; volume is 10 × 4 × 2 = 80 and the centroid is (5, 0, -1).
            double[,] corners =
            {
                { 0, -2, -2 }, { 0, 2, -2 }, { 10, 2, -2 }, { 10, -2, -2 },
                { 0, -2, 0 }, { 10, -2, 0 }, { 10, 2, 0 }, { 0, 2, 0 },
                { 0, 2, -2 }, { 0, 2, 0 }, { 10, 2, 0 }, { 10, 2, -2 },
                { 0, -2, -2 }, { 10, -2, -2 }, { 10, -2, 0 }, { 0, -2, 0 },
                { 0, -2, -2 }, { 0, -2, 0 }, { 0, 2, 0 }, { 0, 2, -2 },
                { 10, -2, -2 }, { 10, 2, -2 }, { 10, 2, 0 }, { 10, -2, 0 }
            };
            return corners;
        }

        [Theory]
        [InlineData(0)]
        [InlineData(30)]
        public void BoxDisplacementAndCentreOfBuoyancyDoNotDependOnItsHeading(double heading)
        {
            // Only the fourth entry changes between cases; the assertions expect xcb in the box's
            // own corner coordinates, untouched by the 100 and 50 entries or by the heading.
            double[] body = { 100, 50, 0, heading, 0, 0 };
            VesselGeometry geometry = toolbox.Poten_GEOM(Box(), 6, new[] { -1, -1 }, body);
            Assert.Equal(80, geometry.volm, 9);
            Assert.Equal(5, geometry.xcb[0], 9);
            Assert.Equal(0, geometry.xcb[1], 9);
            Assert.Equal(-1, geometry.xcb[2], 9);
            // VesselDisplacement must agree with the volume from Poten_GEOM for the same inputs.
            Assert.Equal(80, toolbox.VesselDisplacement(Box(), 6, new[] { -1, -1 }, body), 9);
        }

        [Fact]
        public void VesselWrapperHandsBackTheSubmergedVolumeAndCounts()
        {
            double[,] box = Box();
            // The wrapper takes separate x, y and z arrays, so the 24 × 3 corner table is split
            // into columns.
            double[] x = new double[24], y = new double[24], z = new double[24];
            for (int i = 0; i < 24; i++)
            {
                x[i] = box[i, 0];
                y[i] = box[i, 1];
                z[i] = box[i, 2];
            }
            double displacement = 0;
            int points = 0, panels = 0;
            // The output buffers have room for 48 points and 12 four-corner panels, more than the
            // box needs.
            Assert.True(VesselDllWrapper.Get_Submerged_Data(24, x, y, z, 0, new[] { 0, 0 }, new double[] { 1, 1, 1 }, 1025, 9.81,
                ref displacement, new double[48], new double[48], new double[48], new int[4, 12], ref points, ref panels));
            Assert.Equal(80, displacement, 9);
            // The expected 5 panels and 20 points are the six panels less the z = 0 lid, with four
            // corners each.
            Assert.Equal(20, points);
            Assert.Equal(5, panels);
        }

        private void Plane(double[] x, double[] y, out double[,] X, out double[,] Y, out double[,] Z)
        {
            MeshGrid2D grid = toolbox.MeshGridCalc2D(x, y);
            X = grid.X;
            Y = grid.Y;
            // Z is indexed [row j for y, column i for x], the same layout as the meshgrid X and Y.
            Z = new double[y.Length, x.Length];
            for (int j = 0; j < y.Length; j++)
            {
                for (int i = 0; i < x.Length; i++)
                {
                    // A plane, z = x + 10y + 3, so bilinear interpolation has no error; at (0.1,
                    // 13.3) z is 0.1 + 133 + 3 = 136.1.
                    Z[j, i] = x[i] + 10 * y[j] + 3;
                }
            }
        }

        [Fact]
        public void Interp2IsExactOnAPlaneUpToTheLastRowAndColumn()
        {
            double[,] X, Y, Z;
            Plane(new double[] { -3, -1, 0.5, 2, 6 }, new double[] { 10, 12, 15, 16 }, out X, out Y, out Z);
            double[] xi = { 0.1, -2.5, 4, -2, 6, 1 };
            // Some query points lie on the last grid row (y = 16) or the last column (x = 6), so
            // the edge cells are tested as well as interior ones.
            double[] yi = { 13.3, 11, 15.5, 10.5, 12, 16 };
            double[] zi = toolbox.interp2(X, Y, Z, xi, yi);
            for (int i = 0; i < xi.Length; i++)
            {
                Assert.Equal(xi[i] + 10 * yi[i] + 3, zi[i], 9);
            }
        }

        [Fact]
        public void Interpolate1DIsConstantBeyondBothEnds()
        {
            double[] x0 = { 0, 10 }, y0 = { 5, 7 };
            // Queries below the first x return the first y (5), and queries above the last return
            // the last y (7); the midpoint 5 gives 6.
            Assert.Equal(new double[] { 5, 5 }, toolbox.interpolate1D(x0, y0, new double[] { -3, -1 }));
            Assert.Equal(new double[] { 5, 6, 7 }, toolbox.interpolate1D(x0, y0, new double[] { -3, 5, 12 }));
        }

        [Fact]
        public void LinearTinTerpIsExactInsideTheTrianglesAndSkipsPointsOutside()
        {
            double[,] p = { { 0, 0 }, { 4, 0 }, { 4, 4 }, { 0, 4 } };
            // The square is split along its 0–2 diagonal into two triangles.
            int[,] t = { { 0, 1, 2 }, { 0, 2, 3 } };
            double[] f = new double[4];
            for (int i = 0; i < 4; i++)
            {
                // f = 2x − 3y + 1 is linear, so interpolation inside any triangle is exact: (3, 1)
                // gives 4 and (1, 2.5) gives −4.5.
                f[i] = 2 * p[i, 0] - 3 * p[i, 1] + 1;
            }
            double[] zi = toolbox.linearTinTerp(p, t, f, new double[] { 3, 9, 1 }, new double[] { 1, 9, 2.5 });
            Assert.Equal(2 * 3 - 3 * 1 + 1, zi[0], 9);
            // (9, 9) lies outside both triangles and gets no entry, so the third query's value
            // comes back at index 1.
            Assert.Equal(2 * 1 - 3 * 2.5 + 1, zi[1], 9);
        }

        [Fact]
        public void InPolygonFindsTheSameInsidePointsForAnOpenAndAClosedPolygon()
        {
            double[] x = { 1, 3, 5, 2, 0.5 }, y = { 1, 2, 1, 5, 3.5 };
            // Flags for the 0..4 square: (1,1), (3,2) and (0.5,3.5) are inside; (5,1) and (2,5)
            // are outside.
            int[] expected = { 1, 1, 0, 0, 1 };
            Assert.Equal(expected, toolbox.InPolygon(x, y, new double[] { 0, 4, 4, 0 }, new double[] { 0, 0, 4, 4 }));
            // Repeating the first vertex at the end must not change the result.
            Assert.Equal(expected, toolbox.InPolygon(x, y, new double[] { 0, 4, 4, 0, 0 }, new double[] { 0, 0, 4, 4, 0 }));
        }
    }
}
