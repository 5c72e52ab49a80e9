/*
 * Drives a camera through the ThridLibray device API and turns its frames into HALCON images.
 * ConnectDev opens the device found by the key in m_ExtInfo, applies trigger, exposure, gain,
 * pixel format and buffer settings through SetParam, and then starts the library's grab loop.
 * OnImageGrabbed clones each grabbed frame into m_frameList under m_mutex. The background
 * ShowThread takes the newest queued frame, builds m_Image from it, sets eventWait and calls
 * dispImgCallback. CaptureImage issues software triggers, and after deserialization the device
 * handle is looked up again by its saved key.
 */
using MVVision.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using HalconDotNet;
using ThridLibray;

namespace ZenviNo
{
    /// <summary>
    /// 控制大华相机的类
    /// </summary>
    [Serializable]
    public class DaHuadll : CamerBase
    {
        #region 参数
        /// <summary>
        /// Live device handle. It is not serialized, so after deserialization it is null until
        /// FindCBySN looks the device up again by key.
        /// </summary>
        [NonSerialized]
        private IDevice   m_dev;
        [NonSerialized]
        private Mutex m_mutex;
        /// <summary>
        /// Minimum gap in milliseconds that isTimeToDisplay requires between two displays.
        /// </summary>
        private const int DEFAULT_INTERVAL = 40;
        /// <summary>
        /// Frames queued by OnImageGrabbed and drained by ShowThread. Access to the list is paired
        /// with m_mutex.
        /// </summary>
        List<IGrabbedRawData> m_frameList = new List<IGrabbedRawData>();
        [NonSerialized]
        private Thread renderThread = null;
        /// <summary>
        /// Loop condition for ShowThread. While it stays true, the render thread keeps polling for
        /// frames.
        /// </summary>
        bool            m_bShowLoop = true;
        /// <summary>
        /// Field initializers do not run on deserialization, so this is null on a deserialized
        /// instance. ConnectDev recreates it in that case.
        /// </summary>
        [NonSerialized]
        private Stopwatch m_stopWatch = new Stopwatch();
        /// <summary>
        /// These properties expose the base-class settings that SetParam and CaptureImage read.
        /// </summary>
        public float m_ExposeTime
        {
            get { return _ExposeTime; }
            set { _ExposeTime = value; }
        }
        public int m_TrigerMode
        {
            get { return _TrigerMode; }
            set { _TrigerMode = value; }
        }
        public string m_TriggerSource
        {
            get { return _TriggerSource; }
            set { _TriggerSource = value; }
        }
        public float m_Framerate
        {
            get { return _Framerate; }
            set { _Framerate = value; }
        }
        public float m_Gain
        {
            get { return _Gain; }
            set { _Gain = value; }
        }
        #endregion
        #region 构造函数
        public DaHuadll(DeviceType deviceType)
            : base(deviceType)
        {
        }
        #endregion
        #region static函数
        /// <summary>
        /// 搜索远程的相机
        /// </summary>
        public static void SearchCameras(out List<CamInfo> camInfoList)
        {
            // The list is always created, so callers get an empty list rather than null when
            // enumeration fails or an exception is logged.
            camInfoList = new List<CamInfo>();
            try
            {
                List<IDeviceInfo> devs = Enumerator.EnumerateDevices();
                if (devs.Count > 0)
                {
                    foreach (IDeviceInfo dev in devs)
                    {
                        CamInfo camInfo = new CamInfo();
                        // Vendor is stored as the camera name, and the Contains check below
                        // filters on it. Devices whose vendor text lacks the checked substring are
                        // skipped.
                        camInfo.m_CamName = dev.Vendor;
                        // Serial and model are prefixed with a fixed text. The device Key is kept
                        // in m_Manufacturer.
                        camInfo.m_SerialNO = "DaHua" + dev.SerialNumber;
                        camInfo.m_UniqueName = "DaHua" + dev.Model;
                        camInfo.m_Manufacturer = dev.Key;
                        if (camInfo.m_CamName.Contains("Dahua"))
                            camInfoList.Add(camInfo);
                    }
                }
                else
                {
                    // Only an empty enumeration shows this message. An exception goes to the log
                    // instead.
                    UI_MessageBox.Instance.MessageBoxShow("查找设备失败", TipType.Failure);
                }
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
            }
        }
        #endregion
        #region 连接相机
        /// <summary>
        /// 连接相机，设置参数并开启取流
        /// </summary>
        public override void ConnectDev()
        {
            try
            {
                // The mutex is created on the first connect and kept, so the render thread never
                // releases one it did not take. The grab callback and the render thread both lock it.
                if (m_mutex == null) m_mutex = new Mutex();
                // DisConnectDev only acts when m_bConnected is true, so on a first connect it does
                // nothing. If it throws because the device is null, the catch below marks the
                // camera unconnected.
                base.ConnectDev();
                this.DisConnectDev();
                m_dev = Enumerator.GetDeviceByKey(m_ExtInfo);
                if (m_dev == null)
                    return;
                // Handlers are attached before Open so the open event can be observed.
                m_dev.CameraOpened += OnCameraOpen;
                m_dev.ConnectionLost += OnConnectLoss;
                m_dev.CameraClosed += OnCameraClose;
                // Each early return below leaves m_bConnected as DisConnectDev left it. Grabbing
                // is not started in those cases.
                if (!m_dev.Open())
                {
                    UI_MessageBox.Instance.MessageBoxShow("连接相机失败", TipType.Failure);
                    return;
                }
                // Parameters are applied after Open and before the grab loop starts, so trigger,
                // exposure, gain, pixel format and buffer count are in place for the first frame.
                SetParam();
                m_dev.StreamGrabber.ImageGrabbed += OnImageGrabbed;
                if (!m_dev.GrabUsingGrabLoopThread())
                {
                    UI_MessageBox.Instance.MessageBoxShow("开启码流失败",TipType.Warning);
                    return;
                }
                m_bConnected = true;//相机已连接
                // The render thread is started once per instance and runs while m_bShowLoop is
                // true. Reconnecting does not start a second one. It is a background thread, so it
                // does not keep the process alive.
                if (renderThread == null)
                {
                    renderThread = new Thread(ShowThread);
                    renderThread.IsBackground = true;
                    renderThread.Start();
                }

                if (m_stopWatch == null) m_stopWatch = new Stopwatch();
                // Starts timing for isTimeToDisplay, whose first call measures from this point.
                m_stopWatch.Start();
            }
            catch (Exception ex)
            {
                m_bConnected = false;
                Log.SaveError(ex);
            }
        }
        /// <summary>
        /// 关闭相机
        /// </summary>
        public override void DisConnectDev()
        {
            // Calls made while unconnected do nothing. A device that is connected but has no
            // stream grabber is left open, and m_bConnected stays true.
            if (m_bConnected)
            {
                if (m_dev == null)
                {
                    throw new InvalidOperationException("Device is invalid");
                }
                if (m_dev.StreamGrabber == null)
                    return;
                // The frame handler is detached first, then grabbing stops and the device closes.
                // m_dev itself is kept, and the next ConnectDev replaces it.
                m_dev.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
                m_dev.ShutdownGrab();
                m_dev.Close();
                m_bConnected = false;
            }
        }
        /// <summary>
        /// 相机回调事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnImageGrabbed(object sender, GrabbedEventArgs e)
        {
            try
            {
                m_mutex.WaitOne();
                // Queues a copy so the render thread can use the frame after this callback
                // returns.
                m_frameList.Add(e.GrabResult.Clone());//clone函数使用的是深拷贝准备的深复制依赖类型
                m_mutex.ReleaseMutex();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rate limiter that works off a single stopwatch. For example, at 35 ms elapsed it resumes
        /// timing and returns false. At 45 ms it restarts from zero and returns true, so the next
        /// true needs more than another 40 ms.
        /// </summary>
        bool isTimeToDisplay()
        {
            m_stopWatch.Stop();
            long ms = m_stopWatch.ElapsedMilliseconds;
            if (ms <= DEFAULT_INTERVAL)
            {
                m_stopWatch.Start();
                return false;
            }
            else
            {
                m_stopWatch.Reset();
                m_stopWatch.Start();
                return true;
            }
        }
        /// <summary>
        /// 图像渲染线程
        /// </summary>
        void ShowThread()
        {
            while (m_bShowLoop)
            {
                try
                {
                    // Polls every 10 ms while nothing is queued.
                    if (m_frameList.Count == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    m_mutex.WaitOne();
                    // Only the newest frame is kept, and the rest are cleared. If three frames
                    // arrived since the last pass, only the third is shown.
                    IGrabbedRawData rawData = m_frameList.ElementAt(m_frameList.Count - 1);
                    m_frameList.Clear();
                    m_mutex.ReleaseMutex();
                    bool convertToRgb = true;

                    // Mono8 frames are copied unchanged. Every other pixel format is converted
                    // into the buffer through RGBFactory.ToRGB.
                    if (rawData.PixelFmt == GvspPixelType.GVSP_PIX_MONO8)
                    {
                        convertToRgb = false;
                    }
                    // The buffer is sized for the converted image from width and height. Mono8
                    // frames copy only ImageSize bytes into it.
                    int bufSize = RGBFactory.EncodeLen(rawData.Width, rawData.Height, true);
                    IntPtr bufForDrawing = Marshal.AllocHGlobal(bufSize);
                    if (convertToRgb)
                    {
                        RGBFactory.ToRGB(rawData.Image, 
                            rawData.Width, 
                            rawData.Height,
                            true, 
                            rawData.PixelFmt,
                            bufForDrawing,
                            bufSize);
                    }
                    else
                    {
                        Marshal.Copy(rawData.Image, 0, bufForDrawing,  rawData.ImageSize);  
                    }
                     if (convertToRgb)
                    {
                        // Builds a three-channel interleaved image with byte channels in the "bgr"
                        // order named here, covering the full width and height.
                        m_Image.GenImageInterleaved(bufForDrawing,
                            "bgr",
                            rawData.Width,
                            rawData.Height,
                            0,
                            "byte",
                            rawData.Width,
                            rawData.Height,
                            0, 0, 8, 0);
                    }
                    else
                    {
                        // Single-channel byte image built straight from the copied buffer.
                        m_Image.GenImage1("byte",
                        rawData.Width,
                        rawData.Height,
                        bufForDrawing);
                    }
                   
                    // The unmanaged buffer is freed after the HALCON image is generated, and it is
                    // allocated again on each pass.
                    Marshal.FreeHGlobal(bufForDrawing);
                    // Waiters on eventWait are released only for a frame with positive width.
                    if (rawData.Width > 0)
                        eventWait.Set();
                    if (dispImgCallback != null)
                    {
                        // Hands the image to the display callback with the fixed second argument
                        // 1.
                        dispImgCallback(m_Image, 1);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public override void SetParam()
        {
            // The stored integer is cast directly to TRIGGER_MODE. The boolean results of the
            // three setters are not checked.
            TRIGGER_MODE mode = (TRIGGER_MODE)m_TrigerMode;
            SetTriggerMode(mode);
            SetExposureTime(_ExposeTime);
            SetGain(_Gain);
            base.SetParam();
            // With no device, only the base settings are applied, and pixel format and buffer
            // count are left untouched.
            if (m_dev != null)
            {
                if (m_dev.ParameterCollection == null)
                {
                    UI_Out.M_instance.Output("连接相机失败", Color.Red);
                    return;
                }
                using (IEnumParameter pixelFormatParam = m_dev.ParameterCollection[ParametrizeNameSet.ImagePixelFormat])
                {
                    // Forces the Mono8 format, so frames normally take ShowThread's single-channel
                    // path.
                    pixelFormatParam.SetValue("Mono8");
                }
                // The stream grabber is set to eight buffers.
                m_dev.StreamGrabber.SetBufferCount(8);
            }
            base.SetParam();
        }
        public override bool SetExposureTime(double dValue)
        {
            try
            {
                // Without a device this returns true and sets nothing. It returns false when the
                // parameter collection is missing or the SDK call throws.
                if (m_dev != null)
                {
                    if (m_dev.ParameterCollection == null)
                    {
                        UI_Out.M_instance.Output("连接相机失败", Color.Red);
                        return false;
                    }

                    using (IFloatParameter deviceExposureTime = m_dev.ParameterCollection[ParametrizeNameSet.ExposureTime])
                    {
                        deviceExposureTime.SetValue(dValue);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetFramerate(double dValue)
        {
            try
            {

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetGain(double dValue)
        {
            try
            {
                // Same contract as SetExposureTime, applied to the GainRaw parameter.
                if (m_dev != null)
                {
                    if (m_dev.ParameterCollection == null)
                    {
                        UI_Out.M_instance.Output("设置增益失败", Color.Red);
                        return false;
                    }
                    using (IFloatParameter gainParam = m_dev.ParameterCollection[ParametrizeNameSet.GainRaw])
                    {
                        gainParam.SetValue(dValue);
                    }
                }   
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public override bool SetTriggerMode(TRIGGER_MODE mode)
        {
            try
            {
                switch (mode)
                {
                    // Internal mode switches triggering off through the parameter collection. The
                    // other modes go through TriggerSet instead.
                    case TRIGGER_MODE.INTERNAL:
                         if (m_dev != null)
                         {
                             if (m_dev.ParameterCollection == null)
                             {
                                 UI_Out.M_instance.Output("内触发相机失败", Color.Red);
                                 return false;
                             }

                             using (IEnumParameter triggerModeParam = m_dev.ParameterCollection[ParametrizeNameSet.TriggerMode])
                             {
                                 triggerModeParam.SetValue("Off");
                             }
                         }
                        break;
                    // Software mode turns triggering on, then selects the software source.
                    case TRIGGER_MODE.SOFTWARE:
                         if (m_dev != null)
                         {
                             if (m_dev.TriggerSet == null)
                             {
                                 UI_Out.M_instance.Output("触发相机失败", Color.Red);
                                 return false;
                             }
                             m_dev.TriggerSet.Open(TriggerModeEnum.On);
                             m_dev.TriggerSet.Open(TriggerSourceEnum.Software);
                         }
                        break;
                    // Hardware mode selects Line1 first, then turns triggering on. HARD2SOFT below
                    // applies the same two settings in the opposite order.
                    case TRIGGER_MODE.HARDWARE:
                         if (m_dev != null)
                        {
                             if (m_dev.TriggerSet == null)
                             {
                                 UI_Out.M_instance.Output("触发相机失败", Color.Red);
                                 return false;
                             }
                             m_dev.TriggerSet.Open(TriggerSourceEnum.Line1);
                             m_dev.TriggerSet.Open(TriggerModeEnum.On);
                         }
                        break;
                    case TRIGGER_MODE.HARD2SOFT:
                         if (m_dev != null)
                         {
                             if (m_dev.TriggerSet == null)
                             {
                                 UI_Out.M_instance.Output("触发相机失败", Color.Red);
                                 return false;
                             }
                             m_dev.TriggerSet.Open(TriggerModeEnum.On);
                             m_dev.TriggerSet.Open(TriggerSourceEnum.Line1);
                         }
                        break;
                }
                // Mode values outside these four cases fall through to here and return true with
                // nothing changed.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
        #region 文件操作函数
        public override void LoadSetting(string filePath)
        {
            base.LoadSetting(filePath);
        }
        public override void SaveSetting(string filePath)
        {
            base.SaveSetting(filePath);
        }
        #endregion

        public override bool CaptureImage(bool byHand)
        {
            try
            {
                // A manual capture fires one software trigger and then reapplies the stored
                // trigger mode. The return value is the result of that reapply.
                if (byHand)
                {
                   
                    if (m_dev == null)
                    {
                        UI_Out.M_instance.OutputMsg("相机未连接", Color.Red);
                        return false;
                    }
                    TRIGGER_MODE mode = (TRIGGER_MODE)this.m_TrigerMode;
                    if (m_dev != null)
                    {
                        m_dev.ExecuteSoftwareTrigger();
                    }
                    
                    return SetTriggerMode(mode);
                }
                else
                {
                    // An automatic capture in software mode blocks until SignalWait is set
                    // elsewhere, fires one trigger and then resets the signal for the next cycle.
                    // In other modes it returns true at once.
                    if (_TrigerMode == (int)TRIGGER_MODE.SOFTWARE)
                    {
                        SignalWait.WaitOne();
                        if (m_dev != null)
                        {
                             m_dev.ExecuteSoftwareTrigger();
                        }
                        SignalWait.Reset();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
                return false;
            }
        }   
        void OnCameraOpen(object sender, System.EventArgs e)
        {
            
        }
        
        void OnCameraClose(object sender, EventArgs e)
        { 
            
        }
        
        void OnConnectLoss(Object sender, EventArgs e)
        { 
            // On connection loss the device is disposed and released, and the camera is marked
            // unconnected. Calls made afterwards see a null device, and a reconnect opens it anew.
            m_dev.ShutdownGrab();
            m_dev.Dispose();
            m_dev = null;
            m_bConnected = false;
        }
        #region 序列化执行的函数
        /// <summary>
        /// Runs after deserialization and relinks the non-serialized device handle using the saved
        /// key in m_ExtInfo.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            this.FindCBySN(m_ExtInfo);
        }
        public void FindCBySN(string key)
        {
            try
            {
                // Devices are enumerated before the lookup by key. Any exception is discarded,
                // which leaves m_dev unchanged.
                Enumerator.EnumerateDevices();
                m_dev = Enumerator.GetDeviceByKey(key);
            }
            catch
            {
            }
        }
        #endregion
    }
}
