using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Braridex.IO.Tests
{
    /// <summary>
    /// Runs stubs/server on a free loopback port for the whole test run, and plays the support
    /// agent through its /agent routes.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process server;
        private readonly HttpClient http = new HttpClient();
        private readonly string winApiLog = Path.Combine(Path.GetTempPath(), $"braridex-winapi-{Guid.NewGuid()}.log");

        public StandIn()
        {
            Api = FreeLoopbackAddress();

            // The WinApi stand-in appends a line for each call here.
            Environment.SetEnvironmentVariable("BRARIDEX_WINAPI_LOG", winApiLog);

            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "server")))
                root = Path.GetDirectoryName(root);
            var dll = Path.Combine(root, "stubs", "server", "bin", "Debug", "net10.0", "BraridexServer.dll");
            // Its output is read here, so that it never holds the runner's output open.
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Api} --Logging:LogLevel:Default=Warning")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            server.OutputDataReceived += (sender, line) => { if (line.Data != null) Console.WriteLine(line.Data); };
            server.ErrorDataReceived += (sender, line) => { if (line.Data != null) Console.WriteLine(line.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            http.BaseAddress = Api;
            Until(async () =>
            {
                try { return (await http.GetAsync("/agent/devices")).IsSuccessStatusCode; }
                catch (HttpRequestException) { return false; }
            }, "the stand-in to answer").Wait();
        }

        public Uri Api { get; }

        /// <summary>
        /// An address on a loopback port that is free now.
        /// </summary>
        public static Uri FreeLoopbackAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            listener.Stop();
            return address;
        }

        public async Task<JToken> Get(string path)
        {
            var response = await http.GetAsync(path);
            return response.IsSuccessStatusCode ? JToken.Parse(await response.Content.ReadAsStringAsync()) : null;
        }

        public async Task<byte[]> GetBytes(string path) => await http.GetByteArrayAsync(path);

        /// <summary>
        /// Posts the body as JSON; the answer, or null when the stand-in refused it.
        /// </summary>
        public async Task<JToken> Post(string path, object body = null)
        {
            var content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await http.PostAsync(path, content);
            var text = await response.Content.ReadAsStringAsync();
            return !response.IsSuccessStatusCode ? null : text.Length == 0 ? new JObject() : JToken.Parse(text);
        }

        public async Task<JToken> Device(string id) =>
            ((JArray)await Get("/agent/devices")).FirstOrDefault(device => (string)device["id"] == id);

        public Task<JToken> Session(Session session) => Get($"/agent/sessions/{session.Code}");

        /// <summary>
        /// Sends an agent event on the session's stream socket.
        /// </summary>
        public Task<JToken> Send(Session session, string name, object data) =>
            Post($"/agent/sessions/{session.Code}/send", new { @event = name, data });

        /// <summary>
        /// The calls of that name that reached the WinApi stand-in so far.
        /// </summary>
        public string[] WinApiCalls(string name) =>
            File.Exists(winApiLog) ? File.ReadAllLines(winApiLog).Where(line => line.StartsWith(name + " ")).ToArray() : new string[0];

        public static Task Until(Func<bool> condition, string what) => Until(() => Task.FromResult(condition()), what);

        /// <summary>
        /// Polls the condition until it holds, failing after 20 seconds.
        /// </summary>
        public static async Task Until(Func<Task<bool>> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!await condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20))
                    throw new TimeoutException("Timed out waiting for " + what);
                await Task.Delay(50);
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            File.Delete(winApiLog);
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
