using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace OneDrivePathChecker
{
    /// <summary>JSON via le JavaScriptSerializer du framework.</summary>
    internal static class Json
    {
        public static string Serialize(object value) => new JavaScriptSerializer().Serialize(value);

        /// <summary>Un objet JSON ; null pour toute autre valeur.</summary>
        public static Dictionary<string, object> Parse(string json) => new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;

        // Les nombres reviennent en int, long ou decimal.
        public static long Long(Dictionary<string, object> d, string key) => Convert.ToInt64(Get(d, key) ?? 0L);
        public static string Str(Dictionary<string, object> d, string key) => Get(d, key) as string;
        public static bool? Bool(Dictionary<string, object> d, string key) => Get(d, key) as bool?;

        private static object Get(Dictionary<string, object> d, string key) => d != null && d.TryGetValue(key, out object v) ? v : null;
    }
}
