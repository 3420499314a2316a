/*
 * A mutable int cursor that is shared by reference, so that successive NetBits reads all advance
 * one position.
 */
namespace IPIUtility
{
    /// <summary>
    /// 可变的读取位置，供NetBits的连续读取共用
    /// </summary>
    public class OffSet
    {
        public int Value;

        public OffSet(int start)
        {
            Value = start;
        }
    }
}
