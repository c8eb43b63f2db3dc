using Braridex.IO.Helpers;
using Braridex.IO.Screenshare;
using PeterO.Cbor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Braridex.IO {
    internal sealed class Device : RestResource {
        private const string PROPERTY_NEXT_REGISTRATION = "next_registration";
        private const string PROPERTY_NOTIFICATION_WS_TOKEN = "notification_token";
        private const string PROPERTY_NOTIFICATION_WS_URL = "notification_url";
        private const string PROPERTY_DEVICE_INFO = "device";
        private const string PROPERTY_CUSTOM_DATA = "custom_data";
        private string deviceId;
        private IReadOnlyDictionary<string, object> customData;
        private bool isStarted;
        private CancellationTokenSource cts;
        private TaskCompletionSource<bool> stopTcs;
        /// <summary>
        /// BuildDeviceInfo always reports this full list, not the filtered Capabilities.
        /// </summary>
        public static string[] availableCapabilities = {"laser", "drawing", "pointer", "keypress"};
        private CborStream notificationSocket;

        internal Device(BraridexIO owner) : base(owner) {
            // Generated and saved only when loading returns null, so the id persists across runs.
            deviceId = SecureStorage.LoadDeviceId();
            if (deviceId == null) {
                Trace.WriteLine("Unable to load device ID. Generating new");
                deviceId = Guid.NewGuid().ToString();
                SecureStorage.SaveDeviceId(deviceId);
            }
        }

        protected override Uri Uri => new Uri($"/api/1/devices/{deviceId}", UriKind.Relative);

        internal async Task Start() {
            // Completion from the loop will not run the caller's continuation inline on the loop
            // thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            ThreadPool.QueueUserWorkItem(async _ => { await RegistrationLoop(tcs); });
            await tcs.Task;
        }

        public string DeviceId => deviceId;

        private string NotificationToken => Get<string>(PROPERTY_NOTIFICATION_WS_TOKEN);

        private string NotificationUrl => Get<string>(PROPERTY_NOTIFICATION_WS_URL);

        public IReadOnlyDictionary<string, object> CustomData {
            get => customData;
            set {
                customData = value;
                AwakeRegistrationLoop();
            }
        }

        private async Task UpdateNotificationSocket() {
            var token = NotificationToken;
            var url = NotificationUrl;
            if (token == null || url == null)
                return;
            // Once a socket exists, later registrations only refresh its token.
            if (notificationSocket != null) {
                notificationSocket.Token = token;
                return;
            }

            notificationSocket = new CborStream(url.ResolveSocketUri(BraridexIO.Instance.Api)) {Token = token};
            notificationSocket.MessageReceived += NotificationSocket_Message;
            notificationSocket.Name = "Device";
            await notificationSocket.ConnectAsync();
        }

        private Task NotificationSocket_Message(CborStream socket, CBORObject root) {
            var data = CborHelper.ParseMessage(root, out var msgType);
            switch (msgType) {
                case "probe":
                    return socket.Send(CborHelper.CreateMessage("alive", data));
                case "alive":
                    break;
                case "notification":
                    return owner.OnDeviceNotification(data);
                case PROPERTY_DEVICE_INFO:
                    break;
                default:
                    Trace.WriteLine($"Invalid device notification type: {msgType}");
                    break;
            }

            return Task.CompletedTask;
        }

        private void AwakeRegistrationLoop() {
            // Cancelling the delay makes the loop register again immediately.
            cts?.Cancel();
        }

        private async Task RegistrationLoop(TaskCompletionSource<bool> tcs) {
            cts = new CancellationTokenSource();
            isStarted = true;
            while (isStarted) {
                var data = new Dictionary<string, object> {
                    {PROPERTY_DEVICE_INFO, BuildDeviceInfo()}
                };
                if (customData != null) data.Add(PROPERTY_CUSTOM_DATA, customData);
                long registrationDelay;
                // The first result completes tcs and then tcs is dropped, so Start completes only
                // once. A failure retries after 60 seconds.
                if (!await Update(data)) {
                    tcs?.SetResult(false);
                    tcs = null;
                    registrationDelay = 60;
                } else {
                    tcs?.SetResult(true);
                    tcs = null;

                    // The server-provided delay is in seconds, for example 300 becomes 300000 ms.
                    // If it is missing or not a long, 0 gives an immediate re-registration.
                    registrationDelay = Get(PROPERTY_NEXT_REGISTRATION, 0L);
                    // Stop may have come while the update was awaited; no socket is opened after
                    // it.
                    if (isStarted) await UpdateNotificationSocket();
                }

                try {
                    await Task.Delay((int) (registrationDelay * 1000), cts.Token);
                } catch (OperationCanceledException) {
                    // A fresh token is needed only if still started; after Stop, the loop exits.
                    if (isStarted) cts = new CancellationTokenSource();
                }
            }

            // The device is deleted only after the loop ends, then Stop is released.
            await Delete();
            stopTcs?.SetResult(true);
        }

        public Dictionary<string, object> BuildDeviceInfo() {
            var info = new Dictionary<string, object> {
                {"platform", "windows"},
                {"device_locale", CultureInfo.CurrentUICulture.Name},
                {"os_version", Environment.OSVersion.VersionString},
                {"sdk_version", owner.SdkVersion},
                {"app_build_configuration", "release"},
                {"capabilities", availableCapabilities}
            };
            var assembly = Assembly.GetEntryAssembly();
            var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
            if (title != null) {
                info.Add("app_name", title.Title);
                info.Add("app_id", title.Title);
            }

            var version = assembly.GetName().Version;
            if (version != null) {
                info.Add("app_version", version.ToString());
            } else {
                var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                if (fileVersion != null)
                    info.Add("app_version", fileVersion.Version);
            }

            info.Add("video_codecs", CodecProbe.GetSupportedCodecs());
            return info;
        }

        public async Task Stop()
        {
            notificationSocket?.Dispose();
            notificationSocket = null;
            isStarted = false;
            // Created before waking the loop so the loop finds it when it exits.
            stopTcs = new TaskCompletionSource<bool>();
            AwakeRegistrationLoop();
            await stopTcs.Task;
            stopTcs = null;
        }
    }
}
