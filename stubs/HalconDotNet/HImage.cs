// Stand-in for HALCON's HalconDotNet.HImage (the HALCON runtime is not available here).
// It holds a byte image in unmanaged memory, one block per channel, with only the members
// that the library, its example and its tests call.
using System;
using System.Runtime.InteropServices;

namespace HalconDotNet
{
    public class HImage
    {
        private IntPtr[] channels = new IntPtr[0];
        private int width, height;

        /// <summary>Copies a one-channel byte image of width x height from pixelPointer.</summary>
        public void GenImage1(string type, int width, int height, IntPtr pixelPointer)
        {
            byte[] plane = new byte[width * height];
            Marshal.Copy(pixelPointer, plane, 0, plane.Length);
            Store(width, height, plane);
        }

        /// <summary>
        /// Splits an interleaved 3-channel byte image into red, green and blue channels;
        /// colorFormat gives the order of the bytes of a pixel ("bgr", "rgb").
        /// </summary>
        public void GenImageInterleaved(IntPtr pixelPointer, string colorFormat, int originalWidth, int originalHeight,
            int alignment, string type, int imageWidth, int imageHeight, int startRow, int startColumn,
            int bitsPerChannel, int bitShift)
        {
            byte[] interleaved = new byte[originalWidth * originalHeight * 3];
            Marshal.Copy(pixelPointer, interleaved, 0, interleaved.Length);
            byte[][] planes = new byte[3][];
            for (int c = 0; c < 3; c++)
            {
                int offset = colorFormat.IndexOf("rgb"[c]);
                planes[c] = new byte[imageWidth * imageHeight];
                for (int y = 0; y < imageHeight; y++)
                    for (int x = 0; x < imageWidth; x++)
                        planes[c][y * imageWidth + x] =
                            interleaved[((startRow + y) * originalWidth + startColumn + x) * 3 + offset];
            }
            Store(imageWidth, imageHeight, planes);
        }

        /// <summary>Pointer to the first channel's bytes, valid until the next Gen call.</summary>
        public IntPtr GetImagePointer1(out string type, out int width, out int height)
        {
            type = "byte";
            width = this.width;
            height = this.height;
            return channels[0];
        }

        private void Store(int width, int height, params byte[][] planes)
        {
            foreach (IntPtr channel in channels)
                Marshal.FreeHGlobal(channel);
            channels = new IntPtr[planes.Length];
            for (int c = 0; c < planes.Length; c++)
            {
                channels[c] = Marshal.AllocHGlobal(planes[c].Length);
                Marshal.Copy(planes[c], 0, channels[c], planes[c].Length);
            }
            this.width = width;
            this.height = height;
        }
    }
}
