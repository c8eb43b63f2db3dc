/*
 * Treats a cobrowsing session as a REST resource whose latest snapshot dictionary drives
 * everything else. Each snapshot passes through UpdateResource, which replaces the resource. It
 * then opens, retargets or drops the control and stream sockets, and raises owner events for a new
 * agent, a remote-control request and some state changes. Messages on the control socket are
 * parsed and fed back into UpdateResource. Once the stream socket connects, it builds the
 * screen-sharing pipeline and routes agent events to the overlay and input injector, filtered by
 * capabilities and remote control state. Public methods change the session only by sending partial
 * payloads through Update, which adds the enabled capability list to each one.
 */
using Braridex.IO.Helpers;
using Braridex.IO.Screenshare;
using PeterO.Cbor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braridex.IO
{
    /// <summary>
    /// Cobrowsing session
    /// </summary>
    public sealed class Session : RestResource, IDisposable
    {
        /// <summary>
        /// Keys used both to read the snapshot and to build outgoing payloads.
        /// PROPERTY_DEVICE_AUTH_TOKEN is used only as a request header name. PROPERTY_CAPABILITIES
        /// is read from the snapshot and also written by the Update override.
        /// </summary>
        private const string PROPERTY_AGENT = "agent";
        private const string PROPERTY_REQUIRE_CONSENT = "require_consent";
        private const string PROPERTY_REMOTE_CONTROL = "remote_control";
        private const string PROPERTY_STATE = "state";
        private const string PROPERTY_DEVICE_INFO = "device";
        private const string PROPERTY_CUSTOM_DATA = "custom_data";
        private const string PROPERTY_CONTROL_WS_URL = "control_url";
        private const string PROPERTY_CONTROL_WS_TOKEN = "control_token";
        private const string PROPERTY_STREAM_WS_URL = "stream_url";
        private const string PROPERTY_STREAM_WS_TOKEN = "stream_token";
        private const string PROPERTY_SCALE = "scale";
        private const string PROPERTY_CODECS = "video_codecs";
        private const string PROPERTY_SESSION_ID = "id";
        private const string PROPERTY_SESSION_CODE = "code";
        private const string PROPERTY_DEVICE_AUTH_TOKEN = "X-BraridexDeviceToken";
        private const string PROPERTY_CAPABILITIES = "capabilities"; //Session result property

        /// <summary>
        /// Agent entry of the latest snapshot, or null when it has none. UpdateResource checks it
        /// for null before overwriting it, to detect the first arrival of an agent. Activate also
        /// requires it when no consent is needed.
        /// </summary>
        private Dictionary<string, object> agent;
        /// <summary>
        /// Each socket is created lazily once a snapshot carries both its URL and its token. It is
        /// kept across later snapshots, with only its token refreshed, and disposed when the
        /// session ends or is disposed.
        /// </summary>
        private CborStream controlSocket;
        private CborStream streamSocket;
        /// <summary>
        /// Screen-sharing pipeline, built as a group by StreamSocket_Connected. DisposeScreenshare
        /// disposes and nulls frameLoop, mouseLoop and overlayManager, and nulls codecProbe.
        /// controlInjector is only replaced on the next stream connect.
        /// </summary>
        private FrameLoop frameLoop;
        private MouseLoop mouseLoop;
        private OverlayManager overlayManager;
        private ControlInjector controlInjector;
        private CodecProbe codecProbe;
        /// <summary>
        /// Client-side capability set. It starts from the owner's capabilities and is replaced as a
        /// whole by SetCapabilitiesAsync. Its enabled names are attached to every Update and then
        /// filtered against the server's list in Capabilities.
        /// </summary>
        private SessionCapabilities capabilities;

        /// <summary>
        /// File scope creator for session: used as a part of a public API
        /// </summary>
        internal static Session CreateNew(BraridexIO owner)
        {
            // With no id or code in the resource, Uri resolves to the collection path
            // /api/1/sessions.
            return new Session(owner);
        }

        /// <summary>
        /// File scope creator for session: used as a part of a public API
        /// </summary>
        internal static Session FromCodeOrId(string codeOrId, BraridexIO owner)
        {
            // The value is stored under the id key even when it is a human code. Id returns it,
            // and Uri targets /api/1/sessions/{value}, until UpdateResource replaces the whole
            // resource.
            return new Session(owner) {
                resource = { [PROPERTY_SESSION_ID] = codeOrId }
            };
        }

        /// <summary>
        /// Each instance sends a newly generated GUID in its device token header. Base code has no
        /// say in this value.
        /// </summary>
        private Session(BraridexIO owner) : base(owner)
        {
            // Session id will be defined in the result of session creation
            SetHeader(PROPERTY_DEVICE_AUTH_TOKEN, Guid.NewGuid().ToString());
            //By default session is capable to do everything
            capabilities = new SessionCapabilities(owner.Capabilities);
        }

        /// <summary>
        /// Unique identifier returned by server api during session creation.
        /// </summary>
        internal string Id => Get(PROPERTY_SESSION_ID, null as string);

        /// <summary>
        /// Human friendly code that can be entered by agent to join the session.
        /// </summary>
        public string Code => Get(PROPERTY_SESSION_CODE, null as string);

        /// <summary>
        /// Minimum time between screen updates. By default 100. Can be set during inactive state. Any attempts to set value during active session will throw <see cref="InvalidOperationException"/>.
        /// </summary>
        internal int FrameDelayMs { get => frameDelayMs; set {
            // frameLoop is non-null from the first stream connect until DisposeScreenshare.
            // FrameLoop and MouseLoop take the delay only at construction, so a later change could
            // not reach loops that are already running.
            if (frameLoop != null) throw new InvalidOperationException("Unable to set frame delay while session is active");
            frameDelayMs = value;
        } }

        private int frameDelayMs = 100;

        /// <summary>
        /// Check wether agent must approve the session before it's fully active.
        /// </summary>
        private bool RequireConsent => Get(PROPERTY_REQUIRE_CONSENT, false);

        /// <summary>
        /// Current state of the session
        /// </summary>
        public SessionState State => GetEnum(PROPERTY_STATE, SessionState.Pending);

        /// <summary>
        /// State of the remote control
        /// </summary>
        public RemoteControlState RemoteControlState => GetEnum(PROPERTY_REMOTE_CONTROL, RemoteControlState.On);

        /// <summary>
        /// Capabilities allowed by the client that are also reported by the server (all client capabilities if the server reports none).
        /// </summary>
        internal string[] Capabilities
        {
            // Matching is by substring: a client capability is kept when it contains any server
            // entry. Example: client ["laser","drawing","keypress"] and server ["laser","draw"].
            // "laser" matches "laser" and "drawing" contains "draw", while "keypress" matches
            // nothing, so the result is ["laser","drawing"]. An empty server array yields no
            // capabilities.
            get
            {
                //Array that is forced by client app
                var clientCapabilities = capabilities.ToArray();
                //Array that is reported by resource
                var resourceCapabilities = GetStringArray(PROPERTY_CAPABILITIES, null)?.ToArray();

                // A snapshot without a capabilities key means the server imposes no filter.
                if (resourceCapabilities == null)
                    return clientCapabilities;
                return clientCapabilities.Where(capability => resourceCapabilities.Any(capability.Contains)).ToArray();
            }
        }

        private string ControlUrl => Get(PROPERTY_CONTROL_WS_URL, null as string);
        private string ControlToken => Get(PROPERTY_CONTROL_WS_TOKEN, null as string);

        private string StreamUrl => Get(PROPERTY_STREAM_WS_URL, null as string);
        private string StreamToken => Get(PROPERTY_STREAM_WS_TOKEN, null as string);

        /// <summary>
        /// The stored value is cast to float. When the key is missing, the default is 0.6. This
        /// value goes to CodecProbe.Probe.
        /// </summary>
        private float Scale => (float)Get(PROPERTY_SCALE, 0.6);
        private IEnumerable<string> CodecsToUse => GetStringArray(PROPERTY_CODECS, null);

        /// <summary>
        /// Prefers Id, then Code, then the collection. Example: Id null and Code "ABC" gives
        /// /api/1/sessions/ABC.
        /// </summary>
        protected override Uri Uri => new Uri(Id != null ? $"/api/1/sessions/{Id}" : Code != null ? $"/api/1/sessions/{Code}" : "/api/1/sessions", UriKind.Relative);

        #region Socket Methods
        /// <summary>
        /// Runs on every snapshot. A missing URL or token leaves any existing socket alone. For an
        /// existing socket only the token is updated. CborStream reads the token only when it
        /// builds a new ClientWebSocket on connect or reconnect, so an open connection keeps its
        /// old header.
        /// </summary>
        private void UpdateControlSocket()
        {
            // An ended session keeps no socket, even when its snapshot still names one.
            if (State == SessionState.Ended)
            {
                // An ended session keeps no control socket, even if the snapshot still carries a
                // URL and token.
                controlSocket?.Dispose();
                controlSocket = null;
                return;
            }

            var token = ControlToken;
            var url = ControlUrl;

            if (url == null || token == null) return;

            if (controlSocket != null)
            {
                controlSocket.Token = token;
            }
            else
            {
                controlSocket = new CborStream(url.ResolveSocketUri(BraridexIO.Instance.Api));
                controlSocket.MessageReceived += ControlSocket_Message;
                // CborStream raises Connected only from ConnectAsync, whether the first attempt
                // succeeds or its retry loop does. So Fetch runs once per socket instance, not
                // after later reconnects triggered from the receive loop.
                controlSocket.Connected += async _ => await Fetch();
                controlSocket.Token = token;
                controlSocket.Name = "Session Control";
                // Handlers are attached before Connect, which only queues ConnectAsync on the
                // thread pool, so a fast connect cannot be missed.
                controlSocket.Connect();
            }
        }

        /// <summary>
        /// Each parsed control message goes through UpdateResource. Because that replaces the
        /// resource wholesale, any key absent from the message reads as its default afterwards.
        /// </summary>
        private Task ControlSocket_Message(CborStream socket, CBORObject root)
        {
            var data = root.ParseMessage(out _);

            UpdateResource(data);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Follows the same rules as UpdateControlSocket: Ended disposes, a missing URL or token is
        /// ignored, and an existing socket only gets the new token.
        /// </summary>
        private void UpdateStreamSocket()
        {
            if (State == SessionState.Ended)
            {
                streamSocket?.Dispose();
                streamSocket = null;
                return;
            }

            var token = StreamToken;
            var url = StreamUrl;

            if (token == null || url == null) return;

            if (streamSocket != null)
            {
                streamSocket.Token = token;
            }
            else
            {
                streamSocket = new CborStream(url.ResolveSocketUri(BraridexIO.Instance.Api));
                streamSocket.MessageReceived += StreamSocket_Message;
                streamSocket.Connected += StreamSocket_Connected;
                streamSocket.Token = token;
                streamSocket.Name = "Session Stream";
                streamSocket.Connect();
            }
        }

        /// <summary>
        /// Any previous pipeline is torn down first. The codec probe then uses the snapshot's scale
        /// and codec list. Both loops and the injector share the probe's active-monitor detector,
        /// so coordinates map to the same screen. The overlay is attached to the frame loop only
        /// after both have started.
        /// </summary>
        private void StreamSocket_Connected(CborStream stream)
        {
            DisposeScreenshare();

            var probe = new CodecProbe();

            probe.Probe(Scale, CodecsToUse);

            frameLoop = new FrameLoop(this, stream, frameDelayMs, probe);
            overlayManager = new OverlayManager();
            overlayManager.Start();
            frameLoop.Start();
            mouseLoop = new MouseLoop(stream, frameDelayMs, probe.ActiveMonitorDetector, 2);
            mouseLoop.Start();
            controlInjector = new ControlInjector(probe.ActiveMonitorDetector);
            codecProbe = probe;
            frameLoop.OverlayManager = overlayManager;
        }

        /// <summary>
        /// Dispatches on the message's param name. Only probe and sync return real work: the reply
        /// send, or the frame loop's sync. Every other branch completes at once. Handler failures
        /// come back as a field name and are only traced.
        /// </summary>
        private Task StreamSocket_Message(CborStream socket, CBORObject root)
        {
            var data = root.ParseMessage(out string param);

            // Replies with an "alive" message carrying back the same data, through the same
            // stream's Send, which stamps its own id.
            if (param == "probe")
                return socket.Send(CborHelper.CreateMessage("alive", data));

            // A sync that arrives before the pipeline exists falls through to the "Unhandled agent
            // event" trace.
            if (param == "sync" && frameLoop != null)
                return frameLoop.DoSync();

            if (param == "laser")
            {
                var error = HandleLaserEvent(data);
                if (error != null)
                    Trace.WriteLine("Laser event ignored: param is missing or has invalid type: " + error);
                return Task.CompletedTask;
            }

            if (param == "drawing")
            {
                var error = HandleDrawingEvent(data);
                if (error != null)
                    Trace.WriteLine("Drawing event ignored: param is missing or has invalid type: " + error);
                return Task.CompletedTask;
            }

            // Mouse and keypress events also need remote control to be On. When the snapshot has
            // no remote_control key, it reads as On. Laser and drawing skip this check.
            if (param == "mouse")
            {
                if (RemoteControlState != RemoteControlState.On)
                    return Task.CompletedTask;

                var error = HandleMouseEvent(data);
                if (error != null)
                    Trace.WriteLine("Touch event ignored: param is missing or has invalid type: " + error);
                return Task.CompletedTask;
            }

            if (param == "keypress")
            {
                if (RemoteControlState != RemoteControlState.On)
                    return Task.CompletedTask;

                var error = HandleKeyPressEvent(data);
                if (error != null)
                    Trace.WriteLine("Keypress event ignored: param is missing or has invalid type: " + error);
                return Task.CompletedTask;
            }

            if (param != null)
                Trace.WriteLine("Unhandled agent event received: " + param);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Each handler returns null when the event was applied or skipped because its capability
        /// is not allowed. Otherwise it returns the name of the first field it could not read.
        /// </summary>
        private string HandleLaserEvent(Dictionary<string, object> data)
        {
            // The check passes when some allowed capability is a substring of "laser", for example
            // "laser" itself.
            if (!Capabilities.Any("laser".Contains))
            {
                Trace.WriteLine("Capability 'laser' not allowed.");
                return null;
            }

            if (!data.TryGetValue(PROPERTY_STATE, out string state))
                return PROPERTY_STATE;

            // Any state other than touchend, including unknown ones, counts as a position update
            // and needs x and y.
            if (state == "touchend")
            {
                overlayManager.StopLaserPointer();
            }
            else
            {
                if (!data.TryGetValue("x", out double x)) return "x";
                if (!data.TryGetValue("y", out double y)) return "y";

                overlayManager.MoveLaserPointer(x, y);
            }

            return null;
        }

        private string HandleDrawingEvent(Dictionary<string, object> data)
        {
            if (!Capabilities.Any("drawing".Contains))
            {
                Trace.WriteLine("Capability 'drawing' not allowed.");
                return null;
            }

            // A message with no image clears the current drawing. This is treated as a valid
            // event, not an error.
            if (!data.TryGetValue("image", out byte[] image))
            {
                overlayManager.ClearDrawing();
                return null;
            }

            // The four placement fields are read only when an image is present. The first missing
            // one is reported.
            if (!data.TryGetValue("x", out double x)) return "x";
            if (!data.TryGetValue("y", out double y)) return "y";
            if (!data.TryGetValue("width", out double width)) return "width";
            if (!data.TryGetValue("height", out double height)) return "height";

            System.Drawing.Bitmap annotationImage;

            // A decoded image needs its stream for its whole life, so the overlay gets a copy.
            using (var imageStream = new System.IO.MemoryStream(image))
            using (var decoded = System.Drawing.Image.FromStream(imageStream))
            {
                annotationImage = new System.Drawing.Bitmap(decoded);
            }

            overlayManager.SetDrawing(annotationImage, x, y, width, height);

            return null;
        }

        private string HandleMouseEvent(Dictionary<string, object> data)
        {
            if (!Capabilities.Any("pointer".Contains))
            {
                Trace.WriteLine("Capability 'pointer' not allowed.");
                return null;
            }

            if (!data.TryGetValue(PROPERTY_STATE, out string state))
                return PROPERTY_STATE;

            // A release needs only the button and no coordinates.
            if (state == "mouseup")
            {
                if (!data.TryGetValue("button", out int button)) return "button";
                controlInjector.MouseRelease((MouseButton)button);
                return null;
            }

            // x and y are read before the state is checked. So an unknown state that also lacks x
            // reports "x", not the state.
            if (!data.TryGetValue("x", out double x)) return "x";
            if (!data.TryGetValue("y", out double y)) return "y";

            switch (state)
            {
                case "mousedown":
                    if (!data.TryGetValue("button", out int button)) return "button";
                    controlInjector.MousePress(x, y, (MouseButton)button);
                    break;
                case "mousemove":
                    controlInjector.MouseMove(x, y);
                    break;
                default:
                    // With data {state:"click", x:1, y:2}, this returns "state: click".
                    return "state: " + state;
            }

            return null;
        }

        private string HandleKeyPressEvent(Dictionary<string, object> data)
        {
            if (!Capabilities.Any("keypress".Contains))
            {
                Trace.WriteLine("Capability 'keypress' not allowed.");
                return null;
            }

            if (!data.TryGetValue(PROPERTY_STATE, out string state))
                return PROPERTY_STATE;

            // Both keyCode and key are required before the state is checked. An unknown state
            // reports "state", the same as a missing one.
            if (!data.TryGetValue("keyCode", out int keyCode)) return "keyCode";
            if (!data.TryGetValue("key", out string key)) return "key";

            bool isKeyUp;

            switch (state)
            {
                case "keydown":
                    isKeyUp = false;
                    break;
                case "keyup":
                    isKeyUp = true;
                    break;
                default:
                    return PROPERTY_STATE;
            }

            controlInjector.KeyEvent(keyCode, key, isKeyUp);

            return null;
        }
        #endregion Socket Methods

        #region Method Overrides
        protected override void UpdateResource(Dictionary<string, object> data)
        {
            // Old state and remote control state are captured before the resource is replaced, so
            // transitions can be detected afterwards. agentIsNew ends up true only when there was
            // no agent before and the new snapshot has one.
            var originalState = State;
            var originalRemoteControlState = RemoteControlState;
            var agentIsNew = this.agent == null;

            resource = data;
            var hasAgent = resource.TryGetValue(PROPERTY_AGENT, out agent);
            if (!hasAgent)
            {
                agent = null;
                agentIsNew = false;
            }

            // Sockets and the codec list follow the new snapshot before the owner is told about
            // it.
            UpdateControlSocket();
            UpdateStreamSocket();
            codecProbe?.SetCodecsToUse(CodecsToUse);

            owner.OnSessionUpdated(this);
            var currentState = State;

            // The consent step or the activation is queued rather than awaited, because this
            // method is synchronous. The resulting state change comes back later through another
            // UpdateResource.
            if (agentIsNew && currentState == SessionState.Pending)
            {
                if (RequireConsent)
                {
                    ThreadPool.QueueUserWorkItem(async _ => await SetState(SessionState.Authorizing));
                }
                else
                {
                    Trace.WriteLine("No user consent required, so activating immediately");
                    ThreadPool.QueueUserWorkItem(async _ => await Activate());
                }
            }

            var newRemoteControlState = RemoteControlState;
            // The owner hears only of a transition into Requested, not of repeated snapshots that
            // stay Requested.
            if (originalRemoteControlState != newRemoteControlState && newRemoteControlState == RemoteControlState.Requested)
                owner.OnSessionRemoteControlRequested(this);

            // Only Authorizing and Ended raise their own events. Example: Pending to Authorizing
            // fires OnSessionAuthorizing, while Pending to Active fires only the OnSessionUpdated
            // call above.
            if (currentState != originalState)
            {
                switch (currentState)
                {
                    case SessionState.Authorizing:
                        owner.OnSessionAuthorizing(this);
                        break;
                    case SessionState.Ended:
                        owner.OnSessionEnded(this);
                        break;
                }
            }
        }
        #endregion Method Overrides

        #region File Scope Methods
        /// <summary>
        /// File scope util to determine which session should handle received signal (a part of Restfull framework)
        /// </summary>
        internal bool IsIdOrCodeEqual(string idOrCode)
        {
            // Because string equality is used, a null argument matches while Id or Code is still
            // null.
            if (Id == idOrCode) return true;
            if (Code == idOrCode) return true;
            return false;
        }

        /// <summary>
        /// File scope helper to determine if owner should fire OnControlsUpdated event
        /// </summary>
        /// <param name="info">Information about the frame returned by frameLoop.</param>
        /// <returns>Value returned by OnControlsUpdated handler.</returns>
        internal bool OnControlsUpdated(FrameInfo info)
        {
            return owner.OnSessionControlsUpdated(info);
        }

        /// <summary>
        /// Extending Update method to inject Agent capabilities if we have them
        /// </summary>
        internal override Task<bool> Update(Dictionary<string, object> data)
        {
            // Every payload carries the enabled client capabilities. Dictionary.Add throws
            // ArgumentException if the caller already put a capabilities key in data.
            data.Add(PROPERTY_CAPABILITIES, capabilities.ToArray());
            return base.Update(data);
        }

        /// <summary>
        /// Update custom data after session has been initilized
        /// </summary>
        /// <param name="data"></param>
        internal void UpdateCustomData(IReadOnlyDictionary<string, object> data)
        {
            // Custom data given while the session is not Active is dropped, not queued. The update
            // result is discarded.
            if (State != SessionState.Active)
                return;

            ThreadPool.QueueUserWorkItem(async _ =>
                await Update(new Dictionary<string, object> {
                    [PROPERTY_CUSTOM_DATA] = data
                })
            );
        }
        #endregion File Scope Methods

        #region Public Methods
        /// <summary>
        /// Activates a pending session. The session will become active.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown when session can't be activated in its current state.</exception>
        public Task<bool> Activate()
        {
            var requireConsent = RequireConsent;
            var state = State;

            // Without consent, activation needs a Pending session with an agent. With consent, it
            // needs Authorizing, whether set by UpdateResource's automatic step or by the server.
            // An agent is not checked in that case.
            if (!requireConsent && (state != SessionState.Pending || this.agent == null))
                throw new InvalidOperationException("Unable to activate session");
            if (requireConsent && state != SessionState.Authorizing)
                throw new InvalidOperationException($"Only session in {SessionState.Authorizing} can be activated. Current state: {state}");

            var data = new Dictionary<string, object> {
                [PROPERTY_STATE] = SessionState.Active.ToString().ToLower(),
                [PROPERTY_DEVICE_INFO] = owner.Device.BuildDeviceInfo()
            };

            //If CustomData exists in braridex instance then deliver it with session information
            if (owner.CustomData != null)
                data.Add(PROPERTY_CUSTOM_DATA, owner.CustomData);

            return Update(data);
        }

        /// <summary>
        /// End the session. The session will end.
        /// </summary>
        public Task<bool> End()
        {
            // Ending an already ended session sends no request and reports success.
            if (State == SessionState.Ended) return Task.FromResult(true);
            return SetState(SessionState.Ended);
        }

        /// <summary>
        /// Accept the remote control request. Agent will able to use control capabilities.
        /// </summary>
        /// <returns></returns>
        public Task<bool> AcceptRemoteControl()
        {
            // Accept and Reject are valid only while a request is pending. Any other state throws
            // synchronously instead of returning a faulted task.
            if (RemoteControlState != RemoteControlState.Requested)
                throw new InvalidOperationException("Unable to accept the remote control since it was not requested");
            return UpdateRemoteControlState(RemoteControlState.On);
        }

        /// <summary>
        /// Reject the remote control request. Agent will not able to use any control capabilities during the session.
        /// </summary>
        /// <returns></returns>
        public Task<bool> RejectRemoteControl()
        {
            if (RemoteControlState != RemoteControlState.Requested)
                throw new InvalidOperationException("Unable to reject the remote control since it was not requested");
            return UpdateRemoteControlState(RemoteControlState.Rejected);
        }

        public Task<bool> SetCapabilitiesAsync(string[] capabilities)
        {
            // Errors are returned as faulted tasks, not thrown, so callers see them on await.
            if (capabilities == null)
                return Task.FromException<bool>(new ArgumentNullException("Capabilities should be an array or collection. If you'd like to disable all capabilities use an empty array instead."));

            try
            {
                // Replaces the whole set, then sends an empty payload so that Update attaches only
                // the new list. A duplicate name makes ToDictionary throw ArgumentException, which
                // comes back as a faulted task.
                this.capabilities = new SessionCapabilities(capabilities);
                return Update(new Dictionary<string, object>());

            } catch (Exception e) {
                return Task.FromException<bool>(e);
            }
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Enum names are sent in lower case. Example: RemoteControlState.Rejected becomes
        /// "rejected".
        /// </summary>
        private Task<bool> UpdateRemoteControlState(RemoteControlState state)
        {
            var data = new Dictionary<string, object> {
                [PROPERTY_REMOTE_CONTROL] = state.ToString().ToLower()
            };
            return Update(data);
        }

        /// <summary>
        /// SessionState.Ended becomes "ended". The local state changes only when a snapshot
        /// reflecting it reaches UpdateResource.
        /// </summary>
        private Task<bool> SetState(SessionState newState)
        {
            return Update(new Dictionary<string, object> {
                [PROPERTY_STATE] = newState.ToString().ToLower()
            });
        }

        /// <summary>
        /// Also called before a new pipeline is built on stream connect, so two frame loops never
        /// share a stream.
        /// </summary>
        private void DisposeScreenshare()
        {
            frameLoop?.Dispose();
            frameLoop = null;
            mouseLoop?.Dispose();
            mouseLoop = null;
            overlayManager?.Dispose();
            overlayManager = null;
            codecProbe = null;
        }

        /// <summary>
        /// Reachable only through an IDisposable reference. It closes both sockets and the pipeline
        /// locally but sends no end request, so the server-side session state is left as it is.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlSocket?.Dispose();
            controlSocket = null;
            streamSocket?.Dispose();
            streamSocket = null;
            DisposeScreenshare();
        }
        #endregion Private Methods
    }

    /// <summary>
    /// Capability names, each flagged enabled. Fill enables all given names. Toggle changes only
    /// names already present and ignores unknown ones. Example:
    /// Fill(["laser","drawing"]).Toggle("drawing", false).ToArray() gives ["laser"].
    /// </summary>
    internal class SessionCapabilities
    {
        private IDictionary<string, bool> capabilities = new Dictionary<string, bool>();
        public SessionCapabilities(string[] capabilities)
        {
            Fill(capabilities);
        }

        /// <summary>
        /// Returns the live dictionary, so a caller's changes affect ToArray and later Updates.
        /// </summary>
        public IDictionary<string, bool> All()
        {
            return capabilities;
        }

        public SessionCapabilities Fill(string[] capabilities)
        {
            // Replaces rather than merges. Duplicate names throw ArgumentException and a null
            // array throws ArgumentNullException, both from ToDictionary.
            this.capabilities = capabilities.ToDictionary(item => item, item => true);
            return this;
        }

        public SessionCapabilities Toggle(string capability, bool state)
        {
            if (capabilities.ContainsKey(capability))
                capabilities[capability] = state;
            return this;
        }

        public SessionCapabilities Toggle(string[] capabilities, bool state)
        {
            foreach(var c in capabilities)
                Toggle(c, state);
            return this;
        }

        public string[] ToArray()
        {
            return
                capabilities
                .Where(item => item.Value)
                .Select(item => item.Key)
                .ToArray();
        }
    }
}
