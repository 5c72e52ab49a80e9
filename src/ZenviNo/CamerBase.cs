/*
 * Abstract base that holds a camera's settings, its connection flag, the current image, and the
 * events and callback that hand frames to a caller. The settings live in protected fields:
 * SaveSetting writes them as name=value lines and LoadSetting reads them back. The class is
 * [Serializable], so a whole camera object can be stored. CreateRuntimeState rebuilds the image
 * and wait handles both in the constructor and after deserialization. A restored object therefore
 * has fresh handles, starts with m_bConnected false and has no display callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using HalconDotNet;

namespace ZenviNo
{
    /// <summary>
    /// 相机基类：保存相机参数、连接状态与当前图像
    /// </summary>
    [Serializable]
    public abstract class CamerBase
    {
        #region 参数
        protected DeviceType m_DeviceType;
        /// <summary>
        /// 设备标识（相机的Key）
        /// </summary>
        public string m_ExtInfo;
        [NonSerialized]
        public bool m_bConnected;
        /// <summary>
        /// 当前显示的图像
        /// </summary>
        [NonSerialized]
        public HImage m_Image;
        /// <summary>
        /// 显示一帧图像后置位，调用者等待它
        /// </summary>
        [NonSerialized]
        public AutoResetEvent eventWait;
        /// <summary>
        /// 调用者置位后允许一次触发采集，由相机类复位
        /// </summary>
        [NonSerialized]
        public ManualResetEvent SignalWait;
        /// <summary>
        /// 显示图像的回调，参数为图像和窗口序号
        /// </summary>
        [NonSerialized]
        public Action<HImage, int> dispImgCallback;
        protected float _ExposeTime;
        protected int _TrigerMode;
        protected string _TriggerSource;
        protected float _Framerate;
        protected float _Gain;
        #endregion
        #region 构造函数
        protected CamerBase(DeviceType deviceType)
        {
            m_DeviceType = deviceType;
            // Reuses the [OnDeserialized] method so that construction and deserialization set up
            // the same runtime state; the StreamingContext is never read.
            CreateRuntimeState(new StreamingContext());
        }
        /// <summary>
        /// 图像与等待句柄不参与序列化，构造和反序列化后重新创建
        /// </summary>
        [OnDeserialized]
        private void CreateRuntimeState(StreamingContext context)
        {
            m_Image = new HImage();
            eventWait = new AutoResetEvent(false);
            SignalWait = new ManualResetEvent(false);
        }
        #endregion
        #region 相机操作
        /// <summary>
        /// ConnectDev and SetParam do nothing here and may be overridden, while every subclass must
        /// supply disconnect, exposure, trigger mode and capture.
        /// </summary>
        public virtual void ConnectDev()
        {
        }
        public abstract void DisConnectDev();
        public virtual void SetParam()
        {
        }
        public abstract bool SetExposureTime(double dValue);
        public abstract bool SetTriggerMode(TRIGGER_MODE mode);
        public abstract bool CaptureImage(bool byHand);
        #endregion
        #region 文件操作函数
        /// <summary>
        /// 以 名称=值 的行保存设备标识和相机参数
        /// </summary>
        public virtual void SaveSetting(string filePath)
        {
            try
            {
                // Floats use the "R" format and the invariant culture so the text parses back to
                // the same float on any locale, e.g. 1234.5 is written as "1234.5", never
                // "1234,5".
                File.WriteAllLines(filePath, new[]
                {
                    "m_ExtInfo=" + m_ExtInfo,
                    "_ExposeTime=" + _ExposeTime.ToString("R", CultureInfo.InvariantCulture),
                    "_TrigerMode=" + _TrigerMode.ToString(CultureInfo.InvariantCulture),
                    "_TriggerSource=" + _TriggerSource,
                    "_Framerate=" + _Framerate.ToString("R", CultureInfo.InvariantCulture),
                    "_Gain=" + _Gain.ToString("R", CultureInfo.InvariantCulture),
                });
            }
            catch (Exception ex)
            {
                // Any I/O failure is logged and swallowed, so the call returns normally even when
                // nothing was written.
                Log.SaveError(ex);
            }
        }
        /// <summary>
        /// 读回保存的参数；读取失败时记录日志，参数保持不变
        /// </summary>
        public virtual void LoadSetting(string filePath)
        {
            try
            {
                // Splits each line at the first '=' only, so a value that contains '=' stays
                // whole. A line with no '=' makes pair[1] throw, and a repeated name makes
                // ToDictionary throw; both end in the catch.
                Dictionary<string, string> values = File.ReadAllLines(filePath)
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .ToDictionary(pair => pair[0], pair => pair[1]);
                // Every value is parsed into a local before any field is assigned, so a missing
                // name (KeyNotFoundException) or a bad number (FormatException) leaves all
                // settings unchanged.
                float exposeTime = float.Parse(values["_ExposeTime"], CultureInfo.InvariantCulture);
                int trigerMode = int.Parse(values["_TrigerMode"], CultureInfo.InvariantCulture);
                float framerate = float.Parse(values["_Framerate"], CultureInfo.InvariantCulture);
                float gain = float.Parse(values["_Gain"], CultureInfo.InvariantCulture);
                string extInfo = values["m_ExtInfo"];
                string triggerSource = values["_TriggerSource"];
                m_ExtInfo = extInfo;
                _TriggerSource = triggerSource;
                _ExposeTime = exposeTime;
                _TrigerMode = trigerMode;
                _Framerate = framerate;
                _Gain = gain;
            }
            catch (Exception ex)
            {
                // For a missing path this logs a FileNotFoundException, whose message names the
                // path.
                Log.SaveError(ex);
            }
        }
        #endregion
    }
}
