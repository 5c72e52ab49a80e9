/*
 * Runs DaHuadll against the simulated SDK, setting the list of plugged cameras through
 * THRIDLIBRAY_CAMERAS. Every frame passed to dispImgCallback goes through Record, which copies its
 * pixels into a blocking queue. NextFrame reads that queue with a timeout, so a null means no
 * frame came within that time. Drain waits briefly and empties the queue, so a later read sees
 * only frames made after a settings change. Errors are checked through the shared tip box, the
 * output pane and Error.txt, comparing only text added after a snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using HalconDotNet;
using Xunit;
using ZenviNo;

namespace MVVision.Tests
{
    /// <summary>
    /// Tests of DaHuadll, one for each task, on the simulated camera of stubs/ThridLibray. The tests set
    /// THRIDLIBRAY_CAMERAS themselves, so they stay in one class and do not run in parallel.
    /// </summary>
    public class DaHuadllTests
    {
        /// <summary>
        /// The stub builds this key as vendor:serial from the entry the constructor plugs in.
        /// </summary>
        private const string Key = "Dahua:SN001";
        private readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        /// <summary>
        /// Size of the last recorded frame, written by Record on the callback thread.
        /// </summary>
        private int width, height;

        public DaHuadllTests()
        {
            // xUnit makes a new instance for each test, so each test starts with exactly one
            // camera listed.
            Plug("Dahua,A7200MG,SN001");
        }

        [Fact]
        public void SearchListsOnlyDahuaCamerasAndTipsWhenThereIsNone()
        {
            Plug("Dahua,A7200MG,SN001;Hikvision,MV-CA013,SN009;Dahua,A3600MU,SN002");
            List<CamInfo> cameras;
            DaHuadll.SearchCameras(out cameras);
            // Only the Dahua entries are expected, in list order; serial and model are expected
            // with a "DaHua" prefix, and m_Manufacturer is expected to carry the stub key.
            Assert.Equal(new[] { "DaHuaSN001", "DaHuaSN002" }, cameras.Select(c => c.m_SerialNO));
            Assert.Equal(new[] { "DaHuaA7200MG", "DaHuaA3600MU" }, cameras.Select(c => c.m_UniqueName));
            Assert.Equal(new[] { "Dahua:SN001", "Dahua:SN002" }, cameras.Select(c => c.m_Manufacturer));

            Plug("");
            DaHuadll.SearchCameras(out cameras);
            Assert.Empty(cameras);
            // With no camera, the tip box's only control, its label, is expected to show the
            // search-failure text.
            Assert.Equal("查找设备失败", UI_MessageBox.Instance.Controls[0].Text);
        }

        [Fact]
        public void ConnectOpensAListedCameraOnly()
        {
            DaHuadll camera = NewCamera(TRIGGER_MODE.INTERNAL);
            camera.ConnectDev();
            // State is read before disconnecting and asserted afterwards, so a failed assert does
            // not leave the grab thread running.
            bool connected = camera.m_bConnected;
            camera.DisConnectDev();
            Assert.True(connected);

            DaHuadll unknown = NewCamera(TRIGGER_MODE.INTERNAL);
            unknown.m_ExtInfo = "Dahua:SN404";
            unknown.ConnectDev();
            Assert.False(unknown.m_bConnected);
        }

        [Fact]
        public void FramesReachTheCallbackAsTheCameraSentThemEvenAfterTheCallbackThrew()
        {
            DaHuadll camera = NewCamera(TRIGGER_MODE.INTERNAL);
            int calls = 0;
            camera.dispImgCallback = (image, window) =>
            {
                // The first callback throws; later frames are still expected to reach Record.
                if (calls++ == 0)
                    throw new InvalidOperationException("display failed");
                Record(image, window);
            };
            camera.ConnectDev();
            // eventWait is expected to be signalled within five seconds despite that exception.
            bool signalled = camera.eventWait.WaitOne(5000);
            byte[] frame = NextFrame(5000);
            camera.DisConnectDev();
            Assert.True(signalled);
            Assert.Equal(new[] { 64, 48 }, new[] { width, height });
            // At the defaults (exposure 10000, gain 1) the stub's scale is 1, so pixel i has value
            // (x + y) % 64 with x = i % 64 and y = i / 64; e.g. i = 130 gives x 2, y 2, value 4.
            Assert.Equal(Enumerable.Range(0, 64 * 48).Select(i => (byte)((i % 64 + i / 64) % 64)), frame);
        }

        [Fact]
        public void ExposureAndGainBrightenTheFramesAndHardwareModeWaitsForALine()
        {
            DaHuadll camera = NewCamera(TRIGGER_MODE.INTERNAL);
            camera.ConnectDev();
            // Baseline mean at scale 1.
            double dark = NextFrame(5000).Average(b => b);
            // Exposure 20000 with gain 1 gives scale 20000 / 10000 * 1 = 2; the following gain of
            // 2 raises it to 4, with values clipped at 255.
            camera.SetExposureTime(20000);
            Drain();
            double exposed = NextFrame(5000).Average(b => b);
            camera.SetGain(2);
            Drain();
            double gained = NextFrame(5000).Average(b => b);
            // Written to the fields and applied by SetParam: 20000 and 3 give scale 2 * 3 = 6,
            // above the previous 4.
            camera.m_ExposeTime = 20000;
            camera.m_Gain = 3;
            camera.SetParam();
            Drain();
            double stored = NextFrame(5000).Average(b => b);
            // In hardware mode the stub makes no frame without a line signal, which it never
            // gives, so NextFrame(300) should return null.
            camera.m_TrigerMode = (int)TRIGGER_MODE.HARDWARE;
            camera.SetParam();
            Drain();
            byte[] unasked = NextFrame(300);
            camera.DisConnectDev();
            Assert.True(exposed > dark, exposed + " > " + dark);
            Assert.True(gained > exposed, gained + " > " + exposed);
            Assert.True(stored > gained, stored + " > " + gained);
            Assert.Null(unasked);
            // SetFramerate is expected to return true even after disconnecting.
            Assert.True(camera.SetFramerate(30));
        }

        [Fact]
        public void CaptureByHandTriggersOneFrameAndNeedsACamera()
        {
            DaHuadll camera = NewCamera(TRIGGER_MODE.SOFTWARE);
            camera.ConnectDev();
            // In software mode no frame comes before a trigger.
            byte[] early = NextFrame(300);
            bool captured = camera.CaptureImage(true);
            byte[] triggered = NextFrame(5000);
            // One trigger must yield exactly one frame.
            byte[] extra = NextFrame(300);
            camera.DisConnectDev();
            Assert.Null(early);
            Assert.True(captured);
            Assert.NotNull(triggered);
            Assert.Null(extra);

            // Snapshot of the pane, so that only text added by the next call is checked.
            string pane = PaneText();
            // A camera that never connected must refuse to capture and report in the output pane
            // that the camera is not connected.
            Assert.False(NewCamera(TRIGGER_MODE.SOFTWARE).CaptureImage(true));
            Assert.Contains("相机未连接", PaneText().Substring(pane.Length));
        }

        [Fact]
        public async Task CaptureOnASignalWaitsForSignalWaitInSoftwareModeOnly()
        {
            DaHuadll camera = NewCamera(TRIGGER_MODE.SOFTWARE);
            camera.ConnectDev();
            // Runs on a pool thread because CaptureImage(false) is expected to block until
            // SignalWait is set.
            Task<bool> capture = Task.Run(() => camera.CaptureImage(false));
            // True when the capture is still unfinished after 300 ms and no frame has come.
            bool waited = await Task.WhenAny(capture, Task.Delay(300)) != capture && NextFrame(0) == null;
            camera.SignalWait.Set();
            bool captured = await Task.WhenAny(capture, Task.Delay(5000)) == capture && await capture;
            byte[] frame = NextFrame(5000);
            // SignalWait is a ManualResetEvent, so the camera must reset it after the capture;
            // WaitOne(0) returning false confirms that.
            bool reset = !camera.SignalWait.WaitOne(0);
            camera.DisConnectDev();
            Assert.True(waited);
            Assert.True(captured);
            Assert.NotNull(frame);
            Assert.True(reset);

            // In internal mode, even without a connection, CaptureImage(false) must return true
            // within a second without SignalWait being set.
            DaHuadll internalMode = NewCamera(TRIGGER_MODE.INTERNAL);
            Task<bool> immediate = Task.Run(() => internalMode.CaptureImage(false));
            Assert.True(await Task.WhenAny(immediate, Task.Delay(1000)) == immediate && await immediate);
        }

        [Fact]
        public void DisconnectStopsTheFramesAndLeavesNoThreadThatKeepsTheProcessAlive()
        {
            DaHuadll camera = NewCamera(TRIGGER_MODE.INTERNAL);
            camera.ConnectDev();
            Assert.NotNull(NextFrame(5000));
            camera.DisConnectDev();
            // Lets any frame already in flight arrive and drops it, so the next read sees only
            // frames sent after disconnecting.
            Drain();
            Assert.False(camera.m_bConnected);
            Assert.Null(NextFrame(300));
            // Reads the private field by reflection; a background thread does not keep the process
            // alive once Main returns.
            FieldInfo renderThread = typeof(DaHuadll).GetField("renderThread", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(((Thread)renderThread.GetValue(camera)).IsBackground);
        }

        [Fact]
        public void SettingsSavedByOneCameraLoadIntoAnotherAndAMissingFileChangesNothing()
        {
            // GetTempFileName creates an empty file, which SaveSetting overwrites.
            string path = Path.GetTempFileName();
            // HARD2SOFT (3) checks that a non-default trigger mode survives the round trip.
            DaHuadll saved = NewCamera(TRIGGER_MODE.HARD2SOFT);
            saved.m_ExposeTime = 1234.5f;
            saved.m_Gain = 3.25f;
            saved.m_Framerate = 12.5f;
            saved.m_TriggerSource = "Line1";
            saved.SaveSetting(path);
            // A fresh camera with default settings can receive these values only through the file.
            DaHuadll loaded = new DaHuadll(DeviceType.DaHua);
            loaded.LoadSetting(path);
            Assert.Equal(Settings(saved), Settings(loaded));

            string log = LogText();
            // A missing file must leave every setting as loaded and log an entry that names the
            // path.
            loaded.LoadSetting(path + ".missing");
            Assert.Equal(Settings(saved), Settings(loaded));
            Assert.Contains(path + ".missing", LogText().Substring(log.Length));
        }

        [Fact]
        public void ADeserializedCameraFindsItsCameraAgainAndConnects()
        {
            DaHuadll original = NewCamera(TRIGGER_MODE.INTERNAL);
            original.m_ExposeTime = 20000;
            original.m_Gain = 2;
            MemoryStream stream = new MemoryStream();
            // Only fields without [NonSerialized] are stored, so the callback and connection state
            // are not carried over.
            new BinaryFormatter().Serialize(stream, original);
            stream.Position = 0;
            DaHuadll restored = (DaHuadll)new BinaryFormatter().Deserialize(stream);
            Assert.Equal(Settings(original), Settings(restored));
            // The restored camera is in internal mode and has not connected, and is expected to
            // return true here.
            Assert.True(restored.CaptureImage(true));

            // dispImgCallback is not serialized, so it must be set again.
            restored.dispImgCallback = Record;
            restored.ConnectDev();
            bool connected = restored.m_bConnected;
            byte[] frame = NextFrame(5000);
            restored.DisConnectDev();
            Assert.True(connected);
            Assert.NotNull(frame);
        }

        [Fact]
        public void ALostCameraIsDroppedAndConnectsAgainOnceListed()
        {
            DaHuadll camera = NewCamera(TRIGGER_MODE.INTERNAL);
            camera.ConnectDev();
            Assert.NotNull(NextFrame(5000));
            // Unplugging makes the stub's grab loop raise ConnectionLost; m_bConnected is expected
            // to turn false within five seconds.
            Plug("");
            Assert.True(SpinWait.SpinUntil(() => !camera.m_bConnected, 5000));
            string pane = PaneText();
            Assert.False(camera.CaptureImage(true));
            Assert.Contains("相机未连接", PaneText().Substring(pane.Length));
            // Drops any frames recorded before the loss, so the check after reconnecting sees only
            // new frames.
            Drain();

            // The same object must connect again once its key is listed.
            Plug("Dahua,A7200MG,SN001");
            camera.ConnectDev();
            bool connected = camera.m_bConnected;
            byte[] frame = NextFrame(5000);
            camera.DisConnectDev();
            Assert.True(connected);
            Assert.NotNull(frame);
        }

        private static void Plug(string cameras)
        {
            Environment.SetEnvironmentVariable("THRIDLIBRAY_CAMERAS", cameras);
        }

        private DaHuadll NewCamera(TRIGGER_MODE mode)
        {
            DaHuadll camera = new DaHuadll(DeviceType.DaHua);
            camera.m_ExtInfo = Key;
            camera.m_TrigerMode = (int)mode;
            // 10000 and 1 are the stub's defaults, which give scale 1.
            camera.m_ExposeTime = 10000;
            camera.m_Gain = 1;
            camera.dispImgCallback = Record;
            return camera;
        }

        private void Record(HImage image, int window)
        {
            string type;
            // The out arguments store the width and height fields that the frame-size assert
            // reads.
            IntPtr pixels = image.GetImagePointer1(out type, out width, out height);
            byte[] grey = new byte[width * height];
            Marshal.Copy(pixels, grey, 0, grey.Length);
            frames.Add(grey);
        }

        private byte[] NextFrame(int milliseconds)
        {
            byte[] frame;
            // With 0 ms, TryTake returns at once; null means the queue stayed empty for the whole
            // wait.
            return frames.TryTake(out frame, milliseconds) ? frame : null;
        }

        /// <summary>Lets frames already on their way arrive, then drops them.</summary>
        private void Drain()
        {
            // 150 ms spans several of the stub's 40 ms frame periods.
            Thread.Sleep(150);
            while (NextFrame(0) != null)
            {
            }
        }

        private static string Settings(DaHuadll camera)
        {
            // string.Join formats the floats in the current culture; both sides use the same
            // culture, so equal values give equal strings.
            return string.Join("|", camera.m_ExtInfo, camera.m_ExposeTime, camera.m_TrigerMode,
                camera.m_TriggerSource, camera.m_Framerate, camera.m_Gain);
        }

        private static string PaneText()
        {
            return UI_Out.M_instance.Controls[0].Text;
        }

        private static string LogText()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "Error.txt");
            // Reads as empty while no log exists, so Substring(log.Length) still works on the
            // later text.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
