using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braridex.IO.Model;
using Newtonsoft.Json.Linq;

namespace Braridex.IO {
    public abstract class RestResource {
        protected readonly BraridexIO owner;

        protected Dictionary<string, object> resource = new Dictionary<string, object>();
        protected IDictionary<string, string> headers = new Dictionary<string, string>();

        protected RestResource(BraridexIO owner) {
            this.owner = owner;
        }

        protected abstract Uri Uri { get; }

        /// <summary>
        /// Returns the default when the key is missing or the stored value is not exactly T; a
        /// boxed int does not match long.
        /// </summary>
        protected T Get<T>(string name, T @default = default(T)) {
            if (!resource.TryGetValue(name, out var obj))
                return @default;
            if (obj is T o)
                return o;
            return @default;
        }

        /// <summary>
        /// Parses case-insensitively and throws for names that are not in the enum.
        /// </summary>
        protected TEnum GetEnum<TEnum>(string name, TEnum @default = default(TEnum)) where TEnum : struct =>
            Get<string>(name) is string str
                ? (TEnum) Enum.Parse(typeof(TEnum), str, true)
                : @default;

        /// <summary>
        /// Accepts JArray, string[] or object[]. Items are converted with ToString, and null items
        /// stay null.
        /// </summary>
        protected IEnumerable<string> GetStringArray(string name, IEnumerable<string> @default = null) {
            if (!resource.TryGetValue(name, out var obj))
                return @default;
            if (obj is JArray array)
                return array.Select(o => o.Type == JTokenType.Null ? null : o.ToString());
            if (obj is string[] stringArray)
                return stringArray;
            if (obj is object[] objArray)
                return objArray.Select(o => o?.ToString());
            return @default;
        }

        protected async Task<bool> DoRequest(Method method, Dictionary<string, object> data) {
            RestRequestResponse<Dictionary<string, object>> r =
                await owner.Rest.DoRequest<Dictionary<string, object>>(Uri, method, headers, data);
            // On error the previous resource is kept. On success it is replaced entirely, not
            // merged.
            if (r.IsError)
                return false;
            UpdateResource(r.Result);
            return true;
        }

        protected virtual void UpdateResource(Dictionary<string, object> data) {
            this.resource = data;
        }

        internal Task<bool> Create(Dictionary<string, object> data) =>
            DoRequest(Method.POST, data);

        internal virtual Task<bool> Update(Dictionary<string, object> data) =>
            DoRequest(Method.PUT, data);

        /// <summary>
        /// Delete and Fetch send no body.
        /// </summary>
        internal Task<bool> Delete() =>
            DoRequest(Method.DELETE, null);

        internal Task<bool> Fetch() =>
            DoRequest(Method.GET, null);

        protected void SetHeader(string key, string value) {
            // Null keys and values are rejected; repeated keys overwrite.
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            headers[key] = value;
        }
    }
}
