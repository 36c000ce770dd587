// 替身：代替 RALVAVEX.Utility 包（无法获取），只含本库调用的成员。
using System.Collections.Generic;
using System.Linq;

namespace RALVAVEX.Utility
{
    public static class StringExtensions
    {
        /// <summary>
        /// null、空串或空白时为 true
        /// </summary>
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

namespace RALVAVEX.Utility.Extenisons
{
    public static class ListExtensions
    {
        /// <summary>
        /// 用分隔符连接列表项，列表为 null 时返回 null；ignoreEmpty 为 true 时跳过空白项
        /// </summary>
        public static string ListJoin(this List<string> list, string separator, bool ignoreEmpty)
        {
            if (list == null)
            {
                return null;
            }
            return string.Join(separator, ignoreEmpty ? list.Where(c => !string.IsNullOrWhiteSpace(c)) : list);
        }
    }
}
