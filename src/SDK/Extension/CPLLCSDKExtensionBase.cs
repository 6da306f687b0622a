/*
 * Base of a driver extension: holds what the host hands over (creation args and resources), the
 * device, its settings and the prompt definition. beginExtension creates the definition, the
 * driver adds its prompts, and endExtension builds the configuration controller through which the
 * host applies its passes. A pass records each defined item's value, marks what changed, and puts
 * "Required attribute is missing." into eDict for a required item left empty. As the owner of the
 * device wrappers it keeps the entities they make reachable by the host.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionBase : ICPLLCOwner, IDisposable
    {
        public Action<string> onConsole;
        public bool isTesting;
        public bool isLicensed { get; protected set; }
        public SOLNOTECBaseDevice Device;
        public DelegateDataDrivenConfigurationController ConfigurationController { get; protected set; }
        /// <summary>
        /// The entities the host reaches, by id.
        /// </summary>
        public readonly Dictionary<string, object> Entities = new();

        protected ICPLLCOwner Entity;
        protected CPLLCSDKExtensionBase Base;
        protected CPLLCSDKDeviceSettings Settings;
        protected string _module;
        protected readonly DriverImplementationResources Resources;
        protected CPLLCSDKDefinition definition;
        /// <summary>
        /// The errors of the current pass, item name to message.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new();
        protected string _licenseKey;
        protected Dictionary<string, CPLLCSDKAttribute> Attributes => definition.Attributes;

        private readonly DriverControllerCreationArgs _args;

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string module)
        {
            _args = args;
            Resources = resources;
            _module = module;
        }

        public void addEntity(string id, object entity)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.addEntity {0}", id));
            lock (Entities) Entities[id] = entity;
        }

        public void toConsole(string m) { Console.WriteLine(m); }

        public void onException(string where, Exception e)
        {
            onConsole?.Invoke(string.Format("{0} {1}", where, e));
        }

        /// <summary>
        /// The stand-in host shows no properties UI, so there is none to remove.
        /// </summary>
        protected void removePropertiesUI()
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.removePropertiesUI");
        }

        protected void onIsLicensed()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.onIsLicensed {0} is licensed", _module));
        }

        protected void onLicenseExpired()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.onLicenseExpired {0} is not licensed", _module));
        }

        public virtual void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.licenseStateChanged {0}", state));
        }

        public void onEnd() { onEnd(false); }

        public virtual void onEnd(bool reset)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.onEnd {0}", reset));
        }

        /// <summary>
        /// The host's refresh.
        /// </summary>
        public virtual void onUpdate()
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.onUpdate");
        }

        public virtual void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.Dispose");
            lock (Entities) Entities.Clear();
        }

        protected void beginExtension(bool extension, bool locked)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.beginExtension {0} {1}", extension, locked));
            definition = new CPLLCSDKDefinition(_args) { onConsole = isTesting ? toConsole : null };
        }

        protected void standardPromptsExtension()
        {
            definition.addString("LicenseKey", "License Key", "Key that licenses this driver", string.Empty, false, false);
        }

        protected void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.endExtension");
            CPLLCIO.fillIn(definition.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(definition.Args, func);
            definition.ConfigurationController = ConfigurationController;
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(
                DataDrivenConfigurationController.ApplyConfigurationAction action,
                string stepId,
                IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.ApplyConfigurationItems {0} {1}", action, stepId));

            eDict.Clear();
            foreach (ConfigurationItem __item in definition.Args.Definition.Items)
            {
                string __value = values.TryGetValue(__item.Name, out DriverEntityValue? __entry) ? __entry?.Value : null;
                if (!Attributes.TryGetValue(__item.Name, out CPLLCSDKAttribute __attribute))
                    Attributes[__item.Name] = __attribute = new CPLLCSDKAttribute();
                __attribute.Changed = __attribute.Value != __value;
                __attribute.Value = __value;

                if (__item.IsRequired && string.IsNullOrEmpty(__value)) eDict[__item.Name] = "Required attribute is missing.";
            }
            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
        }
    }
}
