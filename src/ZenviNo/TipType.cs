namespace ZenviNo
{
    /// <summary>
    /// 提示框类型
    /// </summary>
    public enum TipType
    {
        Failure,
        Warning,
    }
}
