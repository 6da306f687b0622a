/*
 * The driver's licence: asks the licence server whether the configured key licenses this assembly
 * under the ID and bundle from the driver's settings (both opaque, handed on as they are), when the
 * key changes and again every given number of seconds. onLicensed follows each answer.
 */
using System;
using System.Reflection;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class LicenseKey : IDisposable
    {
        public Action onLicensed;
        public bool isLicensed { get; private set; }

        private readonly object _lock = new();
        private readonly string _product;
        private readonly SOLNOTECPolling _polling;
        private string _id;
        private string _bundle;
        private string _key;

        public LicenseKey(Assembly assembly, int seconds)
        {
            _product = assembly.GetName().FullName;
            _polling = new SOLNOTECPolling { onTimedout = ask };
            _polling.Start(seconds);
        }

        public void setID(string id) { _id = id; }
        public void setBundle(string bundle) { _bundle = bundle; }

        /// <summary>
        /// Takes the key of a configuration pass (none when the driver has no key prompt) and asks
        /// again when it changed.
        /// </summary>
        public void applyKey(bool found, bool changed, string key)
        {
            lock (_lock) _key = found ? key : null;
            if (changed) ask();
        }

        public void Dispose() { _polling.Dispose(); }

        private void ask()
        {
            lock (_lock) isLicensed = LicenseServer.isLicensed(_product, _id, _bundle, _key);
            onLicensed?.Invoke();
        }
    }
}
