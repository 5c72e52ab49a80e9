/*
 * Trigger modes with fixed numbers, since callers store them as ints in m_TrigerMode.
 */
namespace ZenviNo
{
    /// <summary>
    /// 触发模式：内触发、软触发、硬触发、硬触发转软触发
    /// </summary>
    public enum TRIGGER_MODE
    {
        INTERNAL = 0,
        SOFTWARE = 1,
        HARDWARE = 2,
        HARD2SOFT = 3,
    }
}
