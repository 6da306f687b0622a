/*
 * The prompt definition of a driver: adds the configuration items the host shows to the creation
 * args, and keeps each item's value of the last configuration pass and whether that pass changed
 * it.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// An item's value of the last pass, and whether that pass changed it.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        public string Value;
        public bool Changed;
    }

    public class CPLLCSDKDefinition
    {
        public readonly DriverControllerCreationArgs Args;
        public DelegateDataDrivenConfigurationController ConfigurationController;
        public Action<string> onConsole;
        public readonly Dictionary<string, CPLLCSDKAttribute> Attributes = new();

        public CPLLCSDKDefinition(DriverControllerCreationArgs args) { Args = args; }

        public void addString(string name, string label, string description, string value, bool required, bool secret)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDefinition.addString {0} {1} {2}", name, required, secret));
            Args.Definition.Items.Add(new ConfigurationItem
            {
                Name = name, Label = label, Description = description, DefaultValue = value, IsRequired = required, IsSecret = secret,
            });
        }

        /// <summary>
        /// The item's value of the last pass, null when none.
        /// </summary>
        public string getString(string name)
        {
            return Attributes.TryGetValue(name, out CPLLCSDKAttribute __attribute) ? __attribute.Value : null;
        }
    }
}
