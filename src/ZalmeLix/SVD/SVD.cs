/*
 * Fits a two-dimensional polynomial surface to image intensities by least squares, solved through
 * a singular-value decomposition. CalcCoefficients builds a design matrix whose rows are pixels
 * and whose columns are products of powers of the scaled column and row offsets from a center
 * point, then passes it to svd, which overwrites it with U and fills the singular values and V.
 * fixw then zeroes negligible singular values, svbksb back-substitutes to get the coefficients,
 * and CalcCoefficients rescales them into pixel units. All matrices share one layout: flat 1-based
 * arrays stored column-major, where element (r, c) of an R-row matrix sits at index r + (c - 1) *
 * R and index 0 is unused. The helpers must run in the order svd, fixw, svbksb, since each
 * consumes arrays the previous one fills.
 */
using System;
using System.Linq;
using System.Drawing;

namespace ZalmeLix.SVD
{
    /// <summary>
    /// Holds only static members, so nothing is shared between calls; every array is allocated
    /// inside CalcCoefficients and handed to the helpers explicitly.
    /// </summary>
    public class SVD
    {
        /// <summary>
        /// Performs a non-iterative Singular-Value-Decomposition (SVD) on the image
        /// </summary>
        /// <param name="ImgArr">Input image</param>
        /// <param name="Degree">Degree of the fit</param>
        /// <param name="PeakCol">
        /// Col axis peak in pixels after fit
        /// </param>
        /// <param name="PeakRow">
        /// Row axis peak in pixels after fit
        /// </param>
        /// <param name="NonZeroOnly">
        /// True ignores pixels with 0 value
        /// </param>
        /// <returns>Fit coefficients</returns>
        public static double[] CalcCoefficients(float[,] ImgArr, int Degree, ref double PeakCol, ref double PeakRow, bool NonZeroOnly, bool calculateCenter = true)
        {
            // The first index of ImgArr is the column (x) and the second the row (y), so sx is the
            // width and sy the height, and pixels are read as ImgArr[col, row] throughout.
            int sx = ImgArr.GetUpperBound(0) + 1;
            int sy = ImgArr.GetUpperBound(1) + 1;
            // There is one unknown per pair of x and y powers from 0 to Degree, so Degree 2 gives
            // 9 coefficients, including cross terms such as x^2*y^2.
            int ma = (Degree + 1) * (Degree + 1);
            double u, f;
            int i, j, k, l;
            int m;
            int px, py;
            double[] pwrx = new double[Degree + 1];  //  power matrices
            double[] pwry = new double[Degree + 1];
            double[] b;
            double[] W = new double[ma + 1];
            double[] V;
            double[] P;
            double[] ImgMatrix;
            // Offsets are scaled by the reciprocal of the larger dimension so the powers stay near
            // the range -1 to 1 instead of growing huge at high degrees; for a 10 by 20 image f is
            // 0.05.
            if (sx > sy) f = 1.0 / sx; else f = 1.0 / sy;

            // non-iterative centriod
            if (calculateCenter)
            {
                // When calculateCenter is false the caller's PeakCol and PeakRow are kept and used
                // as the expansion center; otherwise they are overwritten from the returned
                // point's X and Y.
                PointF TempCentroid = UnSafe.FindCentroid(ImgArr, 0, new Rectangle(0, 0, sx - 1, sy - 1));
                PeakCol = TempCentroid.X;
                PeakRow = TempCentroid.Y;
            }
            // Counts the rows the design matrix needs, one per pixel that will take part in the
            // fit.
            if (NonZeroOnly)
            {
                j = 0;
                for (k = 0; k < sy; k++)
                    for (l = 0; l < sx; l++)
                        if (ImgArr[l, k] > 0)
                            j++;
            }
            else
            {
                j = sx * sy;
            }

            // The row count is raised to at least the number of unknowns, so svd always gets m >=
            // n; the padding rows stay zero in both b and P and add nothing to the fit.
            if (j < ma)
                j = ma;

            m = j;
            b = new double[m + 1];
            // P is the m by ma design matrix in the 1-based column-major layout, and b is the
            // 1-based vector of pixel values.
            P = new double[ma * m + 1];

            // j is the next design-matrix row to fill; it advances only when a pixel is accepted,
            // so accepted pixels occupy rows 1 to count with no gaps.
            j = 1;
            for (k = 0; k < sy; k++)
            {
                // Row powers depend only on k, so they are computed once per image row and reused
                // across all its columns.
                u = (k - PeakRow) * f;
                pwry[0] = 1;
                for (l = 1; l <= Degree; l++)		// y power matrix
                    pwry[l] = pwry[l - 1] * u;
                for (l = 0; l < sx; l++)
                {
                    u = (l - PeakCol) * f;
                    pwrx[0] = 1;
                    for (i = 1; i <= Degree; i++)	// x power matrix
                        pwrx[i] = pwrx[i - 1] * u;

                    // With NonZeroOnly false every pixel is used; with it true, pixels at zero or
                    // below are skipped, matching the earlier count.
                    if ((ImgArr[l, k] > 0) || (!NonZeroOnly))
                    {
                        b[j] = ImgArr[l, k];		// minimize (b - A(x) * A(a))
                        // Starting at index j and stepping by m walks along row j across
                        // successive columns, with the x power outer and the y power inner, so
                        // column c holds px = (c-1)/(Degree+1) and py = (c-1)%(Degree+1). Example
                        // with Degree 1, f 0.05, center (4, 8) and pixel (3, 5): ux = -0.05, uy =
                        // -0.15, and the row reads 1, -0.15, -0.05, 0.0075.
                        i = j;
                        for (px = 0; px <= Degree; px++)
                        {
                            for (py = 0; py <= Degree; py++)
                            {
                                P[i] = pwrx[px] * pwry[py];
                                i += m;
                            }
                        }
                        j++;
                    }
                }
            }

            V = new double[ma * ma + 1];
            // After this call P holds U, W holds the ma singular values (nonnegative, unsorted) at
            // indices 1 to ma, and V the ma by ma right matrix.
            svd(ref P, m, ma, ref W, ref V);
            fixw(W, ma, m);
            // ImgMatrix comes back 1-based, so coefficient idx sits at idx + 1.
            svbksb(P, W, V, m, ma, b, out ImgMatrix);
            // reformat the coefficient matrix
            double[] A = new double[ma];
            int idx = 0;
            // m is reused here as the x power, so it no longer holds the row count.
            for (m = 0; m <= Degree; m++)
            {
                for (k = 0; k <= Degree; k++)
                {
                    // The fit used scaled offsets f*dx and f*dy, so c*(f*dx)^px*(f*dy)^py equals
                    // c*f^(px+py)*dx^px*dy^py; multiplying by f^(px+py) gives coefficients for raw
                    // pixel offsets. A[px*(Degree+1)+py] multiplies dx^px*dy^py, where dx = col -
                    // PeakCol and dy = row - PeakRow.
                    A[idx] = ImgMatrix[idx + 1] * Math.Pow(f, m + k);
                    idx++;
                }
            }
            return A;
        }

