/*
 * A plain record of one camera found by a search, made of four strings.
 */
namespace ZenviNo
{
    /// <summary>
    /// 搜索到的相机信息
    /// </summary>
    public class CamInfo
    {
        public string m_CamName;
        public string m_SerialNO;
        public string m_UniqueName;
        public string m_Manufacturer;
    }
}
