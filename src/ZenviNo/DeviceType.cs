namespace ZenviNo
{
    /// <summary>
    /// 相机类型
    /// </summary>
    public enum DeviceType
    {
        DaHua,
    }
}
