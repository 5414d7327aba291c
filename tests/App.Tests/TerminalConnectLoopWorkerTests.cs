/*
 * Drives TerminalConnectLoopWorker by calling Elapsed by hand against FakeTerminal and FakeDevice.
 * By the counts asserted, building the worker connects once when the device GUID is set. A later
 * Elapsed reconnects when the GUID has changed or the ping reports the terminal offline, and
 * otherwise keeps the connection. xUnit makes a new instance per test, so the fakes and the
 * callback counter start fresh.
 */
using System;
using System.Linq;
using App.Models;
using App.Models.Config;
using App.Workers;
using Terminal.Sdk.Models;
using Xunit;

namespace App.Tests
{
    public class TerminalConnectLoopWorkerTests
    {
        private readonly FakeTerminal _terminal = new FakeTerminal();
        private readonly FakeDevice _device = new FakeDevice { Guid = Guid.NewGuid() };
        private int _firstConnectedCalls;

        private TerminalConnectLoopWorker StartWorker()
        {
            var configurationService = Fakes.NewConfigurationService();
            configurationService.Save(new UpdaterConfig { OrganizationKey = "org" });
            // The last argument counts how often the worker runs its first-connected callback.
            var worker = new TerminalConnectLoopWorker(_terminal, _device, configurationService, Fakes.Log, TerminalConnectMode.WithMq, () => _firstConnectedCalls++);
            // After Stop the tests call Elapsed themselves, so each step happens just before its
            // assertions.
            worker.Stop();
            return worker;
        }

        [Fact]
        public void NoConnectWhileTheDeviceGuidIsEmpty()
        {
            _device.Guid = Guid.Empty;

            StartWorker().Elapsed();

            Assert.Equal(0, _terminal.Connects);
        }

        [Fact]
        public void AConnectPushesTheOrganizationKeyAndRunsTheFirstConnectedCallbackOnce()
        {
            var worker = StartWorker();
            worker.Elapsed();

            Assert.Equal(1, _terminal.Connects);
            Assert.Equal("org", _terminal.Attributes.Last(attribute => attribute.Key == "Organization.Key").Value);
            Assert.Equal(1, _firstConnectedCalls);
        }

        [Fact]
        public void AGuidChangeReconnects()
        {
            var worker = StartWorker();
            _device.Guid = Guid.NewGuid();

            worker.Elapsed();

            // One disconnect and a second connect: the new GUID drops the connection made at start
            // and opens a fresh one, which runs the callback again.
            Assert.Equal(1, _terminal.Disconnects);
            Assert.Equal(2, _terminal.Connects);
            Assert.Equal(2, _firstConnectedCalls);
        }

        [Fact]
        public void AnOfflinePingReconnectsAndAnInconclusiveOneKeepsTheConnection()
        {
            var worker = StartWorker();

            // An error whose result is plain text is not taken as offline, so the connection
            // stays.
            _terminal.Ping = new TerminalTask { Id = Guid.NewGuid(), Status = TerminalTaskStatus.Error, Result = "server busy" };
            worker.Elapsed();
            Assert.Equal(0, _terminal.Disconnects);

            // An error whose result carries the message Terminal is offline leads to a disconnect
            // and an immediate reconnect, leaving the fake connected.
            _terminal.Ping = new TerminalTask { Id = Guid.NewGuid(), Status = TerminalTaskStatus.Error, Result = new { message = "Terminal is offline" } };
            worker.Elapsed();
            Assert.Equal(1, _terminal.Disconnects);
            Assert.Equal(2, _terminal.Connects);
            Assert.True(_terminal.IsConnected);
        }
    }
}
