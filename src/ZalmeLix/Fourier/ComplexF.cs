/*
 * Holds a single-precision complex value in public fields, with three operators: scaling by a
 * float on the left, division by a float, and addition. GetBlockSumCircle folds values together
 * with + from a (0, 0) seed.
 */
namespace ZalmeLix.Fourier
{
    /// <summary>
    /// Single-precision complex number
    /// </summary>
    public struct ComplexF
    {
        /// <summary>
        /// Real part
        /// </summary>
        public float Re;

        /// <summary>
        /// Imaginary part
        /// </summary>
        public float Im;

        public ComplexF(float real, float imaginary)
        {
            Re = real;
            Im = imaginary;
        }

        /// <summary>
        /// Only float * ComplexF is defined, so ComplexF * float does not compile.
        /// </summary>
        public static ComplexF operator *(float f, ComplexF c)
        {
            return new ComplexF(f * c.Re, f * c.Im);
        }

        public static ComplexF operator /(ComplexF c, float f)
        {
            return new ComplexF(c.Re / f, c.Im / f);
        }

        public static ComplexF operator +(ComplexF a, ComplexF b)
        {
            return new ComplexF(a.Re + b.Re, a.Im + b.Im);
        }
    }
}
