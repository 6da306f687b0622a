/*
 * The link between a security system model and the host. Link() makes it reachable by the host
 * through the owner; from then on the host's arming requests and function-button presses reach the
 * model's onSetArmingMode and onTriggerFunctionButton, and the host reads what Update() published:
 * arming mode, readiness, availability, licence state and the raised alarms. Dispose unlinks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.SDK.EntityModel
{
    public class CPLLCSDKDeviceSecuritySystem : IDisposable
    {
        public enum Alarm { Burglar, Fire, Medical }

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        // Published by Update for the host.
        public SOLNOTECSecuritySystemArmingMode armingMode { get; private set; }
        public bool isReady { get; private set; }
        public bool isAvailable { get; private set; }
        public bool isLicensed { get; private set; }
        public IReadOnlyList<Alarm> alarms { get; private set; } = Array.Empty<Alarm>();

        private readonly object _lock = new();
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECSecuritySystemDevice _device;
        private readonly HashSet<Alarm> _alarms = new();
        private bool _licensed;
        private volatile bool _linked;

        public CPLLCSDKDeviceSecuritySystem(ICPLLCOwner owner, SOLNOTECSecuritySystemDevice device)
        {
            _owner = owner;
            _device = device;
        }

        public void Link()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceSecuritySystem.Link {0}", _device.Name));
            _linked = true;
            _owner.addEntity(_device.Name, this);
        }

        /// <summary>
        /// The host's arming request.
        /// </summary>
        public void setArmingMode(SOLNOTECSecuritySystemArmingOperation operation, string? code)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceSecuritySystem.setArmingMode {0} {1}", operation, _linked));
            if (!_linked) return;
            try { _device.Capabilities.securitySystem.onSetArmingMode?.Invoke(operation, code); }
            catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceSecuritySystem.setArmingMode->", e); }
        }

        /// <summary>
        /// The host's function-button press.
        /// </summary>
        public void triggerFunctionButton(string key)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceSecuritySystem.triggerFunctionButton {0} {1}", key, _linked));
            if (!_linked) return;
            try { _device.Capabilities.securitySystem.onTriggerFunctionButton?.Invoke(key); }
            catch (Exception e) { onException?.Invoke("CPLLCSDKDeviceSecuritySystem.triggerFunctionButton->", e); }
        }

        /// <summary>
        /// Sets up the alarms, all clear, and publishes.
        /// </summary>
        public void establishSetAlarms() { clearAlarms(); }

        public void setAlarm(Alarm alarm)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceSecuritySystem.setAlarm {0}", alarm));
            lock (_lock) _alarms.Add(alarm);
            Update();
        }

        public void clearAlarms()
        {
            onConsole?.Invoke("CPLLCSDKDeviceSecuritySystem.clearAlarms");
            lock (_lock) _alarms.Clear();
            Update();
        }

        public void licenseStateChanged(bool state)
        {
            lock (_lock) _licensed = state;
        }

        /// <summary>
        /// Publishes the model's state for the host to read.
        /// </summary>
        public void Update()
        {
            if (!_linked) return;
            SOLNOTECSecuritySystem __security = _device.Capabilities.securitySystem;
            lock (_lock)
            {
                armingMode = __security.armingMode;
                isReady = __security.isReady;
                isAvailable = _device.isAvailable;
                isLicensed = _licensed;
                alarms = _alarms.OrderBy(a => a).ToList();
            }
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceSecuritySystem.Update {0} {1} {2} {3} [{4}]",
                armingMode, isReady, isAvailable, isLicensed, string.Join(",", alarms)));
        }

        public void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKDeviceSecuritySystem.Dispose");
            _linked = false;
        }
    }
}