        /// <summary>
        /// See Numerical Code Book by William Press
        /// </summary>
        private static void svd(ref double[] a, int m, int n, ref double[] w, ref double[] v)
        {
            // Decomposes the m by n matrix a (stride m) in place into U, singular values w[1..n]
            // and V (stride n), all 1-based; CalcCoefficients always passes m >= n. Between
            // stages, rv1 holds the superdiagonal of the bidiagonal form.
            double[] rv1 = new double[n + 1];
            double c, f, g, h, s, scale, x, y, z, anorm;
            int i, ip1 = 0, its, j, jj, k, l, nm = 0;
            int k1 = 0, l1 = 0;
            int itjj;
            int iik, ish;
            int j1, ij, ji, jk, jn, ijn, jnm, flag;

            g = 0.0d;
            scale = 0.0d;
            anorm = 0.0d;

            // First stage: Householder reflections alternately zero column i below the diagonal
            // and row i right of the superdiagonal. This leaves a bidiagonal form, with the
            // diagonal in w and the superdiagonal in rv1, and the reflection vectors stay in a for
            // the accumulation stages.
            for (i = 1; i <= n; i++)
            {
                ip1 = i + 1;
                // On the first pass scale and g are both zero, so rv1[1] is always 0; the split
                // search in the last stage relies on this to stop at l = 1 without reading w[0].
                rv1[i] = scale * g;
                g = 0.0d;
                s = 0.0d;
                scale = 0.0d;
                if (i <= m)
                {
                    itjj = i + (i - 1) * m;
                    // Scaling the column by the sum of its absolute values before squaring keeps s
                    // from overflowing or underflowing; the column is multiplied back by scale
                    // afterwards.
                    for (k = i; k <= m; k++, itjj++) scale = scale + Math.Abs(a[itjj]);
                    if (scale != 0.0)
                    {
                        itjj = i + (i - 1) * m;
                        for (k = i; k <= m; k++, itjj++)
                        {
                            a[itjj] = a[itjj] / scale;
                            s = s + a[itjj] * a[itjj];
                        }
                        iik = i + (i - 1) * m;
                        f = a[iik];
                        // The sign of g is chosen opposite to f so that f - g adds magnitudes
                        // instead of cancelling.
                        g = -Math.Sqrt(s);
                        if (f < 0.0) g = Math.Sqrt(s);
                        h = f * g - s;
                        a[iik] = f - g;
                        if (i != n)
                        {
                            for (j = ip1; j <= n; j++)
                            {
                                s = 0.0;
                                itjj = i + (i - 1) * m;
                                ish = i + (j - 1) * m;
                                for (k = i; k <= m; k++, itjj++, ish++)
                                    s = s + a[itjj] * a[ish];
                                f = s / h;
                                ish = i + (j - 1) * m;
                                itjj = i + (i - 1) * m;
                                for (k = i; k <= m; k++, ish++, itjj++)
                                    a[ish] = a[ish] + f * a[itjj];
                            }
                        }
                        itjj = i + (i - 1) * m;
                        for (k = i; k <= m; k++, itjj++) a[itjj] = a[itjj] * scale;
                    }
                }
                w[i] = scale * g;
                g = 0.0;
                s = 0.0;
                scale = 0.0;
                if (i <= m)
                {
                    if (i != n)
                    {
                        for (k = ip1; k <= n; k++)
                        {
                            k1 = i + (k - 1) * m;
                            scale = scale + Math.Abs(a[k1]);
                        }
                        if (scale != 0.0)
                        {
                            for (k = ip1; k <= n; k++)
                            {
                                k1 = i + (k - 1) * m;
                                a[k1] = a[k1] / scale;
                                s = s + a[k1] * a[k1];
                            }
                            l1 = i + (ip1 - 1) * m;
                            f = a[l1];
                            g = -Math.Sqrt(s);
                            if (f < 0.0) g = Math.Sqrt(s);
                            h = f * g - s;
                            l1 = i + (ip1 - 1) * m;
                            a[l1] = f - g;
                            for (k = ip1; k <= n; k++)
                            {
                                k1 = i + (k - 1) * m;
                                rv1[k] = a[k1] / h;
                            }
                            if (i != m)
                            {
                                for (j = ip1; j <= m; j++)
                                {
                                    s = 0.0;
                                    for (k = ip1; k <= n; k++)
                                    {
                                        l1 = j + (k - 1) * m;
                                        k1 = i + (k - 1) * m;
                                        s = s + a[l1] * a[k1];
                                    }
                                    for (k = ip1; k <= n; k++)
                                    {
                                        l1 = j + (k - 1) * m;
                                        a[l1] = a[l1] + s * rv1[k];
                                    }
                                }
                            }
                            for (k = ip1; k <= n; k++)
                            {
                                k1 = i + (k - 1) * m;
                                a[k1] = scale * a[k1];
                            }
                        }
                    }
                }
                // anorm tracks the largest |w|+|rv1| and is the yardstick for the negligible tests
                // below, where (|x| + anorm) == anorm means x is lost in rounding against anorm.
                anorm = Math.Max(anorm, Math.Abs(w[i]) + Math.Abs(rv1[i]));
            }
            for (i = n; i >= 1; i--)            // accumulation of right transformations
            {
                if (i < n)
                {
                    // ip1 was set to i + 1 at the end of the previous pass, so a[l1] is the stored
                    // superdiagonal element of row i.
                    l1 = i + (ip1 - 1) * m;
                    if (g != 0.0)
                    {
                        for (j = ip1; j <= n; j++)	// double division to avoid underflow
                        {
                            j1 = j + (i - 1) * n;
                            k1 = i + (j - 1) * m;
                            v[j1] = (a[k1] / a[l1]) / g;
                        }
                        for (j = ip1; j <= n; j++)
                        {
                            s = 0.0;
                            l1 = ip1 + (j - 1) * n;
                            for (k = ip1; k <= n; k++)
                            {
                                k1 = i + (k - 1) * m;
                                s = s + a[k1] * v[l1];
                                l1++;
                            }
                            l1 = ip1 + (j - 1) * n;
                            j1 = ip1 + (i - 1) * n;
                            for (k = ip1; k <= n; k++)
                            {
                                v[l1] = v[l1] + s * v[j1];
                                l1++;
                                j1++;
                            }
                        }
                    }
                    for (j = ip1; j <= n; j++)
                    {
                        ij = i + (j - 1) * n;
                        ji = j + (i - 1) * n;
                        v[ij] = 0.0;
                        v[ji] = 0.0;
                    }
                }
                k1 = i + (i - 1) * n;
                // V is built from the bottom right corner upwards; the unit diagonal here and the
                // zeroed row and column above start each step from an identity block.
                v[k1] = 1.0;
                g = rv1[i];
                ip1 = i;
            }
            // Rewrites the stored reflection vectors in a, working from the last column back, into
            // the m by n matrix U; a zero w[i] clears column i from the diagonal down before the
            // unit is added.
            for (i = n; i >= 1; i--)           // accumulation of left transformations
            {
                ip1 = i + 1;
                g = w[i];
                if (i < n)
                {
                    for (j = ip1; j <= n; j++)
                    {
                        ij = i + (j - 1) * m;
                        a[ij] = 0.0;
                    }
                }
                if (g != 0.0)
                {
                    g = 1.0 / g;
                    if (i != n)
                    {
                        for (j = ip1; j <= n; j++)
                        {
                            s = 0.0;
                            for (k = ip1; k <= m; k++)
                            {
                                l1 = k + (i - 1) * m;
                                k1 = k + (j - 1) * m;
                                s = s + a[l1] * a[k1];
                            }
                            k1 = i + (i - 1) * m;
                            f = (s / a[k1]) * g;
                            for (k = i; k <= m; k++)
                            {
                                k1 = k + (j - 1) * m;
                                l1 = k + (i - 1) * m;
                                a[k1] = a[k1] + f * a[l1];
                            }
                        }
                    }
                    for (j = i; j <= m; j++)
                    {
                        ji = j + (i - 1) * m;
                        a[ji] = a[ji] * g;
                    }
                }
                else
                {
                    for (j = i; j <= m; j++)
                    {
                        ji = j + (i - 1) * m;
                        a[ji] = 0.0;
                    }
                }
                ij = i + (i - 1) * m;
                a[ij] = a[ij] + 1.0;
            }

            // Last stage: implicit-shift QR sweeps drive the superdiagonal to zero, settling
            // singular values from k = n upwards; each k gets at most 30 sweeps, after which the
            // loop moves on to the next k.
            for (k = n; k >= 1; k--)            //diagnolization of the bidaigonal form
            {
                for (its = 1; its <= 30; its++)
                {
                    flag = 1;
                    // Searches down from k for where the block splits off: flag 0 means rv1[l] is
                    // negligible, so the block is already separated, while a negligible w[l-1]
                    // leads to the rotations below that cancel rv1[l].
                    for (l = k; l >= 1; l--)
                    {
                        nm = l - 1;
                        if ((Math.Abs(rv1[l]) + anorm) == anorm)
                        {
                            flag = 0;
                            break;
                        }
                        if ((Math.Abs(w[nm]) + anorm) == anorm) break;
                    }
                    if (flag != 0)
                    {
                        c = 0.0;		    //cancellation of rv1(l), if l>1
                        s = 1.0;
                        for (i = l; i <= k; i++)
                        {
                            f = s * rv1[i];
                            rv1[i] = c * rv1[i];
                            if ((Math.Abs(f) + anorm) == anorm) break;
                            g = w[i];
                            h = Math.Sqrt(f * f + g * g);
                            w[i] = h;
                            h = 1.0 / h;
                            c = g * h;
                            s = -f * h;
                            for (j = 1; j <= m; j++)
                            {
                                jnm = j + (nm - 1) * m;
                                ji = j + (i - 1) * m;
                                y = a[jnm];
                                z = a[ji];
                                a[jnm] = y * c + z * s;
                                a[ji] = -y * s + z * c;
                            }
                        }
                    }
                    z = w[k];
                    // When l reaches k, w[k] has converged; a negative value is flipped together
                    // with column k of V so that U*W*V' is unchanged and the singular value ends
                    // nonnegative.
                    if (l == k)
                    {
                        if (z < 0.0)
                        {
                            w[k] = -z;
                            for (j = 1; j <= n; j++)
                            {
                                jk = j + (k - 1) * n;
                                v[jk] = -v[jk];
                            }
                        }
                        break;
                    }

                    x = w[l];		// shift from botton 2-by-2 minor
                    nm = k - 1;
                    y = w[nm];
                    g = rv1[nm];
                    h = rv1[k];
                    // The shift is taken from the bottom 2 by 2 block of the bidiagonal matrix to
                    // speed the convergence of w[k].
                    f = ((y - z) * (y + z) + (g - h) * (g + h)) / (2.0 * h * y);
                    g = Math.Sqrt(f * f + 1.0);
                    s = g;
                    if (f < 0.0) s = -g;
                    f = ((x - z) * (x + z) + h * ((y / (f + s)) - h)) / x;
                    c = 1.0;		    // next QF transformation
                    s = 1.0;

                    // Chases the bulge down the band from l to k with pairs of plane rotations,
                    // the first applied to columns j and i of V, the second to the same columns of
                    // U.
                    for (j = l; j <= nm; j++)
                    {
                        i = j + 1;
                        g = rv1[i];
                        y = w[i];
                        h = s * g;
                        g = c * g;
                        z = Math.Sqrt(f * f + h * h);
                        rv1[j] = z;
                        c = f / z;
                        s = h / z;
                        f = x * c + g * s;
                        g = -x * s + g * c;
                        h = y * s;
                        y = y * c;
                        for (jj = 1; jj <= n; jj++)
                        {
                            jn = jj + (j - 1) * n;
                            ijn = jj + (i - 1) * n;
                            x = v[jn];
                            z = v[ijn];
                            v[jn] = x * c + z * s;
                            v[ijn] = -x * s + z * c;
                        }
                        z = Math.Sqrt(f * f + h * h);
                        w[j] = z;
                        // If z is zero, the c and s of the rotation just applied are kept for this
                        // step.
                        if (z != 0.0)
                        {
                            z = 1.0 / z;
                            c = f * z;
                            s = h * z;
                        }
                        f = c * g + s * y;
                        x = -s * g + c * y;
                        for (jj = 1; jj <= m; jj++)
                        {
                            jn = jj + (j - 1) * m;
                            ijn = jj + (i - 1) * m;
                            y = a[jn];
                            z = a[ijn];
                            a[jn] = y * c + z * s;
                            a[ijn] = -y * s + z * c;
                        }
                    }
                    // Writes back the band for the next sweep: rv1[l] is cleared, and the last
                    // superdiagonal and diagonal take the values left in f and x.
                    rv1[l] = 0.0;
                    rv1[k] = f;
                    w[k] = x;
                }
            }
        }

