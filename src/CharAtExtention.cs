 
/*
 * Returns the one-character substring at index, or an empty string when index is negative or past
 * the end, instead of throwing.
 */
namespace VELLENO
{
	public static class CharAtExtention
	{
        /// <summary>
        /// 取字符串中的某个字符
        /// </summary>
        /// <param name="s"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string CharAt(this string s, int index)
        {
            if(index >= s.Length || index < 0) {
                return "";
            }
            return s.Substring(index, 1);
        }
    }
}
