using PeterO.Cbor;
using System.Collections.Generic;
using System.Linq;

namespace Braridex.IO.Helpers
{
    /// <summary>
    /// Builds and reads the {"event": name, "data": map} messages of the CBOR streams.
    /// </summary>
    internal static class CborHelper
    {
        public static CBORObject CreateMessage(string eventName, Dictionary<string, object> data)
        {
            return CBORObject.NewMap()
                .Add("event", eventName)
                .Add("data", CBORObject.FromObject(data));
        }

        /// <summary>
        /// Returns the "data" map (empty when there is none) and the "event" text (null when
        /// absent, as in an ack-only message).
        /// </summary>
        public static Dictionary<string, object> ParseMessage(this CBORObject root, out string eventName)
        {
            var name = root["event"];
            eventName = name != null && name.Type == CBORType.TextString ? name.AsString() : null;

            var data = root["data"];
            if (data == null || data.Type != CBORType.Map)
                return new Dictionary<string, object>();
            return (Dictionary<string, object>)ToObject(data);
        }

        private static object ToObject(CBORObject item)
        {
            switch (item.Type)
            {
                case CBORType.Map:
                    return item.Keys.ToDictionary(key => key.AsString(), key => ToObject(item[key]));
                case CBORType.Array:
                    return item.Values.Select(ToObject).ToArray();
                case CBORType.ByteString:
                    return item.GetByteString();
                case CBORType.TextString:
                    return item.AsString();
                case CBORType.Integer:
                    return item.AsInt64Value();
                case CBORType.FloatingPoint:
                    return item.AsDoubleValue();
                case CBORType.Boolean:
                    return item.AsBoolean();
                default:
                    return null;
            }
        }
    }
}
