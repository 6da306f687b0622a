/*
 * Tells whether a driver is being debugged: on while it was created on, while alsoOn() answers true
 * (the host's debug flag), or while a flag file named after the module (<module>.debug) lies beside
 * the assembly. Start() checks every second and calls onChanged on each change. Log writes through
 * the Logger, a <module>.log file beside the assembly, and onConsole.
 */
using System;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.Support
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public readonly SOLNOTECLogger Logger;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        public Action<bool> onChanged;
        public Func<bool> alsoOn;
        public bool isOn { get; private set; }

        private readonly bool _on;
        private readonly string _flag;
        private SOLNOTECPolling _polling;

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool on)
        {
            string __folder = Path.GetDirectoryName(assembly.Location);
            _on = on;
            _flag = Path.Combine(__folder, module + ".debug");
            Logger = new SOLNOTECLogger(Path.Combine(__folder, module + ".log"));
            isOn = evaluate();
        }

        public void Log(string m)
        {
            Logger.write(m);
            onConsole?.Invoke(m);
        }

        public void Start()
        {
            _polling = new SOLNOTECPolling { onException = onException, onTimedout = check };
            _polling.Start(1);
        }

        public void Dispose() { _polling?.Dispose(); }

        private bool evaluate() { return _on || (alsoOn?.Invoke() ?? false) || File.Exists(_flag); }

        private void check()
        {
            bool __on = evaluate();
            if (__on == isOn) return;
            isOn = __on;
            onChanged?.Invoke(__on);
        }
    }
}
