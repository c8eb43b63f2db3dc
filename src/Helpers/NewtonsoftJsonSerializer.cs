using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;

namespace Braridex.IO.Helpers
{
    /// <summary>
    /// RestSharp serializer that writes request bodies and reads responses with Newtonsoft.Json.
    /// </summary>
    internal class NewtonsoftJsonSerializer : IRestSerializer
    {
        public string[] SupportedContentTypes { get; } = RestSharp.Serialization.ContentType.JsonAccept;

        public DataFormat DataFormat => DataFormat.Json;

        public string ContentType { get; set; } = RestSharp.Serialization.ContentType.Json;

        public string Serialize(object obj) => JsonConvert.SerializeObject(obj);

        public string Serialize(Parameter parameter) => Serialize(parameter.Value);

        public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content);
    }
}
