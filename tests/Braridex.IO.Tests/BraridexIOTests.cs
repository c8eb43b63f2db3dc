using System;
using System.Threading.Tasks;
using Xunit;

namespace Braridex.IO.Tests
{
    [Collection("stand-in")]
    public class BraridexIOTests : IAsyncLifetime
    {
        private readonly StandIn server;
        private readonly BraridexIO braridex = BraridexIO.Instance;

        public BraridexIOTests(StandIn server)
        {
            this.server = server;
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public Task DisposeAsync() => braridex.Stop();

        [Fact]
        public async Task StartGuardsItsSettings()
        {
            braridex.Api = server.Api;
            braridex.Registration = false;
            braridex.License = null;
            await Assert.ThrowsAsync<InvalidOperationException>(() => braridex.Start());

            braridex.Capabilities = new[] { "laser", "pointer-x", "remote" };
            Assert.Equal(new[] { "laser", "pointer-x" }, braridex.Capabilities);

            braridex.License = "test-licence";
            await braridex.Start();
            Assert.True(braridex.IsStarted);
            braridex.License = "test-licence";
            Assert.Throws<InvalidOperationException>(() => braridex.License = "other-licence");
            Assert.Throws<InvalidOperationException>(() => braridex.Api = server.Api);
            Assert.Throws<InvalidOperationException>(() => braridex.Capabilities = new[] { "laser" });
            Assert.Throws<InvalidOperationException>(() => braridex.Registration = true);
        }
    }
}
