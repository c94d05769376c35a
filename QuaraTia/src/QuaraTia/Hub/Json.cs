/*
 * Thin helpers over JavaScriptSerializer that turn JSON text into loosely typed dictionaries and
 * read single fields from them without throwing. ParseObject accepts only a JSON object at the
 * root and returns null for anything else. The Get* readers then take that dictionary, which may
 * be null, and map absent, null, nested or unconvertible values to null, an empty list or a
 * caller-supplied fallback. Conversions use the invariant culture, so results do not depend on the
 * machine's locale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace QuaraTia.Hub
{
    internal static class Json
    {
        /// <summary>
        /// 32 * 1024 * 1024 = 33,554,432 characters, used for both directions; input over this size
        /// makes ParseObject return null, since the serializer's error is caught.
        /// </summary>
        private const int MaxLength = 32 * 1024 * 1024;

        public static string Serialize(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxLength }.Serialize(value);
        }

        public static Dictionary<string, object> ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                // A root that is an array (for example "[1]") deserializes to object[], so the
                // cast yields null, just as malformed text does.
                return new JavaScriptSerializer { MaxJsonLength = MaxLength }.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetString(Dictionary<string, object> json, string key)
        {
            object value;
            if (json == null || !json.TryGetValue(key, out value) || value == null) return null;
            // Nested objects and arrays give null rather than their type name as text.
            if (value is IDictionary || value is Array || value is ArrayList) return null;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool GetBool(Dictionary<string, object> json, string key, bool fallback = false)
        {
            object value;
            if (json == null || !json.TryGetValue(key, out value) || value == null) return fallback;
            if (value is bool) return (bool)value;
            bool parsed;
            // Strings such as "true" or "False" are parsed; a number like 1 becomes "1", fails
            // bool.TryParse and returns the fallback.
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
        }

        public static int? GetInt(Dictionary<string, object> json, string key)
        {
            object value;
            if (json == null || !json.TryGetValue(key, out value) || value == null) return null;
            if (value is int) return (int)value;
            int parsed;
            // A decimal such as 3.5 becomes "3.5" and fails the Integer style, and a value like
            // 3000000000 overflows int; both give null.
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : (int?)null;
        }

        public static long? GetLong(Dictionary<string, object> json, string key)
        {
            object value;
            if (json == null || !json.TryGetValue(key, out value) || value == null) return null;
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            long parsed;
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : (long?)null;
        }

        public static List<object> GetList(Dictionary<string, object> json, string key)
        {
            var result = new List<object>();
            object value;
            // Strings are excluded because they enumerate as characters, and dictionaries because
            // they enumerate as key/value pairs; the result is never null.
            if (json == null || !json.TryGetValue(key, out value) || value == null || value is string || value is IDictionary) return result;
            var enumerable = value as IEnumerable;
            if (enumerable == null) return result;
            foreach (var item in enumerable) result.Add(item);
            return result;
        }
    }
}
