/*
 * Does the host's part for the virtual security system: creates the driver, prints the prompts it
 * defined, applies the Initialize step, then reads one command a line from standard input and, after
 * each, prints what the driver published for the host. At the end of input it disposes the driver.
 *   config Name=value ...    a configuration pass with the changed values
 *   arm Operation [code]     an arming request (Disarm, Away, Stay, ...)
 *   button Key               a function-button press
 *   update                   the host's refresh
 *   debug on|off             the host logger's debug flag
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Virtual.SecuritySystem;

namespace SOLNOTEC.Example
{
    public static class Program
    {
        public static void Main()
        {
            DriverControllerCreationArgs __args = new();
            DriverImplementationResources __resources = new();
            Extension __driver = new(__args, __resources);

            // The host keeps every prompt's value, starting from its default, and hands them all on
            // in each pass.
            Dictionary<string, DriverEntityValue?> __values = new();
            foreach (ConfigurationItem __item in __args.Definition.Items)
            {
                Console.WriteLine("prompt {0}: {1} - {2} (default '{3}', required {4})",
                    __item.Name, __item.Label, __item.Description, __item.DefaultValue, __item.IsRequired);
                __values[__item.Name] = new DriverEntityValue(__item.DefaultValue);
            }
            showErrors(__driver.ConfigurationController.ApplyConfigurationItemValues(default, "Initialize", __values));

            // The host reaches the security system only through the entity its link made reachable.
            CPLLCSDKDeviceSecuritySystem __security = __driver.Entities.Values.OfType<CPLLCSDKDeviceSecuritySystem>().First();

            string __line;
            while ((__line = Console.ReadLine()) != null)
            {
                string[] __words = __line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (__words.Length == 0) continue;
                try
                {
                    switch (__words[0])
                    {
                        case "config":
                            foreach (string __pair in __words.Skip(1))
                            {
                                string[] __parts = __pair.Split('=', 2);
                                __values[__parts[0]] = new DriverEntityValue(__parts.Length > 1 ? __parts[1] : string.Empty);
                            }
                            showErrors(__driver.ConfigurationController.ApplyConfigurationItemValues(default, "Configure", __values));
                            break;
                        case "arm":
                            __security.setArmingMode(Enum.Parse<SOLNOTECSecuritySystemArmingOperation>(__words[1], true), __words.Length > 2 ? __words[2] : null);
                            break;
                        case "button":
                            __security.triggerFunctionButton(__words[1]);
                            break;
                        case "update":
                            __driver.onUpdate();
                            break;
                        case "debug":
                            __resources.InitLogger.DebugEnabled = __words[1] == "on";
                            break;
                        default:
                            Console.WriteLine("unknown command: {0}", __words[0]);
                            break;
                    }
                }
                catch (Exception e) { Console.WriteLine("{0}: {1}", __line, e.Message); }

                Console.WriteLine("published: armingMode={0} alarms=[{1}] ready={2} available={3} licensed={4}",
                    __security.armingMode, string.Join(",", __security.alarms), __security.isReady, __security.isAvailable, __security.isLicensed);
            }
            __driver.Dispose();
        }

        private static void showErrors(ConfigurationItemErrors errors)
        {
            if (errors == null) Console.WriteLine("errors: none");
            else foreach (KeyValuePair<string, string> __error in errors) Console.WriteLine("error {0}: {1}", __error.Key, __error.Value);
        }
    }
}
