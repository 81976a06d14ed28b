/*
 * Reads hull grid, mesh and track files, turns the hull into a depth surface on a regular grid,
 * moves that surface along a track and converts it into pressures on mesh elements. Hull data goes
 * from ReadGridFile through CalculateF and CalculateV into GridTriMesh, sampled on the grid that
 * CalculateXY builds. For each time step, CalcPressureData rotates and shifts the hull points and
 * footprint, selects mesh elements with InPolygon3_V2 and Find, and samples depths with
 * BiLinearInterp. Node numbers in F and in mesh element tables are 1-based and are reduced by 1
 * before indexing. The only instance state is the lock around the hull-area step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using DHI.Generic.MikeZero.DFS;
using System.Text.RegularExpressions;

using DHI.Projections;
using MathNet.Numerics.LinearAlgebra;

namespace PassingVessel
{
    /// <summary>
    /// Apart from the lock object the class keeps no data between calls; methods work on their
    /// arguments and on files they open, and calcCirlceArc also shows a Yes/No dialog.
    /// </summary>
    public class ToolBox
    {

        #region baseMethodsNTest
        
        /// <summary>
        /// This method converts the cells into triangles. Each cell is converted into two triangles.
        /// </summary>
        /// <param name="grdFile">The GRD file object</param>
        /// <returns>Returns an matrix of panels</returns>
        public int[,] CalculateF(GrdFile grdFile)
        {
            // The number of faces/panels
            int nPanels = grdFile.nPanels;

            // Create new face/panel 2D array
            // One cell in grid is converted into two triangles (panels)
            int[,] F = new int[nPanels * 2, 3];

            // Cell i owns the four consecutive vertex rows 4i to 4i+3 of GrdFile.SS, so its
            // 1-based vertex numbers are 4i+1 to 4i+4; counter is the first of them.
            unchecked
            {
                // Each cell is split along the diagonal from its first to its third vertex: cell 0
                // gives triangles (1,2,3) and (1,3,4), cell 1 gives (5,6,7) and (5,7,8). The two
                // triangles cover the cell only when its four corners are listed in order around
                // it.
                for (int i = 0; i < nPanels; i++)
                {
                    // counter
                    int counter = (i + 1) * 4 - 3;

                    // F(i * 2, 1)
                    F[i * 2, 0] = counter;
                    // Entries stay 1-based; GridTriMesh subtracts 1 before it reads the vertex
                    // table from CalculateV.
                    F[i * 2, 1] = counter + 1;
                    F[i * 2, 2] = counter + 2;

                    // F(i * 2 + 1, 1)
                    F[i * 2 + 1, 0] = counter;
                    // The second triangle reuses the first and third vertices, so both triangles
                    // share the diagonal edge.
                    F[i * 2 + 1, 1] = counter + 2;
                    F[i * 2 + 1, 2] = counter + 3;
                }
            }
            // The result has 2 * nPanels rows, and every vertex number is at most 4 * nPanels, the
            // row count of CalculateV for the same grid.
            return F;
        }

        /// <summary>
        /// Triangle Matrix 3D
        /// </summary>
        /// <param name="grdFile">The GRD file object</param>
        /// <returns>Returns a double array containing triangle matrix information</returns>
        public double[,] CalculateV(GrdFile grdFile)
        {
            // Create Triangular Matrices
            double[,] Vert = new double[grdFile.nPanels * 4, 3];
            // Copies all 4 * nPanels corner rows in file order, which keeps the vertex numbering
            // CalculateF assumes.
            for (int jj = 0; jj < grdFile.nPanels * 4; jj++)
            {
                Vert[jj, 0] = grdFile.SS[jj, 0];
                Vert[jj, 1] = grdFile.SS[jj, 1];
                // z changes sign here; with positive file values the surface lies below zero, and
                // since GridTriMesh keeps the largest z where triangles overlap, it then keeps the
                // value nearest zero.
                Vert[jj, 2] = -grdFile.SS[jj, 2];
            }
            return Vert;
        }

        /// <summary>
        /// Calculate X and Y for the pressure field (thats all the same for every time step)
        /// </summary>
        /// <param name="dxx">The dxx value specified in the ADF file</param>
        /// <param name="dyy">The dyy value specified in the ADF file</param>
        /// <param name="vesselHull">The GRD path</param>
        /// <returns>Returns the calculated X and Y values as a mesh grid</returns>
        public MeshGrid2D CalculateXY(double dxx, double dyy, string vesselHull)
        {
            // To access nPanels
            GrdFile grdObj2 = ReadGridFile(vesselHull);

            // Put min(Y) into Ycorr
            double[] arrY = new double[grdObj2.nPanels * 4];
            // Each array has one entry per corner row of the hull grid, four per panel.
            double[] arrYCorr = new double[grdObj2.nPanels * 4];
            double[] arrX = new double[grdObj2.nPanels * 4];

            // Collects every corner's y so the smallest can be found.
            for (int o = 0; o < grdObj2.nPanels * 4; o++)
            {
                arrYCorr[o] = grdObj2.SS[o, 1];
            }

            // Ycorr is the smallest corner y; subtracting it below moves the hull's y range to 0
            // .. (max y - min y).
            double Ycorr = arrYCorr.Min();

            for (int h = 0; h < grdObj2.nPanels * 4; h++)
            {
                arrX[h] = grdObj2.SS[h, 0];
                // Only y is shifted; x keeps its file values, so the grid x axis stays in the
                // hull's own x frame.
                arrY[h] = grdObj2.SS[h, 1] - Ycorr;
            }

            // x axis runs from min x - 10*dxx to max x + 10*dxx with ceil((range + 20*dxx)/dxx +
            // 1) points. For a range of 100 and dxx 1 that is 121 points at spacing 120/120 = 1;
            // when the range is not a multiple of dxx the ceiling makes the spacing a little
            // smaller than dxx. Convert.ToInt16 throws OverflowException above 32767 points.
            double[] x = Linspace(-dxx * 10 + arrayMin(arrX), arrayMax(arrX) + dxx * 10, Convert.ToInt16(Math.Ceiling((arrayMax(arrX) - arrayMin(arrX) + dxx * 20) / dxx + 1.0)));
            // y axis runs from -dyy to range + 30*dyy with ceil((range + 31*dyy)/dyy + 1) points;
            // a y range of 20 with dyy 1 gives 52 points at spacing 1. Nearly all padding lies on
            // the positive side of the shifted hull, which starts at y = 0.
            double[] y = Linspace(-dyy, arrayMax(arrY) - arrayMin(arrY) + dyy * 30, Convert.ToInt16(Math.Ceiling((arrayMax(arrY) - arrayMin(arrY) + dyy * 31) / dyy + 1.0)));

            // Rows of the result follow y and columns follow x, the layout GridTriMesh and
            // BiLinearInterp read.
            return MeshGridCalc2D(x, y);
        }


        /// <summary>
        /// Creates an Linear space matrix
        /// </summary>
        /// <param name="x1">Start value</param>
        /// <param name="x2">Final value</param>
        /// <param name="n">Number of steps</param>
        /// <returns>Returns a linear space 1D array with n values between x1 and x2</returns>
        public double[] Linspace(double x1, double x2, int n)
        {
            // Span of the interval; dividing it into n - 1 gaps puts both endpoints into the
            // result.
            double step = x2 - x1;
            // n = 1 divides by zero, which in double gives an infinite or NaN step, and 0 times
            // that step is NaN, so the single value is NaN; n = 0 returns an empty array and a
            // negative n throws when the array is allocated.
            double stepsize = step / (n - 1);

            double[] res = new double[n];

            for (int i = 0; i < n; i++)
            {
                // Each value is computed from x1 directly instead of adding steps, so rounding
                // does not build up; Linspace(0, 1, 5) gives 0, 0.25, 0.5, 0.75, 1.
                res[i] = x1 + i * stepsize;
            }

            return res;
        }

        /// <summary>
        /// This method creates a mesh grid
        /// </summary>
        /// <param name="x">x-values</param>
        /// <param name="y">y-values</param>
        /// <returns>Returns 2 2D-arrays: X and Y as a MeshGrid2D object</returns>
        public MeshGrid2D MeshGridCalc2D(double[] x, double[] y)
        {
            // Result arrays are [y count, x count]: every row of X is a copy of x, and row j of Y
            // holds y[j] in every column.
            MeshGrid2D meshGrid = new MeshGrid2D();
            int xLen = x.Length;
            int yLen = y.Length;
            var X = new double[yLen, xLen];
            var Y = new double[yLen, xLen];

            // For x = {0, 1, 2} and y = {5, 6}: X rows are {0,1,2} and {0,1,2}, Y rows are {5,5,5}
            // and {6,6,6}.
            for (int i = 0; i < xLen; ++i)
            {
                for (int j = 0; j < yLen; ++j)
                {
                    X[j, i] = x[i];
                }
            }

            for (int i = 0; i < xLen; ++i)
            {
                for (int j = 0; j < yLen; ++j)
                {
                    Y[j, i] = y[j];
                }
            }
            // interp2 reads the first and last elements of both arrays as the two ends of each
            // axis.
            meshGrid.X = X;
            meshGrid.Y = Y;

            return meshGrid;
        }

        /// <summary>
        /// Calculate the arrayMin of an array
        /// </summary>
        /// <param name="array">The array</param>
        /// <returns>Returns the arrayMin of the array</returns>
        public double arrayMin(double[]array)
        {
            // An empty array throws IndexOutOfRangeException here.
            double min = array[0];
            for (int i = 1; i < array.Length; i++)
            {
                // A comparison with NaN is always false, so NaN entries after the first are
                // ignored, while a NaN in array[0] is returned unchanged.
                if(array[i] < min)
                {
                    min = array[i];
                }
            }
            return min;
        }

        /// <summary>
        /// Calculate the arrayMax of an array
        /// </summary>
        /// <param name="array">The array</param>
        /// <returns>Returns the arrayMax of the array</returns>
        public double arrayMax(double[] array)
        {
            // Same rules as arrayMin: an empty array throws, and only a leading NaN can reach the
            // result.
            double max = array[0];
            for (int i = 1; i < array.Length; i++)
            {
                if (array[i] > max)
                {
                    max = array[i];
                }
            }
            return max;
        }

        /// <summary>
        /// Write the Gridfile 
        /// </summary>
        /// <param name="gridFile">GridFile Class</param>
        public void WriteGridFile(GrdFile gridFile)
        {
            //The StreamWriter object
            StreamWriter outFile = new StreamWriter(@"C:\DHI\Projects\MbD_PassingVessel\Test\SubmergedGrid.grd", false);

            // Write the header
            outFile.WriteLine(gridFile.fileHeader);

            // Write the 2nd line
            outFile.WriteLine(gridFile.vesselScaling + " " + gridFile.g);

            // Write the 3rd line
            outFile.WriteLine(gridFile.symX + " " + gridFile.symY);

            // Write the 4th line
            outFile.WriteLine(gridFile.nPanels);

            // Write the vessel hull cell point positions
            for (int i = 0; i < gridFile.nPanels * 4; i++)
            {
                // One line per corner, 4 * nPanels lines in SS order, joined with single spaces.
                // The target is a fixed path that is overwritten on each call. Numbers are
                // formatted with the thread's current culture while ReadGridFile parses with
                // en-GB, so reading the file back needs a culture whose decimal separator is a
                // point.
                outFile.WriteLine(gridFile.SS[i, 0] + " " + gridFile.SS[i, 1] + " " + gridFile.SS[i, 2]);
            }

            // Close the file
            outFile.Close();
        }

        /// <summary>
        /// Read the Gridfile 
        /// </summary>
        /// <param name="gridFile">Path of gridfile</param>
        public GrdFile ReadGridFile(string gridFile)
        {
            // Expected layout: a header line, a line "vesselScaling g", a line "symX symY", a line
            // with nPanels, then 4 * nPanels lines of x y z; WriteGridFile writes the same layout.
            GrdFile gridFileRead = new GrdFile();

            // Setting decimal sign
            CultureInfo ci = CultureInfo.CreateSpecificCulture("en-GB");

            // The StreamReader object
            StreamReader inFile = new StreamReader(gridFile);
            // ReadLine returns null at the end of the file, so a file shorter than this layout
            // throws NullReferenceException at the next Split.
            string line;

            // Seperators
            char[] delimiterChars = { ' ', ',', ';', '\t' };

            // Read the header 
            string fileHeader = inFile.ReadLine();

            // Read the 2nd line
            line = inFile.ReadLine();

            // Fields may be separated by spaces, commas, semicolons or tabs, and
            // RemoveEmptyEntries lets separators follow each other; because a comma is a
            // separator, decimals must use a point, which en-GB also expects.
            double vesselScaling = Convert.ToDouble(line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries)[0], ci);
            double g = Convert.ToDouble(line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries)[1], ci);

            // Read the 3rd line
            line = inFile.ReadLine();

            // The symmetry flags go through Convert.ToInt16, so they must be plain integers within
            // the short range; text such as 1.0 throws FormatException.
            int symX = Convert.ToInt16(line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries)[0], ci);
            int symY = Convert.ToInt16(line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries)[1], ci);

            // Read the 4th line
            line = inFile.ReadLine();
            // The panel count line must hold only the integer, with optional surrounding spaces;
            // it is parsed with the current culture and not split.
            int nPanels = Convert.ToInt32(line);

            // Declare double 2D array for the body desctiption points
            double[,] SS = new double[nPanels * 4, 3];

            // Read the vessel hull cell point positions
            for (int i = 0; i < nPanels * 4; i++)
            {
                line = inFile.ReadLine();
                // Each corner line needs at least three fields, and extra fields are ignored; the
                // line is split once per field and gives the same tokens each time.
                SS[i, 0] = Convert.ToDouble(line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries)[0], ci);
                SS[i, 1] = Convert.ToDouble(line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries)[1], ci);
                SS[i, 2] = Convert.ToDouble(line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries)[2], ci);
            }

            // Close the file
            inFile.Close();

            // The result is filled only after the whole file has been read, so a parse error
            // throws before any GrdFile is returned.
            gridFileRead.fileHeader = fileHeader;
            gridFileRead.vesselScaling = vesselScaling;
            gridFileRead.g = g;
            gridFileRead.symX = symX;
            gridFileRead.symY = symY;
            gridFileRead.nPanels = nPanels;
            gridFileRead.SS = SS;

            // Return the grid file
            return gridFileRead;
        }

        /// <summary>
        /// Samples the triangle surface (F, V) at every node of the grid (X, Y): for each triangle
        /// it narrows the grid to the columns and rows of the triangle's bounding box, solves for
        /// barycentric weights at each node there, and writes the interpolated z where the node
        /// lies strictly inside. Nodes no triangle covers stay NaN.
        /// </summary>
        public double[,] GridTriMesh(int[,] F, double[,] V, double[,] X, double[,] Y)
        {
            // Gives back a 3D meshgrid with 2D X and Y and Z based on the first 2 columns of the indexed triangles in F, number of triangles
            // is equal numberOfTriangles
            int numberOfTriangles = F.GetLength(0);
            // Columns follow x and rows follow y, as produced by MeshGridCalc2D.
            int gridLength = X.GetLength(1);
            int gridWidth = X.GetLength(0);
            double[,] ZI = new double[gridWidth, gridLength];

            // Start to populate the ZI values
            for (int i = 0; i < gridWidth; i++)
            {
                for (int j = 0; j < gridLength; j++)
                {
                    // NaN marks nodes not covered yet; the overlap rule further down tests for it.
                    ZI[i, j] = double.NaN;
                }
            }

            // Double for loop per triangle candidate
            double p1Z, p2Z, p3Z;
            double p1X, p2X, p3X, p11X, p22X;
            double p1Y, p2Y, p3Y;
            double maxY, minY, colStart, colEnd, rowBot, rowTop;
            int idx;
            double[,] maySolution = new double[3, 3];
            double[,] wSol = new double[3, 1];
            double[,] inputSol = new double[3, 1];
            double[] weights = new double[3];


            for (int f = 0; f < numberOfTriangles; f++)
            {
                // F holds 1-based vertex numbers, hence the -1 when reading V.
                p1X = V[F[f, 0] - 1, 0];
                p2X = V[F[f, 1] - 1, 0];
                p3X = V[F[f, 2] - 1, 0];
                // The smaller of p1X and p2X is compared with p3X, so p11X is the minimum and p22X
                // the maximum of the three x values.
                p11X = (p1X < p2X) ? Math.Min(p1X, p3X) : Math.Min(p2X, p3X);
                p22X = (p1X > p2X) ? Math.Max(p1X, p3X) : Math.Max(p2X, p3X);

                p1Y = V[F[f, 0] - 1, 1];
                p2Y = V[F[f, 1] - 1, 1];
                p3Y = V[F[f, 2] - 1, 1];

                p1Z = V[F[f, 0] - 1, 2];
                p2Z = V[F[f, 1] - 1, 2];
                p3Z = V[F[f, 2] - 1, 2];

                // First test - find first/last x values greater/smaller than min/max of triangle
                colStart = double.NaN;
                colEnd = double.NaN;

                idx = 1; // 1 index
                // The column search reads row index 1 of X, so the grid needs at least two rows;
                // every row of a MeshGridCalc2D grid is the same. idx stops at the first 1-based
                // column with x >= p11X. With column x values 0, 1, 2, 3 and a triangle spanning x
                // 0.5 to 2.2, colStart is 2 (x = 1) and colEnd below is 3 (x = 2).
                for (; idx <= gridLength && X[1, idx - 1] < p11X; idx++) { }
                if (idx <= gridLength)
                {
                    // If every column lies left of the triangle, colStart stays NaN and the
                    // triangle is skipped.
                    colStart = idx;
                }

                idx = gridLength;
                // Scans backwards to the last column with x <= p22X; colEnd stays NaN if every
                // column lies to the right.
                for (; idx >= 1 && X[1, idx - 1] > p22X; idx--) { }
                if (idx >= 1)
                {
                    colEnd = idx;
                }

                // Second test - if colStart and colEnd are valid test for y values in range
                if (!Double.IsNaN(colStart) && !Double.IsNaN(colEnd) && colEnd - colStart >= 0)
                {
                    // Reached only with colEnd >= colStart; a triangle lying between two
                    // neighbouring columns covers no grid node and fails that test. minY and maxY
                    // use the same selection as for x.
                    minY = p1Y < p2Y ? Math.Min(p1Y, p3Y) : Math.Min(p2Y, p3Y);
                    maxY = p1Y > p2Y ? Math.Max(p1Y, p3Y) : Math.Max(p2Y, p3Y);

                    // First Test - find first/last y values greater/smaller than min/max of triangle
                    rowBot = double.NaN;
                    rowTop = double.NaN;

                    idx = 1; // 1 index
                    // The row search reads column index 1 of Y, so the grid needs at least two
                    // columns; rowBot is the first 1-based row with y >= minY.
                    for (; idx <= gridWidth && Y[idx - 1, 1] < minY; idx++) { }
                    if (idx <= gridWidth)
                    {
                        rowBot = idx;
                    }

                    idx = gridWidth;
                    for (; idx >= 1 && Y[idx - 1, 1] > maxY; idx--) { }
                    // If every row lies above maxY the loop ends with idx 0 and rowTop becomes 0;
                    // rowBot is at least 1 whenever it is set, so the test below then skips the
                    // triangle.
                    if (idx >= 0)
                    {
                        rowTop = idx;
                    }

                    // Second Test
                    if (!Double.IsNaN(rowBot) && !Double.IsNaN(rowTop) && rowTop - rowBot >= 0)
                    {
                        // ix and iy are 1-based grid column and row numbers; each array access
                        // subtracts 1.
                        for (int ix = Convert.ToInt16(colStart); ix <= colEnd; ix++)
                        {
                            for (int iy = Convert.ToInt16(rowBot); iy <= rowTop; iy++)
                            {
                                // Check if P is within Triangle
                                maySolution[0, 0] = p1X;
                                // The system [x1 x2 x3; y1 y2 y3; 1 1 1] * w = [px; py; 1] yields
                                // the barycentric weights of the node, which sum to 1. For the
                                // triangle (0,0), (1,0), (0,1) and node (0.25, 0.25) the weights
                                // are 0.5, 0.25, 0.25.
                                maySolution[0, 1] = p2X;
                                maySolution[0, 2] = p3X;
                                maySolution[1, 0] = p1Y;
                                maySolution[1, 1] = p2Y;
                                maySolution[1, 2] = p3Y;
                                maySolution[2, 0] = 1;
                                maySolution[2, 1] = 1;
                                maySolution[2, 2] = 1;

                                // MathNet builds a dense 3 x 3 matrix from the array; its contents
                                // depend only on the triangle, not on ix or iy.
                                MatrixBuilder<double> A = Matrix<double>.Build;
                                Matrix<double> A1 = A.DenseOfArray(maySolution);

                                // The condition number is infinite when the matrix is singular, as
                                // for collinear or coinciding corners; its reciprocal is then 0,
                                // not above Double.Epsilon, the smallest positive double, and such
                                // triangles take the zero-weight path.
                                if (1 / A1.ConditionNumber() > Double.Epsilon)
                                {
                                    wSol[0, 0] = X[iy - 1, ix - 1];
                                    wSol[1, 0] = Y[iy - 1, ix - 1];
                                    wSol[2, 0] = 1;

                                    MatrixBuilder<double> C = Matrix<double>.Build;
                                    Matrix<double> C1 = C.DenseOfArray(wSol);
                                    // The inverse times [px; py; 1] gives the three weights as a 3
                                    // x 1 array.
                                    Matrix<double> D1 = A1.Inverse();
                                    Matrix<double> D2 = D1.Multiply(C1);
                                    inputSol = D2.ToArray();
                                }
                                else
                                {
                                    // All-zero weights fail the > 0 test below, so a singular
                                    // triangle never writes a value.
                                    inputSol[0, 0] = 0;
                                    inputSol[1, 0] = 0;
                                    inputSol[2, 0] = 0;
                                }

                                weights[0] = inputSol[0, 0];
                                weights[1] = inputSol[1, 0];
                                weights[2] = inputSol[2, 0];

                                // Strictly positive weights mean the node is inside the triangle;
                                // a node exactly on an edge or corner has a zero weight and is not
                                // written by that triangle.
                                if (weights.Min() > 0)
                                {
                                    // P is inside triangle -> interpolate
                                    double t1 = (weights[0] * p1Z) + (weights[1] * p2Z) + (weights[2] * p3Z);

                                    // if-condition to take the triangle with heighest (closest) height for each xI/yI value
                                    if (double.IsNaN(ZI[iy - 1, ix - 1])) // Index shift vs Matlab!!! was iy,ix
                                    {
                                        // The first triangle that reaches an uncovered node sets
                                        // it.
                                        ZI[iy - 1, ix - 1] = t1; // Index shift vs Matlab!!! was iy,ix
                                    }
                                    else if (t1 > ZI[iy - 1, ix - 1]) // Index shift vs Matlab!!! was iy,ix
                                    {
                                        // Where triangles overlap in plan, the largest
                                        // interpolated z is kept, whatever the triangle order.
                                        ZI[iy - 1, ix - 1] = t1; // Index shift vs Matlab!!! was iy,ix
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Same shape as X; nodes outside every triangle hold NaN.
            return ZI;
        }

        /// <summary>
        /// Calculate the Center Coordinates of elements
        /// </summary>
        /// <param name="tn">A 2D array containing the element numbers</param>
        /// <param name="X">X values</param>
        /// <param name="Y">Y values</param>
        /// <param name="Z">Z values</param>
        /// <returns>Returns elementCoordinate class object with the X, Y and Z values</returns>
        public ElementCoordinates MzCalcElmtCenterCoords(int[,] tn, double[] X, double[] Y, double[] Z)
        {
            // Variables
            ElementCoordinates elementCoordinates = new ElementCoordinates();
            // One centre per element row of tn; tn holds 1-based node numbers, so each lookup
            // subtracts 1.
            double[] x_tmp = new double[tn.GetLength(0)];
            double[] y_tmp = new double[tn.GetLength(0)];
            double[] z_tmp = new double[tn.GetLength(0)];

            // If else normal triangular elements
            if (tn.GetLength(1) == 3)
            {
                for (int i = 0; i < tn.GetLength(0); i++)
                {
                    // Mean of the three corner coordinates; corners (0,0), (3,0), (0,3) give the
                    // centre (1,1).
                    x_tmp[i] = (X[(tn[(i), 0]) - 1] + X[(tn[(i), 1]) - 1] + X[(tn[(i), 2]) - 1]) / 3;
                    y_tmp[i] = (Y[tn[(i), 0] - 1] + Y[tn[(i), 1] - 1] + Y[tn[(i), 2] - 1]) / 3;
                    z_tmp[i] = (Z[tn[(i), 0] - 1] + Z[tn[(i), 1] - 1] + Z[tn[(i), 2] - 1]) / 3;
                }

                elementCoordinates.X = x_tmp;
                elementCoordinates.Y = y_tmp;
                elementCoordinates.Z = z_tmp;

                // return element class
                return elementCoordinates;
            }
            // Normal quadrilateral elements
            else
            {
                for (int j = 0; j < tn.GetLength(0); j++)
                {
                    // A four-column table can mix element types: a fourth node number below 1
                    // marks a triangle, whose centre uses only three corners.
                    if (tn[j, 3] < 1)
                    {
                        x_tmp[j] = (X[tn[j, 0] - 1] + X[tn[j, 1] - 1] + X[tn[j, 2] - 1]) / 3;
                        y_tmp[j] = (Y[tn[j, 0] - 1] + Y[tn[j, 1] - 1] + Y[tn[j, 2] - 1]) / 3;
                        z_tmp[j] = (Z[tn[j, 0] - 1] + Z[tn[j, 1] - 1] + Z[tn[j, 2] - 1]) / 3;
                    }
                    else
                    {
                        // The quadrilateral centre is the plain mean of its four corners.
                        x_tmp[j] = (X[tn[j, 0] - 1] + X[tn[j, 1] - 1] + X[tn[j, 2] - 1] + X[tn[j, 3] - 1]) / 4;
                        y_tmp[j] = (Y[tn[j, 0] - 1] + Y[tn[j, 1] - 1] + Y[tn[j, 2] - 1] + Y[tn[j, 3] - 1]) / 4;
                        z_tmp[j] = (Z[tn[j, 0] - 1] + Z[tn[j, 1] - 1] + Z[tn[j, 2] - 1] + Z[tn[j, 3] - 1]) / 4;
                    }
                }
                // Set at the end of everything
                elementCoordinates.X = x_tmp;
                elementCoordinates.Y = y_tmp;
                elementCoordinates.Z = z_tmp;

                // return element class
                return elementCoordinates;
            }
        }

        /// <summary>
        /// Calculate the element area
        /// </summary>
        /// <param name="tn">A 2D array containing the element numbers</param>
        /// <param name="X">X values</param>
        /// <param name="Y">Y values</param>
        /// <returns>Returns an array containing the element areas</returns>
        public double[] MzCalcElmtArea(int[,] tn, double[] X, double[] Y)
        {
            // Variables
            double[] elmtArea = new double[tn.GetLength(0)];

            // Boolean so that it is only checked once at the beginning if it is triangular or quadrilateral
            bool hasFourthNode;

            // Check if triangular or quadrilateral elements
            if (tn.GetLength(1) == 3)
            {
                // Any width other than 3 is read as a four-column table.
                hasFourthNode = false;
            }
            else
            {
                hasFourthNode = true;
            }

            // Create cp, cq and cr arrays
            double[,] cp = new double[tn.GetLength(0), 2];
            double[,] cq = new double[tn.GetLength(0), 2];
            double[,] cr = new double[tn.GetLength(0), 2];

            // Calculate the cp and cq values
            for (int i = 0; i < tn.GetLength(0); i++)
            {
                // cp and cq are the edges from node 1 to nodes 2 and 3; cr is the edge from node 1
                // to node 4.
                cp[i, 0] = X[tn[i, 1] - 1] - X[tn[i, 0] - 1];
                cp[i, 1] = Y[tn[i, 1] - 1] - Y[tn[i, 0] - 1];
                cq[i, 0] = X[tn[i, 2] - 1] - X[tn[i, 0] - 1];
                cq[i, 1] = Y[tn[i, 2] - 1] - Y[tn[i, 0] - 1];

                if (hasFourthNode)
                {
                    if (tn[i, 3] > 0)
                    {
                        // Rows whose fourth node number is 0 keep cr at zero and are handled as
                        // triangles.
                        cr[i, 0] = X[tn[i, 3] - 1] - X[tn[i, 0] - 1];
                        cr[i, 1] = Y[tn[i, 3] - 1] - Y[tn[i, 0] - 1];
                    }
                    else
                    {
                        cr[i, 0] = 0;
                        cr[i, 1] = 0;
                    }
                }
            }

            // Calculate the elements area
            for (int j = 0; j < tn.GetLength(0); j++)
            {
                // Half the cross product of cp and cq is the signed area of triangle (1,2,3).
                elmtArea[j] = 0.5 * (cp[j, 0] * cq[j, 1] - cp[j, 1] * cq[j, 0]);

                if (hasFourthNode && tn[j, 3] > 0)
                {
                    // A quadrilateral adds triangle (1,3,4), sharing the diagonal from node 1 to
                    // node 3. For the unit square (0,0), (1,0), (1,1), (0,1) each half is 0.5 and
                    // the total is 1.
                    elmtArea[j] = elmtArea[j] + 0.5 * (cq[j, 0] * cr[j, 1] - cq[j, 1] * cr[j, 0]);
                }

                // The absolute value makes the result independent of whether nodes run clockwise
                // or counter-clockwise, as long as both halves have the same orientation.
                elmtArea[j] = Math.Abs(elmtArea[j]);
            }

            // Entry j is the area of element row j of tn.
            return elmtArea;
        }

        /// <summary>
        /// This methods reads the mesh file
        /// </summary>
        /// <param name="fileName">Path of mesh to read</param>
        /// <returns>Returns a Meshfile class object with wqhere the mesh file contents are stored</returns>
        public MeshFile MzReadMesh(string fileName)
        {
            /* Create Meshfile class object */
            MeshFile meshFile = new MeshFile();

            /* Number styles that are with the method */
            NumberStyles styles;
            CultureInfo culture;

            // The StreamReader object
            StreamReader inFile = new StreamReader(fileName);
            string line = "";
            // TryParse below overwrites noNodes, with 0 when the field does not parse.
            int noNodes = -1;

            // Line with dfsu and projection infos
            string firstLine = inFile.ReadLine();
            // The header is split on runs of whitespace: token 2 is the node count and tokens 3
            // onward form the projection string, so the header needs at least three tokens.
            string[] testInfos = Regex.Split(firstLine.Trim(), @"\s+");
            string res = "";
            // Collect the projection string of the mesh
            for (int i = 3; i < testInfos.Length; i++)
            {
                // Tokens are rejoined with single spaces, leaving one trailing space; this text
                // becomes WKTString.
                res += testInfos[i];
                res += ' ';
            }

            // A geographic projection ends the read with error = 1; nodes, elements and projection
            // are then left unset, so callers must check error first.
            if (MapProjection.IsGeographical(res))
            {
                meshFile.error = 1; // geographical projection is not supported
                meshFile.errorStr = "Geographic projections are not supported in mesh file";
                inFile.Close();
                return meshFile;
            }

            // Define styles
            styles = NumberStyles.Any;
            // en-GB makes the point the decimal separator; NumberStyles.Any also accepts signs,
            // exponents, currency symbols and comma group separators.
            culture = CultureInfo.CreateSpecificCulture("en-GB");
            // Convert to number of nodes
            int.TryParse(testInfos[2], styles, culture, out noNodes);

            // The X1, Y1 and Z1 values
            double[] X = new double[noNodes];
            double[] Y = new double[noNodes];
            double[] Z = new double[noNodes];

            // Read all lines
            for (int i = 0; i < noNodes; i++)
            {
                // Node lines: token 0 is skipped, tokens 1 to 3 are x, y and z, and further tokens
                // are ignored; a field that does not parse becomes 0.
                line = inFile.ReadLine();
                testInfos = Regex.Split(line.Trim(), @"\s+");

                double.TryParse(testInfos[1], styles, culture, out X[i]);
                double.TryParse(testInfos[2], styles, culture, out Y[i]);
                double.TryParse(testInfos[3], styles, culture, out Z[i]);
            }

            // Element header line: token 0 is the element count and token 1 the corner count.
            string noElementsData = inFile.ReadLine();
            testInfos = Regex.Split(noElementsData.Trim(), @"\s+");

            int noElements = 0;
            int.TryParse(testInfos[0], styles, culture, out noElements); // Number of elements

            int noCorners; // Number of corners
            int.TryParse(testInfos[1], styles, culture, out noCorners);

            int[,] tn; // 2D array with all element information
            // Only a corner count of exactly 3 gives a three-column table; any other value,
            // including a failed parse, reads four node numbers per element.
            if (noCorners == 3)
            {
                // Create 2D array
                tn = new int[noElements, 3];

                // Read all information
                for (int i = 0; i < noElements; i++)
                {
                    line = inFile.ReadLine();
                    testInfos = Regex.Split(line.Trim(), @"\s+");

                    // Element lines: token 0 is skipped and the node numbers are kept as written,
                    // 1-based.
                    int.TryParse(testInfos[1], styles, culture, out tn[i, 0]);
                    int.TryParse(testInfos[2], styles, culture, out tn[i, 1]);
                    int.TryParse(testInfos[3], styles, culture, out tn[i, 2]);
                }
            }
            else
            {
                /* Create 2D array */
                tn = new int[noElements, 4];

                // Read all informations
                for (int i = 0; i < noElements; i++)
                {
                    line = inFile.ReadLine();
                    testInfos = Regex.Split(line.Trim(), @"\s+");

                    int.TryParse(testInfos[1], styles, culture, out tn[i, 0]);
                    int.TryParse(testInfos[2], styles, culture, out tn[i, 1]);
                    int.TryParse(testInfos[3], styles, culture, out tn[i, 2]);
                    // Every element line in this branch needs a fifth token; a shorter line throws
                    // IndexOutOfRangeException.
                    int.TryParse(testInfos[4], styles, culture, out tn[i, 3]);
                }
            }

            // Close File
            inFile.Close();


            // Set meshFile values
            meshFile.Xn = X;
            meshFile.Yn = Y;
            meshFile.Zn = Z;
            meshFile.tn = tn;
            // Nodes, elements and projection are stored only after the whole file was read; error
            // keeps its initial value on this path.
            meshFile.WKTString = res;

            return meshFile;
        }

        /// <summary>
        /// Calculates points inside a polygon without duplicates and in the northern hemishpere
        /// </summary>
        /// <param name="x">Points to test if they are within the polyong - x values</param>
        /// <param name="y">Points to test if they are within the polyong - y values</param>
        /// <param name="xv">Polygon x values</param>
        /// <param name="yv">Polygon y values</param>
        /// <returns>Returns 1 if the points are within the polygon, 0 if they are not</returns>
        public int[] InPolygon(double[] x, double[] y, double[] xv, double[] yv)
        {
            // Returns 1 for each (x, y) pair inside or on the boundary of the polygon (xv, yv) and
            // 0 otherwise.
            int xLen = x.Length;

            // declare stat / inside array
            int[] stat = new int[xLen];
            int[] test = new int[xLen];

            double[] x2, y2, xTest, yTest;
            int Ntmp;
            int[] sTemp, tmpTest;

            // Speed up the algorithm by testing whether a vertex of the polygon is on the left, right, above, or below all of the points to be tested we can determine immediately that all point are outside the polygon and hence skip the most expensive part of the algorithm.
            double xMin = xv.Min();
            double xMax = xv.Max();
            double yMin = yv.Min();
            double yMax = yv.Max();

            int fx = 0;
            int len = xv.Length;

            for(int i=0; i< x.Length; i++)
            {
                // Points outside the polygon's bounding box are rejected without the full test;
                // test marks candidates with 1 and fx counts them.
                if (x[i] >= xMin && x[i] <= xMax && y[i] >= yMin && y[i] <= yMax)
                {
                    test[i] = 1;
                    fx++;
                }
                else
                {
                    test[i] = 0;
                }
            }

            // With no candidates the all-zero stat array is returned.
            if (fx == 0)
                return stat;

            // Ensure that polygon is closed
            if (xv[0] != xv[len - 1] || yv[0] != yv[len - 1])
            {
                // The vertex list is closed by appending the first vertex when it differs from the
                // last, since VecInpolygon needs that closing edge.
                x2 = new double[len + 1];
                y2 = new double[len + 1];
                for (int i = 0; i < len; i++)
                {
                    x2[i] = xv[i];
                    y2[i] = yv[i];
                }
                x2[len] = xv[0];
                y2[len] = yv[0];
            }
            else
            {
                // An already closed list is used as given, without copying.
                x2 = xv;
                y2 = yv;
            }

            // Ntmp counts the vertices including the closing one, giving Ntmp - 1 edges.
            Ntmp = x2.Length;

            //% Search for points on boundary, perform pt inside polygon test only if pt not on boundary
            tmpTest = Find(test);
            // tmpTest lists the candidate indices in ascending order; xTest and yTest hold only
            // those points, so the costly test runs on fx points.
            xTest = new double[fx];
            yTest = new double[fx];

            for (int i = 0; i < fx; i++)
            {
                xTest[i] = x[tmpTest[i]];
                yTest[i] = y[tmpTest[i]];
            }

            // VecInpolygon returns 1 for each candidate inside or on an edge.
            sTemp = VecInpolygon(Ntmp, xTest, yTest, x2, y2);

            for (int i = 0; i < fx; i++)
            {
                if (sTemp[i] == 0)
                {
                    // Candidates that fail are cleared in test, which is then the result; stat
                    // only serves the early return.
                    test[tmpTest[i]] = 0;
                }
            }
            return test;
        }

        /// <summary>
        /// Returns the indices of the non-zero entries in ascending order: {0, 3, 0, 1} gives {1,
        /// 3}, and an all-zero array gives an empty one.
        /// </summary>
        public int[] Find(int[] X)
        {
            int iRes = 0;
            int counter = 0;
            int len = X.Length;
            int startIndex = 0;
            int endIndex = 0;

            // declare stat / inside array
            int k;


            // The first pass counts the non-zero entries and records the first and last of them,
            // so the second pass scans only that span.
            for (k = 0; k < len; k++)
            {
                if (X[k] != 0)
                {
                    if (iRes == 0)
                    {
                        startIndex = k;
                    }
                    endIndex = k;
                    iRes++;
                }
            }
            int[] res = new int[iRes];

            // counter < iRes ends the scan once every found index is stored.
            for (int j = startIndex; j <= endIndex && counter < iRes; j++)
            {
                if (X[j] != 0)
                {
                    res[counter] = j;
                    counter++;
                }
            }
            return res;
        }

        /// <summary>
        /// Same as the integer version for a bool mask: count the true entries, then store their
        /// indices in ascending order.
        /// </summary>
        public int[] Find(bool[] X)
        {
            int iRes = 0;
            int counter = 0;
            int len = X.Length;

            // declare stat / inside array
            int k;

            for (k = 0; k < len; k++)
            {
                if (X[k] == true)
                {
                    iRes++;
                }
            }
            int[] res = new int[iRes];

            for (int j = 0; j < len; j++)
            {
                if (X[j])
                {
                    res[counter] = j;
                    counter++;
                }
            }

            return res;
        }

        /// <summary>
        /// Single pass: foundArray has the input's length and only its first foundLen entries are
        /// indices, the rest stay 0.
        /// </summary>
        public FindOut Find2(bool[] X)
        {
            FindOut findOut = new FindOut();
            int counter = 0;
            int len = X.Length;
            int[] res = new int[len];

            for (int j = 0; j < len; j++)
            {
                if (X[j])
                {
                    res[counter] = j;
                    counter++;
                }
            }

            findOut.foundArray = res;
            findOut.foundLen = counter;
            return findOut;
        }

        /// <summary>
        /// List form of Find for a bool mask, with indices in ascending order.
        /// </summary>
        public List<int> FindList(bool[] X)
        {
            List < int> res = new List<int>();
            int len = X.Length;

            for (int j = 0; j < len; j++)
            {
                if (X[j])
                {
                    res.Add(j);
                }
            }

            return res;
        }

        /// <summary>
        /// Vectorized inpolygon
        /// </summary>
        /// <param name="Nv">N length of xv</param>
        /// <param name="x">X coordinates test</param>
        /// <param name="y">Y coordinates test</param>
        /// <param name="xv">Polygon x coordinates</param>
        /// <param name="yv">Polygon t cooridnates</param>
        /// <returns>Returns 1 where x and y are located inside the polygon</returns>
        public int[] VecInpolygon(int Nv, double[] x, double[] y, double[] xv, double[] yv)
        {
            // Winding-number test for all points at once: each vertex gets a quadrant code
            // relative to each point, the code changes along the edges are summed, and a non-zero
            // sum means inside. Points lying on an edge are detected separately and also count as
            // inside.
            int[] stat;
            int xLen = x.Length;

            // Create 2D Arrays of correct legnth
            double[,] u = new double[Nv, xLen];
            // u and v are vertex minus point, indexed [vertex, point]; xv and yv must hold at
            // least Nv vertices with the last equal to the first.
            double[,] v = new double[Nv, xLen];
            double[] auxp = new double[Nv - 1];
            double[] auxq = new double[Nv - 1];
            double[] auxs = new double[Nv - 1];
            double[] tolp = new double[Nv - 1];

            int[,] s, t, q, p, w, g;
            int[] sumI, sumO;
            double[,] usv, tolI;
            int[,] ssw, tholO;

            // 2^-52 is the gap between 1 and the next larger double.
            double epsilon = Math.Pow(2, -52);

            // Set up u and v variable
            for (int i = 0; i < Nv; i++)
            {
                for (int j = 0; j < xLen; j++)
                {
                    u[i, j] = xv[i] - x[j];
                    v[i, j] = yv[i] - y[j];
                }
            }

            // Values we need
            s = new int[Nv, xLen];
            t = new int[Nv, xLen];
            q = new int[Nv, xLen];
            p = new int[Nv, xLen];
            w = new int[Nv, xLen];
            usv = new double[Nv - 1, xLen];
            ssw = new int[Nv - 1, xLen];

            for (int i = 0; i < Nv; i++)
            {
                for (int j = 0; j < xLen; j++)
                {
                    int tmp = 0;
                    // s and q split on the sign of u, t and p on the sign of v; zero counts as not
                    // positive.
                    if (u[i, j] > 0)
                    {
                        s[i, j] = 1;
                        q[i, j] = 0;
                    }
                    else
                    {
                        s[i, j] = 0;
                        q[i, j] = 1;
                    }

                    if (v[i, j] > 0)
                    {
                        t[i, j] = 1;
                        p[i, j] = 0;
                    }
                    else
                    {
                        t[i, j] = 0;
                        p[i, j] = 1;
                    }

                    // Quadrant codes: u > 0, v > 0 gives 0; u <= 0, v > 0 gives 1; u <= 0, v <= 0
                    // gives 2; u > 0, v <= 0 gives 3. The codes rise counter-clockwise around the
                    // point.
                    if (q[i, j] == 1 && t[i, j] == 1)
                    {
                        tmp = tmp + 1;
                    }
                    if (q[i, j] == 1 && p[i, j] == 1)
                    {
                        tmp = tmp + 2;
                    }
                    if (s[i, j] == 1 && p[i, j] == 1)
                    {
                        tmp = tmp + 3;
                    }
                    w[i, j] = tmp;
                }
            }

            tolI = new double[Nv - 1, xLen];
            g = new int[Nv - 1, xLen];
            tholO = new int[Nv - 1, xLen];
            sumI = new int[xLen];
            sumO = new int[xLen];

            for (int i = 0; i < Nv - 1; i++)
            {
                // introduce a scale factor to the tolerance problem, is appropriate as length gets large
                auxp[i] = Math.Abs(0.5 * (xv[i] + xv[i + 1]));
                // The tolerance scale is the larger absolute coordinate of the edge midpoint, or
                // the product of both when that is larger, so it grows with the size of the
                // coordinates.
                auxq[i] = Math.Abs(0.5 * (yv[i] + yv[i + 1]));

                if (auxp[i] > auxq[i])
                    auxs[i] = auxp[i];
                else
                    auxs[i] = auxq[i];

                if (auxs[i] < (auxp[i] * auxq[i]))
                    auxs[i] = auxp[i] * auxq[i];

                // Three times that scale times 2^-52 is the bound below which a cross product
                // counts as zero.
                tolp[i] = (auxs[i] * epsilon) * 3; // outperform the points that are near the polygon edges

                for (int j = 0; j < xLen; j++)
                {
                    // usv is the cross product of the vectors from the point to the edge's two end
                    // vertices; its sign tells on which side of the edge the point lies, and zero
                    // puts the point on the edge's line.
                    usv[i, j] = u[i, j] * v[i + 1, j] - u[i + 1, j] * v[i, j];

                    if (usv[i, j] > 0)
                    {
                        ssw[i, j] = 1;
                    }
                    else if (usv[i, j] < 0)
                    {
                        ssw[i, j] = -1;
                    }
                    else
                    {
                        ssw[i, j] = 0;
                    }

                    // Cross products below the tolerance are set to zero, so points very near an
                    // edge line count as on it.
                    if (Math.Abs(usv[i, j]) < tolp[i])
                    {
                        ssw[i, j] = 0;
                    }

                    // tolI is the dot product of the same two vectors; it is at most 0 only when
                    // the vectors point at least 90 degrees apart, which for a point on the line
                    // means between the two vertices.
                    tolI[i, j] = u[i, j] * u[i + 1, j] + v[i, j] * v[i + 1, j];
                    // g is the quadrant change along the edge: +1 or -1 for a step to a
                    // neighbouring quadrant.
                    g[i, j] = w[i + 1, j] - w[i, j];

                    if (Math.Abs(g[i, j]) == 3)
                    {
                        // A change of 3 or -3 is the wrap between codes 3 and 0, a single step the
                        // other way: 3 becomes -1 and -3 becomes +1.
                        g[i, j] = -g[i, j] / 3;
                    }

                    if (Math.Abs(g[i, j]) == 2)
                    {
                        // A change of 2 or -2 jumps to the opposite quadrant; its direction comes
                        // from the sign of the cross product, giving 2, -2, or 0 for a point on
                        // the edge line.
                        g[i, j] = 2 * ssw[i, j];
                    }


                    // An edge reports the point as on the boundary when the point is on the edge's
                    // line and between its vertices.
                    if (ssw[i, j] == 0 && tolI[i, j] <= 0)
                    {
                        tholO[i, j] = 1;
                    }
                    else
                    {
                        tholO[i, j] = 0;
                    }

                    // Over a closed polygon sumI is 4 times the winding number. For the unit
                    // square and point (0.5, 0.5) the codes run 2, 3, 0, 1, 2, all four changes
                    // are +1, and sumI is 4.
                    sumI[j] = sumI[j] + g[i, j];
                    sumO[j] = sumO[j] + tholO[i, j];
                }
            }

            stat = new int[xLen];
            for (int j = 0; j < xLen; j++)
            {
                // Inside when the winding sum is non-zero or exactly one edge reports the point on
                // it.
                if (sumI[j] != 0 || sumO[j] == 1)
                {
                    stat[j] = 1;
                }
                else
                {
                    stat[j] = 0;
                }
            }

            return stat;
        }

        /// <summary>
        /// Even-odd ray test: a ray from each point towards +x is crossed with every edge, and each
        /// crossing flips the point's inside flag. Only points inside the polygon's bounding box
        /// are tested; the others stay false.
        /// </summary>
        public bool[] InPolygon3(double[] x, double[] y, double[] xv, double[] yv)
        {
            int xvLength = xv.Length;
            int xlength = x.Length;
            bool[] inside = new bool[xlength];
            int[] canbein = new int[xlength];
            int fx = 0;
            int i;
            int j;
            int[] tmpTest;

            double xMin = xv.Min();
            double xMax = xv.Max();
            double yMin = yv.Min();
            double yMax = yv.Max();


            for (i = 0; i < xlength; i++)
            {
                if (x[i] >= xMin && x[i] <= xMax && y[i] >= yMin && y[i] <= yMax)
                {
                    canbein[i] = 1;
                    fx++;
                }
            }

            if (fx == 0)
            {
                return inside;
            }

            // canbein holds 1 for bounding-box candidates; Find turns it into their indices.
            tmpTest = Find(canbein);

            for (int k = 0; k < fx; k++)
            {
                i = 0;
                // j starts at the last vertex, so the first edge is the closing one from the last
                // vertex to the first and the polygon need not repeat its first vertex.
                j = xvLength - 1;
                while (i < xvLength)
                {
                    // An edge counts when one end is strictly above the point's y and the other is
                    // not, and the edge crosses that y to the right of the point. The first part
                    // guarantees yv[j] != yv[i], and && skips the division otherwise, so it never
                    // divides by zero.
                    if (((yv[i] > y[tmpTest[k]]) != (yv[j] > y[tmpTest[k]])) && (x[tmpTest[k]] < (xv[j] - xv[i]) * (y[tmpTest[k]] - yv[i]) / (yv[j] - yv[i]) + xv[i]))
                    {
                        inside[tmpTest[k]] = !inside[tmpTest[k]];
                    }

                    // j takes the old i and i advances, walking the edges (n-1, 0), (0, 1), ...
                    // (n-2, n-1).
                    j = i++;
                }
            }
            // Points exactly on an edge can come out either way.
            return inside;
        }


        /// <summary>
        /// Same even-odd test as InPolygon3, with the bounding-box check made inline instead of
        /// through a candidate index list.
        /// </summary>
        public bool[] InPolygon3_V2(double[] x, double[] y, double[] xv, double[] yv)
        {
            int i, j;
            int xvLength = xv.Length;
            int xLength = x.Length;
            bool[] inside = new bool[xLength];

            double xMin = xv.Min();
            double xMax = xv.Max();
            double yMin = yv.Min();
            double yMax = yv.Max();

            for (int k = 0; k < xLength; k++)
            {

                // Points outside the bounding box skip the edge loop and stay false.
                if (x[k] >= xMin && x[k] <= xMax && y[k] >= yMin && y[k] <= yMax)
                {
                    i = 0;
                    j = xvLength - 1;

                    while (i < xvLength)
                    {
                        if (((yv[i] > y[k]) != (yv[j] > y[k])) && (x[k] < (xv[j] - xv[i]) * (y[k] - yv[i]) / (yv[j] - yv[i]) + xv[i]))
                        {
                            inside[k] = !inside[k];
                        }

                        j = i++;
                    }
                }
            }
            return inside;
        }

        /// <summary>
        /// Returns the indices of the inside points in ascending order instead of a mask, the same
        /// result as Find(InPolygon3_V2(...)) in one pass.
        /// </summary>
        public List<int> InPolygon3_V2_List(double[] x, double[] y, double[] xv, double[] yv)
        {
            int i, j;
            int xvLength = xv.Length;
            int xLength = x.Length;
            bool[] inside = new bool[xLength];

            double xMin = xv.Min();
            double xMax = xv.Max();
            double yMin = yv.Min();
            double yMax = yv.Max();

            List<int> tmpTest = new List<int>();

            for (int k = 0; k < xLength; k++)
            {

                if (x[k] >= xMin && x[k] <= xMax && y[k] >= yMin && y[k] <= yMax)
                {
                    i = 0;
                    j = xvLength - 1;

                    while (i < xvLength)
                    {
                        if (((yv[i] > y[k]) != (yv[j] > y[k])) && (x[k] < (xv[j] - xv[i]) * (y[k] - yv[i]) / (yv[j] - yv[i]) + xv[i]))
                        {
                            inside[k] = !inside[k];
                        }

                        j = i++;
                    }

                    // inside[k] is final once every edge has been visited, so the index can be
                    // added at once.
                    if (inside[k])
                    {
                        tmpTest.Add(k);      
                    }
                }
            }
            return tmpTest;
        }
        #endregion algebraicOps

        #region algorithms

        /// <summary>
        /// Produces one ship position per simulation time step by linear interpolation between the
        /// two recorded track steps around that time, reprojecting when track and mesh projections
        /// differ. On any failure error is 1 with a message, and the arrays are only partly filled.
        /// </summary>
        public XYShipTime ReadXYShipTimeData(PressureFieldOptions.SimulationTime simTime, PressureFieldOptions.VesselTrajectoryData trajData, string meshProj)
        {
            XYShipTime xyShipTime = new XYShipTime();

            // Check whether two Projections are identical if not extract track with projection that we put in the mesh before calculation
            bool movingVesselOnMesh = false; // use track preserving projection

            // Open the data 
            IDfsFile file = DfsFileFactory.DfsGenericOpen(trajData.vesselTrack);

            // Load file information
            IDfsFileInfo fileInfo = file.FileInfo;
            // Load TimeAxis
            int ts1 = fileInfo.TimeAxis.NumberOfTimeSteps;
            // dt1 is the track's time step in seconds.
            double dt1 = fileInfo.TimeAxis.TimeStepInSeconds();

            // pre_alloc buffers
            xyShipTime.xy = new double[simTime.nts, 2];
            // shipTime and xy get one row per simulation step.
            xyShipTime.shipTime = new double[simTime.nts];
            double[,] newRunXY_ts = new double[simTime.nts, 2];

            IDfsItemData<double> batchData;

            // Absolute times are compared in seconds, OLE Automation day numbers times 86400; the
            // run covers newRunStart to newRunStart + ts * (nts - 1).
            double newRunStart = simTime.startDateTime.ToOADate() * 24 * 60 * 60; // timeStepInSeconds
            double newRunEnd = newRunStart + simTime.ts * (simTime.nts - 1);

            // dfs ToOADate: Returns the number of days since 12/30/1899.
            IDfsEqCalendarAxis tAxisExt = (IDfsEqCalendarAxis)file.FileInfo.TimeAxis;
            // The cast needs an equidistant calendar axis; c1 and c2 are the first and last track
            // times on the same seconds scale.
            double c1 = tAxisExt.StartDateTime.ToOADate() * 24 * 60 * 60; // timeStepInSeconds
            double c2 = c1 + dt1 * (ts1 - 1);

            // The whole run must lie inside the track's time span; start and end are checked
            // separately so the message names the bound that failed.
            if (!((c1 <= newRunStart) && (newRunStart <= c2)))
            {

                xyShipTime.error = 1;
                xyShipTime.errorStr = "simulation start date (" + simTime.startDateTime.ToShortDateString() + " " + simTime.startDateTime.ToLongTimeString() + ") is outside track date interval (" + tAxisExt.StartDateTime.ToShortDateString() + " " + tAxisExt.StartDateTime.ToLongTimeString() + ") to (" + tAxisExt.StartDateTime.AddSeconds((dt1 * (ts1 - 1))).ToShortDateString() + " " + tAxisExt.StartDateTime.AddSeconds((dt1 * (ts1 - 1))).ToLongTimeString() + ")";
                // The file is closed on every return path.
                file.Close();
                return xyShipTime;
            }

            if (!((c1 <= newRunEnd) && (newRunEnd <= c2)))
            {
                xyShipTime.error = 1;
                xyShipTime.errorStr = "simulation end date (" + simTime.startDateTime.AddSeconds(simTime.ts * (simTime.nts - 1)).ToShortDateString() + " " + simTime.startDateTime.AddSeconds(simTime.ts * (simTime.nts - 1)).ToLongTimeString() + ") is outside track date interval (" + tAxisExt.StartDateTime.ToShortDateString() + " " + tAxisExt.StartDateTime.ToLongTimeString() + ") to (" + tAxisExt.StartDateTime.AddSeconds((dt1 * (ts1 - 1))).ToShortDateString() + " " + tAxisExt.StartDateTime.AddSeconds((dt1 * (ts1 - 1))).ToLongTimeString() + ")";
                file.Close();
                return xyShipTime;
            }

            int index2 = 0;
            double tminus = newRunStart;

            // Coordinates
            double x1 = 0;
            double y1 = 0;
            double x2 = 0;
            double y2 = 0;

            // Time
            double t1 = 0;
            double t2 = 0;
            // t1 and t2 bracket the current track interval; starting both at 0 makes the first
            // step read track data unless tminus is exactly 0.
            double tminus1 = 0;

            Cartography cart1;
            Cartography cart2;
            // movingVesselOnMesh enables the per-step reprojection below when the two projection
            // strings are not identical.
            if (!MapProjection.AreIdentical(trajData.proj, meshProj))
            {
                movingVesselOnMesh = true;
            }

            cart1 = new Cartography(trajData.proj, true); // second argument signals that coordinates are given in degrees
            cart2 = new Cartography(meshProj, true);
            double[] latLon = new double[2];

            for (int tt = 0; tt < simTime.nts; tt++)
            {
                // find 2 time steps to interpolate between
                tminus = newRunStart + tt * simTime.ts;
                // The loaded pair is reused while the run time stays inside it: for a 60 s track
                // step and a 20 s run step, the steps 20 s and 40 s after a track time use the
                // same pair with fractions 1/3 and 2/3.
                if ((t1 <= tminus) && (tminus <= t2))
                {
                    tminus1 = (tminus - t1) / dt1;

                    // The fraction must lie in 0..1; deviations up to 1e-5 are clamped, larger
                    // ones end the read with an error.
                    if (tminus1 < -0.00001 || tminus1 > 1.00001)
                    {
                        xyShipTime.error = 1;
                        xyShipTime.errorStr = "Error in track interpolation.";
                        file.Close();
                        return xyShipTime;
                    }
                    else if (tminus1 < 0)
                    {
                        tminus1 = 0;
                    }
                    else if (tminus1 > 1)
                    {
                        tminus1 = 1; // for min/ Matlab rounding issue
                    }

                    newRunXY_ts[tt, 0] = x1 * (1 - tminus1) + x2 * tminus1;
                    newRunXY_ts[tt, 1] = y1 * (1 - tminus1) + y2 * tminus1;
                }
                else
                {
                    // Advances to the last track time not after tminus: t1 becomes that time and
                    // index2 - 1 its step index.
                    while (c1 + index2 * dt1 <= tminus)
                    {
                        t1 = c1 + index2 * dt1;
                        index2 = index2 + 1;
                    }

                    //Get the data at the specified index and check it's of the correct data type
                    batchData = (IDfsItemData<double>)file.ReadItemTimeStep(trajData.items[0], index2 - 1);

                    // items[0] supplies x and items[1] supplies y; each item is read as a single
                    // value, element 0, per time step.
                    x1 = batchData.Data[0];

                    batchData = (IDfsItemData<double>)file.ReadItemTimeStep(trajData.items[1], index2 - 1);

                    y1 = batchData.Data[0];

                    // If a later track step exists, it becomes the right end of the bracket and
                    // the position is interpolated from the pair.
                    if (index2 <= ts1 - 1)
                    {
                        t2 = c1 + index2 * dt1;

                        batchData = (IDfsItemData<double>)file.ReadItemTimeStep(trajData.items[0], index2);

                        x2 = batchData.Data[0];

                        batchData = (IDfsItemData<double>)file.ReadItemTimeStep(trajData.items[1], index2);

                        y2 = batchData.Data[0];

                        // Example: with track times c1 and c1 + 60 and tminus = c1 + 20 the
                        // fraction is 1/3, so x = 2/3 * x1 + 1/3 * x2.
                        tminus1 = (tminus - t1) / dt1;
                        newRunXY_ts[tt, 0] = x1 * (1 - tminus1) + x2 * tminus1;
                        newRunXY_ts[tt, 1] = y1 * (1 - tminus1) + y2 * tminus1;
                    }
                    else if (t1 == newRunEnd)
                    {
                        // At the track's last step only an exact match with the run end is
                        // accepted, and the position is that last recorded one.
                        newRunXY_ts[tt, 0] = x1;
                        newRunXY_ts[tt, 1] = y1;
                    }
                    else
                    {
                        // Error
                        xyShipTime.error = 1;
                        xyShipTime.errorStr = "Error in track interpolation.";
                        file.Close();
                        return xyShipTime;
                    }
                }

                // Reprojection goes from the track projection to geographic coordinates and on to
                // the mesh projection, overwriting the interpolated position in place.
                if (movingVesselOnMesh)
                {
                    cart1.Proj2Geo(newRunXY_ts[tt, 0], newRunXY_ts[tt, 1], out latLon[0], out latLon[1]);
                    cart2.Geo2Proj(latLon[0], latLon[1], out newRunXY_ts[tt, 0], out newRunXY_ts[tt, 1]);
                }

                // shipTime counts seconds from the run start, not absolute time.
                xyShipTime.shipTime[tt] = tt * simTime.ts;
                xyShipTime.xy[tt, 0] = newRunXY_ts[tt, 0];
                xyShipTime.xy[tt, 1] = newRunXY_ts[tt, 1];
            }
            // error is set to 0 only after every step succeeded.
            xyShipTime.error = 0;

            file.Close();
            return xyShipTime;
        }

        /// <summary>
        /// Reads a text table of x y pairs, one pair per line, separated by whitespace.
        /// </summary>
        public double[,] ReadXYData(string XYData)
        {
            // The StreamReader object
            StreamReader inFile = new StreamReader(XYData);
            NumberStyles styles = NumberStyles.Any;
            CultureInfo culture = CultureInfo.CreateSpecificCulture("en-GB");

            string line;
            string[] testInfos;
            // The file is read twice: once to count its lines for the array size, then line by
            // line through the stream.
            int lineCount = File.ReadAllLines(XYData).Count();
            double[,] XYDataArr = new double[lineCount, 2];

            for (int i = 0; i < lineCount; i++)
            {
                line = inFile.ReadLine();
                // Every line, the last included, needs two fields: an empty line splits into a
                // single empty token and the second index throws. Extra fields are ignored and
                // fields that do not parse become 0.
                testInfos = Regex.Split(line.Trim(), @"\s+");

                double.TryParse(testInfos[0], styles, culture, out XYDataArr[i, 0]);
                double.TryParse(testInfos[1], styles, culture, out XYDataArr[i, 1]);
            }

            inFile.Close();
            return XYDataArr;
        }

        /// <summary>
        /// Reads a triangle table: a header line that is skipped, a line with the triangle count,
        /// then one line of three node indices per triangle.
        /// </summary>
        public int[,] Readtmesh2(string tmesh2str)
        {
            int[,] tmesh2; // get all information that is saved in the tri.mesh structure

            // The StreamReader object
            StreamReader inFile = new StreamReader(tmesh2str);
            NumberStyles styles = NumberStyles.Any;
            CultureInfo culture = CultureInfo.CreateSpecificCulture("en-GB");

            // Skip the header line
            inFile.ReadLine();

            string line = "";
            line = inFile.ReadLine();
            string[] testInfos;

            // Convert to number of triangles
            int nTri;
            // A count that does not parse gives 0 and an empty table.
            int.TryParse(line, styles, culture, out nTri);

            // Create 2D array to store tn
            tmesh2 = new int[nTri, 3];

            // Loop for all tn values
            for (int i = 0; i < nTri; i++)
            {
                line = inFile.ReadLine();
                testInfos = Regex.Split(line.Trim(), @"\s+");

                // Indices are kept as written; linearTinTerp and tSearch use them directly as
                // 0-based point rows, without subtracting 1.
                int.TryParse(testInfos[0], styles, culture, out tmesh2[i, 0]);
                int.TryParse(testInfos[1], styles, culture, out tmesh2[i, 1]);
                int.TryParse(testInfos[2], styles, culture, out tmesh2[i, 2]);
            }

            inFile.Close();
            // Return the tn values
            return tmesh2;
        }

        /// <summary>
        /// Interpolates a linear-tin at points
        /// </summary>
        /// <param name="p">Points p</param>
        /// <param name="t">Triangles t</param>
        /// <param name="f">Values in points</param>
        /// <param name="xi">Interpolation points x</param>
        /// <param name="yi">Interpolation points y</param>
        /// <returns>Returns the interpolated values</returns>
        public double[] linearTinTerp(double[,] p, int[,] t, double[] f, double[] xi, double[] yi)
        {
            // Interpolates f linearly inside the triangle holding each query point, weighting each
            // corner value by the area of the sub-triangle opposite it.
            int pLen = p.GetLength(0);
            int xiLen = xi.Length;
            double[] xp = new double[pLen];
            double[] yp = new double[pLen];
            double[,] coordsC = new double[xiLen, 2];
            int[] t1 = new int[xiLen];
            int[] t2 = new int[xiLen];
            int[] t3 = new int[xiLen];
            double[,] twoLenghts1 = new double[xiLen, 2];
            double[,] twoLenghts2 = new double[xiLen, 2];
            double[,] twoLenghts3 = new double[xiLen, 2];
            double[] tArea = new double[xiLen];
            double[] tArea1 = new double[xiLen];
            double[] tArea2 = new double[xiLen];
            double[] tArea3 = new double[xiLen];
            int counter = 0;
            // Collect the values
            for (int i = 0; i < pLen; i++)
            {
                xp[i] = p[i, 0];
                yp[i] = p[i, 1];
            }

            //Find the points triangles and barycentrics
            int[] tList = tSearch(xp, yp, t, xi, yi);

            // Go through the test points
            for (int k= 0; k<tList.Length; k++)
            {
                // Points outside every triangle (tList -1) are skipped and counter advances only
                // for found points, so output entry m belongs to the m-th found point, not to the
                // m-th query point.
                if (tList[k] >= 0)
                {
                    // Save the values 
                    coordsC[counter, 0] = xi[k];
                    coordsC[counter, 1] = yi[k];
                    t1[counter] = t[tList[k], 0];
                    t2[counter] = t[tList[k], 1];
                    t3[counter] = t[tList[k], 2];

                    // THe difference between the new point and the first point
                    twoLenghts1[counter, 0] = coordsC[counter, 0] - p[t1[counter], 0];
                    // twoLenghtsK is the vector from corner K to the query point; rows of t are
                    // used directly as 0-based rows of p.
                    twoLenghts1[counter, 1] = coordsC[counter, 1] - p[t1[counter], 1];

                    // THe difference between the new point and the second point
                    twoLenghts2[counter, 0] = coordsC[counter, 0] - p[t2[counter], 0];
                    twoLenghts2[counter, 1] = coordsC[counter, 1] - p[t2[counter], 1];

                    // THe difference between the new point and the third point
                    twoLenghts3[counter, 0] = coordsC[counter, 0] - p[t3[counter], 0];
                    twoLenghts3[counter, 1] = coordsC[counter, 1] - p[t3[counter], 1];

                    // Compute the areas
                    tArea1[counter] = Math.Abs(twoLenghts3[counter, 0] * twoLenghts2[counter, 1] - twoLenghts3[counter, 1] * twoLenghts2[counter, 0]);
                    // Each cross product is twice the area of the sub-triangle formed by the point
                    // and two corners; tArea1 uses corners 2 and 3 and so weights corner 1.
                    tArea2[counter] = Math.Abs(twoLenghts1[counter, 0] * twoLenghts3[counter, 1] - twoLenghts1[counter, 1] * twoLenghts3[counter, 0]);
                    // For the triangle (0,0), (2,0), (0,2) and the point (0.5, 0.5): tArea1 = 2,
                    // tArea2 = 1, tArea3 = 1, summing to 4, twice the triangle area.
                    tArea3[counter] = Math.Abs(twoLenghts1[counter, 0] * twoLenghts2[counter, 1] - twoLenghts1[counter, 1] * twoLenghts2[counter, 0]);

                    // One extra value 
                    counter++;
                }
            }

            // Interpolate
            for (int m = 0; m < tArea.Length; m++)
            {
                // The weights are normalised by their sum, giving f1 * 0.5 + f2 * 0.25 + f3 * 0.25
                // in the example above. Entries past the number of found points have zero areas
                // and come out as 0/0, NaN, when f[0] is finite.
                tArea[m] = (tArea1[m] * f[t1[m]] + tArea2[m] * f[t2[m]] + tArea3[m] * f[t3[m]]) / (tArea1[m] + tArea2[m] + tArea3[m]);
            }
            return tArea;
        }

        /// <summary>
        /// Fast search of triangles using an spatial index for triangles
        /// </summary>
        /// <param name="x">List of coordinates x</param>
        /// <param name="y">List of coordinates y</param>
        /// <param name="tri">Triangle indices</param>
        /// <param name="xi">Locations to triangulate x</param>
        /// <param name="yi">Locations to triangulate y</param>
        /// <returns>Starting indexes 0 based, -1 where a point lies in no triangle</returns>
        public int[] tSearch(double[] x, double[] y, int[,] tri, double[] xi, double[] yi)
        {
            // For each query point, returns the 0-based index of the first triangle in tri that
            // strictly contains it, or -1; every triangle is tested against every point not yet
            // assigned.
            int index0, index1, index2;
            double d0, d1, d2;
            int ntri = tri.GetLength(0);
            int ntripts = tri.GetLength(1);
            int m = xi.Length;
            double[] tq = new double[m];
            int[] ti = new int[m];

            // Initialise tq with NaN
            for (int i_init = 0; i_init < m; i_init++)
            {
                // NaN marks points not yet assigned to a triangle.
                tq[i_init] = Double.NaN;
            }

            // ny t matrix
            int[] newTri = new int[ntri * ntripts];
            // Flattens tri row by row, so triangle i's corners sit at i*ntripts to i*ntripts + 2;
            // only the first three columns are used.
            int iVal = 0;
            for (int l = 0; l < ntri; l++)
            {
                for (int p = 0; p < ntripts; p++)
                {
                    newTri[iVal] = tri[l, p];
                    iVal++;
                }
            }

            // Loop throgh the triangles
            for (int i = 0; i < ntri; i++)
            {
                // Get x, y coordinates of tri corners
                index0 = newTri[i * ntripts];
                index1 = newTri[(i * ntripts) + 1];
                index2 = newTri[(i * ntripts) + 2];

                // Signed distance of Test Corners to triangle sides
                d0 = (x[index1] - x[index0]) * (y[index2] - y[index0]) - (y[index1] - y[index0]) * (x[index2] - x[index0]);
                // d0, d1 and d2 are cross products telling on which side of each edge the opposite
                // corner lies; for any triangle all three equal twice its signed area.
                d1 = (x[index2] - x[index1]) * (y[index0] - y[index1]) - (y[index2] - y[index1]) * (x[index0] - x[index1]);
                d2 = (x[index0] - x[index2]) * (y[index1] - y[index2]) - (y[index0] - y[index2]) * (x[index1] - x[index2]);

                // Loop through a number of test coordinates
                for (int i_val = 0; i_val < m; i_val++)
                {
                    // Find the point that has not been set yet ( NaN ) and check if the test point is within the triangle
                    if (Double.IsNaN(tq[i_val]) &&
                        ((x[index1] - x[index0]) * (yi[i_val] - y[index0]) - (y[index1] - y[index0]) * (xi[i_val] - x[index0])) * d0 > 0 &&                   // test distance to line index0-2
                        ((x[index2] - x[index1]) * (yi[i_val] - y[index1]) - (y[index2] - y[index1]) * (xi[i_val] - x[index1])) * d1 > 0 &&                   // test distance to line index1-3
                        ((x[index0] - x[index2]) * (yi[i_val] - y[index2]) - (y[index0] - y[index2]) * (xi[i_val] - x[index2])) * d2 > 0)                     // test distance to line index2-1
                    {
                        // triangle is candidat
                        tq[i_val] = i; // save 0 based !!!
                    }
                }
            }

            // Save values
            for (int k = 0; k < m; k++)
            {
                // A point was taken when each edge sees it on the same side as the opposite
                // corner, product > 0; points on an edge or vertex and any triangle with d = 0
                // never match, and the lowest matching triangle index wins because assigned points
                // are skipped.
                ti[k] = Double.IsNaN(tq[k]) ? -1 : Convert.ToInt32(tq[k]);
            }

            // return the found triangles
            return ti;
        }

        /// <summary>
        /// For each element of a that occurs in b, records the value (C), its position in a (IA)
        /// and the first matching position in b (IB), in the order of a. Repeats in a are all kept:
        /// a = {3, 5, 3}, b = {5, 3} gives C = {3, 5, 3}, IA = {0, 1, 2}, IB = {1, 0, 1}.
        /// </summary>
        public Intersection Intersect(int[] a, int[] b)
        {
            Intersection intersection = new Intersection();
            int aLen = a.Length;
            int bLen = b.Length;

            // The first pass only counts matches so the output arrays can be sized; the second
            // pass repeats the same search and fills them.
            int partChange = 0;

            // search for amounts double unique values
            for (int i = 0; i < aLen; i++)
            {
                for (int j = 0; j < bLen; j++)
                {
                    if (a[i] == b[j])
                    {
                        partChange++;
                        break;
                    }
                }
            }

            int[] B1 = new int[partChange];
            int[] A1 = new int[partChange];
            int[] C1 = new int[partChange];

            partChange = 0;

            for (int i = 0; i < aLen; i++)
            {
                for (int j = 0; j < bLen; j++)
                {
                    if (a[i] == b[j])
                    {
                        C1[partChange] = a[i];
                        A1[partChange] = i;
                        B1[partChange] = j;
                        partChange++;
                        break;
                    }
                }
            }

            intersection.C = C1;
            intersection.IA = A1;
            intersection.IB = B1;
            return intersection;
        }

        /// <summary>
        /// Get signed area of polygon
        /// </summary>
        /// <param name="polygon">The polygon points</param>
        /// <returns>Returns the signed area</returns>
        public double PolygonArea(IEnumerable<PointD> polygon)
        {
            // Shoelace sum over consecutive vertices, with the closing edge from the last vertex
            // to the first added after the loop, so the polygon need not repeat its first point; a
            // repeated first point only adds a zero term.
            using (IEnumerator<PointD> e = polygon.GetEnumerator())
            {
                // No points give 0, and a single point also gives 0 because its closing term
                // cancels.
                if (!e.MoveNext()) return 0;

                PointD first = e.Current;
                PointD prev = first;
                double sum = 0;

                while (e.MoveNext())
                {
                    PointD current = e.Current;

                    // Each term is current.X * prev.Y - prev.X * current.Y, so counter-clockwise
                    // vertices give a negative sum: the unit square (0,0), (1,0), (1,1), (0,1)
                    // sums to -2, an area of -1.
                    sum += (current.X * prev.Y) - (prev.X * current.Y);

                    prev = current;
                }

                sum += (first.X * prev.Y) - (prev.X * first.Y);

                return sum / 2;
            }
        }

        /// <summary>
        /// Bilinear interpolation on a square mesh grid
        /// </summary>
        /// <param name="X">Square mesh grid X (sorted, evenly spaced, unique values)</param>
        /// <param name="Y">Square mesh grid Y (sorted, evenly spaced, unique values)</param>
        /// <param name="Z">Data at each (X,Y) point</param>
        /// <param name="xi">Interpolation locations x</param>
        /// <param name="yi">Interpolation locations y</param>
        /// <returns>Returns the interpolated values of Z at (xi, yi)</returns>
        public double[] BiLinearInterp(double[,] X, double[,] Y, double[,] Z, double[] xi, double[] yi)
        {
            // X and Y must be grids in the MeshGridCalc2D layout, rows following y and columns
            // following x, with even spacing checked below; any failed check returns all zeros
            // without an error.
            int xLenRoA = X.GetLength(0);
            int xLenCoA = X.GetLength(1);

            int xiLen = xi.Length;
            double[] zi = new double[xiLen];

            // Check if y and x is of the correct dimension
            if (xLenRoA != Y.GetLength(0))
            {
                return zi;
            }

            if (xLenCoA != Y.GetLength(1))
            {
                return zi;
            }

            if (xiLen != yi.Length)
            {
                return zi;
            }

            // Allocate buffer
            double[] X1 = new double[xLenCoA];
            // Only the first row of X and the first column of Y are read, and each needs at least
            // two entries for the spacing to exist.
            double[] Y1 = new double[xLenRoA];

            // Get the first row of the input matrix
            double D1 = X[0, 1] - X[0, 0];

            // Get the first column of the input matrix
            double D2 = Y[1, 0] - Y[0, 0];

            int i;
            // Get first line of X
            for (i = 0; i < xLenCoA; i++)
            {
                X1[i] = X[0, i];
                // A spacing is accepted as uniform when it is within 1e-10 of D1.
                if (i > 0 && Math.Abs((X[0, i] - X[0, i - 1]) - D1) > Math.Pow(10, -10)) // abs(X(1,n) - X(1,n-1) - D1) > eps
                {
                    // grid is not squared
                    return zi;
                }
            }

            int t;
            // Get first column of Y
            for (t = 0; t < xLenRoA; t++)
            {
                Y1[t] = Y[t, 0];
                // Rows of Y must be evenly spaced within the same 1e-10 tolerance as the columns
                // of X.
                if (t > 0 && Math.Abs(Y[t, 0] - Y[t - 1, 0] - D2) > Math.Pow(10, -10))
                {
                    // grid is not squared
                    return zi;
                }
            }

            int index1X1 = 0;
            int index2X1 = 0;
            int index1Y1 = 0;
            int index2Y1 = 0;

            // allocate buffer
            double[] a = new double[xiLen];
            double[] b = new double[xiLen];

            // Do the interpolation
            for (int j = 0; j < xiLen; j++)
            {
                // Find relevant part of X1
                for (i = 0; i < xLenCoA; i++)
                {
                    // index2X1 is the first grid x strictly greater than xi and index1X1 the one
                    // before, so a value equal to a grid x uses that grid point as left end. An xi
                    // below the first grid x gives index -1 and throws; an xi at or beyond the
                    // last grid x finds no larger value and keeps the indices from the previous
                    // point, 0 for the first.
                    if (X1[i] > xi[j])
                    {
                        index2X1 = i;
                        index1X1 = i - 1;
                        break;
                    }
                }

                // Find relevant part of Y1
                for (i = 0; i < xLenRoA; i++)
                {
                    // Same search along y, selecting the rows of Z.
                    if (Y1[i] > yi[j])
                    {
                        index2Y1 = i;
                        index1Y1 = i - 1;
                        break;
                    }
                }

                // a interpolates along x on the lower row, b on the upper row. With grid x 0, 1, 2
                // and xi = 0.25: index1 = 0, index2 = 1 and a = 0.75 * Z[r,0] + 0.25 * Z[r,1].
                a[j] = (X1[index2X1] - xi[j]) / (X1[index2X1] - X1[index1X1]) * Z[index1Y1, index1X1] +
                                (xi[j] - X1[index1X1]) / (X1[index2X1] - X1[index1X1]) * Z[index1Y1, index2X1];

                b[j] = (X1[index2X1] - xi[j]) / (X1[index2X1] - X1[index1X1]) * Z[index2Y1, index1X1] +
                              (xi[j] - X1[index1X1]) / (X1[index2X1] - X1[index1X1]) * Z[index2Y1, index2X1];

                // a and b are then blended along y with the same linear weights.
                zi[j] = (Y1[index2Y1] - yi[j]) / (Y1[index2Y1] - Y1[index1Y1]) * a[j] +
                             (yi[j] - Y1[index1Y1]) / (Y1[index2Y1] - Y1[index1Y1]) * b[j];
            }
            return zi;
        }

        /// <summary>
        /// Bilinear interpolation of Z at (xi, yi) through fractional grid indices: each query is
        /// located on the sorted grid axes by merging and sorting, turned into a 1-based fractional
        /// index, then combined with Z read column by column. xi and yi must have the same length,
        /// and each axis needs at least two points.
        /// </summary>
        public double[] interp2(double[,] X, double[,] Y, double[,] Z, double[] xi, double[] yi)
        {
            int xLenRoA = X.GetLength(0);
            int xLenCoA = X.GetLength(1);

            int xiLen = xi.Length;

            // Fill x1
            double[] X1 = new double[xLenCoA];
            double[] Y1 = new double[xLenRoA];
            int xLen2 = xLenCoA;
            int yLen2 = xLenRoA;
            int ii;
            // X1 is the x axis from the first row of X and Y1 the y axis from the first column of
            // Y; both must be ascending.
            for (ii = 0; ii < xLen2; ii++)
            {
                X1[ii] = X[0, ii];
            }

            // Fill y1
            for (ii = 0; ii < yLen2; ii++)
            {
                Y1[ii] = Y[ii, 0];
            }

            // Matlab: @[b,idx] = sort(xi);
            Sort_b_idx sortSol = Sort(xi);
            // b is xi sorted ascending, and idx maps each sorted position back to its query.
            double[] b = sortSol.b;
            int[] idx = sortSol.idx;

            double[] x2 = new double[xLen2 + xiLen];

            // Matlab: x2=cat(1,x1(:),p(:));
            for (ii=0; ii< xLen2 + xiLen; ii++)
            {
                // Grid values come first and sorted queries after them in x2, so for equal keys
                // the stable sort keeps the grid value ahead of the query.
                if (ii < xLen2)
                {
                    x2[ii] = X1[ii];
                }
                else
                {
                    x2[ii] = b[ii - xLen2];
                }
            }

            // After sorting, ind[k] is the x2 position of the k-th smallest value.
            sortSol = Sort(x2);
            b = sortSol.b;
            int[] ind = sortSol.idx;

            int[] indind = new int[xLen2 + xiLen];
            int[] ind2 = new int[xiLen];
            int[] indR = new int[xiLen];
            double[] indify = new double[xiLen];

            // Matlab: indind(ind)=1:length(ind);
            for (ii=0; ii< xLen2 + xiLen; ii++)
            {
                // indind is the inverse permutation, the sorted position of every x2 entry.
                indind[ind[ii]] = ii;
            }

            // Matlab: ind2 = indind(xlen2+1:end)-(1:length(p)); here 0-based, the grid point left of p
            for (ii=0; ii < xiLen; ii++)
            {
                // The k-th sorted query sits at sorted position indind[xLen2 + k] with k queries
                // before it, so subtracting k leaves the count of grid values at or below it, and
                // minus 1 the 0-based grid point to its left. Grid 0, 10, 20 and query 12 sort to
                // 0, 10, 12, 20; the query is at position 2, giving index 1, x = 10.
                ind2[ii] = indind[xLen2 + ii]-ii-1;
            }

            // Matlab: iq(idx) = ind2;
            for (ii=0; ii< xiLen; ii++)
            {
                // Indices are put back into the order of xi.
                indR[idx[ii]] = ind2[ii];
            }

            // Clamp the indexes to the range 0 .. xlen-2
            for (ii=0; ii<xiLen; ii++)
            {
                // Clamped to 0..length-2 so that index+1 stays inside the axis. Points beyond the
                // end therefore extrapolate from the last full cell.
                indR[idx[ii]] = Math.Min(Math.Max(0, indR[idx[ii]]), xLen2 - 2);
            }

            // Fractional index of the x interpolation points
            for (ii=0; ii<xiLen; ii++)
            {
                // Fractional 1-based index: left index + 1 plus the fraction of the cell, so query
                // 12 in the example gives 2 + 0.2 = 2.2.
                indify[ii] = indR[ii] + 1 + (xi[ii] - X1[indR[ii]]) / (X1[indR[ii]+1]-X1[indR[ii]]);
            }

            // Matlab. [b,idx] = sort(yi);
            sortSol = Sort(yi);
            // The y axis is handled exactly like x: merge with sorted yi, sort, invert the
            // permutation and subtract each query's rank.
            b = sortSol.b;
            idx = sortSol.idx;

            // yi 2
            double[] y1 = new double[yLen2 + xiLen];

            // Matlab: y2=cat(1,y1(:),q(:));
            for (ii = 0; ii < yLen2 + xiLen; ii++)
            {
                if (ii < yLen2)
                {
                    y1[ii] = Y1[ii];
                }
                else
                {
                    y1[ii] = b[ii - yLen2];
                }
            }


            // Matlab: [y2,ind]=sort(y2);
            sortSol = Sort(y1);
            b = sortSol.b;
            ind = sortSol.idx;

            int[] indind2 = new int[yLen2 + xiLen];
            int[] ind3 = new int[xiLen];
            int[] indR2 = new int[xiLen];
            double[] indify2 = new double[xiLen];

            // Matlab: indind(ind)=1:length(ind);
            for (ii = 0; ii < yLen2 + xiLen; ii++)
            {
                indind2[ind[ii]] = ii;
            }

            // Matlab: ind2=indind(ylen2+1:end)-(1:length(q)); here 0-based, the grid point below q
            for (ii = 0; ii < xiLen; ii++)
            {
                ind3[ii] = (indind2[yLen2 + ii]) - (ii) - 1;
            }

            // Matlab: iq(idx)=ind2;
            for (ii = 0; ii < xiLen; ii++)
            {
                indR2[idx[ii]] = ind3[ii];
            }

            // Clamp the indexes to the range 0 .. ylen-2
            for (ii = 0; ii < xiLen; ii++)
            {
                indR2[idx[ii]] = Math.Min(Math.Max(0, indR2[idx[ii]]), yLen2 - 2);

            }

            // Fractional index of the y interpolation points
            for (ii = 0; ii < xiLen; ii++)
            {
                // Fractional 1-based row index of each query, built like indify.
                indify2[ii] = indR2[ii] + 1 + (yi[ii] - Y1[indR2[ii]]) / (Y1[indR2[ii]+1]-Y1[indR2[ii]]);
            }

            //Matlab: R(1:5)=1:5;
            double[] R1 = new double[xLenCoA];
            // R1 and R2 are 1-based column and row numbers, so the grid made from them spans
            // 1..columns and 1..rows.
            for (ii = 1; ii <= xLenCoA; ii++)
            {
                R1[ii-1] = ii;
            }

            // Matlab: R2(1:6)=1:6;
            double[] R2 = new double[yLen2];
            for (ii = 1; ii <= yLen2; ii++)
            {
                R2[ii-1] = ii;
            }


            //Matlab: [BBB,III]=meshgrid(R,R2);
            // Make the map
            MeshGrid2D meshGrid = MeshGridCalc2D(R1, R2);

            double[] indify1 = new double[xiLen];
            double[] indify11 = new double[xiLen];
            int[] indp = new int[xiLen];
            int counterIndp1 = 0;
            int counterIndp2 = 0;

            for (ii = 0; ii < xiLen; ii++)
            {
                // With meshGrid.X running from 1 to xLenCoA this expression equals indify itself;
                // likewise indify11 equals indify2.
                indify1[ii] = 1 + (indify[ii] - meshGrid.X[0, 0]) / (meshGrid.X[xLenRoA-1, xLenCoA-1] - meshGrid.X[0, 0]) * (xLenCoA - 1);
                indify11[ii] = 1 + (indify2[ii] - meshGrid.Y[0, 0]) / (meshGrid.Y[xLenRoA-1, xLenCoA-1]-meshGrid.Y[0, 0]) * (xLenRoA - 1);
                // A fractional index outside 1..count is replaced by 1, which selects the first
                // column, or below the first row, with zero fraction.
                if (indify1[ii]<1 || indify1[ii]>xLenCoA)
                {
                    indify1[ii] = 1;
                }

                if (indify11[ii]<1 || indify11[ii]>xLenRoA)
                {
                    indify11[ii] = 1;
                }

                // This is the 0-based column-major linear index, (floor(row) - 1) + floor(col - 1) *
                // rows, of the 1-based fractional row and column.
                indp[ii] = (int)(Math.Floor(indify11[ii]) - 1 + Math.Floor(indify1[ii] - 1) * xLenRoA);
                // A point exactly on the last column or row would need data one past the end; such
                // points are counted here and moved one cell back below. With 3 rows, row 2.4 and
                // column 2.2 give indp = 1 + 1 * 3 = 4, the element Z[1, 1].
                if (indify1[ii] == xLenCoA)
                {
                    counterIndp1++;
                }
                if (indify11[ii] == xLenRoA)
                {
                    counterIndp2++;
                }
            }

            int[] indOfI = new int[counterIndp1];
            int[] indOfI2 = new int[counterIndp2];
            int k = 0;
            int k2 = 0;
            for (ii = 0; ii < xiLen; ii++)
            {
                if (indify1[ii] == xLenCoA)
                {
                    // index was changed
                    indOfI[k] = ii;
                    k++;
                }

                if (indify11[ii] == xLenRoA)
                {
                    // index was changed
                    indOfI2[k2] = ii;
                    k2++;
                }
            }

            for(ii=0; ii<xiLen; ii++)
            {
                // Only the fractional parts remain as weights; the integer parts are already in
                // indp.
                indify1[ii] = indify1[ii] - Math.Floor(indify1[ii]);
                indify11[ii] = indify11[ii] - Math.Floor(indify11[ii]);
            }

            // Shift the points on the last column
            for (ii=0; ii<counterIndp1; ii++)
            {
                // A last-column point takes fraction 1 in the previous cell, which gives the same
                // value without reading past the array.
                indify1[indOfI[ii]] = indify1[indOfI[ii]] + 1;
                indp[indOfI[ii]] = indp[indOfI[ii]] - xLenRoA;
            }

            // Shift the points on the last row
            for (ii=0; ii<counterIndp2; ii++)
             {
                indify11[indOfI2[ii]] = indify11[indOfI2[ii]] + 1;
                // A last-row point likewise moves one row up with fraction 1.
                indp[indOfI2[ii]] = indp[indOfI2[ii]] - 1;
            }

            // Nach Matlab: ndind = reshape(ndind,size(Z));
            double[] finalTry = new double[xiLen];

            // Z is flattened column by column, so indp + 1 is the next row and indp + xLenRoA the
            // next column.
            double[] zReshaped = new double[xLenRoA*xLenCoA];
            int counter = 0;
            for(ii=0; ii< xLenCoA; ii++)
            {
                
                for(int jj=0; jj<xLenRoA; jj++)
                {
                    zReshaped[counter] = Z[jj, ii];
                    counter++;
                }
            }

            for (ii=0; ii<xiLen; ii++)
            {
                double t0 = 1 - indify11[ii];
                // Bilinear blend: inside each of the two columns the rows are mixed with weight
                // indify11, then the two columns with weight indify1.
                finalTry[ii] = (zReshaped[indp[ii]] * t0 + zReshaped[indp[ii]+1] * indify11[ii]) * (1 - indify1[ii]) +
                                        (zReshaped[indp[ii] + xLenRoA] * t0 + zReshaped[indp[ii] + xLenRoA + 1] * indify11[ii]) * indify1[ii];
            }

            return finalTry;
        }

        /// <summary>
        /// Sort the values in asceding order
        /// </summary>
        /// <param name="a">The unsorted array</param>
        /// <returns>Returns the sorted array and the indexes of the unsorted array</returns>
        public Sort_b_idx Sort(double[] a)
        {
            // Returns a ascending in b and, in idx, the original index of each sorted value.
            // OrderBy is stable, so equal values keep their input order; {3, 1, 2} gives b = {1,
            // 2, 3} and idx = {1, 2, 0}. NaN sorts before every number under the default double
            // comparison.
            Sort_b_idx sort = new Sort_b_idx();
            
            List<double> myArr = a.ToList();

            List<KeyValuePair<double, int>> sortedArr = myArr.Select((x, i) => new KeyValuePair<double, int>(x, i)).OrderBy(x => x.Key).ToList<KeyValuePair<double, int>>();
            
            // Take the elements
            List<double> values = sortedArr.Select(x => x.Key).ToList();
            List<int> indexes = sortedArr.Select(x => x.Value).ToList();

            double[] valuesArr = values.ToArray();
            int[] indexesArr = indexes.ToArray();

            sort.b = valuesArr;
            sort.idx = indexesArr;

            return sort;
        }

        /// <summary>
        /// Calculates points inside a rectangle wihtout duplicates and in the northern hemishpere
        /// </summary>
        /// <param name="x">Points to test if they are within the polyong - x values</param>
        /// <param name="y">Points to test if they are within the polyong - y values</param>
        /// <param name="xv">Rectangle x values</param>
        /// <param name="yv">Rectangle y values</param>
        /// <returns>Returns 1 if the points are within the rectangle, 0 if they are not</returns>
        public int[] InRectangle(double[] x, double[] y, double[] xv, double[] yv)
        {
            int xLen = x.Length;

            // declare stat / inside array
            int[] stat = new int[xLen];

            // An empty xv or yv makes Min and Max throw InvalidOperationException.
            double xMin = xv.Min();
            double xMax = xv.Max();
            double yMin = yv.Min();
            double yMax = yv.Max();

            // Rectangle consists only of tho points 
            for (int i=0; i< xLen; i++)
            {
                // Only the bounding box of xv and yv is used, with inclusive edges, so a rotated
                // rectangle is treated as its axis-aligned box.
                if (x[i] >= xMin && x[i] <= xMax && y[i] >= yMin && y[i] <= yMax)
                {
                    stat[i] = 1;
                }
                else
                {
                    stat[i] = 0;
                }
            }

            return stat;
        }

        /// <summary>
        /// Compute hulls and pressure forces
        /// </summary>
        /// <param name="xver">3D array with vessel coordinated</param>
        /// <param name="neqn">Number of vessel hull elements</param>
        /// <param name="IS">2 element bnary array with IS[0] = equal to 1 - the body is symmetric about the z=0 plane; IS[1] = equal to 1 - the body is symmetric about the y=0 plane</param>
        /// <param name="xbody">6 element array containing the body position (x,y,z components) and orientation (rotation around x-axis, rotation around y-axis, rotation around z-axis)</param>
        /// <returns>Returns the geometric properties of the vessel including the volumne and the center of gravity</returns>
        public VesselGeometry Poten_GEOM(double[,] xver, int neqn, int[] IS, double[] xbody)
        {
            // Splits xver into panels of four consecutive corner rows, computes each panel's
            // frame, centroid and area moments with CalcPannelGeom, and sums area-weighted normal
            // and moment terms. Three volume estimates from the x, y and z normal sums are
            // combined by taking their median, which then scales the moment sums into the buoyancy
            // centre xcb.
            VesselGeometry vesselGeometry = new VesselGeometry();

            // Degree to radians conversion
            double Pi180 = Math.PI / 180;
            // eps is the smallest accepted volume estimate; below it the scale factor vol is set
            // to 0.
            double eps = 1.0E-30;
            double zsurf = -0.9999;
            // zsurf and wept decide which panels contribute; see the draft selection inside the
            // loop.
            double wept = -0.0001;

            // Axis rotation
            double cx = 0, cy = 0;

            // body velocities
            double dudx, dudy, dvdx, dvdy, dady, dady2;

            // hydrostatic restoring coefficients and added mass
            double[] pforce = new double[12];

            //Array allocations
            double[,] xver2 = new double[4, 3];
            double[,] x = new double[3, neqn];
            double[,,] dir = new double[3, 3, neqn];
            double[,] xv = new double[4, neqn];
            double[,] yv = new double[4, neqn];
            double[,] the = new double[13, neqn];
            double[,] side = new double[4, neqn];
            double[,,] gaussx = new double[4, 3, neqn];
            double[,] gaussw = new double[4, neqn];
            int ier;

            double[] force = new double[4];
            double[,,] omega = new double[4, 3, neqn];

            // Hydrostatic force
            double[,] draft = new double[6, neqn];

            // Calculation of cosine of coordinate string rotation around z axis
            if (xbody[3] == 0)
            {
                // Without rotation cx and cy are set exactly, avoiding cos and sin rounding.
                cx = 1;
                cy = 0;
            }
            else
            {
                // xbody[3] is an angle in degrees about the z axis.
                double temp = Pi180 * xbody[3];
                cx = Math.Cos(temp);
                cy = Math.Sin(temp);
            }

            Panel panel2 = new Panel();
            for (int i = 0; i < neqn; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Panel i uses rows 4i to 4i + 3 of xver, so xver needs 4 * neqn rows.
                        xver2[j, k] = xver[4 * i + j, k];
                    }
                }

                // Each call returns a new Panel whose values are copied into the per-panel arrays
                // below, with the panel index in the last dimension.
                panel2 = CalcPannelGeom(xver2, i);

                // Quadrature flag
                int quad = 0;
                ier = panel2.ier;
                for (int j = 0; j < x.GetLength(0); j++)
                {
                    x[j, i] = panel2.xctp[j];
                }

                for (int j = 0; j < dir.GetLength(0); j++)
                {
                    for (int k = 0; k < dir.GetLength(1); k++)
                    {
                        dir[j, k, i] = panel2.dirp[j, k];
                    }
                }

                for (int j = 0; j < xv.GetLength(0); j++)
                {
                    xv[j, i] = panel2.xvp[j];
                }

                for (int j = 0; j < yv.GetLength(0); j++)
                {
                    yv[j, i] = panel2.yvp[j];
                }

                for (int j = 0; j < the.GetLength(0); j++)
                {
                    the[j, i] = panel2.s[j];
                }

                for (int j = 0; j < side.GetLength(0); j++)
                {
                    side[j, i] = panel2.side[j];
                }

                for (int j = 0; j < gaussx.GetLength(0); j++)
                {
                    for (int k = 0; k < gaussx.GetLength(1); k++)
                    {
                        gaussx[j, k, i] = panel2.gaussx[j, k];
                    }
                }

                for (int j = 0; j < gaussw.GetLength(0); j++)
                {
                    gaussw[j, i] = panel2.gaussw[j];
                }


                // Panels flagged with ier = 1 by CalcPannelGeom, area below 1e-10, add nothing.
                if (ier != 1)
                {
                    // hydrostatic restoring
                    if (dir[2, 2, i] > zsurf || x[2, i] + xbody[2] < wept)
                    {
                        // draft keeps its zeros only for a panel whose normal points almost
                        // straight down (z component at most -0.9999) and whose centroid, raised
                        // by xbody[2], is at or above -0.0001; every other panel contributes its
                        // normal components here.
                        draft[0, i] = dir[2, 0, i];
                        draft[1, i] = dir[2, 1, i];
                        draft[2, i] = dir[2, 2, i];
                        draft[3, i] = x[1, i] * dir[2, 2, i] * dir[2, 1, i];
                        draft[4, i] = x[2, i] * dir[2, 0, i] * dir[2, 2, i];
                        draft[5, i] = x[0, i] * dir[2, 1, i] * dir[2, 0, i];
                    }

                    if (quad == 0)
                    {
                        // force holds second-moment terms: area times x squared, y squared, (z +
                        // xbody[2]) squared and x * y at the centroid.
                        force[0] = the[0, i] * x[0, i] * x[0, i];
                        force[1] = the[0, i] * x[1, i] * x[1, i];
                        force[2] = the[0, i] * (x[2, i] + xbody[2]) * (x[2, i] + xbody[2]);
                        force[3] = the[0, i] * x[0, i] * x[1, i];
                    }
                    else
                    {
                        for (int j = 0; j < 4; j++) // Check the 4
                        {
                            force[j] = 0;
                        }

                        for (int j = 0; j < 4; j++) // Check the 4
                        {
                            omega[j, 0, i] = gaussx[j, 1, i] * dir[2, 2, i] - gaussx[j, 2, i] * dir[2, 1, i];
                            omega[j, 1, i] = gaussx[j, 2, i] * dir[2, 0, i] - gaussx[j, 0, i] * dir[2, 2, i];
                            omega[j, 2, i] = gaussx[j, 0, i] * dir[2, 1, i] - gaussx[j, 1, i] * dir[2, 0, i];
                            force[0] = force[0] + gaussw[j, i] * gaussx[j, 0, i] * gaussx[j, 0, i];
                            force[1] = force[1] + gaussw[j, i] * gaussx[j, 1, i] * gaussx[j, 1, i];
                            force[2] = force[2] + gaussw[j, i] * (gaussx[j, 2, i] + xbody[2]) * (gaussx[j, 2, i] + xbody[2]);
                            force[3] = force[3] + gaussw[j, i] * gaussx[j, 0, i] * gaussx[j, 1, i];
                        }
                    }

                    // pforce[0] sums area times the normal's z component, and pforce[1] to [3]
                    // weight that sum by x, y and shifted z.
                    pforce[0] = pforce[0] + the[0, i] * draft[2, i];
                    pforce[1] = pforce[1] + the[0, i] * draft[2, i] * x[0, i];
                    pforce[2] = pforce[2] + the[0, i] * draft[2, i] * x[1, i];
                    pforce[3] = pforce[3] + the[0, i] * draft[2, i] * (x[2, i] + xbody[2]);
                    // pforce[4] to [9] combine the second-moment terms with normal components; xcb
                    // uses [4] to [6].
                    pforce[4] = pforce[4] + force[0] * draft[0, i];
                    pforce[5] = pforce[5] + force[1] * draft[1, i];
                    pforce[6] = pforce[6] + force[2] * draft[2, i];
                    pforce[7] = pforce[7] + force[0] * draft[2, i];
                    pforce[8] = pforce[8] + force[1] * draft[2, i];
                    pforce[9] = pforce[9] + force[3] * draft[2, i];

                    // With neither flag -1, pforce[10] and [11] use panel coordinates; otherwise
                    // they use positions translated by xbody[0] and xbody[1], rotated by xbody[3]
                    // when that angle is non-zero.
                    if (IS[0] != -1 & IS[1] != -1)
                    {
                        pforce[10] = pforce[10] + the[0, i] * draft[0, i] * x[0, i];
                        pforce[11] = pforce[11] + the[0, i] * draft[1, i] * x[1, i];
                    }
                    else if (xbody[3] == 0)
                    {
                        pforce[10] = pforce[10] + the[0, i] * draft[0, i] * (xbody[0] + x[0, i]);
                        pforce[11] = pforce[11] + the[0, i] * draft[1, i] * (xbody[1] + x[1, i]);

                    }
                    else
                    {
                        // Normal and position are both rotated by the body angle before the
                        // product, so the term matches the rotated body.
                        pforce[10] = pforce[10] + the[0, i] * (draft[0, i] * cx - draft[1, i] * cy) * (xbody[0] + x[0, i] * cx - x[1, i] * cy);
                        pforce[11] = pforce[11] + the[0, i] * (draft[0, i] * cy + draft[1, i] * cx) * (xbody[1] + x[0, i] * cy + x[1, i] * cx);
                    }

                    if (xbody[2] != 0)
                    {
                        // Only after the sums are the panel's centroid and quadrature points moved
                        // into the body position, in place; the sums above used the unmoved
                        // values.
                        x[2, i] = x[2, i] + xbody[2];

                        // Gauss Check
                        if (quad == 1)
                        {
                            for (int j = 0; j < 4; j++)
                            {
                                gaussx[j, 2, i] = gaussx[j, 2, i] + xbody[2];
                            }
                        }
                    }

                    if (xbody[0] != 0 || xbody[1] != 0 || xbody[3] != 0)
                    {
                        // Rotation about z by the body angle, then translation: for 90 degrees a
                        // centroid at (1, 0) moves to (xbody[0], xbody[1] + 1).
                        dudx = x[0, i] * cx - x[1, i] * cy;
                        dudy = x[0, i] * cy + x[1, i] * cx;

                        x[0, i] = xbody[0] + dudx;
                        x[1, i] = xbody[1] + dudy;

                        // Gauss Check
                        if (quad == 1)
                        {
                            for (int j = 0; j < 4; j++)
                            {
                                dvdx = gaussx[j, 0, i] * cx - gaussx[j, 1, i] * cy;
                                dvdy = gaussx[j, 0, i] * cy + gaussx[j, 1, i] * cx;

                                // Check the translation
                                gaussx[j, 0, i] = xbody[0] + dvdx;
                                gaussx[j, 1, i] = xbody[1] + dvdy;
                            }
                        }

                        for (int j = 0; j < 3; j++)
                        {
                            // The frame vectors are rotated too, without translation.
                            dady = dir[j, 0, i] * cx - dir[j, 1, i] * cy;
                            dady2 = dir[j, 0, i] * cy + dir[j, 1, i] * cx;
                            dir[j, 0, i] = dady;
                            dir[j, 1, i] = dady2;
                        }
                    }
                }
            }

            // index1 accounts for mirrored halves: 1 with no symmetry flag set, 2 with one, 4 with
            // both; -1 counts as 0 through Math.Max.
            int index1 = (1 + Math.Max(0, IS[0])) * (1 + Math.Max(0, IS[1]));
            // index1X1 and index2 are 0 when the matching flag is 1, which forces that component
            // of xcb to 0.
            int index1X1 = 1 - Math.Max(0, IS[0]); // index Matlab starts at 1, C# at 0
            int index2 = 1 - Math.Max(0, IS[1]); // index 2

            double[] d = new double[3];

            // d holds the three volume estimates from the x, y and z normal sums, scaled for
            // symmetry.
            d[0] = -pforce[10] * index1;
            d[1] = -pforce[11] * index1;
            d[2] = -pforce[3] * index1;

            double[] a = new double[3];
            // The minimum of the three pairwise maxima is the median of d: for d = {10, 12, 11}
            // the maxima are 12, 12, 11 and the result is 11.
            a[0] = Math.Max(d[0], d[1]);
            a[1] = Math.Max(d[1], d[2]);
            a[2] = Math.Max(d[2], d[0]);

            double vol;
            double[] xcb = new double[3];

            // A median below 1e-30, negative ones included, gives vol = 0, so xcb becomes (0, 0,
            // -xbody[2]).
            if (Math.Min(Math.Min(a[0], a[1]), a[2]) < eps)
            {
                vol = 0;
            }
            else
            {
                // vol is -0.5 * index1 divided by the median, the factor that turns the moment
                // sums into centre coordinates.
                vol = -0.5 * index1 / Math.Min(Math.Min(a[0], a[1]), a[2]);
            }

            xcb[0] = vol * pforce[4] * index1X1;
            xcb[1] = vol * pforce[5] * index2;
            // The z centre is shifted back by xbody[2] into body coordinates.
            xcb[2] = vol * pforce[6] - xbody[2];

            // Allocation
            double[,] M = new double[5, 6];
            M[2,2] = pforce[0] * index1;
            M[2,3] = pforce[2] * index1 * index2;
            M[2,4] = -pforce[1] * index1 * index1X1;
            M[3,2] = M[2,3];
            M[3,3] = pforce[8] * index1 + Math.Min(Math.Min(a[0], a[1]), a[2]) * xcb[2];
            M[3,4] = -pforce[9] * index1 * index1X1 * index2;
            M[3,5] = -Math.Min(Math.Min(a[0], a[1]), a[2]) * xcb[0];
            M[4,2] = M[2,4];
            M[4,3] = M[3,4];
            M[4,4] = pforce[7] * index1 + Math.Min(Math.Min(a[0], a[1]), a[2]) * xcb[2];
            M[4,5] = -Math.Min(Math.Min(a[0], a[1]), a[2]) * xcb[1];

            // volm is the median volume estimate and xcb the buoyancy centre.
            vesselGeometry.volm = Math.Min(Math.Min(a[0], a[1]), a[2]);
            vesselGeometry.xcb = xcb;
            return vesselGeometry;
        }

        // Gauss integration for a purely quadrilateral
        public Panel CalcPannelGeom(double[,] V, int I)
        {
            // Builds a local orthonormal frame for one quadrilateral panel from its four corners V
            // (rows 0 to 3), then computes in that frame the centroid, area and higher area
            // moments, four quadrature points with weights, side lengths and a validity flag.
            Panel panel = new Panel();

            // Quadrilateral gauss geometry calculations
            int iquad = 1;

            // ip1[i] is the corner after i, wrapping from corner 3 back to corner 0.
            int[] ip1 = new int[] { 1, 2, 3, 0 };

            int i;
            int ipNext;

            double[] S = new double[13];

            // Gauss point coordinates
            double[] wg = new double[] { 1.1547006, 1.1547006, -1.1547006, -1.1547006 };

            // wt scales the raw moment sums S[1] to S[12]; S[0], the area, is not scaled.
            double[] wt =
            {
                1,                // x^0  y^0
                3.0 / 2.0,        // x^1  y^0
                3.0 / 1.0,        // x^0  y^1
                3.0 / 2.0,        // x^2  y^0
                3.0 / 2.0,        // x^1  y^1
                3.0 / 2.0,        // x^0  y^2
                3.0 / 2.0,        // x^3  y^0
                3.0 / 2.0,        // x^2  y^1
                15.0 / 4.0,       // x^1  y^2
                15.0 / 2.0,       // x^0  y^3
                15.0 / 4.0,       // x^3  y^1
                15.0 / 2.0,       // x^2  y^2
                15.0 / 4.0        // x^1  y^3
            };

            double eps0 = 1.0E-10;
            double eps2 = 1.0E-12;
            // eps15 flushes powers below 1e-15 to zero, eps2 is the squared side length below
            // which a side counts as zero, and eps0 is the smallest valid area.
            double eps15 = 1.0E-15;

            double[] xcg = new double[3];
            double[] rm = new double[3];
            double[] pm = new double[3];
            double dm;
            double[,] dir = new double[3, 3];
            double[] ppox = new double[4];
            double[] ppoy = new double[4];
            double prxxx, prxxy, prxyy, pryxx, pryxy, pryyy, prx, pry, prox, det2;
            double[] xctp = new double[3];

            // Powers of the local panel coordinates
            double[,] xPow = new double[6, 4];
            double[,] yPow = new double[6, 4];

            // Gauss points and weights
            double[] gaussw = new double[4];
            double[] gaussLocal = new double[2];
            double[,] gaussx = new double[4, 3];

            // Panel sides
            double[] dx = new double[4];
            double[] dy = new double[4];
            double dx2, dy2, len2, slopeYX, slopeXY;
            double[] side = new double[4];

            int sIndex, n1, n2, xExp, yExp;
            double term;
            int ier = 0;
            int cflag;

            for (i = 0; i < 3; i++)
            {
                // xcg is the mean of the corners; rm and pm are differences between sums of corner
                // pairs, two in-plane directions of the panel.
                xcg[i] = (V[0, i] + V[1, i] + V[2, i] + V[3, i]) * 0.25;
                rm[i] = V[0, i] + V[1, i] - V[2, i] - V[3, i];
                pm[i] = V[0, i] + V[3, i] - V[1, i] - V[2, i];
            }

            // Row 0 of dir is the unit vector along rm, row 2, the normal, is the normalised cross
            // product of row 0 and pm, and row 1 is the normal crossed with row 0, completing a
            // right-handed orthonormal frame.
            dm = 1.0 / Math.Sqrt(rm[0] * rm[0] + rm[1] * rm[1] + rm[2] * rm[2]);
            dir[0, 0] = rm[0] * dm;
            dir[0, 1] = rm[1] * dm;
            dir[0, 2] = rm[2] * dm;
            rm[0] = dir[0, 1] * pm[2] - dir[0, 2] * pm[1];
            rm[1] = dir[0, 2] * pm[0] - dir[0, 0] * pm[2];
            rm[2] = dir[0, 0] * pm[1] - dir[0, 1] * pm[0];
            dm = 1.0 / Math.Sqrt(rm[0] * rm[0] + rm[1] * rm[1] + rm[2] * rm[2]);
            dir[2, 0] = rm[0] * dm;
            dir[2, 1] = rm[1] * dm;
            dir[2, 2] = rm[2] * dm;
            dir[1, 0] = dir[2, 1] * dir[0, 2] - dir[2, 2] * dir[0, 1];
            dir[1, 1] = dir[2, 2] * dir[0, 0] - dir[2, 0] * dir[0, 2];
            dir[1, 2] = dir[2, 0] * dir[0, 1] - dir[2, 1] * dir[0, 0];

            // Local coordinates of the corner points
            for (i = 0; i < 4; i++)
            {
                pm[0] = V[i, 0] - xcg[0];
                pm[1] = V[i, 1] - xcg[1];
                pm[2] = V[i, 2] - xcg[2];
                // ppox and ppoy are the corners' in-plane coordinates relative to xcg; any
                // out-of-plane part of a warped panel is dropped.
                ppox[i] = dir[0, 0] * pm[0] + dir[0, 1] * pm[1] + dir[0, 2] * pm[2];
                ppoy[i] = dir[1, 0] * pm[0] + dir[1, 1] * pm[1] + dir[1, 2] * pm[2];
            }

            // The half-sums of corner pairs and the 2 x 2 determinants prx, pry and prox built
            // from them feed the centroid formula below.
            prxxx = (ppox[0] + ppox[1]) * 0.5;
            prxxy = (ppox[0] + ppox[3]) * 0.5;
            prxyy = (ppox[0] + ppox[2]) * 0.5;
            pryxx = (ppoy[0] + ppoy[1]) * 0.5;
            pryxy = (ppoy[0] + ppoy[3]) * 0.5;
            pryyy = (ppoy[0] + ppoy[2]) * 0.5;
            prx = prxxx * pryxy - prxxy * pryxx;
            pry = prxxx * pryyy - prxyy * pryxx;
            prox = prxyy * pryxy - prxxy * pryyy;
            det2 = 1.0 / 3.0 / prx;

            // Centroid in local coordinates
            rm[0] = (pry * prxxx + prox * prxxy) * det2;
            rm[1] = (pry * pryxx + prox * pryxy) * det2;

            // Centroid in global coordinates
            xctp[0] = dir[0, 0] * rm[0] + dir[1, 0] * rm[1] + xcg[0];
            xctp[1] = dir[0, 1] * rm[0] + dir[1, 1] * rm[1] + xcg[1];
            xctp[2] = dir[0, 2] * rm[0] + dir[1, 2] * rm[1] + xcg[2];

            for (i = 0; i < 4; i++)
            {
                // Corners are re-centred on the centroid, so every moment below is taken about it.
                ppox[i] = ppox[i] - rm[0];
                ppoy[i] = ppoy[i] - rm[1];
                xPow[0, i] = ppox[i];
                yPow[0, i] = ppoy[i];

                for (int k = 1; k < 6; k++)
                {
                    // xPow[k, i] holds ppox[i] to the power k + 1; once a power falls below 1e-15
                    // in size, all higher powers are 0.
                    if (Math.Abs(xPow[k - 1, i]) > eps15)
                    {
                        xPow[k, i] = xPow[0, i] * xPow[k - 1, i];
                    }
                    else
                    {
                        xPow[k, i] = 0;
                    }

                    if (Math.Abs(yPow[k - 1, i]) > eps15)
                    {
                        yPow[k, i] = yPow[0, i] * yPow[k - 1, i];
                    }
                    else
                    {
                        yPow[k, i] = 0;
                    }
                }

                if (iquad == 1)
                {
                    ipNext = ip1[i];
                    // iquad is 1 here, so four quadrature points are produced: weight gaussw[i]
                    // and position gaussx[i] in global coordinates, built from the panel constants
                    // and wg.
                    gaussw[i] = prx + pry * wg[i] + prox * wg[ipNext];
                    gaussLocal[0] = prxxx * wg[i] + prxxy * wg[ipNext] + prxyy * wg[i] * wg[ipNext] - rm[0];
                    gaussLocal[1] = pryxx * wg[i] + pryxy * wg[ipNext] + pryyy * wg[i] * wg[ipNext] - rm[1];
                    gaussx[i, 0] = dir[0, 0] * gaussLocal[0] + dir[1, 0] * gaussLocal[1] + xctp[0];
                    gaussx[i, 1] = dir[0, 1] * gaussLocal[0] + dir[1, 1] * gaussLocal[1] + xctp[1];
                    gaussx[i, 2] = dir[0, 2] * gaussLocal[0] + dir[1, 2] * gaussLocal[1] + xctp[2];
                }
            }

            // Area and moments by integration along the panel sides
            for (i = 0; i < 4; i++)
            {
                ipNext = ip1[i];
                dx[i] = ppox[ipNext] - ppox[i];
                dy[i] = ppoy[ipNext] - ppoy[i];
                // S[0] gathers the area by the trapezoid rule along the sides, the integral of y
                // dx around the panel. For the unit square in the xy plane with corners listed
                // counter-clockwise, the frame gets normal (0, 0, -1), the local corners run
                // clockwise and S[0] is 1.
                S[0] = S[0] + 0.5 * dx[i] * (ppoy[i] + ppoy[ipNext]);
                dx2 = dx[i] * dx[i];
                dy2 = dy[i] * dy[i];
                len2 = dx2 + dy2;

                // Sides shorter than 1e-6, squared length below 1e-12, get length 0 and add no
                // moment terms.
                if (len2 < eps2)
                {
                    side[i] = 0;
                }
                else
                {
                    side[i] = Math.Sqrt(len2);

                    // Moments come from line integrals along each side; a side flatter than 45
                    // degrees is parametrised by x and a steeper one by y, so the slope used never
                    // exceeds 1 in size.
                    if (dy2 < dx2)
                    {
                        slopeYX = dy[i] / dx[i];
                        sIndex = 0;
                        for (int k = 1; k < 4; k++)
                        {
                            n1 = k + 1;
                            n2 = k + 2;
                            term = (xPow[n1, ipNext] * yPow[0, ipNext] - xPow[n1, i] * yPow[0, i] + slopeYX * (xPow[n2, i] - xPow[n2, ipNext]) / (n2 + 1)) / (n1 + 1);
                            sIndex += k;
                            S[sIndex] = S[sIndex] + term;

                            for (int m = 0; m < k + 1; m++)
                            {
                                yExp = m + 1;
                                xExp = k - m;
                                term = ((xPow[xExp, ipNext] * yPow[yExp, ipNext] - xPow[xExp, i] * yPow[yExp, i]) / (yExp + 1) - slopeYX * (m + 1) * term) / (xExp + 1);
                                S[sIndex + m + 1] = S[sIndex + m + 1] + term;
                            }
                            sIndex++;
                        }
                    }
                    else
                    {
                        slopeXY = dx[i] / dy[i];
                        sIndex = 1;
                        for (int k = 1; k < 4; k++)
                        {
                            n1 = k + 1;
                            n2 = k + 2;
                            term = slopeXY * (yPow[n2, ipNext] - yPow[n2, i]) / ((n1 + 1) * (n2 + 1));
                            sIndex += n1;
                            S[sIndex] = S[sIndex] + term;

                            for (int m = 0; m < k + 1; m++)
                            {
                                xExp = k - m;
                                yExp = xExp + 1;
                                term = slopeXY * ((xPow[m, ipNext] * yPow[yExp, ipNext] - xPow[m, i] * yPow[yExp, i]) / (yExp + 1) - (m + 1) * term) / (xExp + 1);
                                S[sIndex - m - 1] = S[sIndex - m - 1] + term;
                            }
                            sIndex++;
                        }
                    }
                }
            }

            // wt turns the raw sums into the moments stored in S; S[0] keeps the plain area.
            for (i = 1; i < 13; i++)
            {
                S[i] = S[i] * wt[i];
            }

            // quads should be a convex polygon
            if (S[0] < eps0)
            {
                // An area below 1e-10 sets ier = 1, which makes Poten_GEOM skip the panel; the
                // message goes to the console and processing continues.
                Console.WriteLine("Error: panel area is less than 1.E-10");
                ier = 1;
            }

            cflag = 0;
            for (i = 0; i < 4; i++)
            {
                // cflag counts corners where the turn from side i to the next side has a positive
                // cross product; the unit square in local coordinates has none. The messages are
                // printed inside the loop, for the count reached so far.
                if (dx[ip1[i]] * dy[i] < dx[i] * dy[ip1[i]])
                {
                    cflag++;
                }

                if (cflag == 1)
                {
                    Console.WriteLine("Warning: panel side is convex");
                }
                else if (cflag == 2)
                {
                    Console.WriteLine("Error: two sides intersect");
                }
            }

            // return some flags
            panel.xctp = xctp;
            panel.dirp = dir;
            panel.xvp = ppox;
            panel.yvp = ppoy;
            panel.s = S;
            panel.side = side;
            panel.gaussx = gaussx;
            panel.gaussw = gaussw;
            // iquad and ier are returned so callers can tell whether the quadrature points exist
            // and whether the panel is valid.
            panel.iquad = iquad;
            panel.ier = ier;

            return panel;

        }

        // Gauss integration for a purely quadrilateral
        public double VesselDisplacement(double[,] xver, int neqn, int[] IS, double[] xbody)
        {
            // Degree to radians conversion
            double Pi180 = Math.PI / 180;
            // Volume-only counterpart of Poten_GEOM: CalcPanel supplies each panel's frame,
            // centroid and area, and only the sums behind the three volume estimates are gathered;
            // zsurf and wept select panels as in Poten_GEOM.
            double zsurf = -0.9999;
            double wept = -0.0001;

            // Axis rotation
            double cx, cy;

            // hydrostatic restoring coefficients and added mass
            double[] pforce = new double[12];

            //Array allocations
            double[,] xver2 = new double[4, 3];
            double[,,] dir = new double[3, 3, neqn];
            double[,] the = new double[13, neqn];

            int ier;

            // Hydrostatic draft terms
            double[,] draft = new double[6, neqn];

            // Calculation of cosine of coordinate string rotation around z axis
            if (xbody[3] == 0)
            {
                cx = 1;
                cy = 0;
            }
            else
            {
                double temp = Pi180 * xbody[3];
                cx = Math.Cos(temp);
                cy = Math.Sin(temp);
            }

            Panel panel2 = new Panel();

            for (int i = 0; i < neqn; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Panel i again uses rows 4i to 4i + 3 of xver.
                        xver2[j, k] = xver[4 * i + j, k];
                    }
                }

                panel2 = CalcPanel(xver2, i);

                ier = panel2.ier;

                for (int j = 0; j < dir.GetLength(0); j++)
                {
                    for (int k = 0; k < dir.GetLength(1); k++)
                    {
                        dir[j, k, i] = panel2.dirp[j, k];
                    }
                }


                for (int j = 0; j < the.GetLength(0); j++)
                {
                    the[j, i] = panel2.s[j];
                }

                if (ier != 1)
                {
                    // hydrostatic restoring
                    if (dir[2, 2, i] > zsurf || panel2.xctp[2] + xbody[2] < wept)
                    {
                        // Same draft selection as Poten_GEOM, reading the centroid straight from
                        // the panel because nothing is moved here.
                        draft[0, i] = dir[2, 0, i];
                        draft[1, i] = dir[2, 1, i];
                        draft[2, i] = dir[2, 2, i];
                        draft[3, i] = panel2.xctp[1] * dir[2, 2, i] * dir[2, 1, i];
                        draft[4, i] = panel2.xctp[2] * dir[2, 0, i] * dir[2, 2, i];
                        draft[5, i] = panel2.xctp[0] * dir[2, 1, i] * dir[2, 0, i];
                    }

                    // Only pforce[3], [10] and [11] are needed, the z, x and y based volume
                    // estimates.
                    pforce[3] = pforce[3] + the[0, i] * draft[2, i] * (panel2.xctp[2] + xbody[2]);

                    if (IS[0] != -1 & IS[1] != -1)
                    {
                        pforce[10] = pforce[10] + the[0, i] * draft[0, i] * panel2.xctp[0];
                        pforce[11] = pforce[11] + the[0, i] * draft[1, i] * panel2.xctp[1];
                    }
                    else if (xbody[3] == 0)
                    {
                        pforce[10] = pforce[10] + the[0, i] * draft[0, i] * (xbody[0] + panel2.xctp[0]);
                        pforce[11] = pforce[11] + the[0, i] * draft[1, i] * (xbody[1] + panel2.xctp[1]);

                    }
                    else
                    {
                        pforce[10] = pforce[10] + the[0, i] * (draft[0, i] * cx - draft[1, i] * cy) * (xbody[0] + panel2.xctp[0] * cx - panel2.xctp[1] * cy);
                        pforce[11] = pforce[11] + the[0, i] * (draft[0, i] * cy + draft[1, i] * cx) * (xbody[1] + panel2.xctp[0] * cy + panel2.xctp[1] * cx);
                    }
                }
            }

            // Symmetry factor as in Poten_GEOM: 1, 2 or 4.
            int index1 = (1 + Math.Max(0, IS[0])) * (1 + Math.Max(0, IS[1]));

            double[] d = new double[3];

            d[0] = -pforce[10] * index1;
            d[1] = -pforce[11] * index1;
            d[2] = -pforce[3] * index1;

            double[] a = new double[3];
            a[0] = Math.Max(d[0], d[1]);
            a[1] = Math.Max(d[1], d[2]);
            a[2] = Math.Max(d[2], d[0]);

            // The result is the median of the three estimates, computed like Poten_GEOM's volm.
            return Math.Min(Math.Min(a[0], a[1]), a[2]);
        }

        // Gauss integration for a purely quadrilateral
        public Panel CalcPanel(double[,] V, int I)
        {
            // Reduced form of CalcPannelGeom: the same frame, local corners and centroid, but only
            // the area S[0]; S[1] to S[12] stay 0.
            Panel panel = new Panel();

            // Indexing for a loop
            int[] ip1 = new int[] { 1, 2, 3, 0 };
            int i;
            int ipNext;

            double[] S = new double[13];
            double[] wt =
            {
                1,              // x^0  y^0
                3.0 / 2.0,      // x^1  y^0
                3.0 / 1.0,      // x^0  y^1
                3.0 / 2.0,      // x^2  y^0
                3.0 / 2.0,      // x^1  y^1
                3.0 / 2.0,      // x^0  y^2
                3.0 / 2.0,      // x^3  y^0
                3.0 / 2.0,      // x^2  y^1
                15.0 / 4.0,     // x^1  y^2
                15.0 / 2.0,     // x^0  y^3
                15.0 / 4.0,     // x^3  y^1
                15.0 / 2.0,     // x^2  y^2
                15.0 / 4.0      // x^1  y^3
            };

            double[] xcg = new double[3];
            double[] rm = new double[3];
            double[] pm = new double[3];
            double dm;
            double[,] dir = new double[3, 3];
            double[] ppox = new double[4];
            double[] ppoy = new double[4];
            double prxxx, prxxy, prxyy, pryxx, pryxy, pryyy, prx, pry,
                det2, prox;
            double[] xctp = new double[3];
            double[] dx = new double[4];

            for (i = 0; i < 3; i++)
            {
                // Same frame construction as CalcPannelGeom, so dirp and xctp match it for the
                // same corners.
                xcg[i] = (V[0, i] + V[1, i] + V[2, i] + V[3, i]) * 0.25;
                rm[i] = V[0, i] + V[1, i] - V[2, i] - V[3, i];
                pm[i] = V[0, i] + V[3, i] - V[1, i] - V[2, i];
            }

            dm = 1 / Math.Sqrt(rm[0] * rm[0] + rm[1] * rm[1] + rm[2] * rm[2]);
            dir[0, 0] = rm[0] * dm;
            dir[0, 1] = rm[1] * dm;
            dir[0, 2] = rm[2] * dm;
            rm[0] = dir[0, 1] * pm[2] - dir[0, 2] * pm[1];
            rm[1] = dir[0, 2] * pm[0] - dir[0, 0] * pm[2];
            rm[2] = dir[0, 0] * pm[1] - dir[0, 1] * pm[0];
            dm = 1 / Math.Sqrt(rm[0] * rm[0] + rm[1] * rm[1] + rm[2] * rm[2]);
            dir[2, 0] = rm[0] * dm;
            dir[2, 1] = rm[1] * dm;
            dir[2, 2] = rm[2] * dm;
            dir[1, 0] = dir[2, 1] * dir[0, 2] - dir[2, 2] * dir[0, 1];
            dir[1, 1] = dir[2, 2] * dir[0, 0] - dir[2, 0] * dir[0, 2];
            dir[1, 2] = dir[2, 0] * dir[0, 1] - dir[2, 1] * dir[0, 0];

            // Local coordinates of the corner points
            for (i = 0; i < 4; i++)
            {
                pm[0] = V[i, 0] - xcg[0];
                pm[1] = V[i, 1] - xcg[1];
                pm[2] = V[i, 2] - xcg[2];
                ppox[i] = dir[0, 0] * pm[0] + dir[0, 1] * pm[1] + dir[0, 2] * pm[2];
                ppoy[i] = dir[1, 0] * pm[0] + dir[1, 1] * pm[1] + dir[1, 2] * pm[2];
            }

            prxxx = (ppox[0] + ppox[1]) * 0.5;
            prxxy = (ppox[0] + ppox[3]) * 0.5;
            prxyy = (ppox[0] + ppox[2]) * 0.5;
            pryxx = (ppoy[0] + ppoy[1]) * 0.5;
            pryxy = (ppoy[0] + ppoy[3]) * 0.5;
            pryyy = (ppoy[0] + ppoy[2]) * 0.5;
            prx = prxxx * pryxy - prxxy * pryxx;
            pry = prxxx * pryyy - prxyy * pryxx;
            prox = prxyy * pryxy - prxxy * pryyy;
            det2 = 1.0 / 3.0 / prx;

            // Centroid in local coordinates
            rm[0] = (pry * prxxx + prox * prxxy) * det2;
            rm[1] = (pry * pryxx + prox * pryxy) * det2;

            // Centroid in global coordinates
            xctp[0] = dir[0, 0] * rm[0] + dir[1, 0] * rm[1] + xcg[0];
            xctp[1] = dir[0, 1] * rm[0] + dir[1, 1] * rm[1] + xcg[1];
            xctp[2] = dir[0, 2] * rm[0] + dir[1, 2] * rm[1] + xcg[2];

            for (i = 0; i < 4; i++)
            {
                ppox[i] -= rm[0];
                ppoy[i] -= rm[1];
            }

            for (i = 0; i < 4; i++)
            {
                ipNext = ip1[i];
                dx[i] = ppox[ipNext] - ppox[i];
                // Area by the trapezoid rule along the sides, as in CalcPannelGeom.
                S[0] += 0.5 * dx[i] * (ppoy[i] + ppoy[ipNext]);
            }

            for (i = 1; i < 13; i++)
            {
                S[i] = S[i] * wt[i];
            }

            panel.xctp = xctp;
            panel.dirp = dir;
            panel.s = S;

            return panel;

        }

        /// <summary>
        /// Recalculate the displacement area
        /// </summary>
        /// <param name="outData">PressureData class object containgin the pressure data</param>
        /// <param name="PFOptions">PressureFieldOptions class object containing the calculation options</param>
        /// <param name="rho">Density</param>
        /// <returns>Returns the recalculted displacement</returns>
        public double ReCalcDisp(PressureData outData, PressureFieldOptions PFOptions, double rho)
        {
            // Sums depth times area over the elements inside the hull footprint, turning each
            // element pressure back into a depth.
            double displacement3 = 0;

            for (int n = 0; n < outData.fpInLen; n++)
            {
                // Pressure relative to ambient pressure divided by cosine tilt angle (1 in this project)
                double area = (outData.dData[outData.fpIn[n]] * 100 - PFOptions.physicalData.ambPressure * 100) / (-rho * PFOptions.physicalData.grav);
                // depth = (p - ambient) * 100 / (-rho * g), the inverse of the pressure formula in
                // CalcPressureData; p 1 above ambient with rho 1025 and g 9.81 gives 100 /
                // -10055.25, about -0.0099. gridArea[n] must follow the order of fpIn, as
                // CalcPressureData fills it.
                displacement3 += area * outData.gridArea[n];
            }
            return displacement3;
        }

        /// <summary>
        /// Calculate the pressure on the mesh elements for one time step
        /// </summary>
        /// <param name="t">Timestep</param>
        /// <param name="alphaShip">Alpha ship</param>
        /// <param name="Ship_X_array">Ship_X_array</param>
        /// <param name="Ship_Y_array">Ship_Y_array</param>
        /// <param name="Ship_X_arrayLen">Ship_X_arrayLen</param>
        /// <param name="rho">Density</param>
        /// <returns>Returns the pressure data of the time step</returns>
        public PressureData CalcPressureData(int t, int timesteps, double[] alphaShip, double[] Ship_X_array, double[] Ship_Y_array, int Ship_X_arrayLen, double[,] Ship_X, double[,] Ship_Y, double[,] shipFull, double[] shipFullVec, double[] xc, double[] yc, int xcLen, double[,] xy, ElementCoordinates elmtCenterCoords, int elmntCntrLen, MeshFile meshFile, int tnLen0, double[] sLinePx, double[] sLinePy, int sLinePxLen, double rho, PressureFieldOptions PFOptions, double[] cellAreaA)
        {
            // Stuff that has to be returned
            PressureData outData = new PressureData();
            // Computes the pressure on every mesh element for time step t: elements under the
            // rotated hull footprint get ambient pressure plus the hydrostatic load of the
            // interpolated hull depth, waterline elements are scaled by their wetted fraction, and
            // all others keep ambient pressure. It also returns the footprint element list, their
            // areas and the displaced volume.
            PressureData outDataErrorReturn = new PressureData();

            // Variables
            List<int> waterlineElements = new List<int>();
            var hitCount = 0;
            // Ship_X_array and Ship_Y_array are the hull grid points in ship coordinates, one per
            // entry of shipFullVec.
            double[] Ship_X_array_rot = new double[Ship_X_arrayLen];
            double[] Ship_Y_array_rot = new double[Ship_X_arrayLen];
            // xc_rot has 4 slots, so the footprint polygon xc, yc may have at most four corners.
            double[] xc_rot = new double[4];
            double[] yc_rot = new double[4];
            double[] sLinePx_rot = new double[sLinePxLen];
            double[] sLinePy_rot = new double[sLinePxLen];
            double[] elementDepth = new double[elmntCntrLen];
            int elementIndex;
            int[] IN1;
            int[] pointsInElement;
            List<int> submergedPoints;
            double[] elementX = new double[4];
            double[] elementY = new double[4];
            double[] pointDepths, negDepths;
            double polyArea;

            // Pressures are stored as float, one per mesh element.
            float[] dAreaP = new float[elmntCntrLen];

            double[] dAreaP2;
            int submergedPointsLen;
            int pointsInElementLen;
            double cellArea;

            // Calculate F and Y Values in a rotated frame
            for (int iA = 0; iA < Ship_X_arrayLen; iA++)
            {
                // Rotation by alphaShip[t], in radians as Math.Cos takes it, followed by
                // translation to the ship position xy[t].
                Ship_X_array_rot[iA] = Math.Cos(alphaShip[t]) * Ship_X_array[iA] - Math.Sin(alphaShip[t]) * Ship_Y_array[iA] + xy[t, 0];
                Ship_Y_array_rot[iA] = Math.Sin(alphaShip[t]) * Ship_X_array[iA] + Math.Cos(alphaShip[t]) * Ship_Y_array[iA] + xy[t, 1];
            }

            for (int iB = 0; iB < xcLen; iB++)
            {
                xc_rot[iB] = Math.Cos(alphaShip[t]) * xc[iB] - Math.Sin(alphaShip[t]) * yc[iB] + xy[t, 0];
                yc_rot[iB] = Math.Sin(alphaShip[t]) * xc[iB] + Math.Cos(alphaShip[t]) * yc[iB] + xy[t, 1];
            }

            // Elements whose centre lies inside the rotated footprint; their ascending indices
            // become fpIn and fix the order of gridArea later.
            int[] triCenterInd = Find(InPolygon3_V2(elmtCenterCoords.X, elmtCenterCoords.Y, xc_rot, yc_rot));
            int triCenterIndLen = triCenterInd.Length;
            outData.fpIn = triCenterInd;
            outData.fpInLen = triCenterIndLen;

            // Go through all of the values
            for (int i = 0; i < elmntCntrLen; i++)
            {
                // Every element starts at ambient pressure; only footprint and waterline elements
                // change below.
                dAreaP[i] = Convert.ToSingle(PFOptions.physicalData.ambPressure);
            }

            for (int i = 0; i < sLinePxLen; i++)
            {
                sLinePx_rot[i] = Math.Cos(alphaShip[t]) * sLinePx[i] - Math.Sin(alphaShip[t]) * sLinePy[i] + xy[t, 0];
                sLinePy_rot[i] = Math.Sin(alphaShip[t]) * sLinePx[i] + Math.Cos(alphaShip[t]) * sLinePy[i] + xy[t, 1];
            }

            // Mesh nodes inside the rotated waterline polygon sLine; the elements using them are
            // the ones the hull outline cuts.
            IN1 = Find(InPolygon3_V2(meshFile.Xn, meshFile.Yn, sLinePx_rot, sLinePy_rot));
            int IN1L = IN1.Length;

            // go through these values
            for (int j = 0; j < IN1L; j++)
            {
                // Each mesh node inside the waterline polygon collects the elements that reference
                // it. hitCount counts hits across all nodes, not per node, so the break fires on
                // every fourth hit overall. The fourth tn column is read, so tn must have four
                // columns.
                for (int ix = 0; ix < tnLen0; ix++)
                {
                    // The single | evaluates all four comparisons; tn node numbers are 1-based,
                    // hence IN1[j] + 1.
                    if (IN1[j] + 1 == meshFile.tn[ix, 0] |
                        IN1[j] + 1 == meshFile.tn[ix, 1] |
                        IN1[j] + 1 == meshFile.tn[ix, 2] |
                        IN1[j] + 1 == meshFile.tn[ix, 3])
                    {
                        waterlineElements.Add(ix);
                        hitCount++;
                        // only four adjacent elements one element if on boundary
                        if (hitCount % 4 == 0)
                        {
                            break;
                        }
                    }
                }
            }

            // Remove duplicates from list
            int[] distList = waterlineElements.Distinct().ToArray();
            // Distinct removes repeats, so each waterline element is corrected once.
            int distLstLen = distList.Length;

            // Allocate new buffers
            double[] Ship_X1 = new double[triCenterIndLen];
            double[] Ship_Y1 = new double[triCenterIndLen];

            // Go back in the rotation in order to interpolate at two dimensional field
            for (int kk = 0; kk < triCenterIndLen; kk++)
            {
                // Inverse transform: subtract the ship position, then rotate by -alphaShip[t],
                // bringing element centres into the hull grid's frame.
                Ship_X1[kk] = Math.Cos(-alphaShip[t]) * (elmtCenterCoords.X[triCenterInd[kk]] - xy[t, 0]) - Math.Sin(-alphaShip[t]) * (elmtCenterCoords.Y[triCenterInd[kk]] - xy[t, 1]);
                Ship_Y1[kk] = Math.Sin(-alphaShip[t]) * (elmtCenterCoords.X[triCenterInd[kk]] - xy[t, 0]) + Math.Cos(-alphaShip[t]) * (elmtCenterCoords.Y[triCenterInd[kk]] - xy[t, 1]);
            }

            /*
            * Here we now interpolate in between by 4 point
            */
            dAreaP2 = BiLinearInterp(Ship_X, Ship_Y, shipFull, Ship_X1, Ship_Y1);

            /*
            * Set elementDepth to the depth x interpolated at Mesh points, and P = rho*g*depth(here x)
            */
            for (int kk = 0; kk < triCenterIndLen; kk++)
            {
                // dAreaP2[kk] is the hull depth at footprint element kk; BiLinearInterp returns
                // zeros when Ship_X and Ship_Y fail its grid checks.
                elementDepth[triCenterInd[kk]] = dAreaP2[kk];
                // p = (-rho * g * depth + 100 * ambient) / 100, in the units of ambPressure. Depth
                // -2, rho 1025, g 9.81 and ambient 1013 give (20110.5 + 101300) / 100, about
                // 1214.1.
                dAreaP[triCenterInd[kk]] = (float)((-rho * PFOptions.physicalData.grav * dAreaP2[kk] + PFOptions.physicalData.ambPressure * 100) / 100);
            }

            // Correct the elements at the waterline of the vessel
            for (int jj = 0; jj < distLstLen; jj++)
            {
                // Waterline elements are corrected one by one; a waterline element need not be in
                // the footprint.
                elementIndex = distList[jj];

                try
                {
                    // All four corners are read, so tn needs four columns; a fourth node number of
                    // 0, a triangle, gives index -1 and ends the step through the catch below.
                    for (int ll = 0; ll < 4; ll++)
                    {
                        elementX[ll] = meshFile.Xn[meshFile.tn[elementIndex, ll] - 1];
                        elementY[ll] = meshFile.Yn[meshFile.tn[elementIndex, ll] - 1];
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // On that error the step returns a one-element pressure array and zero
                    // displacement instead of throwing.
                    outDataErrorReturn.dData = new float[1];
                    outDataErrorReturn.displacement2 = 0;
                    return outDataErrorReturn;
                }

                // Vessel points inside the element
                pointsInElement = Find(InPolygon3_V2(Ship_X_array_rot, Ship_Y_array_rot, elementX, elementY));
                // Hull grid points inside this element's quadrilateral, found with the even-odd
                // test.
                pointsInElementLen = pointsInElement.Length;
                pointDepths = new double[pointsInElementLen];
                submergedPoints = new List<int>();

                for (int li = 0; li < pointsInElementLen; li++)
                {
                    pointDepths[li] = shipFullVec[pointsInElement[li]];
                    // Only hull points with negative depth in shipFullVec count as submerged.
                    if (pointDepths[li] < 0)
                    {
                        submergedPoints.Add(li);
                    }
                }

                submergedPointsLen = submergedPoints.Count;
                negDepths = new double[submergedPointsLen];
                for (int li = 0; li < submergedPointsLen; li++)
                {
                    // negDepths holds the depths of the submerged points, used for the mean below.
                    negDepths[li] = shipFullVec[pointsInElement[submergedPoints[li]]];
                }

                /*
                *DETERMINE AREAS OF Mesh ELEMENTS ASSUMING THAT THEY ARE CONVEX
                */
                lock (thisLock)
                {
                    // Area of the convex hull of the submerged points in the element, computed
                    // under thisLock so that concurrent calls on one instance run this block one
                    // at a time.
                    try
                    {
                        PointD[] points = new PointD[submergedPointsLen];
                        for (int PApos = 0; PApos < submergedPointsLen; PApos++)
                        {
                            points[PApos].X = Ship_X_array_rot[pointsInElement[submergedPoints[PApos]]];
                            points[PApos].Y = Ship_Y_array_rot[pointsInElement[submergedPoints[PApos]]];
                        }

                        // ConvexHull returns indices into points, which are mapped back to hull
                        // grid points to build the outline.
                        ConvHull convHull = ConvexHull(points);

                        var pts = new PointD[convHull.nvert];

                        for (int ptsPos = 0; ptsPos < convHull.nvert; ptsPos++)
                        {
                            pts[ptsPos].X = Ship_X_array_rot[pointsInElement[submergedPoints[convHull.vertex[ptsPos]]]];
                            pts[ptsPos].Y = Ship_Y_array_rot[pointsInElement[submergedPoints[convHull.vertex[ptsPos]]]];
                        }

                        // PolygonArea is signed, so its absolute value is taken; fewer than two
                        // points give an empty hull and area 0.
                        polyArea = Math.Abs(PolygonArea(pts));
                    }
                    catch
                    {
                        // Estimate the area from the number of points and the grid cell size
                        polyArea = submergedPointsLen * PFOptions.computationalSettings.dxx * PFOptions.computationalSettings.dyy;
                    }
                }

                // cellAreaA is indexed by mesh element, unlike gridArea, which follows the
                // footprint order.
                cellArea = cellAreaA[elementIndex];

                // With no submerged points the depth is 0 for the displacement sum, and the
                // pressure keeps what it had, ambient or the interpolated value.
                if (submergedPointsLen == 0)
                {
                    elementDepth[elementIndex] = 0;
                }
                else if (polyArea < cellArea * 0.8)
                {
                    // A wetted area below 80 % of the element area scales the mean submerged depth
                    // by the wetted fraction: mean depth -2 over 30 of 100 gives an effective
                    // depth of -0.6 and, with rho 1025, g 9.81 and ambient 1013, a pressure of
                    // about 1073.3. At 80 % or more the interpolated value stands.
                    dAreaP[elementIndex] = (float)(-rho * PFOptions.physicalData.grav * System.Linq.Enumerable.Average(negDepths) * polyArea / cellArea + PFOptions.physicalData.ambPressure * 100) / 100;
                    elementDepth[elementIndex] = System.Linq.Enumerable.Average(negDepths) * polyArea / cellArea;
                }

            }
            // tsNew copies the four node columns of each footprint element in fpIn order, so the
            // areas come out in that order.
            int[,] tsNew = new int[triCenterIndLen, 4];

            for (int ix = 0; ix < triCenterIndLen; ix++)
            {
                for (int ii = 0; ii < 4; ii++)
                {
                    tsNew[ix, ii] = meshFile.tn[triCenterInd[ix], ii];
                }
            }

            // Get an Array with the areas
            outData.gridArea = MzCalcElmtArea(tsNew, meshFile.Xn, meshFile.Yn);

            /*
            * Display for the user how much displacement is calculated
            */
            double displacement3 = 0;

            for (int n = 0; n < triCenterIndLen; n++)
            {
                // Displacement sums depth times area over footprint elements only; corrected
                // waterline elements outside the footprint are not added.
                displacement3 += elementDepth[triCenterInd[n]] * outData.gridArea[n];
            }

            // dData has one value per mesh element, while displacement2 covers the footprint only.
            outData.dData = dAreaP;
            outData.displacement2 = displacement3;

            return outData;
        }

        /// <summary>
        /// Compute the convex hull of a set of points
        /// </summary>
        /// <param name="pointsIn">The points</param>
        /// <returns>Returns the indexes of the hull vertices and their number</returns>
        public ConvHull ConvexHull(PointD[] pointsIn)
        {
            // Divide-and-conquer hull: start from the two extreme points, split the rest by the
            // line between them, then keep inserting the farthest point beyond a hull edge until
            // no edge has outside points. Returns hull vertex indices into pointsIn, in order
            // round the hull.
            int nPointsIn = pointsIn.Length;
            int[] setX = new int[nPointsIn];

            // sb is sized maxn, so a hull with more vertices than it can hold throws
            // IndexOutOfRangeException.
            const int maxn = 1000;

            double x, xmin, xmax, ymin, ymax, dx, dy, y1, sMax, sMin, s;
            double x1, x2, y2, dx1, dx2, dy1, dy2, sMax1, sMax2;
            int pos, nPos, kPos, mPos, ns1, ns2, ss2, s3, first2, nold;

            // Linked list of the points per side and the farthest point per edge
            int[] ok = new int[nPointsIn];
            // ok chains the points of each side into a list that starts at its edge's first
            // vertex, with -1 ending a list; sb[k] is the farthest outside point of hull edge k,
            // or -1.
            int[] sb = new int[maxn];

            // output values
            ConvHull result = new ConvHull();

            // Fewer than two points return an empty result: vertex null and nvert 0.
            if (nPointsIn < 2)
            {
                return result;
            }

            // setX[0] and setX[1] become the indices of the smallest and largest x; ties keep the
            // earlier choice.
            if (pointsIn[0].X > pointsIn[nPointsIn - 1].X)
            {
                setX[0] = nPointsIn - 1;
                setX[1] = 0;
                xmin = pointsIn[nPointsIn - 1].X;
                xmax = pointsIn[0].X;
            }
            else
            {
                setX[0] = 0;
                setX[1] = nPointsIn - 1;
                xmin = pointsIn[0].X;
                xmax = pointsIn[nPointsIn - 1].X;
            }
            for (pos = 0; pos < nPointsIn; ++pos)
            {
                x = pointsIn[pos].X;
                if (x < xmin)
                {
                    setX[0] = pos;
                    xmin = x;
                }
                else if (x > xmax)
                {
                    setX[1] = pos;
                    xmax = x;
                }
            }

            // If all x are equal the y extremes are used instead; this scan covers the inner
            // points, after the first and last have seeded the choice.
            if (xmax == xmin)
            {
                if (pointsIn[0].Y > pointsIn[nPointsIn - 1].Y)
                {
                    setX[0] = nPointsIn - 1;
                    setX[1] = 0;
                    ymin = pointsIn[nPointsIn - 1].Y;
                    ymax = pointsIn[0].Y;
                }
                else
                {
                    setX[0] = 0;
                    setX[1] = nPointsIn - 1;
                    ymin = pointsIn[0].Y;
                    ymax = pointsIn[nPointsIn - 1].Y;
                }
                for (pos = 1; pos < nPointsIn - 1; ++pos)
                {
                    x = pointsIn[pos].Y;
                    if (x < ymin)
                    {
                        setX[0] = pos;
                        ymin = x;
                    }
                    else if (x > ymax)
                    {
                        setX[1] = pos;
                        ymax = x;
                    }
                }
            }

            ns1 = setX[0];
            ns2 = setX[1];
            ok[ns1] = -1;
            ok[ns2] = -1;
            // dx and dy describe the line from setX[0] to setX[1]; when all x are equal every
            // other point gets s = 0 and the hull is just the two y extremes.
            dx = xmax - xmin;
            y1 = pointsIn[ns1].Y;
            dy = pointsIn[ns2].Y - y1;
            sMax = 0;
            sMin = 0;
            sb[0] = -1;
            sb[1] = -1;

            // Split the points into the two sides of the line between the extreme points
            for (pos = 0; pos < nPointsIn; ++pos)
            {
                if (pos != setX[0] && pos != setX[1])
                {
                    // s is the cross product of the base line with the vector to the point:
                    // positive on its left, negative on its right, zero on the line, where the
                    // point is dropped.
                    s = (pointsIn[pos].Y - y1) * dx - (pointsIn[pos].X - xmin) * dy;
                    if (s > 0)
                    {
                        // Points with s > 0 are chained after setX[0] and those with s < 0 after
                        // setX[1]; each side keeps its farthest point in sb.
                        ok[ns1] = pos;
                        ns1 = pos;

                        if (s > sMax)
                        {
                            sb[0] = pos;
                            sMax = s;
                        }
                    }
                    else if (s < 0)
                    {
                        ok[ns2] = pos;
                        ns2 = pos;

                        if (s < sMin)
                        {
                            sb[1] = pos;
                            sMin = s;
                        }
                    }
                }
            }

            // Ends both lists.
            ok[ns1] = -1;
            ok[ns2] = -1;
            nPos = 1;
            kPos = 0;
            // Hull vertices are setX[0] to setX[nPos] in order; edge k runs from setX[k] to the
            // next vertex, wrapping to setX[0] after the last.
            while (true)
            {
                if (sb[kPos] < 0)
                {
                    // When kPos reaches the last edge and no outside point is left, every edge is
                    // final and the hull is complete.
                    if (kPos == nPos)
                    {
                        result.vertex = setX;
                        result.nvert = nPos + 1;
                        return result;
                    }
                    ++kPos;
                }
                else
                {
                    ss2 = kPos + 1;

                    // Makes room after position kPos for the farthest point of edge kPos by
                    // shifting later vertices and their sb entries.
                    for (pos = nPos; pos >= ss2; --pos)
                    {
                        setX[pos + 1] = setX[pos];
                        sb[pos + 1] = sb[pos];
                    }

                    mPos = ss2 + 1;
                    ++nPos;
                    // mPos is the vertex after the inserted one, wrapping to 0 at the end of the
                    // list.
                    if (mPos > nPos)
                        mPos = 0;

                    ns1 = setX[kPos];
                    ns2 = sb[kPos];
                    s3 = setX[mPos];
                    setX[ss2] = ns2;

                    x1 = pointsIn[ns1].X;
                    x2 = pointsIn[ns2].X;
                    y1 = pointsIn[ns1].Y;
                    y2 = pointsIn[ns2].Y;
                    dx1 = x2 - x1;
                    dx2 = pointsIn[s3].X - x2;
                    dy1 = y2 - y1;
                    dy2 = pointsIn[s3].Y - y2;
                    sMax1 = 0;
                    sMax2 = 0;
                    sb[kPos] = -1;
                    sb[ss2] = -1;

                    // The points of the old edge are re-split between the two new edges ns1 to ns2
                    // and ns2 to s3; points outside neither lie inside the hull and are dropped.
                    first2 = ns2;
                    nold = ok[ns2];
                    pos = ok[ns1];
                    ok[ns1] = -1;
                    ok[ns2] = -1;

                    do
                    {
                        if (pos != first2)
                        {
                            // Positive s means outside the first new edge; such points stay in
                            // ns1's list and may become its new farthest point.
                            s = (pointsIn[pos].Y - y1) * dx1 - (pointsIn[pos].X - x1) * dy1;

                            if (s > 0)
                            {
                                ok[ns1] = pos;
                                ns1 = pos;

                                if (s > sMax1)
                                {
                                    sb[kPos] = pos;
                                    sMax1 = s;
                                }
                            }
                            else
                            {
                                // Otherwise the point is tested against the second new edge;
                                // points outside neither edge are discarded.
                                s = (pointsIn[pos].Y - y2) * dx2 - (pointsIn[pos].X - x2) * dy2;

                                if (s > 0)
                                {
                                    ok[ns2] = pos;
                                    ns2 = pos;

                                    if (s > sMax2)
                                    {
                                        sb[ss2] = pos;
                                        sMax2 = s;
                                    }
                                }
                            }

                            pos = ok[pos];
                        }
                        else
                        {
                            // On reaching the inserted point, whose own link was cleared, the walk
                            // continues from its saved successor nold.
                            pos = nold;
                        }
                    } while (pos > -1);

                    // Ends both new lists; kPos is not advanced, so the first new edge is examined
                    // next.
                    ok[ns1] = -1;
                    ok[ns2] = -1;
                }
            }
        }

        /// <summary>
        /// Only vertex[0] to vertex[nvert - 1] are hull vertices; vertex can be longer because it
        /// is the working array.
        /// </summary>
        public struct ConvHull
        {
            public int[] vertex;
            public int nvert;
        }
        /// <summary>
        /// Guards the hull and area step in CalcPressureData; it is per instance, so separate
        /// ToolBox objects do not block each other.
        /// </summary>
        private readonly object thisLock = new object();

        /// <summary>
        /// Read and interpret the track information from the TrackOptions
        /// </summary>
        /// <param name="trackOptions">TrackOptions class object with the options</param>
        /// <returns>Returns a TrackParameters class object</returns>
        public TrackParameters calcChannelBoundaries(TrackOptions trackOptions)
        {
            // Builds the ship track: resamples the centre line at constant steps ds, adds a
            // decelerating warm-down and an accelerating warm-up when their lengths are set, then
            // derives the per-step times and two boundary lines half the channel width to each
            // side.
            TrackParameters trackParameters = new TrackParameters();

            double[,] absolutePoints;

            // Depending on channel options read track differently 
            if (trackOptions.circleArc == null)
            {
                // circleArc takes precedence when set; otherwise the centre line comes from a
                // two-column text file.
                absolutePoints = this.ReadXYData(trackOptions.centerLine);
            }
            else
            {
                absolutePoints = trackOptions.circleArc;
            }

            trackParameters.origionalPoints = absolutePoints;

            // Length of origional points array
            int absPntsLen = absolutePoints.GetLength(0);

            // How many m the ship moves in a dt ( 1 timestep)
            double ds = trackOptions.dt * trackOptions.speed * 0.514;

            // FInal calculated positions
            double[] cX = new double[absPntsLen];
            double[] cY = new double[absPntsLen];
            double[] dCapital = new double[absPntsLen];
            double[] sCapital = new double[absPntsLen];

            int counter;
            //Copy the origional list of points
            for (counter = 0; counter < absPntsLen; counter++)
            {
                // Coordinates are taken relative to the first point and shifted back at the end.
                cX[counter] = absolutePoints[counter, 0] - absolutePoints[0, 0];
                cY[counter] = absolutePoints[counter, 1] - absolutePoints[0, 1];
            }

            // Calculate first , doesn't work with the loop
            dCapital[0] = Math.Sqrt(Math.Pow(cX[0],2) + Math.Pow(cY[0], 2));
            // dCapital is the cumulative distance along the track, 0 at the first point, and
            // sCapital the 1-based point number, the pair interpolate1D uses to map distance to
            // fractional point number.
            sCapital[0] = 1;

            int counter2;

            for (counter2 = 1; counter2 < absPntsLen; counter2++)
            {
                // Absolute value of coordinate (lenght from center point)
                dCapital[counter2] = Math.Sqrt(Math.Pow((cX[counter2] - cX[counter2 - 1]), 2) + Math.Pow((cY[counter2] - cY[counter2 - 1]), 2)) + dCapital[counter2 - 1];
                if (Double.IsNaN(dCapital[counter2]))
                {
                    dCapital[counter2] = dCapital[counter2];
                }
                sCapital[counter2] = counter2 + 1;
            }

            // Maximum D index
            double maxInCar = dCapital[absPntsLen - 1];

            // Calculate when to stop calculating
            int dCapitalWarmStart = 0;
            List<double> newDItem = new List<double>();


            int counter3;
            for (counter3 = 0; counter3 < absPntsLen; counter3++)
            {
                // dCapitalWarmStart is the last point before the final warmdownLength of the
                // track: cumulative distances 0, 100, 200, 300 with a warm-down of 150 find 200
                // first above 150, so the index is 1.
                if (dCapital[counter3] > maxInCar - trackOptions.warmdownLength)
                {
                    dCapitalWarmStart = counter3 - 1;
                    break;
                }
            }

            double dGreatest = 0;
            int addl;

            // new approach to create array with incremental values, 0:ds:dCapital(end) or up to the
            // start of the warm-down
            if (trackOptions.warmdownLength == 0)
            {
                // Constant-speed samples 0, ds, 2*ds, ... up to the track length or the warm-down
                // start: a length of 100 with ds 30 gives 0, 30, 60, 90.
                addl = (int)Math.Floor(maxInCar / ds) + 1;
            }
            else
            {
                addl = (int)Math.Floor(dCapital[dCapitalWarmStart] / ds) + 1;
            }

            int counter4;
            
            for (counter4 = 0; counter4 < addl; counter4++)
            {
                newDItem.Add(dGreatest);

                dGreatest = dGreatest + ds;
            }

            // Doing the down
            if (trackOptions.warmdownLength > 0)
            {
                // Constant deceleration a = -v^2 / (2l) brings the ship to rest over the remaining
                // length l.
                double l = dCapital[absPntsLen - 1] - dCapital[dCapitalWarmStart];
                double a = -Math.Pow((trackOptions.speed * 0.514), 2) / (2 * l);
                double v = (trackOptions.speed * 0.514);
                double prevV;
                double capUpper = newDItem.Last();

                // Positions advance by v*dt + a*dt^2/2 per step until the next speed would drop
                // below zero.
                while (v >= 0)
                {
                    prevV = v;
                    v = prevV + a * trackOptions.dt;

                    if (v < 0)
                    {
                        break;
                    }

                    capUpper = capUpper + prevV * trackOptions.dt + 0.5 * a * Math.Pow(trackOptions.dt, 2);
                    newDItem.Add(capUpper);
                }
            }

            double[] interpolationPoints = newDItem.ToArray();
            int interpolationPointsLen = interpolationPoints.Length;
            // Matlab interpolation points: 0:ds:dCapital(end);

            double[] interpolBetweenPts = interpolate1D(dCapital, sCapital, interpolationPoints);

            // interpolBetweenPts holds each sample as a fractional 1-based point number, 2.5
            // meaning halfway between points 2 and 3; deltaXY holds the segment vectors.
            double[,] deltaXY = new double[absPntsLen - 1, 2];
            int counter5;
            for (counter5 = 0; counter5 < absPntsLen - 1; counter5++)
            {
                deltaXY[counter5, 0] = cX[counter5 + 1] - cX[counter5];
                deltaXY[counter5, 1] = cY[counter5 + 1] - cY[counter5];
            }

            double alpha;
            List<double> centerX = new List<double>();
            List<double> centerY = new List<double>();

            int counter6;
            int counter7;
            
            // Every sample is checked against every segment; centres come out grouped by segment
            // and, within one, in sample order.
            for(counter6=0; counter6<absPntsLen-1; counter6++)
            {
                for (counter7=0; counter7<interpolationPointsLen; counter7++)
                {
                    // The integer part of the fractional point number picks the segment, and the
                    // remainder is the fraction along it. The end point belongs to the last segment.
                    if(interpolBetweenPts[counter7] >= (counter6+1) & (interpolBetweenPts[counter7] < (counter6 + 2) | counter6 == absPntsLen - 2 & interpolBetweenPts[counter7] == counter6 + 2))
                    {
                        alpha = interpolBetweenPts[counter7] - (counter6 + 1);
                        centerX.Add(cX[counter6] + deltaXY[counter6, 0] * alpha);
                        centerY.Add(cY[counter6] + deltaXY[counter6, 1] * alpha);
                    }
                }
            }

            int centerXCount = System.Linq.Enumerable.Count(centerX);
            double[,] center = new double[centerXCount, 2];

            int counter8;
            for (counter8=0; counter8<centerXCount; counter8++)
            {
                // The first point's coordinates are added back.
                center[counter8, 0] = centerX[counter8] + absolutePoints[0,0];
                center[counter8, 1] = centerY[counter8] + absolutePoints[0,1];
            }

            // Do the wram upping
            if (trackOptions.warmupLength>0)
            {
                // Warm-up: constant acceleration a = v^2 / (2 * warmupLength) reaches the cruise
                // speed over warmupLength, along the direction of the first segment.
                double accel = Math.Pow((trackOptions.speed * 0.514), 2) / (2 * trackOptions.warmupLength);
                double[] cutData = new double[2];
                cutData[0] = deltaXY[0, 0] / Math.Pow(Math.Pow(deltaXY[0, 0], 2) + Math.Pow(deltaXY[0, 1], 2), 0.5);
                cutData[1] = deltaXY[0, 1] / Math.Pow(Math.Pow(deltaXY[0, 0], 2) + Math.Pow(deltaXY[0, 1], 2), 0.5);
                // vTV is the acceleration time 2L/v measured in steps, and its floor the number of
                // warm-up positions. With v (speed times 0.514) of 5, L 50 and dt 3: a = 0.25, 20
                // s, vTV about 6.67, so 6 positions and a starting time of about 2 s.
                double vTV = Math.Pow(2 * trackOptions.warmupLength / accel, 0.5) / trackOptions.dt;
                int numberOfTimeSteps = (int)Math.Floor(vTV);
                double[] idX = new double[numberOfTimeSteps];
                double[] IDY = new double[numberOfTimeSteps];
                // The first warm-up position lies warmupLength behind the track start, against the
                // first segment's direction.
                idX[0] = centerX[0] - cutData[0] * trackOptions.warmupLength;
                IDY[0] = centerY[0] - cutData[1] * trackOptions.warmupLength;

                /* Check warmup length */
                double timeDif = (vTV - Math.Floor(vTV)) * trackOptions.dt;

                double[,] idXY = new double[numberOfTimeSteps, 2];

                int counter9;
                for (counter9 = 1; counter9< numberOfTimeSteps; counter9++)
                {
                    timeDif = timeDif + trackOptions.dt;
                    // Later positions add a*t^2/2 along that direction from idX[0]; t starts at
                    // the fractional remainder, so one more step of the same motion would reach
                    // the first track point.
                    idX[counter9] = 0.5 * accel * Math.Pow(timeDif, 2) * Math.Cos(Math.Atan2(cutData[1], cutData[0])) + idX[0];
                    IDY[counter9] = 0.5 * accel * Math.Pow(timeDif, 2) * Math.Sin(Math.Atan2(cutData[1], cutData[0])) + IDY[0];
                }

                int counter10;
                for (counter10 = 0; counter10 < numberOfTimeSteps; counter10++)
                {
                    idXY[counter10, 0] = idX[counter10] + absolutePoints[0, 0];
                    idXY[counter10, 1] = IDY[counter10] + absolutePoints[0, 1];
                }

                // Warm-up positions precede the resampled track in the combined centre list.
                interpolationPointsLen = numberOfTimeSteps + centerXCount;
                double[,] centerWarmup = new double[interpolationPointsLen, 2];

                int counter11;
                
                for (counter11 = 0; counter11 < numberOfTimeSteps; counter11++)
                {
                    centerWarmup[counter11, 0] = idXY[counter11, 0];
                    centerWarmup[counter11, 1] = idXY[counter11, 1];
                }

                int counter12;
                
                for (counter12 = numberOfTimeSteps; counter12 < interpolationPointsLen; counter12++)
                {
                    centerWarmup[counter12, 0] = center[counter12 - numberOfTimeSteps, 0];
                    centerWarmup[counter12, 1] = center[counter12 - numberOfTimeSteps, 1];
                }

                center = centerWarmup;
                trackParameters.center = center;
            }

            //  % Needed for when warmup or warmdown length are not specified
            
            trackParameters.center = center;
            // From here the length includes any warm-up positions.
            interpolationPointsLen = center.GetLength(0);

            double[] shipTime = new double[interpolationPointsLen];

            int counter13;
            for (counter13 = 0; counter13 < interpolationPointsLen; counter13++)
            {
                // shipTime starts at dt, not 0: point k gets (k + 1) * dt.
                shipTime[counter13] = (counter13 + 1) * trackOptions.dt;
            }

            trackParameters.shipTime = shipTime;

            //    % displacement vectors
            double[,] dVecs = new double[interpolationPointsLen - 1, 2];
            double[,] dLen = new double[interpolationPointsLen - 1, 2];

            //    % normalized displacement vectors
            double[,] nVecs = new double[interpolationPointsLen - 1, 2];

            //    % normal vectors
            double[,] nVecs2 = new double[interpolationPointsLen - 1, 2];

            //    % upper and lower boundaries
            double[,] nbound = new double[interpolationPointsLen - 1, 2];
            double[,] sbound = new double[interpolationPointsLen - 1, 2];

            int counter14;

            for (counter14 = 0; counter14 < interpolationPointsLen - 1; counter14++)
            {
                dVecs[counter14, 0] = center[counter14 + 1, 0] - center[counter14, 0];
                // dVecs is the step from each centre to the next; two equal consecutive centres
                // give zero length and NaN below.
                dVecs[counter14, 1] = center[counter14 + 1, 1] - center[counter14, 1];

                dLen[counter14, 0] = Math.Sqrt(Math.Pow(dVecs[counter14, 0], 2) + Math.Pow(dVecs[counter14, 1], 2));
                dLen[counter14, 1] = Math.Sqrt(Math.Pow(dVecs[counter14, 0], 2) + Math.Pow(dVecs[counter14, 1], 2));

                // Normalise vectors
                nVecs[counter14, 0] = dVecs[counter14, 0] / dLen[counter14, 0];
                nVecs[counter14, 1] = dVecs[counter14, 1] / dLen[counter14, 1];

                // Get normal vector to get the boundaries 
                nVecs2[counter14, 0] = -nVecs[counter14, 1];
                // (-ny, nx) is the direction of travel turned 90 degrees counter-clockwise.
                nVecs2[counter14, 1] = nVecs[counter14, 0];

                // Upper and lower boundaries
                nbound[counter14, 0] = center[counter14, 0] - nVecs2[counter14, 0] * trackOptions.channelWidth / 2;
                // nbound lies half the channel width on the clockwise side of the direction of
                // travel and sbound on the counter-clockwise side; there is one boundary point per
                // step, one fewer than centres.
                nbound[counter14, 1] = center[counter14, 1] - nVecs2[counter14, 1] * trackOptions.channelWidth / 2;

                sbound[counter14, 0] = center[counter14, 0] + nVecs2[counter14, 0] * trackOptions.channelWidth / 2;
                sbound[counter14, 1] = center[counter14, 1] + nVecs2[counter14, 1] * trackOptions.channelWidth / 2;
            }


            trackParameters.nbound = nbound;
            trackParameters.sbound = sbound;

            return trackParameters;
        }


        /// <summary>
        /// Calculate the circular arc
        /// </summary>
        /// <param name="trackOptions">TrackOptions class containg the channel settings</param>
        /// <returns>Returns a TrackParameters class. For details on that class see the class itself</returns>
        public TrackParameters calcCirlceArc(TrackOptions trackOptions)
        {
            // TrackParameters class object
            TrackParameters trackParameters = new TrackParameters();

            // Coordinates from file
            double[,] cornerPoints = this.ReadXYData(trackOptions.cornerPoints);
            // Replaces each corner of a polyline with a circular arc centred where the normals at
            // the corner's points P and Q meet. The file lists the start point, then a P, Q pair
            // per corner, then the end point.
            trackParameters.origionalPoints = cornerPoints;

            // Length Ov origional points and rows/cols for new matrix
            int cpLen = cornerPoints.GetLength(0);
            // With c corners the file has 2c + 2 points, so cols = c and the result has c *
            // pointsPerConer + 2 rows.
            int cols = cpLen / 2 - 1;
            int rows = cols * trackOptions.pointsPerConer + 2;

            // New matrix
            double[,] newMat = new double[rows, 2];

            // Omit the last part of corner curce and 1st (20/20) interpolation point
            int n0 = (int)Math.Floor(trackOptions.pointsPerConer / 20.0);

            // Counter
            int i0 = 0;
            // Arrays to read in coordinates
            double[] B = new double[2];
            double[] P = new double[2];
            double[] Q = new double[2];
            double[] A = new double[2];

            // Newly calculated coordinates
            double t1, t2, omega, r, deltaangle, angle1, angle2;
            double[,] R = new double[trackOptions.pointsPerConer, cols];
            double[,] S = new double[trackOptions.pointsPerConer, cols];

            List<double> ZeigerA = new List<double>();
            List<double> ZeigerB = new List<double>();
            double[] cW = new double[cpLen];
            double[] cC = new double[cpLen];

            // vectors with coordinates
            int i, j;
            for (i = 0; i < cpLen; i++)
            {
                cW[i] = cornerPoints[i, 0];
                cC[i] = cornerPoints[i, 1];
            }

            // Calculate offset for cx and cy in order to neglected negatives
            double xNn = cW.Min();
            double yNn = cC.Min();

            // Add offset found
            for (i = 0; i < cpLen; i++)
            {
                cornerPoints[i, 0] = cornerPoints[i, 0] - xNn;
                cornerPoints[i, 1] = cornerPoints[i, 1] - yNn;
            }


            // First point of channel
            newMat[0, 0] = cornerPoints[0, 0];
            newMat[0, 1] = cornerPoints[0, 1];

            for (i = 1; i < cpLen - 1; i += 2)
            {
                // Coordinates from cornerPoints
                B[0] = cornerPoints[i - 1, 0];
                B[1] = cornerPoints[i - 1, 1];
                // Points i and i + 1 are the corner's P and Q; B is the point before P and A the
                // one after Q.
                P[0] = cornerPoints[i, 0];
                P[1] = cornerPoints[i, 1];
                Q[0] = cornerPoints[i + 1, 0];
                Q[1] = cornerPoints[i + 1, 1];
                A[0] = cornerPoints[i + 2, 0];
                A[1] = cornerPoints[i + 2, 1];

                // Slopes of the normals to PB and QA
                t1 = -1 / ((P[1] - B[1]) / (P[0] - B[0]));
                // t1 and t2 are the slopes of the lines perpendicular to B-P and Q-A; the
                // intersection below needs them finite and different.
                t2 = -1 / ((Q[1] - A[1]) / (Q[0] - A[0]));

                // y-intercepts
                double n1 = P[1] - t1 * P[0];
                double n2 = Q[1] - t2 * Q[0];

                // Intersection point
                double intersekX = (n2 - n1) / (t1 - t2);
                // The perpendiculars through P and Q meet at the circle centre.
                double intersekY = t1 * intersekX + n1;

                // Radius
                double radius1 = Math.Sqrt(Math.Pow(P[0] - intersekX, 2) + Math.Pow(P[1] - intersekY, 2));
                double radius2 = Math.Sqrt(Math.Pow(Q[0] - intersekX, 2) + Math.Pow(Q[1] - intersekY, 2));
                // The radius is the mean of both distances, which differ when P and Q are not
                // equally far from the centre.
                r = (radius1 + radius2) / 2;

                // Delta angle
                omega = Math.Atan(Math.Abs((t1 - t2) / (1 + t1 * t2)));
                // omega is the angle between the two normals by the tangent difference formula,
                // and the arc is divided into pointsPerConer steps of it.
                deltaangle = omega / trackOptions.pointsPerConer;

                // Start and end angle
                angle1 = Math.Atan(t2);


                if (intersekX > Q[0])
                {
                    // angle1 is the direction from the centre towards Q; atan gives only -90 to 90
                    // degrees, so 180 degrees are added when Q lies left of the centre.
                    angle1 = (Math.PI) + angle1;
                }

                // The arc runs from P to Q: counter-clockwise when the track turns left (Q lies
                // counter-clockwise of P about the centre), clockwise when it turns right.
                if ((P[0] - intersekX) * (Q[1] - intersekY) - (P[1] - intersekY) * (Q[0] - intersekX) > 0)
                {
                    deltaangle = -deltaangle;
                    omega = -omega;
                }

                angle2 = deltaangle;
                for (j = 0; j < trackOptions.pointsPerConer; j++)
                {
                    // Points lie at angle1 + omega - k * deltaangle for k = 1 to pointsPerConer;
                    // the last one is at angle1, Q's direction.
                    R[j, i0] = intersekX + r * Math.Cos(angle1 + omega - angle2);
                    S[j, i0] = intersekY + r * Math.Sin(angle1 + omega - angle2);
                    ZeigerA.Add(R[j, i0]);
                    ZeigerB.Add(S[j, i0]);

                    // alpha
                    angle2 = angle2 + deltaangle;
                }
                i0++;
            }

            // Put the arc points in the correct order
            for (i = 0; i < ZeigerA.Count; i++)
            {
                // Arc points follow the start point corner by corner, filling rows 1 to rows - 2.
                newMat[i + 1, 0] = ZeigerA[i];
                newMat[i + 1, 1] = ZeigerB[i];
            }

            // Last point of channel
            newMat[rows - 1, 0] = cornerPoints[cpLen - 1, 0];
            newMat[rows - 1, 1] = cornerPoints[cpLen - 1, 1];

            // Add the offset again to the points
            int i1;
            for (i1 = 0; i1 < cpLen; i1++)
            {
                // The offset is removed from cornerPoints again because
                // trackParameters.origionalPoints refers to this same array.
                cornerPoints[i1, 0] = cornerPoints[i1, 0] + xNn;
                cornerPoints[i1, 1] = cornerPoints[i1, 1] + yNn;
            }

            int i2;
            for (i2 = 0; i2 < rows; i2++)
            {
                // newMat is shifted back into the input coordinates.
                newMat[i2, 0] = newMat[i2, 0] + xNn;
                newMat[i2, 1] = newMat[i2, 1] + yNn;
            }

            // MessageBox  
            DialogResult interpolation = MessageBox.Show("Smooth Corners?", "CalcMovingPressureField", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // The choice comes from a modal Yes/No dialog, so this method must run where a Windows
            // Forms message box can be shown; No returns the plain arc polyline.
            if (interpolation == DialogResult.No)
            {
                trackParameters.center = newMat;
                return trackParameters;
            }

            else
            {

                // MManual canceling of the outter circular arc points
                double[,] r2 = new double[trackOptions.pointsPerConer - (2 * n0) + 1, cols];
                // Smoothing needs pointsPerConer of at least 20, so that n0 is at least 1, because
                // arrays below are indexed at n0 - 1. r2 and s2 keep pointsPerConer - 2*n0 + 1 arc
                // points per corner from row n0 - 1, with the offset added back.
                double[,] s2 = new double[trackOptions.pointsPerConer - (2 * n0) + 1, cols];
                int i3;
                int j2;

                for (i3 = 0; i3 < trackOptions.pointsPerConer - (2 * n0) + 1; i3++)
                {
                    for (j2 = 0; j2 < cols; j2++)
                    {
                        r2[i3, j2] = (R[i3 + n0 - 1, j2] + xNn);
                        s2[i3, j2] = (S[i3 + n0 - 1, j2] + yNn);

                    }
                }

                // Projection of circle arcs onto the straits using the calculation of perpendiculars
                List<double> h1_u = new List<double>();
                List<double> h2_u = new List<double>();

                double[] h1_0 = new double[n0];
                double[] h2_0 = new double[n0];
                double[] d_0 = new double[n0];
                double[] h_straight = new double[n0];
                double[] acx = new double[n0];
                double[] acy = new double[n0];
                double zspm3;
                int colsC2;
                int row1 = 0;
                int rowsC2 = r2.GetLength(0);

                // h1_u and h2_u collect the smoothed track, and row1 counts its points.
                h1_u.Add(newMat[0, 0]);
                h2_u.Add(newMat[0, 1]);
                row1++;

                int l1;
                for (l1 = 0; l1 < cols; l1++)
                {
                    // h_phi
                    if (l1 == 0)
                    {
                        // Entry into an arc: the angle of the approach line and of the arc's first
                        // chord bound a linear ramp of n0 angles.
                        t1 = Math.Abs(Math.Atan((s2[0, l1] - newMat[0, 1]) / (r2[0, l1] - newMat[0, 0])));
                        t2 = Math.Abs(Math.Atan((s2[1, l1] - s2[0, l1]) / (r2[1, l1] - r2[0, 0])));
                        h_straight = Linspace(t2, t1, n0);
                    }
                    else
                    {
                        t1 = Math.Abs(Math.Atan((s2[0, l1] - acy[n0 - 1]) / (r2[0, l1] - acx[n0 - 1])));
                        t2 = Math.Abs(Math.Atan((s2[1, l1] - s2[0, l1]) / (r2[1, l1] - r2[0, l1])));
                        h_straight = Linspace(t2, t1, n0);
                    }

                    // d_0 is the y step between the first two kept arc points; transition and
                    // straight points are spaced by this y step.
                    d_0[0] = s2[0, l1] - s2[1, l1];

                    int h_straightLen = h_straight.Length;
                    for (j2 = 0; j2 < h_straightLen; j2++)
                    {
                        if (j2 == 0)
                        {
                            // Transition points step away from the arc start, each by d_0 in y and
                            // d_0 / tan(angle) in x, following the ramped angle.
                            h1_0[j2] = r2[0, l1] + (d_0[0] / Math.Tan(h_straight[j2]));
                            h2_0[j2] = s2[0, l1] + (d_0[0]);
                        }
                        else
                        {
                            h1_0[j2] = h1_0[j2 - 1] + (d_0[0] / Math.Tan(h_straight[j2]));
                            h2_0[j2] = h2_0[j2 - 1] + (d_0[0]);
                        }
                    }

                    if (l1 == 0)
                    {
                        // Straight section: the gap from the previous point to the last transition
                        // point is filled with points stepping d_0 in y along the connecting line,
                        // colsC2 being how many steps fit in that y distance.
                        t1 = Math.Atan((newMat[0, 1] - h2_0[n0 - 1]) / (newMat[0, 0] - h1_0[n0 - 1]));
                        t2 = Math.Sqrt(Math.Pow(newMat[0, 1] - h2_0[n0 - 1], 2) + Math.Pow(newMat[0, 0] - h1_0[n0 - 1], 2));
                        zspm3 = t2 * Math.Sin(t1);
                        colsC2 = (int)Math.Floor(zspm3 / d_0[0]);

                        int colsC22;
                        for (colsC22 = 0; colsC22 < colsC2; colsC22++)
                        {
                            if (colsC22 == 0)
                            {
                                h1_u.Add(newMat[0, 0] - d_0[0] / Math.Tan(t1));
                                h2_u.Add(newMat[0, 1] - d_0[0]);
                            }
                            else
                            {
                                h1_u.Add(h1_u[row1 - 1] - d_0[0] / Math.Tan(t1));
                                h2_u.Add(h2_u[row1 - 1] - d_0[0]);
                            }

                            row1++;
                        }
                    }
                    else
                    {
                        // Between corners the straight fill starts from the previous arc's exit
                        // transition, acx and acy.
                        t1 = Math.Atan((h2_0[n0 - 1] - acy[n0 - 1]) / (h1_0[n0 - 1] - acx[n0 - 1]));
                        t2 = Math.Sqrt(Math.Pow(h2_0[n0 - 1] - acy[n0 - 1], 2) + Math.Pow(h1_0[n0 - 1] - acx[n0 - 1], 2)); // positive orth. to lower border
                        zspm3 = t2 * Math.Sin(t1);

                        colsC2 = (int)Math.Floor(zspm3 / d_0[0]);

                        int colsC22;
                        for (colsC22 = 0; colsC22 < colsC2; colsC22++)
                        {

                            if (colsC22 == 0)
                            {
                                h1_u.Add(acx[n0 - 1] - d_0[0] / Math.Tan(t1));
                                h2_u.Add(acy[n0 - 1] - d_0[0]);
                            }
                            else
                            {
                                h1_u.Add(h1_u.Last() - d_0[0] / Math.Tan(t1));
                                h2_u.Add(h2_u.Last() - d_0[0]);
                            }

                            row1++;
                        }
                    }

                    // Exit transition of the corner arc
                    if (l1 == cols - 1)
                    {
                        // Exit from each arc: the angle ramps from the arc's last chord to the
                        // direction of the following section.
                        t1 = Math.Abs(Math.Atan((s2[rowsC2 - 1, l1] - s2[rowsC2 - 2, l1]) / (r2[rowsC2 - 1, l1] - r2[rowsC2 - 2, l1])));
                        t2 = Math.Abs(Math.Atan((newMat[rows - 1, 1] - s2[rowsC2 - 1, l1]) / (newMat[rows - 1, 0] - r2[rowsC2 - 1, l1])));

                        h_straight = Linspace(t1, t2, n0);
                    }
                    else
                    {
                        t1 = Math.Abs(Math.Atan((s2[rowsC2 - 1, l1] - s2[rowsC2 - 2, l1]) / (r2[rowsC2 - 1, l1] - r2[rowsC2 - 2, l1])));
                        t2 = Math.Abs(Math.Atan((s2[0, l1 + 1] - s2[rowsC2 - 1, l1]) / (r2[0, l1 + 1] - r2[rowsC2 - 1, l1])));

                        h_straight = Linspace(t1, t2, n0);
                    }

                    // Exit points step by the y difference of the last two kept arc points.
                    d_0[0] = s2[rowsC2 - 2, l1] - s2[rowsC2 - 1, l1];


                    int h_straightLen2 = h_straight.Length;
                    for (j2 = 0; j2 < h_straightLen2; j2++)
                    {
                        if (j2 == 0)
                        {
                            acx[j2] = r2[rowsC2 - 1, l1] - (d_0[0] / Math.Tan(h_straight[j2]));
                            acy[j2] = s2[rowsC2 - 1, l1] - d_0[0];
                        }
                        else
                        {
                            acx[j2] = acx[j2 - 1] - (d_0[0] / Math.Tan(h_straight[j2]));
                            acy[j2] = acy[j2 - 1] - d_0[0];
                        }
                    }

                    // Transition at corner arc(i)
                    int negInt;
                    for (negInt = 0; negInt < n0; negInt++)
                    {
                        // Entry transition points are added in reverse, so they run towards the
                        // arc.
                        h1_u.Add(h1_0[n0 - negInt - 1]);
                        h2_u.Add(h2_0[n0 - negInt - 1]);

                        row1++;
                    }

                    int colsC23;
                    for (colsC23 = 0; colsC23 < rowsC2; colsC23++)
                    {
                        // Then come this corner's kept arc points in order.
                        h1_u.Add(r2[colsC23, l1]);
                        h2_u.Add(s2[colsC23, l1]);

                        row1++;
                    }

                    int rowsC23;
                    for (rowsC23 = 0; rowsC23 < n0; rowsC23++)
                    {
                        // Then the exit transition points, leading away from the arc.
                        h1_u.Add(acx[rowsC23]);
                        h2_u.Add(acy[rowsC23]);

                        row1++;
                    }

                    if (l1 == cols - 1)
                    {
                        // After the last corner the straight run to the end point is filled the
                        // same way.
                        t1 = Math.Atan((acy[n0 - 1] - newMat[rows - 1, 1]) / (acx[n0 - 1] - newMat[rows - 1, 0]));
                        t2 = Math.Sqrt(Math.Pow(acy[n0 - 1] - newMat[rows - 1, 1], 2) + Math.Pow(acx[n0 - 1] - newMat[rows - 1, 0], 2));
                        zspm3 = t2 * Math.Sin(t1);
                        colsC2 = (int)Math.Floor(zspm3 / d_0[0]);

                        int colsC22;
                        for (colsC22 = 0; colsC22 < colsC2; colsC22++)
                        {
                            if (colsC22 == 0)
                            {
                                h1_u.Add(acx[n0 - 1] - d_0[0] / Math.Tan(t1));
                                h2_u.Add(acy[n0 - 1] - d_0[0]);
                            }
                            else
                            {
                                h1_u.Add(h1_u.Last() - d_0[0] / Math.Tan(t1));
                                h2_u.Add(h2_u.Last() - d_0[0]);
                            }

                            row1++;
                        }
                    }
                }

                // The end point closes the list; row1 now equals the number of collected points.
                h1_u.Add(newMat[rows - 1, 0]);
                h2_u.Add(newMat[rows - 1, 1]);

                row1++;


                double[,] temporaryArrayCenter = new double[row1, 2];

                int funcIndex;
                for (funcIndex = 0; funcIndex < row1; funcIndex++)
                {
                    temporaryArrayCenter[funcIndex, 0] = h1_u[funcIndex];
                    temporaryArrayCenter[funcIndex, 1] = h2_u[funcIndex];
                }

                // Only center is replaced; origionalPoints still holds the input corner points.
                trackParameters.center = temporaryArrayCenter;

                return trackParameters;
            }

        }

        /// <summary>
        /// Piecewise-linear interpolation of (x0, y0) at xi, holding the end values outside the
        /// range. x0 must be ascending with at least two entries and xi non-decreasing, because the
        /// search position row only moves forward.
        /// </summary>
        public double[] interpolate1D(double[] x0, double[] y0, double[] xi)
        {
            double[] yi = new double[xi.Length];

            int row = 1;
            int i = 0;
            int x0Len = x0.Length;
            int xiLen = xi.Length;

            // Equal to or greater than test
            while (i < xiLen && xi[i] < x0[0])
            {
                // xi values below x0[0] take y0[0].
                yi[i] = y0[0];
                i++;
            }

            int i2 = i;

            while (i2 < xiLen)
            {
                // row advances until x0[row] >= xi and never passes the last index.
                while (xi[i2] > x0[row])
                {
                    row++;
                    if (row > x0Len - 1)
                    {
                        row = x0Len - 1;
                        break;
                    }
                }


                if (row <= x0Len - 1)
                {
                    // Beyond the last x0 the last y0 is held.
                    if (row == x0Len - 1 && xi[i2] > x0[row])
                    {
                        yi[i2] = y0[x0Len - 1];
                    }
                    else
                    {
                        double diff = x0[row] - x0[row - 1];
                        double frac = (xi[i2] - x0[row - 1]) / diff;
                        yi[i2] = y0[row - 1] + frac * (y0[row] - y0[row - 1]);
                    }
                }
                else
                {
                    // Extrapolate
                    yi[i2] = y0[x0Len - 1];
                }
                i2++;
            }
            return yi;
            
        }

        public struct FindOut
        {
            public int[] foundArray;
            public int foundLen;
        }

        public double FixAngle360(double angleIn)
        {

            if(angleIn > 360)
            {
                return angleIn - 360;
            }

            if (angleIn < 0)
            {
                return angleIn + 360;
            }

            return angleIn;
        }

        #endregion
    }
}
