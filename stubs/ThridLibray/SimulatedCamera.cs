// Stand-in for the Dahua camera SDK (ThridLibray): a simulated camera, with only the members that
// the library, its example and its tests call. No device is needed.
//
// The cameras come from the environment variable THRIDLIBRAY_CAMERAS, read on each call: entries split
// by ';', each "vendor,model,serial"; the key of a camera is "vendor:serial". Unset or empty: no camera.
// A camera that leaves the list while grabbing raises ConnectionLost once, and its frames stop.
//
// Frames are Mono8, 64 x 48. Trigger mode Off: a frame every 40 ms. Trigger on with source Software:
// one frame per ExecuteSoftwareTrigger. Source Line1: frames only on a line signal, which no line
// gives here. The grey value of pixel (x, y) is
//     min(255, ((x + y) % 64) * ExposureTime / 10000 * GainRaw)
// with the exposure time (10 to 1000000, default 10000) and the gain (1 to 32, default 1) last written.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace ThridLibray
{
    public interface IDeviceInfo
    {
        string Vendor { get; }
        string Model { get; }
        string SerialNumber { get; }
        string Key { get; }
    }

    public interface IDevice : IDisposable
    {
        event EventHandler CameraOpened;
        event EventHandler CameraClosed;
        event EventHandler ConnectionLost;
        StreamGrabber StreamGrabber { get; }
        ParameterCollection ParameterCollection { get; }
        TriggerSet TriggerSet { get; }
        bool Open();
        void Close();
        bool GrabUsingGrabLoopThread();
        void ShutdownGrab();
        void ExecuteSoftwareTrigger();
    }

    public interface IGrabbedRawData
    {
        GvspPixelType PixelFmt { get; }
        int Width { get; }
        int Height { get; }
        byte[] Image { get; }
        int ImageSize { get; }
        IGrabbedRawData Clone();
    }

    public interface IEnumParameter : IDisposable
    {
        bool SetValue(string value);
    }

    public interface IFloatParameter : IDisposable
    {
        bool SetValue(double value);
    }

    public enum GvspPixelType { GVSP_PIX_MONO8 = 0x01080001 }

    public enum TriggerModeEnum { On }

    public enum TriggerSourceEnum { Software, Line1 }

    public static class ParametrizeNameSet
    {
        public const string ImagePixelFormat = "PixelFormat";
        public const string TriggerMode = "TriggerMode";
        public const string ExposureTime = "ExposureTime";
        public const string GainRaw = "GainRaw";
    }

    public static class Enumerator
    {
        public static List<IDeviceInfo> EnumerateDevices()
        {
            List<IDeviceInfo> devices = new List<IDeviceInfo>();
            string setting = Environment.GetEnvironmentVariable("THRIDLIBRAY_CAMERAS") ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = entry.Split(',');
                devices.Add(new DeviceInfo(fields[0].Trim(), fields[1].Trim(), fields[2].Trim()));
            }
            return devices;
        }

        public static IDevice GetDeviceByKey(string key)
        {
            return IsListed(key) ? new Camera(key) : null;
        }

        internal static bool IsListed(string key)
        {
            return EnumerateDevices().Exists(d => d.Key == key);
        }
    }

    internal class DeviceInfo : IDeviceInfo
    {
        public DeviceInfo(string vendor, string model, string serialNumber)
        {
            Vendor = vendor;
            Model = model;
            SerialNumber = serialNumber;
        }
        public string Vendor { get; private set; }
        public string Model { get; private set; }
        public string SerialNumber { get; private set; }
        public string Key { get { return Vendor + ":" + SerialNumber; } }
    }

    internal class Camera : IDevice
    {
        private const int FrameInterval = 40, Width = 64, Height = 48;
        private readonly string key;
        private readonly AutoResetEvent softwareTrigger = new AutoResetEvent(false);
        private Thread grabThread;
        private volatile bool opened, grabbing;

        public Camera(string key)
        {
            this.key = key;
            StreamGrabber = new StreamGrabber();
            ParameterCollection = new ParameterCollection();
            TriggerSet = new TriggerSet(ParameterCollection);
        }

        public event EventHandler CameraOpened;
        public event EventHandler CameraClosed;
        public event EventHandler ConnectionLost;
        public StreamGrabber StreamGrabber { get; private set; }
        public ParameterCollection ParameterCollection { get; private set; }
        public TriggerSet TriggerSet { get; private set; }

        public bool Open()
        {
            if (!Enumerator.IsListed(key))
                return false;
            opened = true;
            CameraOpened?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Close()
        {
            ShutdownGrab();
            if (!opened)
                return;
            opened = false;
            CameraClosed?.Invoke(this, EventArgs.Empty);
        }

        public bool GrabUsingGrabLoopThread()
        {
            if (!opened || grabbing)
                return false;
            grabbing = true;
            grabThread = new Thread(GrabLoop) { IsBackground = true };
            grabThread.Start();
            return true;
        }

        /// <summary>Stops the grab thread; called from that thread itself (a ConnectionLost handler), it does not wait for it.</summary>
        public void ShutdownGrab()
        {
            grabbing = false;
            Thread thread = grabThread;
            grabThread = null;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void ExecuteSoftwareTrigger()
        {
            lock (ParameterCollection)
            {
                if (ParameterCollection.TriggerMode == "On" && ParameterCollection.TriggerSource == TriggerSourceEnum.Software)
                    softwareTrigger.Set();
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void GrabLoop()
        {
            while (grabbing)
            {
                bool triggered = softwareTrigger.WaitOne(FrameInterval);
                if (!grabbing)
                    return;
                if (!Enumerator.IsListed(key))
                {
                    grabbing = false;
                    ConnectionLost?.Invoke(this, EventArgs.Empty);
                    return;
                }
                double scale;
                lock (ParameterCollection)
                {
                    if (ParameterCollection.TriggerMode == "On" && !triggered)
                        continue;
                    scale = ParameterCollection.ExposureTime / 10000 * ParameterCollection.Gain;
                }
                byte[] image = new byte[Width * Height];
                for (int i = 0; i < image.Length; i++)
                    image[i] = (byte)Math.Min(255, (int)((i % Width + i / Width) % 64 * scale));
                StreamGrabber.Raise(this, new GrabbedRawData(Width, Height, image));
            }
        }
    }

    public class StreamGrabber
    {
        public event EventHandler<GrabbedEventArgs> ImageGrabbed;

        /// <summary>Frames are handed to ImageGrabbed as they are made, so no buffer is held.</summary>
        public void SetBufferCount(int count)
        {
        }

        internal void Raise(object sender, IGrabbedRawData frame)
        {
            ImageGrabbed?.Invoke(sender, new GrabbedEventArgs(frame));
        }
    }

    public class GrabbedEventArgs : EventArgs
    {
        public GrabbedEventArgs(IGrabbedRawData grabResult)
        {
            GrabResult = grabResult;
        }
        public IGrabbedRawData GrabResult { get; private set; }
    }

    internal class GrabbedRawData : IGrabbedRawData
    {
        public GrabbedRawData(int width, int height, byte[] image)
        {
            Width = width;
            Height = height;
            Image = image;
        }
        public GvspPixelType PixelFmt { get { return GvspPixelType.GVSP_PIX_MONO8; } }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public byte[] Image { get; private set; }
        public int ImageSize { get { return Image.Length; } }
        public IGrabbedRawData Clone()
        {
            return new GrabbedRawData(Width, Height, (byte[])Image.Clone());
        }
    }

    /// <summary>The camera's settings; a parameter object locks it while writing.</summary>
    public class ParameterCollection
    {
        internal string TriggerMode = "Off";
        internal TriggerSourceEnum TriggerSource = TriggerSourceEnum.Software;
        internal double ExposureTime = 10000, Gain = 1;

        public Parameter this[string name]
        {
            get { return new Parameter(this, name); }
        }
    }

    public class Parameter : IEnumParameter, IFloatParameter
    {
        private readonly ParameterCollection camera;
        private readonly string name;

        internal Parameter(ParameterCollection camera, string name)
        {
            this.camera = camera;
            this.name = name;
        }

        public bool SetValue(string value)
        {
            lock (camera)
            {
                if (name == ParametrizeNameSet.ImagePixelFormat)
                    return value == "Mono8";
                // Here any enum name other than PixelFormat is written to TriggerMode, and only
                // "On" or "Off" is accepted, whereas the SDK sets the parameter that was named.
                if (value != "On" && value != "Off")
                    return false;
                camera.TriggerMode = value;
                return true;
            }
        }

        public bool SetValue(double value)
        {
            lock (camera)
            {
                if (name == ParametrizeNameSet.ExposureTime && value >= 10 && value <= 1000000)
                    camera.ExposureTime = value;
                else if (name == ParametrizeNameSet.GainRaw && value >= 1 && value <= 32)
                    camera.Gain = value;
                else
                    return false;
                return true;
            }
        }

        public void Dispose()
        {
        }
    }

    public class TriggerSet
    {
        private readonly ParameterCollection camera;

        internal TriggerSet(ParameterCollection camera)
        {
            this.camera = camera;
        }

        public void Open(TriggerModeEnum mode)
        {
            lock (camera)
                camera.TriggerMode = mode.ToString();
        }

        public void Open(TriggerSourceEnum source)
        {
            lock (camera)
                camera.TriggerSource = source;
        }
    }

    public static class RGBFactory
    {
        /// <summary>The byte size of a w x h image: 3 channels when color, else 1.</summary>
        public static int EncodeLen(int width, int height, bool color)
        {
            return width * height * (color ? 3 : 1);
        }

        /// <summary>Writes a Mono8 image as BGR (as Mono8 when color is false) into dst, at most dstLen bytes.</summary>
        public static void ToRGB(byte[] src, int width, int height, bool color, GvspPixelType pixelFmt, IntPtr dst, int dstLen)
        {
            // pixelFmt is ignored in this stub: src is always read as one byte per pixel and
            // copied into each channel, whereas the SDK converts according to the pixel format it
            // is given.
            int channels = color ? 3 : 1;
            byte[] converted = new byte[Math.Min(dstLen, EncodeLen(width, height, color))];
            for (int i = 0; i < converted.Length; i++)
                converted[i] = src[i / channels];
            Marshal.Copy(converted, 0, dst, converted.Length);
        }
    }
}
