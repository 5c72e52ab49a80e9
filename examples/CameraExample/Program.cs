/*
 * Runs a camera from the console: it lists what the search returns, sets the first camera to
 * software triggering with exposure 15000 and gain 2, and prints the size and mean grey of each
 * frame the display callback receives. It calls CaptureImage(true) three times and waits up to
 * five seconds on eventWait after each call, so a frame that never comes delays the loop but does
 * not stop it. It then saves the settings to a temp file and echoes them line by line before
 * disconnecting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HalconDotNet;
using ZenviNo;

namespace CameraExample
{
    /// <summary>
    /// Does a host program's part: finds the cameras, connects the first one, captures three frames by
    /// software trigger, saves its settings and disconnects.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            List<CamInfo> cameras;
            DaHuadll.SearchCameras(out cameras);
            foreach (CamInfo info in cameras)
                Console.WriteLine("camera: {0} {1} {2} key={3}", info.m_CamName, info.m_UniqueName, info.m_SerialNO, info.m_Manufacturer);
            if (cameras.Count == 0)
            {
                Console.WriteLine("no Dahua camera found (set THRIDLIBRAY_CAMERAS)");
                // Exits with code 1 before any camera object is made.
                Environment.Exit(1);
            }

            DaHuadll camera = new DaHuadll(DeviceType.DaHua);
            // The search puts the device key in m_Manufacturer (the tests expect "Dahua:SN001"
            // there), and the connect step looks up the key in m_ExtInfo.
            camera.m_ExtInfo = cameras[0].m_Manufacturer;
            camera.m_TrigerMode = (int)TRIGGER_MODE.SOFTWARE;
            camera.m_ExposeTime = 15000;
            camera.m_Gain = 2;
            camera.dispImgCallback = (HImage image, int window) =>
            {
                string type;
                int width, height;
                IntPtr pixels = image.GetImagePointer1(out type, out width, out height);
                // The copy assumes one byte per pixel, so width * height bytes span the first
                // channel.
                byte[] grey = new byte[width * height];
                Marshal.Copy(pixels, grey, 0, grey.Length);
                Console.WriteLine("frame: {0} x {1}, mean grey {2:F1}", width, height, grey.Average(b => b));
            };

            camera.ConnectDev();
            Console.WriteLine("connected: {0}", camera.m_bConnected);
            for (int i = 0; i < 3; i++)
            {
                camera.CaptureImage(true);
                camera.eventWait.WaitOne(5000);
            }
            string settings = Path.Combine(Path.GetTempPath(), "CameraExample.settings");
            camera.SaveSetting(settings);
            Console.WriteLine("saved settings:");
            foreach (string line in File.ReadAllLines(settings))
                Console.WriteLine("  " + line);
            camera.DisConnectDev();
            Console.WriteLine("connected: {0}", camera.m_bConnected);
        }
    }
}
