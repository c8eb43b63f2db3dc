using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Braridex.IO.Tests
{
    public class BraridexIOTests : StandInTest
    {
        public BraridexIOTests(StandIn server) : base(server)
        {
        }

        /// <summary>
        /// Start throws while no license is set, and the settings become fixed once it has started.
        /// </summary>
        [Fact]
        public async Task StartGuardsItsSettings()
        {
            braridex.Api = server.Api;
            braridex.Registration = false;
            braridex.License = null;
            await Assert.ThrowsAsync<InvalidOperationException>(() => braridex.Start());

            // Names outside the known capabilities are dropped, so of these three only "laser" is
            // kept.
            braridex.Capabilities = new[] { "laser", "pointer-x", "remote" };
            Assert.Equal(new[] { "laser" }, braridex.Capabilities);

            braridex.License = "test-licence";
            await braridex.Start();
            Assert.True(braridex.IsStarted);
            // Setting the same license again after start is allowed; only a different value
            // throws.
            braridex.License = "test-licence";
            Assert.Throws<InvalidOperationException>(() => braridex.License = "other-licence");
            Assert.Throws<InvalidOperationException>(() => braridex.Api = server.Api);
            Assert.Throws<InvalidOperationException>(() => braridex.Capabilities = new[] { "laser" });
            Assert.Throws<InvalidOperationException>(() => braridex.Registration = true);
        }

        [Fact]
        public async Task StartRegistersTheDeviceUnderAKeptId()
        {
            braridex.CustomData = new Dictionary<string, object> { ["plan"] = "gold" };
            await StartAsync();

            var device = await server.Device(braridex.DeviceId);
            // The registration carries the capabilities, the codecs the device can send and the
            // custom data.
            Assert.Equal(AllCapabilities, device["device"]["capabilities"].ToObject<string[]>());
            Assert.Equal(new[] { "jpeg", "png" }, device["device"]["video_codecs"].ToObject<string[]>());
            Assert.Equal("gold", (string)device["custom_data"]["plan"]);
            Assert.Equal("test-licence", (string)device["license"]);
            await NotificationSocketConnected();

            // The next start, in this process or the next, registers the same id.
            Assert.Equal(braridex.DeviceId, SecureStorage.LoadDeviceId());
            var id = braridex.DeviceId;
            await braridex.Stop();
            await StartAsync();
            Assert.Equal(id, braridex.DeviceId);
            Assert.NotNull(await server.Device(id));
        }

        [Fact]
        public async Task CustomDataReregistersAndReachesTheActiveSession()
        {
            var session = await ActiveSession();

            // Changing custom data while started registers the device again and updates the
            // current session.
            braridex.CustomData = new Dictionary<string, object> { ["ticket"] = "T-1" };

            await StandIn.Until(async () => (string)(await server.Device(braridex.DeviceId)).SelectToken("custom_data.ticket") == "T-1",
                "the device to register again");
            await StandIn.Until(async () => (string)(await server.Session(session)).SelectToken("custom_data.ticket") == "T-1",
                "the session's custom data");
        }

        [Fact]
        public async Task EndClearsTheSessionAndStopDeregisters()
        {
            var session = await ActiveSession();

            // Ending raises SessionEnded and clears CurrentSession before the call returns.
            Assert.True(await session.End());
            Assert.Contains(session, ended);
            Assert.Null(braridex.CurrentSession);
            Assert.Equal("ended", (string)(await server.Session(session))["state"]);

            var next = await CreateSession();
            var id = braridex.DeviceId;
            // Stop ends the pending session as well as removing the device, so the server no
            // longer lists it.
            await braridex.Stop();
            Assert.Contains(next, ended);
            Assert.Equal("ended", (string)(await server.Session(next))["state"]);
            Assert.Null(await server.Device(id));
        }
    }
}
