namespace HarePoint.Licensing
{
    /// <summary>
    /// This is the helper class for the Md5 computation
    /// It contains the methods RotateLeft and ReverseByte
    /// </summary>
    internal sealed class Md5Helper
    {
        public static uint RotateLeft(uint uiNumber, ushort shift)
        {
            return (uiNumber >> (32 - shift)) | (uiNumber << shift);
        }

        public static uint ReverseByte(uint uiNumber)
        {
            return ((uiNumber & 0x000000FF) << 24) | (uiNumber >> 24)
                | ((uiNumber & 0x00FF0000) >> 8) | ((uiNumber & 0x0000FF00) << 8);
        }
    }
}
