using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Braridex.IO.Helpers
{
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// True when the key holds a T, a number that converts to a numeric T, or a JSON token
        /// that converts to T. False for a missing key or a null value.
        /// </summary>
        public static bool TryGetValue<T>(this Dictionary<string, object> data, string key, out T value)
        {
            value = default(T);
            if (!data.TryGetValue(key, out var obj) || obj == null)
                return false;

            try
            {
                if (obj is T typed)
                    value = typed;
                else if (obj is JToken token)
                    value = token.ToObject<T>();
                else if (IsNumber(obj.GetType()) && IsNumber(typeof(T)))
                    value = (T)Convert.ChangeType(obj, typeof(T), CultureInfo.InvariantCulture);
                else
                    return false;
            }
            catch (Exception)
            {
                // A value that does not convert, such as a text for a number, is not a T.
                return false;
            }

            return true;
        }

        private static bool IsNumber(Type type)
        {
            var code = Type.GetTypeCode(type);
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }
    }
}
