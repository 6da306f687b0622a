/*
 * Virtual alarm panel built on the host extension. Static builders describe the device and its
 * settings for the base constructor. The constructor hooks the arming and function-button
 * callbacks, defines the DisarmCode prompt and links the CPLLCSDKDeviceSecuritySystem wrapper.
 * Arming requests set the device's armingMode directly and panic buttons raise alarms through the
 * wrapper, with Update or clearAlarms called after each change. Every configuration pass reloads
 * the disarm code, and licence changes switch the device's availability, which gates arming.
 */
using SOLNOTEC.SDK.EntityModel;

using static SOLNOTEC.SDK.EntityModel.CPLLCSDKDeviceSecuritySystem;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Cloud;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Host;
using System.Collections.Generic;
using System;

namespace SOLNOTEC.SDK.Virtual.SecuritySystem
{
    public class Extension : CPLLCSDKExtension
    {
        /// <summary>
        /// Wrapper that links the device model and raises, clears and updates alarms.
        /// </summary>
        private CPLLCSDKDeviceSecuritySystem _security;

        private SOLNOTECSecuritySystemDevice _device;

        // -----------

        private string _disarmCode = string.Empty;

        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, Virtual_SecuritySystem_device(), Virtual_SecuritySystem_settings(), MODULE)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}.Ctor-> isTesting={1}", MODULE, isTesting));

                // Device is the instance built by Virtual_SecuritySystem_device and passed to the
                // base, so this cast holds.
                _device = (SOLNOTECSecuritySystemDevice)Device;

                SOLNOTECSecuritySystem __security = _device.Capabilities.securitySystem;
                // Callbacks are attached before the wrapper is created and linked.
                __security.onSetArmingMode = setArmingMode;
                __security.onTriggerFunctionButton = triggerFunctionButton;

                _security = new CPLLCSDKDeviceSecuritySystem(this, _device);
                _security.onConsole = toConsole;
                _security.onException = onException;
                // Prompts are defined before Link; ConfigurationLocked also registers
                // ApplyConfigurationItems as the apply handler.
                ConfigurationLocked();
                _security.Link();
                _security.establishSetAlarms();
            }
            catch (Exception e) { onException("Extension.Ctor->", e); }
        }

        public override void Dispose()
        {
            onConsole?.Invoke(string.Format("{0}.Dispose", MODULE));

            // The wrapper is disposed before the base tears down the licence, the debug switch and
            // the reconnect poller.
            _security?.Dispose();
            base.Dispose();
        }

        // --------------------------------------------------

        private static SOLNOTECSecuritySystemDevice Virtual_SecuritySystem_device()
        {
            // The panel starts available, ready and disarmed; only Disarm, Away and Stay are
            // offered as arming operations.
            SOLNOTECSecuritySystemDevice __device = new()
            {
                Name = "Virtual_SecuritySystem",
                Manufacturer = "SOLNOTEC",
                Model = "Virtual_SecuritySystem",
                URL = "wss://...",
                isAvailable = true,
            };

            SOLNOTECSecuritySystem __security = __device.Capabilities.securitySystem;
            __security.armingMode = SOLNOTECSecuritySystemArmingMode.Disarmed;
            __security.supportedArmingOperations = new List<SOLNOTECSecuritySystemArmingOperation>
            {
                SOLNOTECSecuritySystemArmingOperation.Disarm,
                SOLNOTECSecuritySystemArmingOperation.Away,
                SOLNOTECSecuritySystemArmingOperation.Stay
            };
            __security.isReady = true;

            __security.hasCustomArmingMode = false;
            __security.hasSetCustomArmingMode = false;

            __security.hasEmulatedIndicatorLights = false;
            __security.hasIsEntryDelayActive = false;
            __security.hasIsExitDelayActive = false;
            __security.hasIsPowerFailure = false;
            __security.hasIsTelcoFailure = false;
            // Keys Alarm1 to Alarm3 must match the cases in triggerFunctionButton; there the
            // Police button raises Alarm.Burglar.
            __security.emulatedFunctionButtons["Alarm1"] =
                new SOLNOTECSecuritySystemFunctionButton
                { Label = "Police", Icon = SOLNOTECSecuritySystemFunctionButtonIcon.Police };
            __security.emulatedFunctionButtons["Alarm2"] =
                new SOLNOTECSecuritySystemFunctionButton
                { Label = "Fire", Icon = SOLNOTECSecuritySystemFunctionButtonIcon.Fire };
            __security.emulatedFunctionButtons["Alarm3"] =
                new SOLNOTECSecuritySystemFunctionButton
                { Label = "Aid", Icon = SOLNOTECSecuritySystemFunctionButtonIcon.Ambulance };

            // No separate areas are exposed, so all arming goes through the single panel.
            SOLNOTECSecuritySystemAreaContainer __areas = __device.Capabilities.securitySystemAreaContainer;
            __areas.hasAreas = false;
            __areas.hasSetArmingMode = false;
            __areas.hasSetCustomArmingMode = false;

            return __device;
        }

        /// <summary>
        /// Marks this as an extension rather than a device and turns off actions, events,
        /// enable/disable, saved state and prompt polling; establishLicense in the base reads the
        /// licence fields.
        /// </summary>
        private static CPLLCSDKDeviceSettings Virtual_SecuritySystem_settings()
        {
            return new()
            {
                isExtension = true,
                licenseKey = "l:SD:20º0›2º5¬2!4¢4«@L½P¹T¹Wº@1Ñ0ºP¹@9º6½7ÄB",
                licenseBundle = "50400½",
                isDevice = false,

                hasActions = false,
                hasEvents = false,
                hasEnableDisable = false,
                useSaveState = false,
                promptPolling = false,
            };
        }

        // -------------------------------------------------------------

        internal const string MODULE = "Virtual.SecuritySystem";

        public override void licenseStateChanged(bool state)            // <--- Designator:Device.isAvailable
        {
            onConsole?.Invoke(string.Format("{0}.licenseStateChanged {1}", MODULE, state));

            _device.isAvailable = state;

            // Availability follows the licence, and the wrapper is told about the new state before
            // it is updated.
            _security.licenseStateChanged(state);
            _security.Update();
        }

        // -------------------------------------------------------------------------

        private void ConfigurationLocked()
        {
            onConsole?.Invoke("SOLNOTECSecuritySystemExtension.ConfigurationLocked");

            // beginExtension and endExtension bracket the prompt definitions.
            beginExtension(true, true);
            standardPromptsExtension();

            // Defaults to empty, which isValidDisarmCode treats as no code required.
            definition.addString("DisarmCode", "Security Disarm Code", "Code required to disarm the security system", string.Empty, false, false);

            endExtension(ApplyConfigurationItems);
        }

        private void setArmingMode(SOLNOTECSecuritySystemArmingOperation armingOperation, string? disarmCode)
        {
            onConsole?.Invoke(string.Format("{0}.onSetArmingMode {1} iL:{2}->{3}", MODULE, armingOperation, isLicensed, _device.isAvailable));
            // Requests are ignored while unlicensed or unavailable.
            if (!isLicensed || !_device.isAvailable) return;

            // Only disarming checks the code; arming never does.
            if (armingOperation == SOLNOTECSecuritySystemArmingOperation.Disarm && !isValidDisarmCode(disarmCode))
            {
                onConsole?.Invoke("SOLNOTECSecuritySystemExtension.onSetArmingMode invalid disarmCode");
                return;
            }

            SOLNOTECSecuritySystem __security = _device.Capabilities.securitySystem;
            switch (armingOperation)
            {
                case SOLNOTECSecuritySystemArmingOperation.Disarm:
                    __security.armingMode = SOLNOTECSecuritySystemArmingMode.Disarmed;
                    break;

                // Every stay variant and Custom map to Stay. Away, and any operation not listed,
                // falls to the default and becomes Away.
                case SOLNOTECSecuritySystemArmingOperation.StayWithoutEntryDelay:
                case SOLNOTECSecuritySystemArmingOperation.StayWithEntryDelay:
                case SOLNOTECSecuritySystemArmingOperation.Custom:
                case SOLNOTECSecuritySystemArmingOperation.Stay:
                    __security.armingMode = SOLNOTECSecuritySystemArmingMode.Stay;
                    break;

                default:
                    __security.armingMode = SOLNOTECSecuritySystemArmingMode.Away;
                    break;
            }
            // Disarming clears raised alarms through clearAlarms; every arming change calls Update
            // instead.
            if (armingOperation == SOLNOTECSecuritySystemArmingOperation.Disarm) _security.clearAlarms();
            else _security.Update();
        }

        private bool isValidDisarmCode(string? code)
        {
            onConsole?.Invoke(string.Format("{0}.isValidDisarmCode ({1})", MODULE, _disarmCode.Length > 0));
            if (_disarmCode.Length == 0) return true;                                           // --> always disarmable
            // Example: with 1234 configured, " 1234 " is accepted after trimming, "1234x" is
            // rejected, and a null code becomes empty and is rejected. The comparison is ordinal,
            // so case matters.
            return string.Equals((code ?? string.Empty).Trim(), _disarmCode, StringComparison.Ordinal);
        }

        private void triggerFunctionButton(string key)
        {
            onConsole?.Invoke($"{MODULE}.onTriggerFunctionButton {key}");
            // Keys other than Alarm1 to Alarm3 have no effect.
            switch (key)
            {
                case "Alarm1":
                    _security.setAlarm(Alarm.Burglar);
                    break;

                case "Alarm2":
                    _security.setAlarm(Alarm.Fire);
                    break;

                case "Alarm3":
                    _security.setAlarm(Alarm.Medical);
                    break;
            }
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}.ApplyConfigurationItems {1} {2}", MODULE, action, stepId));
                // Initialize returns before the base runs, so no values are read.
                if (stepId == "Initialize") return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // Read after the base pass; a missing value becomes empty and spaces are trimmed,
                // matching how the entered code is trimmed when checked.
                _disarmCode = (definition.getString("DisarmCode") ?? string.Empty).Trim();

                // The wrapper is updated and onEnd is called only after an error-free pass.
                if (eDict.Count == 0)
                {
                    _security.Update();
                    onEnd();
                    onConsole?.Invoke("SOLNOTECSecuritySystemExtension.ApplyConfigurationItems-done");
                }
            }
            catch (Exception e) { onException("SOLNOTECSecuritySystemExtension.ApplyConfigurationItems->", e); }

            // Exceptions are reported, and the result still goes through
            // handleApplyConfigurationItemsReturn.
            return handleApplyConfigurationItemsReturn();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke(string.Format("{0}.onUpdate", MODULE));

            _security.Update();
        }
    }
}
