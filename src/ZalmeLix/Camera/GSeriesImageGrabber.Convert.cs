namespace ZalmeLix.Camera
{
    public partial class GSeriesImageGrabber
    {
        private delegate void PixelSetter(int Col, int Row, byte First, byte Second);

        /// <summary>
        /// Reads the buffer's NbrRows + NbrExtraRows rows of NbrCols + NbrExtraCols two-byte pixels,
        /// handing the first NbrCols pixels of each of the first NbrRows rows to SetPixel.
        /// </summary>
        /// <returns>false, with nothing read, if the buffer is shorter than that layout</returns>
        private static unsafe bool ReadPixels(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows, PixelSetter SetPixel)
        {
            int RowBytes = 2 * (NbrCols + NbrExtraCols);
            if (ByteArr.Length < RowBytes * (NbrRows + NbrExtraRows))
                return false;
            fixed (byte* pByteArr = ByteArr)
            {
                for (int Row = 0; Row < NbrRows; Row++)
                {
                    byte* p = pByteArr + Row * RowBytes;
                    for (int Col = 0; Col < NbrCols; Col++, p += 2)
                        SetPixel(Col, Row, p[0], p[1]);
                }
            }
            return true;
        }

        private static short[,] Convert(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows, int bias = 0)
        {
            short[,] ImageArr = new short[NbrCols, NbrRows];
            bool Read = ReadPixels(ByteArr, NbrCols, NbrRows, NbrExtraCols, NbrExtraRows,
                (Col, Row, First, Second) => ImageArr[Col, Row] = (short)((First << 7) + (Second >> 1) - bias));
            return Read ? ImageArr : null;
        }

        private static ushort[,] UConvert(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows, int bias = 0)
        {
            ushort[,] ImageArr = new ushort[NbrCols, NbrRows];
            bool Read = ReadPixels(ByteArr, NbrCols, NbrRows, NbrExtraCols, NbrExtraRows,
                (Col, Row, First, Second) => ImageArr[Col, Row] = (ushort)System.Math.Max((First << 8) + Second - bias, 0));
            return Read ? ImageArr : null;
        }
    }
}
