/*
 * Sends JSON requests to the API base address held by BraridexIO and wraps each reply in a
 * RestRequestResponse that carries either a deserialised result or an Error. Every request gets
 * the standard headers from ApplyHeaders, then any caller headers and an optional JSON body.
 * Failures are sorted into transport errors, JSON error bodies and bare HTTP statuses.
 */
using Braridex.IO.Helpers;
using Braridex.IO.Model;

using Newtonsoft.Json;

using RestSharp;
using RestSharp.Serialization;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Braridex.IO
{
    internal class RestManager
    {
        private readonly BraridexIO core;
        private readonly RestClient restClient;

        public RestManager(BraridexIO core)
        {
            this.core = core;
            this.restClient = new RestClient(core.Api);

            this.restClient.UseSerializer(() => new NewtonsoftJsonSerializer());

            // These ServicePointManager settings are process-wide, turning off the 100-Continue
            // handshake before bodies and the Nagle delay for small writes for every HTTP client
            // in the process.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;
        }

        /// <summary>
        /// Takes a setter so the same headers can be added to any request type; core.Device must
        /// already be set, since its DeviceId is read here.
        /// </summary>
        public void ApplyHeaders(Action<string, string> headerSetter)
        {
            headerSetter("X-BraridexLicense", core.License);
            headerSetter("X-BraridexPlatform", "windows");
            headerSetter("X-BraridexSDKVersion", core.SdkVersion);
            headerSetter("X-BraridexDevice", core.Device.DeviceId);
            headerSetter("X-BraridexAPIVersion", "1.2.0");
        }

        public async Task<RestRequestResponse<TResponse>> DoRequest<TResponse>(Uri path, Method method, IDictionary<string, string> headers,
            object body = null) where TResponse : class
        {
            var request = new RestRequest(path, method);
            request.AddHeader("Accept", "application/json");

            ApplyHeaders((n, v) => request.AddHeader(n, v));
            // Caller headers are added after the standard ones.
            if (headers != null)
                request.AddHeaders(headers);

            // The full URI is built only for the trace line; the body is attached afterwards and
            // is not logged.
            var resPath = restClient.BuildUri(request);
            Trace.WriteLine($"Requesting: {request.Method} {resPath}");

            if (body != null)
                request.AddJsonBody(body);

            var response = await restClient.ExecuteAsync(request);

            if (response.IsSuccessful == false)
            {
                Error error;

                // ErrorMessage is set when the request itself failed, such as a network error, so
                // it is checked before any body.
                if (response.ErrorMessage != null)
                {
                    error = new Error()
                    {
                        Message = response.ErrorMessage,
                        Type = response.ErrorException?.GetType()?.Name,
                        Url = response.ResponseUri?.ToString()
                    };
                }
                else if (response.ContentType != null && response.ContentType.Contains("json"))
                {
                    // A JSON error body is read as Error; an empty or null one counts as a bare
                    // HTTP failure.
                    error = JsonConvert.DeserializeObject<Error>(response.Content)
                        ?? new Error() { Message = $"HTTP {(int)response.StatusCode} received" };
                }
                else
                {
                    error = new Error() { Message = $"HTTP {(int)response.StatusCode} received" };
                }

                Trace.WriteLine(error.Message);

                return new RestRequestResponse<TResponse>(error);
            }

            // A successful reply with an empty body yields a null result rather than an error.
            var responseObj = JsonConvert.DeserializeObject<TResponse>(response.Content);

            return new RestRequestResponse<TResponse>(responseObj);
        }
    }
}