        /// <summary>
        /// Solves a*x = b in the least-squares sense as x = V * diag(1/w) * U' * b, with zeroed
        /// singular values contributing nothing, so the directions fixw removed drop out instead of
        /// dividing by zero; x is 1-based with x[0] unused.
        /// </summary>
        private static void svbksb(double[] u, double[] w, double[] v, int m, int n, double[] b, out double[] x)
        {
            double[] tmp = new double[n + 1];
            x = new double[n + 1];
            double s;
            int j, i, jj;

            for (j = 1; j <= n; j++)
            {
                /* Calculate the psuedoinverse and x=vw^(-1)U'*b */
                s = 0.0;
                // A zero singular value leaves tmp[j] at 0, which is what makes this a
                // pseudoinverse.
                if (w[j] != 0)
                {
                    for (i = 1; i <= m; i++)
                    {
                        int ij = i + (j - 1) * m;
                        s = s + u[ij] * b[i];
                    }
                    s = s / w[j];
                }
                tmp[j] = s;
            }

            for (j = 1; j <= n; j++)
            {
                s = 0.0;
                for (jj = 1; jj <= n; jj++)
                {
                    // Index j + (jj-1)*n is element (j, jj) of V, so this loop forms the product V
                    // * tmp.
                    int jjj = j + (jj - 1) * n;
                    s = s + v[jjj] * tmp[jj];
                }
                x[j] = s;
            }
        }

        /// <summary>
        /// Setting near-zero singular values to zero v adjusted for the number
        /// of points used in the fit.  This corrects the effect of high
        /// exponential polynomial fits producing erroneous results.
        /// </summary>
        private static void fixw(double[] w, int n, int NbrOfPoints)
        {
            double wmax;
            double value;
            int i;
            wmax = 0;

            // wmax stays 0 when every w is zero, so the cutoff is 0, nothing changes, and svbksb
            // then returns all-zero coefficients.
            for (i = 1; i <= n; i++)
            {
                if (w[i] > wmax)
                {
                    wmax = w[i];
                }
            }
            // The cutoff grows with the number of sample rows; for wmax 50 and 200 rows it is
            // 50*200*1e-15 = 1e-11.
            value = (wmax * NbrOfPoints) * 1e-15;

            // Any singular value below the cutoff is set to zero, and svbksb treats that as a
            // direction to ignore.
            for (i = 1; i <= n; i++)
            {
                if (w[i] < value)
                    w[i] = 0;
            }
        }
     }
}
