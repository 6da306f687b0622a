/*
 * Tests of the virtual security system as the host drives it: requests go through the link that
 * the driver made reachable, and the state is read from what the link published. Also the
 * interlock button list, with the driver as its owner.
 */
using System;
using System.Linq;

using Crestron.DeviceDrivers.SDK;

using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Model;
using SOLNOTEC.SDK.Virtual.SecuritySystem;
using Xunit;

using static SOLNOTEC.SDK.EntityModel.CPLLCSDKDeviceSecuritySystem;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a fresh extension, and
    /// Dispose stops that extension afterwards.
    /// </summary>
    public class SecuritySystemTests : IDisposable
    {
        private readonly Extension _driver = new(new DriverControllerCreationArgs(), new DriverImplementationResources());
        private readonly CPLLCSDKDeviceSecuritySystem _security;

        /// <summary>
        /// Single holds the test to exactly one security-system entity among those the extension
        /// published.
        /// </summary>
        public SecuritySystemTests() { _security = _driver.Entities.Values.OfType<CPLLCSDKDeviceSecuritySystem>().Single(); }

        public void Dispose() { _driver.Dispose(); }

        [Fact]
        public void panicButtonsRaiseTheirAlarmsAndOtherKeysNothing()
        {
            Assert.Empty(_security.alarms);
            // Alarm1 raises Burglar, Alarm2 raises Fire and Alarm3 raises Medical, while Alarm9
            // adds nothing.
            _security.triggerFunctionButton("Alarm1");
            _security.triggerFunctionButton("Alarm3");
            Assert.Equal(new[] { Alarm.Burglar, Alarm.Medical }, _security.alarms);
            _security.triggerFunctionButton("Alarm2");
            _security.triggerFunctionButton("Alarm9");
            // Fire, pressed after Medical, is listed between Burglar and Medical, so the list
            // keeps its own order and not the order of the presses.
            Assert.Equal(new[] { Alarm.Burglar, Alarm.Fire, Alarm.Medical }, _security.alarms);
        }

        [Fact]
        public void armingIsIgnoredWhileUnlicensed()
        {
            // LicenseServer refuses every key, so the extension stays unlicensed. Arming Away
            // leaves the mode Disarmed, and Disarm does not clear the Fire alarm raised before it.
            _security.triggerFunctionButton("Alarm2");
            _security.setArmingMode(SOLNOTECSecuritySystemArmingOperation.Away, null);
            Assert.Equal(SOLNOTECSecuritySystemArmingMode.Disarmed, _security.armingMode);
            _security.setArmingMode(SOLNOTECSecuritySystemArmingOperation.Disarm, null);
            Assert.Equal(new[] { Alarm.Fire }, _security.alarms);
        }

        [Fact]
        public void refreshPublishesTheCurrentState()
        {
            // A change on the device alone does not reach the entity, which shows the new
            // availability only after onUpdate publishes it.
            _driver.Device.isAvailable = false;
            Assert.True(_security.isAvailable);
            _driver.onUpdate();
            Assert.False(_security.isAvailable);
        }

        [Fact]
        public void licenceStateSetsAvailabilityAndIsPublished()
        {
            // Unlike a plain change on the device, a licence change reaches the entity without a
            // refresh.
            _driver.licenseStateChanged(false);
            Assert.False(_driver.Device.isAvailable);
            Assert.False(_security.isAvailable);
        }

        [Fact]
        public void stopUnlinksTheSecuritySystem()
        {
            // After Dispose the entity held here is unlinked: the extension lists no entities, and
            // a panic button raises nothing.
            _driver.Dispose();
            Assert.Empty(_driver.Entities);
            _security.triggerFunctionButton("Alarm1");
            Assert.Empty(_security.alarms);
        }

        [Fact]
        public void interlockListFollowsTheModeSet()
        {
            // The list is made with the extension as its owner and starts with no mode set, shown
            // as an empty string. Each setMode replaces the current mode.
            CPLLCSDKDeviceListInterlock __list = new(_driver, new SOLNOTECListButtonsDevice { Name = "Scenes" }, "Scenes");
            Assert.Equal(string.Empty, __list.Current);
            __list.setMode("Day");
            Assert.Equal("Day", __list.Current);
            __list.setMode("Night");
            Assert.Equal("Night", __list.Current);
        }
    }
}
