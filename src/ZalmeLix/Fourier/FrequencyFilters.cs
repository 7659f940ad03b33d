namespace ZalmeLix.Fourier
{
    public class FrequencyFilters
    {
        /// <summary>
        /// Ideal filters are sharp cutoff filters
        /// Butterworth filters have a sigmoidal transition between cutoff and pass regions
        /// Gaussian filters have smooth transition regions with no ringing (a Gaussian is also a Gaussian in the opposite domain)
        /// </summary>
        public enum LowpassFilters { Ideal, Butterworth, Gaussian };

        /// <summary>
        /// Ideal filters are sharp cutoff filters
        /// Butterworth filters have a sigmoidal transition between cutoff and pass regions
        /// </summary>
        public enum HighpassFilters { Ideal, Butterworth };

        /// <summary>
        /// Butterworth filters have a sigmoidal transition between cutoff and pass regions
        /// </summary>
        public enum ButterworthFilters { Lowpass, Highpass };

        /// <summary>
        /// Convolve a filter with the data
        /// </summary>
        public static ComplexF[,] Convolve(float[,] H, ComplexF[,] F)
        {
            if (H == null || F == null)
                return null;
            // Allow filtering larger images
            int sx = F.GetUpperBound(0)+1;
            int sy = F.GetUpperBound(1)+1;
            ComplexF[,] G = new ComplexF[sx, sy];
            for (int x = 0; x < sx; x++)
                for (int y = 0; y < sy; y++)
                    G[x, y] = H[x, y] * F[x, y];
            return G;
        }
        /// <summary>
        /// Convolve a filter with the data.
        /// This version uses a linear array instead of a rectangular array.
        /// </summary>
        public static ComplexF[] Convolve(float[,] H, ComplexF[] F)
        {
            if (H == null || F == null)
                return null;
            int sx = H.GetUpperBound(0) + 1;
            int sy = H.GetUpperBound(1) + 1;
            ComplexF[] G = new ComplexF[sx * sy];
            int k = 0;
            for (int y = 0; y < sy; y++)
            {
                for (int x = 0; x < sx; x++)
                {
                    G[k] = H[x, y] * F[k];
                    k++;
                }
            }
            return G;
        }
        /// <summary>
        /// Convolve a filter with the data
        /// </summary>
        public static ComplexF[] Convolve(short[,] H, ComplexF[] F)
        {
            if (H == null || F == null)
                return null;
            int sx = H.GetUpperBound(0) + 1;
            int sy = H.GetUpperBound(1) + 1;
            ComplexF[] G = new ComplexF[sx * sy];
            int k = 0;
            for (int y = 0; y < sy; y++)
            {
                for (int x = 0; x < sx; x++)
                {
                    G[k] = H[x, y] * F[k];
                    k++;
                }
            }
            return G;
        }
    
    }
}
