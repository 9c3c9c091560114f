// Stand-in for Jotunn's AssetUtils (not the real Jotunn): LoadImage gives a texture of the PNG's
// real size, read from its IHDR chunk; nothing is decoded.
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Null for data that is not a PNG.
        public static Texture2D LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return null;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return null;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return null;
            int width = ReadBigEndian(data, 16), height = ReadBigEndian(data, 20);
            if (width <= 0 || height <= 0) return null;
            return new Texture2D(width, height);
        }

        private static int ReadBigEndian(byte[] data, int at) =>
            (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
    }
}
