using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Braridex.IO.Helpers;
using RestSharp;
using PeterO.Cbor;

namespace Braridex.IO {
    /// <summary>
    /// Main Braridex controller class, used for initializing the framework.
    /// </summary>
    public sealed class BraridexIO : PropertyChanger {
        public delegate void SessionDelegate(Session session);

        public delegate void FrameInfoDelegate(FrameInfo info);

        public const string UserIdKey = "user_id";
        public const string UserNameKey = "user_name";
        public const string UserEmailKey = "user_email";
        public const string DeviceIdKey = "device_id";
        public const string DeviceNameKey = "device_name";

        private static readonly Uri API_URL = new Uri("https://api.braridex.example");

        /// <summary>
        /// Created lazily on first access to Instance.
        /// </summary>
        private static BraridexIO instance;
        private readonly string sdkVersion;

        // Initialized properties

        private Uri api = API_URL;
        /// <summary>
        /// Defaults to every available capability until the setter filters them.
        /// </summary>
        private string[] capabilities = Device.availableCapabilities;
        private readonly object currentSessionLock = new object();

        private Device device;
        private Session currentSession;
        private RestManager rest;

        private bool isStarted;

        // Auto-registration properties

        private string license;
        private bool registration = true;

        private BraridexIO() {
            var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>();
            // The executing assembly must carry AssemblyFileVersionAttribute, or this line throws.
            sdkVersion = version.Version;
            device = new Device(this);
        }

        /// <summary>
        /// Singleton instance of the Braridex controller
        /// </summary>
        public static BraridexIO Instance
        {
            get
            {
                if (instance == null)
                    instance = new BraridexIO();
                return instance;
            }
        }

        /// <summary>
        /// The currently active Braridex session. It will return null if no session is active. This property is read-only.
        /// </summary>
        public Session CurrentSession
        {
            get
            {
                lock (currentSessionLock)
                {
                    return currentSession;
                }
            }
            // Disposes the previous session before replacing it. Assigning the same instance
            // returns early, so it is not disposed.
            private set {
                lock (currentSessionLock) {
                    if (currentSession == value)
                        return;
                    ((IDisposable)currentSession)?.Dispose();
                    currentSession = value;
                    OnPropertyChanged(nameof(CurrentSession));
                }
            }
        }

