using System;
using System.Security;
using System.Linq;

namespace ZalmeLix.Camera
{
    /// <summary>
    /// Converts images from the buffer arrays of the GSeries cameras to .NET
    /// </summary>
    public partial class GSeriesImageGrabber : ICameraImageGrabber
    {
        /// <summary>
        /// Convert from a byte array to a signed short image array.
        /// </summary>
        /// <remarks>
        /// This implementation is written in unsafe C# using raw pointers.
        /// The intent is to match the memory access performed by the previous C implementation:
        ///   InterlockedCal.c:
        ///     ImageArr[m++] = ((ushort)Image24Arr[p++] << 7) + (Image24Arr[p++] >> 1) - Bias;
        /// </remarks>
        /// <returns>Converted array, or null if operation was cancelled</returns>
        public unsafe short[,] ByteToShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows, int bias)
        {
            return Convert(ByteArr, NbrCols, NbrRows, NbrExtraCols, NbrExtraRows, bias);
        }

        /// <summary>
        /// Convert from a byte array to a unsigned short image array, with a bias specified to reduce images offset.Used for EUV cameras.
        /// </summary>
        /// <remarks>
        /// This implementation is written in unsafe C# using raw pointers.
        /// </remarks>
        /// <returns>Converted array, or null if operation was cancelled</returns>
        public unsafe ushort[,] ByteToUShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows, int bias)
        {
            return UConvert(ByteArr, NbrCols, NbrRows, NbrExtraCols, NbrExtraRows, bias);
        }

        /// <summary>
        /// Convert from a byte array to a signed short image array.
        /// </summary>
        /// <remarks>
        /// This implementation is written in unsafe C# using raw pointers.
        /// The intent is to match the memory access performed by the previous C implementation:
        ///   InterlockedCal.c:
        ///     ImageArr[m++] = ((ushort)Image24Arr[p++] << 7) + (Image24Arr[p++] >> 1) - Bias;
        /// </remarks>
        /// <returns>Converted array, or null if operation was cancelled</returns>
        public unsafe short[,] ByteToShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows)
        {
            return Convert(ByteArr, NbrCols, NbrRows, NbrExtraCols, NbrExtraRows);
        }

        /// <summary>
        /// Convert from a byte array to a unsigned short image array.
        /// </summary>
        /// <remarks>
        /// This implementation is written in unsafe C# using raw pointers.
        /// </remarks>
        /// <returns>Converted array, or null if operation was cancelled</returns>
        public unsafe ushort[,] ByteToUShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows)
        {
            return UConvert(ByteArr, NbrCols, NbrRows, NbrExtraCols, NbrExtraRows);
        }
    }
}
