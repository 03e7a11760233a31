/*
 * Wraps one shared JavaScriptSerializer. It turns catalog and config text into dictionaries and
 * object arrays, and reads string fields from those dictionaries using fallback keys and
 * case-insensitive lookup.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DllFix.Core
{
    /// <summary>JSON 读写：用系统自带 JavaScriptSerializer。</summary>
    public static class Json
    {
        static readonly JavaScriptSerializer Ser = CreateSerializer();

        private static JavaScriptSerializer CreateSerializer()
        {
            // 清单是大数组，默认递归/长度上限不够。
            var ser = new JavaScriptSerializer();
            // Raising MaxJsonLength to int.MaxValue removes the default length cap for whole
            // catalog arrays.
            ser.MaxJsonLength = int.MaxValue;
            ser.RecursionLimit = 200;
            return ser;
        }

        /// <summary>文本 → Dictionary / object[]。空文本返回 null。</summary>
        public static object Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // DeserializeObject yields Dictionary<string, object> for objects and object[] for
            // arrays, which are the types callers cast to.
            return Ser.DeserializeObject(text);
        }

        public static string Stringify(object value)
        {
            return Ser.Serialize(value);
        }

        /// <summary>把根节点（数组）归一化成 List&lt;Dictionary&gt;，供配置取值。</summary>
        public static List<Dictionary<string, object>> ParseObjectArray(string text)
        {
            var list = new List<Dictionary<string, object>>();
            var boxed = Parse(text) as object[];
            // A root that is an object, a scalar or empty text gives an empty list. Array elements
            // that are not objects are dropped.
            if (boxed == null) return list;
            foreach (var item in boxed)
            {
                var dict = item as Dictionary<string, object>;
                if (dict != null) list.Add(dict);
            }
            return list;
        }

        /// <summary>按多个候选 key 取字符串；先精确匹配，再忽略大小写匹配。</summary>
        public static string GetString(Dictionary<string, object> d, params string[] keys)
        {
            if (d == null) return string.Empty;
            // Keys are tried in order, each first exactly and then ignoring case, so an earlier
            // key wins even over an exact match of a later one. A key holding null counts as
            // absent.
            foreach (var key in keys)
            {
                object value;
                if (d.TryGetValue(key, out value) && value != null)
                    return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                // 兜底：忽略大小写再找一次
                foreach (var kv in d)
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                        return Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            // The result is never null, so callers can Trim or TrimEnd it without checking.
            return string.Empty;
        }
    }
}