        /// <summary>
        /// Specifies whether Braridex is started or not.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                return isStarted;
            }
            set
            {
                if (isStarted == value)
                    return;
                isStarted = value;
                OnPropertyChanged(nameof(IsStarted));
            }
        }

        /// <summary>
        /// Your Braridex license key. When this property is set before the framework is started, the device will be linked with the provided team.
        /// </summary>
        public string License
        {
            get
            {
                return license;
            }
            set
            {
                if (license == value)
                    return;
                // The equality check comes first, so reassigning the same license after start does
                // not throw.
                if (isStarted)
                    throw new InvalidOperationException("Cannot change license once Braridex is started");
                license = value;
                OnPropertyChanged(nameof(License));
            }
        }

        /// <summary>
        /// The target API. You only need this property if you're using a self-hosted API, otherwise the default API can be used. You must set this value before the framework is started.
        /// </summary>
        public Uri Api
        {
            get
            {
                return api;
            }
            set
            {
                // Unlike License, this throws after start even for an unchanged value.
                if (isStarted)
                    throw new InvalidOperationException("Cannot change API while Braridex is started");
                api = value;
                OnPropertyChanged(nameof(Api));
            }
        }

        /// <summary>
        /// Any additional custom device data you'd like the device to be tagged with.
        /// </summary>
        public IReadOnlyDictionary<string, object> CustomData {
            get => device.CustomData;
            set
            {
                device.CustomData = value;
                // Updates the device, which wakes its registration loop, and the active session if
                // there is one.
                currentSession?.UpdateCustomData(value);
            }
        }

        /// <summary>
        /// Sets the capabilities of the device. By default, all capabilities are enabled. By setting the capabilities
        /// without the 'remote' capability, you prevent an agent from sending access and remote control requests to the device.
        /// </summary>
        public string[] Capabilities
        {
            // While a session exists, the session's capabilities are reported instead of the
            // configured ones.
            get => currentSession?.Capabilities ?? capabilities;
            set
            {
                if (value == null)
                    throw new ArgumentNullException(
                        "Capabilities should be an array or collection. If you'd like to disable all capabilities use an empty array instead.");
                if (isStarted)
                    throw new InvalidOperationException("Cannot change capabilities while Braridex is started");
                // Keeps a capability only if it is an available name. For example, "laser" is
                // kept, and "pointer-x" and "remote" are dropped with a warning.
                capabilities = value.Where(capability => {
                    if (Device.availableCapabilities.Contains(capability))
                        return true;
                    Trace.WriteLine($"Warning: Capability '{capability}' not supported. Ignoring...");
                    return false;
                }).ToArray();
            }
        }

        /// <summary>
        /// Specifies whether you would like your device to be automatically registered on Braridex.io. The default value is true.
        /// </summary>
        public bool Registration
        {
            get
            {
                return registration;
            }
            set
            {
                // Setting the current value after start is allowed.
                if (value != registration && isStarted)
                    throw new InvalidOperationException(
                        "Cannot change auto-registration configuration once Braridex is started");
                registration = value;
            }
        }

        /// <summary>
        /// Unique ID for the device, which is auto-generated during the first ever registration. This property is internal to the framework.
        /// However, you can use it if you don't want to use auto-registration and need to be able to read the device ID during runtime.
        /// When resetting the device, this property will also be reset.
        /// </summary>
        public string DeviceId => device.DeviceId;

        /// <summary>
        /// Call this method to initialize and start the Braridex framework
        /// </summary>
        public async Task Start() {
            if (isStarted) return;
            if (license == null)
                throw new InvalidOperationException("Cannot start Braridex without setting a license");
            // rest must exist before device.Start, because registration requests go through
            // owner.Rest.
            rest = new RestManager(this);
            IsStarted = true;
            // Waits only for the first registration attempt, and returns whether it succeeded or
            // failed.
            if (Registration)
                await device.Start();
        }

        /// <summary>
        /// Call this method to stop the Braridex framework. It's useful for closing sessions and de-registering the device
        /// </summary>
        public async Task Stop() {
            if (!isStarted) return;
            // The session is ended before the device is deregistered.
            if (currentSession != null) await currentSession.End();
            if (Registration)
                await device.Stop();
            IsStarted = false;
        }

        /// <summary>
        /// Call this method to create a new session, if you are the support agent.
        /// </summary>
        /// <returns>The newly created session or null if session creation failed.</returns>
        public async Task<Session> CreateSession()
        {
            if (!isStarted)
                throw new InvalidOperationException("BraridexIO should be started in order to create a session");
            if (currentSession != null)
                throw new InvalidOperationException("Braridex session is already active");
            var session = Session.CreateNew(this);
            // Made current before Create so it is visible during creation. On failure, clearing it
            // disposes it.
            CurrentSession = session;
            if (!await session.Create(null))
            {
                CurrentSession = null;
                return null;
            }
            return session;
        }

        /// <summary>
        /// Call this method to fetch a specific session, if you are the support agent.
        /// </summary>
        /// <param name="idOrCode">Can be either the session ID or the session code</param>
        /// <returns>The session that was fetched or null if session was not found.</returns>
        public async Task<Session> GetSession(string idOrCode)
        {
            if (!isStarted)
                throw new InvalidOperationException("BraridexIO should be started in order to create a session");
            if (currentSession != null)
            {
                // A matching session is returned without refetching. Any other session is replaced
                // only if its state is not strictly between Idle and Ended, which relies on the
                // SessionState ordering.
                if (currentSession.IsIdOrCodeEqual(idOrCode))
                    return currentSession;
                if (currentSession.State > SessionState.Idle && currentSession.State < SessionState.Ended)
                    throw new InvalidOperationException("Already in session");
            }
            var session = Session.FromCodeOrId(idOrCode, this);
            CurrentSession = session;
            if (!await session.Fetch())
            {
                CurrentSession = null;
                return null;
            }
            return session;
        }

        internal Task OnDeviceNotification(Dictionary<string, object> data)
        {
            // Ignores notifications without a string "braridexio-code". Otherwise it fetches that
            // session, which throws if a different session is in progress.
            if (!data.TryGetValue("braridexio-code", out var value))
                return Task.CompletedTask;
            if (!(value is string maybeCode))
                return Task.CompletedTask;
            return GetSession(maybeCode);
        }

        internal void OnSessionEnded(Session session)
        {
            // Ignores sessions that are no longer current.
            if (session != currentSession)
                return;
            // Raised before clearing CurrentSession, because clearing it disposes the session.
            SessionEnded?.Invoke(session);
            CurrentSession = null;
        }

        internal void OnSessionAuthorizing(Session session)
        {
            // A subscriber replaces the default prompt, and must then call Activate or End itself.
            if (SessionAuthorizing != null)
            {
                SessionAuthorizing.Invoke(session);
                return;
            }
            // The prompt runs on a pool thread so the caller is not blocked while the user
            // decides.
            ThreadPool.QueueUserWorkItem(async s =>
            {
                if (MessageBox.Show("A support agent would like to use this app with you. Do you wish to allow this?", "Support Request", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    await ((Session)s).Activate();
                else
                    await ((Session)s).End();
            }, session);
        }

        internal void OnSessionRemoteControlRequested(Session session)
        {
            if (SessionRemoteControlRequested != null)
            {
                SessionRemoteControlRequested.Invoke(session);
                return;
            }
            // Same pattern as above: accept or reject based on the user's answer.
            ThreadPool.QueueUserWorkItem(async s =>
            {
                if (MessageBox.Show("A support agent would like to control your device remotely. Do you wish to allow this?", "Remote Control Request", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    await ((Session)s).AcceptRemoteControl();
                else
                    await ((Session)s).RejectRemoteControl();
            }, session);
        }

        internal void OnSessionUpdated(Session session)
        {
            SessionUpdated?.Invoke(session);
        }

        internal bool OnSessionControlsUpdated(FrameInfo info)
        {
            // Tells the caller whether any handler received the event; FrameLoop uses the result
            // to decide overlay activation.
            if (SessionControlsUpdated == null) return false;
            SessionControlsUpdated.Invoke(info);
            return true;
        }

        public event SessionDelegate SessionUpdated;

        public event SessionDelegate SessionAuthorizing;

        public event SessionDelegate SessionEnded;

        public event SessionDelegate SessionRemoteControlRequested;

        public event FrameInfoDelegate SessionControlsUpdated;

        internal Device Device => device;

        internal static void Dummy()
        {
        }

        internal RestManager Rest => rest;

        internal string SdkVersion => sdkVersion;
    }
}
