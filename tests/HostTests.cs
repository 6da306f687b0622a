/*
 * Tests of the extension host (src/SDK/Host, src/SDK/Extension) and the services it starts: the
 * configuration passes as the host applies them, the reconnect back-off, the poller, the debug
 * switch and the licence. Driver is a small driver derived from CPLLCSDKExtension, as a real one is.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Virtual.SecuritySystem;
using SOLNOTEC.Support;
using Xunit;

using Action_ = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Runs the extension's startup the way a real driver does. It keeps every console line and
    /// each debug change in concurrent queues, because the host and the pollers may report from
    /// threads other than the test's.
    /// </summary>
    internal class Driver : CPLLCSDKExtension
    {
        public readonly ConcurrentQueue<string> lines = new();
        public readonly ConcurrentQueue<bool> debugging = new();

        public Driver(DriverImplementationResources resources)
            : base(new DriverControllerCreationArgs(), resources, new SOLNOTECBaseDevice { Name = "Driver" }, new CPLLCSDKDeviceSettings(), "Tests.Driver")
        {
            // Set before beginExtension so that the lines written during startup are captured too.
            onConsole = lines.Enqueue;
            beginExtension(true, true);
            standardPromptsExtension();
            // The address prompt is required and not secret, so a pass without an address gets the
            // missing-attribute error in the tests below.
            definition.addString("IPAddress", "IP address", "Address of the device", string.Empty, true, false);
            // Comes after every prompt is defined and gives ApplyConfigurationItems as the handler
            // the configuration controller calls for each pass.
            establishConfiguration(ApplyConfigurationItems);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(Action_ action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // The base call runs first so that this pass's values are in the definition before
            // getString reads the address.
            base.ApplyConfigurationItems(action, stepId, values);
            // The address "bad" calls all four helpers at once, and each one puts its message on
            // the pass errors under an item name of its own.
            if (definition.getString("IPAddress") == "bad") { invalidIPAddress(); invalidUsernamePassword(); invalidToken(); invalidURL(); }
            // Returns the errors gathered during the pass, or null when there are none, as the
            // null assertions below expect.
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Queues each change instead of acting on it, so a test can wait until the value it set on
        /// the host arrives.
        /// </summary>
        public override void debuggingChanged(bool on) { debugging.Enqueue(on); }
        /// <summary>
        /// failed and done expose the protected reconnect calls: linkAgain sets the action a
        /// reconnect runs, and linkDone ends the reconnect.
        /// </summary>
        public void failed(Action link) { linkAgain(link); }
        public void done() { linkDone(); }
        public SOLNOTECPolling polling()
        {
            // Reads the private reconnect poller by reflection. It is null when no reconnect is
            // pending, as after linkDone.
            return (SOLNOTECPolling)typeof(CPLLCSDKExtension).GetField("_promptingPolling", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        /// <summary>
        /// Action 0 is the normal Apply pass and 2 the interim one. Only the IPAddress item is
        /// sent, under the step "Configure" unless another step is named.
        /// </summary>
        public ConfigurationItemErrors apply(int action, string address, string stepId = "Configure")
        {
            return ConfigurationController.ApplyConfigurationItemValues((Action_)action, stepId,
                new Dictionary<string, DriverEntityValue?> { ["IPAddress"] = new DriverEntityValue(address) });
        }
    }

    public class HostTests
    {
        /// <summary>
        /// The message a pass puts on a required item that has no value.
        /// </summary>
        private const string MISSING = "Required attribute is missing.";

        [Fact]
        public void startDefinesThePromptsAndHandsTheHostAController()
        {
            DriverControllerCreationArgs __args = new();
            using Extension __driver = new(__args, new DriverImplementationResources());

            // The driver under test is Extension, which defines the licence key and then the
            // disarm code, in that order. A null result from a pass means the pass found no
            // errors.
            Assert.Equal(new[] { "LicenseKey", "DisarmCode" }, __args.Definition.Items.Select(i => i.Name));
            Assert.Null(__driver.ConfigurationController.ApplyConfigurationItemValues(default, "Initialize", new Dictionary<string, DriverEntityValue?>()));
        }

        [Fact]
        public void passAppliesAChangedKeyWhichIsRefusedAndReportsExpiry()
        {
            using Extension __driver = new(new DriverControllerCreationArgs(), new DriverImplementationResources());
            // Collects the console output so that the licence answer and the expiry report can be
            // found in it.
            ConcurrentQueue<string> __lines = new();
            __driver.onConsole = __lines.Enqueue;
            Dictionary<string, DriverEntityValue?> __values = new() { ["LicenseKey"] = new DriverEntityValue("ANY-KEY"), ["DisarmCode"] = new DriverEntityValue("1234") };

            // The key is new, so this pass asks LicenseServer, which refuses every key. The
            // extension logs the answer and reports the licence as expired.
            Assert.Null(__driver.ConfigurationController.ApplyConfigurationItemValues(default, "Configure", __values));
            Assert.False(__driver.isLicensed);
            Assert.Contains("License False False", __lines);
            Assert.Contains(__lines, l => l.StartsWith("CPLLCSDKExtensionBase.onLicenseExpired"));

            // The same key again is not changed, so the licence is not asked again.
            __lines.Clear();
            Assert.Null(__driver.ConfigurationController.ApplyConfigurationItemValues(default, "Configure", __values));
            Assert.DoesNotContain("License False False", __lines);
            // Even without a new query, the expiry is reported again on this pass.
            Assert.Contains(__lines, l => l.StartsWith("CPLLCSDKExtensionBase.onLicenseExpired"));
        }

        [Fact]
        public void missingRequiredItemsCountWhenNoReconnectWaits()
        {
            using Driver __driver = new(new DriverImplementationResources());
            // With no reconnect pending, an empty required address is reported at once, and a
            // filled address clears the errors.
            Assert.Equal(MISSING, __driver.apply(0, "")["IPAddress"]);
            Assert.Null(__driver.apply(0, "127.0.0.1"));
        }

        [Fact]
        public void firstPassWhileReconnectingDropsMissingRequiredItemsOnly()
        {
            using Driver __driver = new(new DriverImplementationResources());
            // Starts a reconnect, which is what lets a pass drop its missing required items.
            __driver.failed(() => { });

            // Traced case by case: the Initialize pass returns no errors, and the interim pass (2)
            // still reports the empty address. The first normal Configure pass then returns no
            // errors, and the Configure pass after it reports the address as missing again.
            Assert.Null(__driver.apply(0, "", "Initialize"));
            Assert.Equal(MISSING, __driver.apply(2, "")["IPAddress"]);
            Assert.Null(__driver.apply(0, ""));
            Assert.Equal(MISSING, __driver.apply(0, "")["IPAddress"]);
        }

        [Fact]
        public void invalidHelpersPutTheirMessagesOnThePassErrors()
        {
            using Driver __driver = new(new DriverImplementationResources());
            // Each helper fills in an item name of its own, so one pass can carry all four
            // messages.
            ConfigurationItemErrors __errors = __driver.apply(0, "bad");

            Assert.Equal("Invalid IP address.", __errors["IPAddress"]);
            Assert.Equal("Invalid username or password.", __errors["Password"]);
            Assert.Equal("Invalid token.", __errors["Token"]);
            Assert.Equal("Invalid URL.", __errors["URL"]);
        }

        [Fact]
        public void linkAgainRunsTheLatestActionUntilLinkDoneEndsTheGeneration()
        {
            using Driver __driver = new(new DriverImplementationResources());
            int __runs = 0;
            // Two calls come before any timeout, and the second replaces the action, so the first
            // timeout adds 10 and not 1.
            __driver.failed(() => __runs++);
            __driver.failed(() => __runs += 10);
            SOLNOTECPolling __first = __driver.polling();
            // The timeout callback is kept so that it can be called again after the reconnect has
            // ended.
            Action __timedout = __first.onTimedout;

            __timedout();
            Assert.Equal(10, __runs);
            // linkDone drops the poller, and calling the old callback afterwards runs no action,
            // so the count stays at 10.
            __driver.done();
            Assert.Null(__driver.polling());
            __timedout();
            Assert.Equal(10, __runs);

            // A reconnect after linkDone starts a new poller whose timeout runs only the new
            // action: 10 + 1 = 11.
            __driver.failed(() => __runs++);
            Assert.NotSame(__first, __driver.polling());
            __driver.polling().onTimedout();
            Assert.Equal(11, __runs);
        }

        [Fact]
        public void pollerBacksOffToItsMaximum()
        {
            // The ticks are written from the poller's timer and read by the test, so each write
            // and each count is taken under the lock.
            List<DateTime> __ticks = new();
            using SOLNOTECPolling __poller = new() { backoffMaximum = 0.4 };
            __poller.onTimedout = () => { lock (__ticks) __ticks.Add(DateTime.UtcNow); };
            // Started at 0.1 s with a cap of 0.4 s. Ten failures before the first tick are
            // expected to leave the interval at the cap, and the gap between the first two ticks
            // is checked with 0.05 s of slack.
            __poller.Start(0.1);
            for (int i = 0; i < 10; i++) __poller.Failed();

            Assert.True(SpinWait.SpinUntil(() => { lock (__ticks) return __ticks.Count >= 2; }, 20000));
            Assert.True(__ticks[1] - __ticks[0] >= TimeSpan.FromSeconds(0.35));
        }

        [Fact]
        public void pollersStopWhenDisposedOrReleasedWithTheirScope()
        {
            int[] __ticks = new int[3];
            object __scope = new();
            // Pollers created while ambient is set take it as their scope. Clearing it afterwards
            // keeps later pollers out of this scope.
            SOLNOTECPolling.ambient = __scope;
            SOLNOTECPolling[] __pollers = Enumerable.Range(0, 3).Select(i => new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref __ticks[i]) }).ToArray();
            SOLNOTECPolling.ambient = null;
            // The third poller leaves the scope, so release does not stop it and it serves as this
            // test's clock.
            __pollers[2].scope = null;
            foreach (SOLNOTECPolling __poller in __pollers) __poller.Start(0.05);
            Assert.True(SpinWait.SpinUntil(() => __ticks.All(t => t > 0), 20000));

            // Poller 0 is stopped by Dispose and poller 1 by releasing its scope.
            __pollers[0].Dispose();
            SOLNOTECPolling.release(__scope);
            // Two more clock ticks let a tick already under way finish before the counts of the
            // stopped pollers are taken. Four more ticks after that must leave those counts
            // unchanged.
            int __clock = __ticks[2];
            Assert.True(SpinWait.SpinUntil(() => __ticks[2] >= __clock + 2, 20000));
            int[] __stopped = __ticks[..2];
            Assert.True(SpinWait.SpinUntil(() => __ticks[2] >= __clock + 6, 20000));
            Assert.Equal(__stopped, __ticks[..2]);
            // The clock is outside every scope, so only Dispose stops it.
            __pollers[2].Dispose();
        }

        [Fact]
        public void hostDebugFlagReachesDebuggingChanged()
        {
            DriverImplementationResources __resources = new();
            using Driver __driver = new(__resources);

            // The flag is set on the logger the host handed in. The extension notices the change
            // on its own time, hence the wait, and isTesting follows the flag both ways.
            __resources.InitLogger.DebugEnabled = true;
            Assert.True(SpinWait.SpinUntil(() => __driver.debugging.Contains(true), 20000));
            Assert.True(__driver.isTesting);
            __resources.InitLogger.DebugEnabled = false;
            Assert.True(SpinWait.SpinUntil(() => __driver.debugging.Contains(false), 20000));
            Assert.False(__driver.isTesting);
        }
    }
}
