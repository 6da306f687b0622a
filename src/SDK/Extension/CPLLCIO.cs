/*
 * Helpers for the prompts: completes the items before the host sees them, and puts the message of
 * an invalid address, login, token or URL on the matching item of a pass's errors.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCIO
    {
        public static bool isTesting() { return System.Diagnostics.Debugger.IsAttached; }

        /// <summary>
        /// An item without a label is shown under its name.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (ConfigurationItem __item in items)
                if (string.IsNullOrEmpty(__item.Label)) __item.Label = __item.Name;
        }

        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKDefinition definition)
        {
            invalid(eDict, definition, "Invalid IP address.", "IPAddress");
        }

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKDefinition definition)
        {
            invalid(eDict, definition, "Invalid username or password.", "Username", "Password");
        }

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKDefinition definition)
        {
            invalid(eDict, definition, "Invalid token.", "Token");
        }

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKDefinition definition)
        {
            invalid(eDict, definition, "Invalid URL.", "URL");
        }

        private static void invalid(Dictionary<string, string> eDict, CPLLCSDKDefinition definition, string message, params string[] items)
        {
            definition.onConsole?.Invoke(string.Format("CPLLCIO.invalid {0} {1}", string.Join(",", items), message));
            foreach (string __item in items) eDict[__item] = message;
        }
    }
}
