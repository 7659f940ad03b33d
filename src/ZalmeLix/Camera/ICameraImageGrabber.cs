namespace ZalmeLix.Camera
{
    /// <summary>
    /// Converts a camera's buffer array to a .NET image array indexed [column, row]
    /// </summary>
    public interface ICameraImageGrabber
    {
        short[,] ByteToShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows, int bias);

        ushort[,] ByteToUShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows, int bias);

        short[,] ByteToShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows);

        ushort[,] ByteToUShort(byte[] ByteArr, int NbrCols, int NbrRows, int NbrExtraCols, int NbrExtraRows);
    }
}
