/*
 * Base host for a driver extension. The constructor wires the device, settings, debug switch and
 * licence in a fixed order, and Dispose tears them down again. Derived drivers call linkAgain
 * after a failed connection to start or re-arm a back-off poller that later runs their link
 * action. They call linkDone or Dispose to end that cycle, and a generation counter held under
 * _tokenLock makes callbacks from an ended attempt do nothing. Configuration passes flow through
 * ApplyConfigurationItems, which applies licence key changes and, on the first pass while a
 * reconnect poller exists, drops missing-required-attribute errors. Licence and debug-switch
 * changes are relayed to onIsLicensed or onLicenseExpired, licenseStateChanged and
 * debuggingChanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Cloud;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;


namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        private LicenseKey _license;
        private SOLNOTECDebugSwitch _debugSwitch;
        /// <summary>
        /// True only when the running assembly is the licence manager itself, in which case no
        /// LicenseKey is created and licence handling is skipped.
        /// </summary>
        private bool _isLicenseManager = false;
        private bool _nativePools = false;

        public bool isLicenseManager { get { return _isLicenseManager; } }
        private void setLicenseManager(bool value) { _isLicenseManager = value; }
        public bool useNativePools { get { return _nativePools; } }
        private void setNativePools(bool value) { _nativePools = value; }

        protected CPLLCSDKExtension(
            DriverControllerCreationArgs args,
            DriverImplementationResources resources,
            SOLNOTECBaseDevice device,
            CPLLCSDKDeviceSettings settings,
            string module)
            :
            base(args, resources, module)
        {
            // Registered as the ambient polling scope before anything else; Dispose undoes it with
            // SOLNOTECPolling.release(this).
            SOLNOTECPolling.ambient = this;

            try
            {
                Entity = this;
                Base = this;
                Device = device;
                Settings = settings;
                _module = module;

                setNativePools(nativePools(args));

                // The debug switch must exist before onConsole is pointed at log, because log
                // writes through getDebugSwitch().
                setDebugSwitch(new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));
                onConsole = log;

                // The starting testing state comes from the switch and is copied into Settings so
                // both hold the same value.
                isTesting = getDebugSwitch().isOn;
                Settings.isTesting = isTesting;
                if (!Settings.hasUi) removePropertiesUI();

                onConsole?.Invoke(string.Format("CPLLCSDKExtension.Ctor-> isTesting={0}", isTesting));
                // Any exception from these steps is passed to onException instead of reaching the
                // caller.
                establishLicense();
                establishDebugging();
            }
            catch (Exception e) { onException("CPLLCSDKExtension.Ctor->", e); }
        }

        internal LicenseKey getLicense() { return _license; }
        internal void setLicense(LicenseKey value) { _license = value; }
        internal SOLNOTECDebugSwitch getDebugSwitch() { return _debugSwitch; }
        internal void setDebugSwitch(SOLNOTECDebugSwitch value) { _debugSwitch = value; }
        internal SOLNOTECLogger getLogger() { return getDebugSwitch().Logger; }

        public override void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKExtension.Dispose");

            // Null-checked because an exception caught in the constructor can leave the licence or
            // the debug switch unset.
            getLicense()?.Dispose();
            getDebugSwitch()?.Dispose();

            // endLink(true) sets _disposing, so no later linkAgain or already queued runLink can
            // start a new link attempt.
            endLink(true);
            SOLNOTECPolling.release(this);

            base.Dispose();
        }

        /// <summary>
        /// Guards _promptingPolling, _switch, _running and _disposing.
        /// </summary>
        private readonly object _tokenLock = new object();

        private SOLNOTECPolling _promptingPolling;
        /// <summary>
        /// Generation number: every endLink increments it, and a runLink whose captured generation
        /// differs returns without running its action.
        /// </summary>
        private int _switch;
        /// <summary>
        /// _running records, for each thread running a link action, the generation it runs for;
        /// a thread has no entry while it runs none.
        /// </summary>
        private readonly Dictionary<Thread, int> _running = new Dictionary<Thread, int>();
        private volatile bool _disposing;

        /// <summary>
        /// Called after a failed link attempt. The first call creates and starts the poller; every
        /// call re-targets onTimedout at the given action, bound to the current generation, and
        /// signals Failed to the poller.
        /// </summary>
        protected void linkAgain(Action link)
        {
            onConsole?.Invoke("CPLLCSDKExtension.linkAgain");

            lock (_tokenLock)
            {
                if (_disposing) return;

                // A link action running on this thread whose generation was ended by another
                // thread's endLink may not re-arm the poller. If endLink ran on this same thread,
                // it advanced _running together with _switch, so the action may still request a
                // new attempt.
                if (_running.TryGetValue(Thread.CurrentThread, out int __ran) && __ran != _switch)
                {
                    onConsole?.Invoke("CPLLCSDKExtension.LinkAgain-> aborted");
                    return;
                }

                // Captured by the closure: if endLink runs before the poller fires, the generation
                // moves on and runLink ignores this callback.
                int __running = _switch;

                bool __new = _promptingPolling == null;
                if (__new)
                {
                    _promptingPolling = new SOLNOTECPolling();
                    _promptingPolling.scope = this;
                    _promptingPolling.onException = onException;
                    _promptingPolling.backoffMaximum = 900;
                }
                // Replaced on every call so the poller always runs the most recently supplied
                // action.
                _promptingPolling.onTimedout = () => runLink(link, __running);
                if (__new) _promptingPolling.Start(60);

                _promptingPolling.Failed();
            }
        }

        /// <summary>
        /// Runs when the poller times out. It records the thread and generation under the lock,
        /// runs the action outside it, and removes that record afterwards even if the action
        /// throws.
        /// </summary>
        private void runLink(Action link, int generation)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtension.LinkAgain->...({0})", generation));

            lock (_tokenLock)
            {
                // Callbacks from an ended generation, or arriving after disposal, stop here.
                if (_disposing || generation != _switch) return;
                _running[Thread.CurrentThread] = generation;
            }

            try
            {
                // Run outside the lock so other threads can call linkAgain, linkDone or endLink
                // while the action is running.
                link?.Invoke();
            }
            finally
            {
                lock (_tokenLock) _running.Remove(Thread.CurrentThread);
            }
        }

        /// <summary>
        /// Ends the reconnect cycle without setting _disposing, so a later linkAgain can build a
        /// fresh poller.
        /// </summary>
        protected void linkDone()
        {
            onConsole?.Invoke("CPLLCSDKExtension.linkAgain-done");
            endLink(false);
        }

        private void endLink(bool disposing)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtension.linkAgain.end {0}", disposing));

            SOLNOTECPolling __polling;
            lock (_tokenLock)
            {
                if (disposing) _disposing = true;
                _switch++;
                // Keeps a link action on this same thread allowed to call linkAgain afterwards
                // (see the check in linkAgain).
                if (_running.ContainsKey(Thread.CurrentThread)) _running[Thread.CurrentThread] = _switch;
                __polling = _promptingPolling;
                _promptingPolling = null;
            }
            // Disposed outside the lock after the field was cleared, so a concurrent linkAgain
            // sees null and creates a new poller.
            __polling?.Dispose();
        }

        protected void establishDebugging()
        {
            onConsole?.Invoke("CPLLCSDKExtension.establishDebugging");

            // Callbacks are attached before Start so that state changes from then on reach
            // onDebuggingChanged.
            getDebugSwitch().onException = onException;
            getDebugSwitch().onConsole = isTesting ? toConsole : null;

            getDebugSwitch().onChanged = onDebuggingChanged;
            // isDebugEnabled reads the SDK init logger's DebugEnabled flag and yields false when
            // Resources or its logger is null.
            getDebugSwitch().alsoOn = isDebugEnabled;
            getDebugSwitch().Start();
        }

        private void onDebuggingChanged(bool on)
        {
            // The argument is replaced by the switch's own isOn, so the switch's current state is
            // what gets applied everywhere.
            on = getDebugSwitch().isOn;
            isTesting = on;
            Settings.isTesting = on;
            getDebugSwitch().onConsole = on ? toConsole : null;

            onConsole?.Invoke(string.Format("CPLLCSDKExtension.establishDebugging.onChanged {0} {1}", on, definition != null));

            if (definition != null) definition.onConsole = on ? toConsole : null;

            debuggingChanged(on);
        }

        public virtual void debuggingChanged(bool on) { }


        protected void establishLicense()
        {
            // The running assembly's simple name alone decides whether licensing is bypassed.
            string __LicenseManager = Assembly.GetExecutingAssembly().GetName().Name;
            setLicenseManager(__LicenseManager == "SOLNOTEC.SDK.Virtual.LicenseManager");
            onConsole?.Invoke(string.Format("CPLLCSDKExtension.establishLicense {0}({1})", __LicenseManager, isLicenseManager));

            if (isLicenseManager)                        // bypass for LicenseManager
            {
                isLicensed = true;
                return;
            }

            // The licence object takes its key and bundle from Settings; isLicensed starts from
            // its current answer, and later changes arrive through licenseChanged.
            setLicense(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));
            getLicense().setID(Settings.licenseKey);
            getLicense().setBundle(Settings.licenseBundle);
            isLicensed = getLicense().isLicensed;
            getLicense().onLicensed = licenseChanged;
        }

        public override void onEnd(bool reset)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtension.onEnd {0} {1}", reset, isLicensed));

            base.onEnd(reset);
            // After the base finishes, an unlicensed driver is reported as expired on every end
            // pass.
            if (!isLicensed) onLicenseExpired();
        }

        // --------------------------------------------------------------------------------

        private const DataDrivenConfigurationController.ApplyConfigurationAction InterimAction =
            (DataDrivenConfigurationController.ApplyConfigurationAction)2;

        /// <summary>
        /// Tracks whether this is the first real configuration pass, hands off to the base, then
        /// applies licence key changes when the pass produced no errors.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(
                DataDrivenConfigurationController.ApplyConfigurationAction action,
                string stepId,
                IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtension.ApplyConfigurationItems {0} {1}", action, stepId));

            // Bypass is on only for a pass with the default action while _firstConfiguration is
            // still true; any later pass clears it again.
            _bypassConfigurationCheck = _firstConfiguration && action == default(DataDrivenConfigurationController.ApplyConfigurationAction);
            // InterimAction passes and the Initialize step leave _firstConfiguration set, so the
            // first real pass can still be recognised.
            if (action != InterimAction && stepId != "Initialize") _firstConfiguration = false;
            // Initialize reports no errors and skips the base pass and licence handling.
            if (stepId == "Initialize") return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // Skipped when the base recorded errors, and for the licence manager, which has no
            // licence object.
            if (eDict.Count == 0 && !isLicenseManager)
            {
                bool __found = Attributes.ContainsKey("LicenseKey");
                bool __changed = __found && Attributes["LicenseKey"].Changed;
                // _licenseKey keeps its previous value unless the attribute changed in this pass.
                if (__changed) _licenseKey = definition.getString("LicenseKey");
                getLicense().applyKey(__found, __changed, _licenseKey);
            }
            onConsole?.Invoke("CPLLCSDKExtension.ApplyConfigurationItems-done");

            return handleApplyConfigurationItemsReturn();
        }

        protected void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("CPLLCSDKExtension.establishConfiguration");

            // Definition items are completed before the controller is built from
            // definition.Args; the same controller is then stored on both this and definition.
            CPLLCIO.fillIn(definition.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(definition.Args, func);
            definition.ConfigurationController = ConfigurationController;
        }

        public static bool nativePools(DriverControllerCreationArgs args)
        {
            // Always false, so useNativePools is always false.
            return false;
        }

        private bool _bypassConfigurationCheck = false;
        private bool _firstConfiguration = true;

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtension.handleApplyConfigurationItemsReturn {0}", _bypassConfigurationCheck));

            // On the bypass pass only, and only while a reconnect poller exists, "Required
            // attribute is missing." errors are dropped so an unfinished reconnect does not fail
            // the first configuration. Other errors are kept.
            if (_bypassConfigurationCheck)
            {
                bool __wait;
                lock (_tokenLock) { __wait = _promptingPolling != null; }
                if (__wait)
                {
                    // Keys are collected first because eDict cannot be changed while it is being
                    // enumerated.
                    List<string> __remove = new List<string>();
                    foreach (var kvp in eDict)
                        if (kvp.Value == "Required attribute is missing.")
                            __remove.Add(kvp.Key);

                    foreach (var key in __remove) eDict.Remove(key);
                    if (__remove.Count > 0)
                        onConsole?.Invoke("CPLLCSDKExtension.handleApplyConfigurationItemsReturn (suppressed: ConfigurationItemErrors)");
                }
            }
            return base.handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// This and the next three helpers pass eDict and definition to the matching CPLLCIO
        /// routine for their error kind.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidIPAddress");
            CPLLCIO.invalidIPAddress(eDict, definition);
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidUsernamePassword");
            CPLLCIO.invalidUsernamePassword(eDict, definition);
        }

        protected void invalidToken()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidToken");
            CPLLCIO.invalidToken(eDict, definition);
        }

        protected void invalidURL()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidURL");
            CPLLCIO.invalidURL(eDict, definition);
        }

        // -------------------------------------------------------------

        private void log(string m) { getDebugSwitch().Log(m); }
        private bool isDebugEnabled()
        {
            return (Resources?.InitLogger?.DebugEnabled) ?? false;
        }
        /// <summary>
        /// Acts only when the licence object's answer differs from isLicensed. It stores the new
        /// value, calls onIsLicensed or onLicenseExpired, then licenseStateChanged.
        /// </summary>
        private void licenseChanged()
        {
            onConsole?.Invoke(string.Format("License {0} {1}", getLicense().isLicensed, isLicensed));
            if (isLicensed == getLicense().isLicensed) return;

            isLicensed = getLicense().isLicensed;
            if (isLicensed) onIsLicensed(); else onLicenseExpired();
            licenseStateChanged(isLicensed);
        }
    }
}
