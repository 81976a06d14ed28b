/* Stand-in for the maker's native Vessel library (not used here), built by PassingVessel.csproj
 * into libVessel.so. GET_SUBMERGED_DATA scales the hull grid, cuts it at the waterline z = height,
 * shifts it so that the waterline is z = 0 and the hull lies at z <= 0, mirrors it about y = 0
 * when symmetry[1] is set, and gives the displacement enclosed by the panels and the waterplane.
 * Points come 4 per panel, panel after panel; facettem is int[4, 2 * panels] (row-major) of
 * 1-based point numbers. */
#include <math.h>

static double triangle_volume(const double *x, const double *y, const double *z, int a, int b, int c)
{
    /* Mean z times the signed area projected on the xy plane. */
    double area = 0.5 * ((x[b] - x[a]) * (y[c] - y[a]) - (x[c] - x[a]) * (y[b] - y[a]));
    return (z[a] + z[b] + z[c]) / 3.0 * area;
}

int GET_SUBMERGED_DATA(int *no_nodes, double *X, double *Y, double *Z, double *height, int *symmetry,
                       double *scaling, double *rho, double *grav, double *displacement,
                       double *Xm, double *Ym, double *Zm, int *facettem, int *npm, int *nfm)
{
    int panels = *no_nodes / 4;
    int columns = 2 * panels;
    int copies = symmetry[1] ? 2 : 1;
    int written = 0;
    double volume = 0.0;
    (void)rho;
    (void)grav;

    for (int copy = 0; copy < copies; copy++)
    {
        for (int p = 0; p < panels; p++)
        {
            int above = 0;
            for (int c = 0; c < 4; c++)
            {
                if (Z[4 * p + c] * scaling[2] >= *height)
                {
                    above++;
                }
            }
            if (above == 4)
            {
                continue;
            }
            for (int c = 0; c < 4; c++)
            {
                /* The mirror keeps the normals outward by taking the corners in reverse order. */
                int from = 4 * p + (copy == 0 ? c : 3 - c);
                int to = 4 * written + c;
                double z = Z[from] * scaling[2];
                Xm[to] = X[from] * scaling[0];
                Ym[to] = (copy == 0 ? 1.0 : -1.0) * Y[from] * scaling[1];
                Zm[to] = (z < *height ? z : *height) - *height;
                facettem[c * columns + written] = to + 1;
            }
            volume += triangle_volume(Xm, Ym, Zm, 4 * written, 4 * written + 1, 4 * written + 2);
            volume += triangle_volume(Xm, Ym, Zm, 4 * written, 4 * written + 2, 4 * written + 3);
            written++;
        }
    }

    *displacement = fabs(volume);
    *npm = 4 * written;
    *nfm = written;
    return 1;
}
