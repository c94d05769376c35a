/*
 * Reads flat JSON objects into dictionaries and pulls typed values out of them without throwing.
 * Each getter accepts a parsed dictionary that may be null. It returns null, an empty list or the
 * given default when the key is missing or the value has the wrong shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RenviNia.Services
{
    // Тонкая обёртка над JavaScriptSerializer: сервер присылает плоские объекты и массивы.
    internal static class Json
    {
        public static string Serialize(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        /// <summary>
        /// Blank text, invalid JSON, or a top-level value that is not an object (such as an array)
        /// gives null.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetString(Dictionary<string, object> json, string key)
        {
            object value;
            if (json == null || !json.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            // Non-string values are turned into text with the invariant culture, so a number like
            // 1.5 keeps its dot on any system.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static List<Dictionary<string, object>> GetObjects(Dictionary<string, object> json, string key)
        {
            var result = new List<Dictionary<string, object>>();
            object value;
            if (json == null || !json.TryGetValue(key, out value))
            {
                return result;
            }
            // A string is enumerable too, so it is excluded explicitly. Items that are not objects
            // are skipped, and the result is never null.
            var list = value as IEnumerable;
            if (list == null || value is string)
            {
                return result;
            }
            foreach (object item in list)
            {
                var obj = item as Dictionary<string, object>;
                if (obj != null)
                {
                    result.Add(obj);
                }
            }
            return result;
        }

        public static bool GetBool(Dictionary<string, object> json, string key, bool fallback = false)
        {
            object value;
            if (json == null || !json.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            bool parsed;
            // Text goes through bool.TryParse, so "true" or "False" work. Anything else, including
            // the numbers 1 or 0, gives the fallback.
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
        }

        public static int? GetInt(Dictionary<string, object> json, string key)
        {
            object value;
            if (json == null || !json.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            if (value is int)
            {
                return (int)value;
            }
            int parsed;
            // Other values are parsed from their invariant text form. "42" gives 42, while "4.5"
            // or a number beyond the int range gives null.
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? (int?)parsed : null;
        }
    }
}
