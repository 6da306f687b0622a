/*
 * Stand-in for the host that loads the driver (Crestron's driver SDK on a controller), which no
 * registry serves. It holds only what src/ and example/ use: the creation args with the prompts the
 * driver defines, the resources with the host logger's debug flag, and the configuration controller
 * through which the host applies configuration passes to the driver.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.SimplSharp { }
namespace Crestron.DeviceDrivers.EntityModel { }
namespace Crestron.DeviceDrivers.EntityModel.Cloud { }

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// One value the host passes to the driver.
    /// </summary>
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(string value) { Value = value; }
        public string Value { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>
    /// A configuration item (prompt) that the driver defines and the host shows.
    /// </summary>
    public class ConfigurationItem
    {
        public string Name;
        public string Label;
        public string Description;
        public string DefaultValue;
        public bool IsRequired;
        public bool IsSecret;
    }

    public class DriverDefinition
    {
        public readonly List<ConfigurationItem> Items = new();
    }

    public class DriverControllerCreationArgs
    {
        public readonly DriverDefinition Definition = new();
    }

    public class DriverLogger
    {
        public volatile bool DebugEnabled;
    }

    public class DriverImplementationResources
    {
        public readonly DriverLogger InitLogger = new();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// The errors of a configuration pass, item name to message, for the host to show.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors) { }
    }

    public class DataDrivenConfigurationController
    {
        /// <summary>
        /// The default value is a normal pass; the driver names (ApplyConfigurationAction)2 its
        /// interim pass.
        /// </summary>
        public enum ApplyConfigurationAction { Apply }
    }

    /// <summary>
    /// Hands each configuration pass that the host applies to the driver's function.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(
            ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc _func;

        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc func)
        {
            _func = func;
        }

        public ConfigurationItemErrors ApplyConfigurationItemValues(
            ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _func(action, stepId, values);
        }
    }
}
