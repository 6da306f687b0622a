/*
 * Ramps a ushort value with System.Timers timers, either one step at a time while Raise or Lower
 * is held, or toward a target with Ramp, and raises onAnalog after changes. All state is guarded
 * by Lock. stopTimer() stops the active timer and bumps _switch, so callbacks from an earlier ramp
 * see a different generation and return. Each value write bumps _change, and _trigger hands the
 * latest value to onAnalog outside the lock, one caller at a time, until _committed catches up.
 * Static helpers convert between 0-100 percentages and the 0-65535 scale.
 */
using System;
using System.Timers;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Handles a new value of SOLNOTECAnalog.onAnalog, as Crestron 0-65535.
    /// </summary>
    public delegate void SOLNOTECAnalogChanged(ushort value);

    /// <summary>
    /// Ramps an ushort value that is in Crestron format 0-65535 which is not linearly mapped
    /// to 0% to 100% values but rather mapped to 0% to 99%, 1% to 100%, from a Raise or Lower
    /// start (pressed) that could be released early and is timer based on an increment amount.
    /// </summary>
    public class SOLNOTECAnalog : IDisposable
    {
        /// <summary>
        /// Event emitted whenever the ramped value changes.
        /// </summary>
        public event SOLNOTECAnalogChanged? onAnalog;
        /// <summary>
        /// Delegate for handling exceptions from both inner and outer sources.
        /// </summary>
        public Action<string, Exception>? onException;

        /// <summary>
        /// Single Crestron 0% Value
        /// </summary>
        public const ushort Crestron0Percent = 0;
        /// <summary>
        /// Single Crestron 1% Value
        /// </summary>
        public const ushort Crestron1Percent = 658;
        /// <summary>
        /// Single Crestron 99% Value
        /// </summary>
        public const ushort Crestron99Percent = 65142;
        /// <summary>
        /// Single Crestron 100% Value
        /// </summary>
        public const ushort Crestron100Percent = 65535;

        /// <summary>
        /// Default constructor with assigned defaults.
        /// </summary>
        public SOLNOTECAnalog()
        {
            // Defaults: a range of 0 to 100, a 250 ms wait before repeating, then 100 ms per step.
            Min = 0;
            Max = 100;
            incrementTimer = 100;           // <--- speed  100 = 1%/100mS = 0/65535 to 65535/65535 = 10sec
            startTimer = 250;               // <--- startup
        }

        /// <summary>
        /// Minimum Analog value allowed percentage 0-100
        /// </summary>
        public ushort Min
        {
            get { return _Min; }
            set { _Min = value; }
        }
        private ushort _Min;
        /// <summary>
        /// Maximum Analog value allowed percentage 0-100
        /// </summary>
        public ushort Max
        {
            get { return _Max; }
            set { _Max = value; }
        }
        private ushort _Max;

        /// <summary>
        /// Interval in milliseconds per percentage increment or decrement
        /// </summary>
        public ushort incrementTimer
        {
            get { return _IncrementTimer; }
            set { _IncrementTimer = value; }
        }
        private ushort _IncrementTimer;
        /// <summary>
        /// Delay continue hold of Raise or Lower then increment key Timer
        /// </summary>
        public ushort startTimer
        {
            get { return _StartTimer; }
            set { _StartTimer = value; }
        }
        private ushort _StartTimer;

        /// <summary>
        /// Current ramped Analog value as Crestron 0-65535
        /// </summary>
        public ushort uShortValue
        {
            get { lock (Lock) { return _shortValue; } }
            set { lock (Lock) { _shortValue = value; } }
        }
        private ushort _shortValue;

        private readonly object Lock = new object();

        /// <summary>
        /// Formatted ToString.
        /// </summary>
        /// <returns>Human readable SOLNOTECAnalog string.</returns>
        public override string ToString()
        {
            return string.Format("[{0}];uShort={1}", base.ToString(), uShortValue);
        }

        /// <summary>
        /// Perform operation based on press state.
        /// </summary>
        /// <param name="press">Press = true, Release = false.</param>
        public void Raise(bool press)
        {
            if (press)
                start(true);
            else
                Stop();
        }

        /// <summary>
        /// Perform operation based on press state.
        /// </summary>
        /// <param name="press">Press = true, Release = false.</param>
        public void Lower(bool press)
        {
            if (press)
                start(false);
            else
                Stop();
        }

        /// <summary>
        /// Manually update the 'uShortValue' e.g. on a Fader pulling to current/new level.
        /// </summary>
        /// <param name="analog">Crestron 0-65535 scaled.</param>
        public void updateAnalog(ushort analog)
        {
            // Set under the lock and reported outside it. A running ramp is not stopped, so its
            // next tick continues from this value.
            lock (Lock) set(analog);
            _trigger();
        }

        /// <summary>
        /// Stops continuing perform operation - basically a 'Release'.
        /// </summary>
        public void Stop()
        {
            // Bumps _switch and disposes the timer; no event is raised because the value does not
            // change.
            lock (Lock) stopTimer();
        }

        /// <summary>
        /// Cleanup and disposition.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Simple function to Instantly Ramp to target value restricted to time length to achieve this.
        /// </summary>
        /// <param name="target">Crestron 0-65535 target value.</param>
        public void Ramp(ushort target)
        {
            // Stops any running ramp, then moves one unit per tick toward target with a repeating
            // timer, so a larger distance is covered with shorter ticks.
            bool notify = false;
            lock (Lock)
            {
                stopTimer();                                // Supported - Stop
                ushort current = _shortValue;               // from

                if (target == current)
                {
                    set(target);
                    notify = true;
                }
                else
                {
                    double interval = 2000.0 / Math.Abs(target - current);   // <--- 2 seconds maximum 0-100

                    // Ticks shorter than 150 ms are merged. For example, a distance of 40 gives 50
                    // ms, so exec becomes round(3)+1 = 4 steps per 150 ms tick. A distance of 10
                    // gives 200 ms and one step per tick, 2 seconds in all.
                    int exec = 1;
                    if (interval < 150)
                    {
                        exec = (int)Math.Round(150.0 / interval) + 1;
                        interval = 150;
                    }
                    bool rise = target > current;
                    int __switch = _switch;
                    _timer = new Timer(interval) { AutoReset = true };
                    _timer.Elapsed += delegate
                    {
                        lock (Lock)
                        {
                            // A newer generation, or the value already at target, makes the tick
                            // return without stepping or notifying.
                            if (__switch != _switch || target == _shortValue) return;

                            for (int i = 0; i < exec; i++)
                            {
                                // Moves one unit toward target and clamps at target, so the value
                                // never passes it.
                                ushort next = rise
                                        ? ((_shortValue + 1) <= target ? (ushort)(_shortValue + 1) : target)
                                        : ((_shortValue - 1) >= target ? (ushort)(_shortValue - 1) : target);
                                set(next);
                                if (_shortValue == target)
                                {
                                    stopTimer();                // Stop
                                    break;
                                }
                            }
                        }
                        // Reported after leaving the lock, so onAnalog handlers never run while
                        // Lock is held.
                        _trigger();
                    };
                    _timer.Start();
                }
            }
            // Equal target: nothing ramps, but a notification is still sent because set bumped
            // _change.
            if (notify) _trigger();
        }

        /// <summary>
        /// Converts from Crestron Percentage step to value 0-65535.
        /// </summary>
        /// <param name="percentage">0 to 100 value to convert to Crestron 0-65535.</param>
        /// <returns>Crestron USHORT value 0-65535.</returns>
        public static ushort ToCrestron(int percentage)
        {
            // Examples: 50 gives 50 × 658 = 32900 and 99 gives 65142. Anything at or above 100
            // gives 65535, so 100 maps to the full scale rather than 65800.
            if (percentage <= 0) return Crestron0Percent;
            if (percentage >= 100) return Crestron100Percent;
            return (ushort)(percentage * Crestron1Percent);
        }

        /// <summary>
        /// Converts from Crestron value 0-65535 to Percentage step.
        /// </summary>
        /// <param name="analog">Crestron 0-65535 to convert to 0-100.</param>
        /// <returns>0 to 100 value.</returns>
        public static ushort FromCrestron(ushort analog)
        {
            if (analog == Crestron100Percent) return 100;           // just to make up after the 1:658.45f == 65535:100.05791504f
            // Rounds to the nearest step: 32900 / 658 = 50.0, plus 0.5 truncates to 50; 65142
            // gives 99.
            return (ushort)(analog / (float)Crestron1Percent + 0.5f);
        }

        /// <summary>
        /// Scales a short value into a percentage form, 0-100, inLow:inHigh:outLow:outHigh.
        /// </summary>
        /// <param name="value">Source value to be scaled.</param>
        /// <param name="inLow">0%.</param>
        /// <param name="inHigh">100%.</param>
        /// <param name="outLow">0%.</param>
        /// <param name="outHigh">100%.</param>
        /// <returns>Scaled value from 'in' to 'out' for 'value'.</returns>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            // Equal input ends would divide by zero, so outLow is returned.
            if (inHigh == inLow)
                return outLow;
            // Example: value 5 with input 0..10 and output 0..100 gives 50; the cast truncates any
            // fraction toward zero.
            return (short)((((float)(value - inLow) / (inHigh - inLow)) * (outHigh - outLow)) + outLow);
        }

        /// <summary>
        /// Restricts incrementing value to Min:Max range.
        /// </summary>
        /// <param name="percentage">Value to increment.</param>
        /// <returns>Crestron USHORT incremented 0-65535 restricted 0:1:2:..:99:100. value.</returns>
        public ushort IncrementCrestron(ushort percentage)
        {
            // Only Max is checked; a value below Min is still raised by one.
            if (percentage < Max)
                percentage += 1;
            return percentage;
        }

        /// <summary>
        /// Restricts decrementing value to Min:Max range.
        /// </summary>
        /// <param name="percentage">Value to decrement.</param>
        /// <returns>Crestron USHORT decremented 0-65535 restricted 0:1:2:..:99:100. value.</returns>
        public ushort DecrementCrestron(ushort percentage)
        {
            // Only Min is checked; a value above Max is still lowered by one.
            if (percentage > Min)
                percentage -= 1;
            return percentage;
        }

        /// <summary>
        /// Stops any ramp and takes one step at once. If the limit is not yet reached, it starts a
        /// one-shot startTimer delay whose callback steps again and, if still short of the limit,
        /// replaces itself with a repeating incrementTimer timer that runs until the limit is
        /// reached.
        /// </summary>
        private void start(bool up)
        {
            lock (Lock)
            {
                stopTimer();                                // Supported - Stop

                if (step(up))
                {
                    int __switch = _switch;
                    // Math.Max keeps the interval at least 1 ms, since System.Timers.Timer rejects
                    // an interval of zero.
                    _timer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                    _timer.Elapsed += delegate
                    {
                        lock (Lock)
                        {
                            // A release or a newer press changed _switch, so this earlier callback
                            // does nothing.
                            if (__switch != _switch) return;
                            if (step(up))
                            {
                                // _timer is replaced so that stopTimer() always stops whichever
                                // timer is current.
                                _timer?.Dispose();
                                _timer = new Timer(Math.Max((int)incrementTimer, 1)) { AutoReset = true };
                                _timer.Elapsed += delegate
                                {
                                    lock (Lock)
                                    {
                                        if (__switch != _switch) return;
                                        if (!step(up)) stopTimer();
                                    }
                                    _trigger();
                                };
                                _timer.Start();
                            }
                            else stopTimer();
                        }
                        _trigger();
                    };
                    _timer.Start();
                }
            }
            // Reports the immediate first step.
            _trigger();
        }

        /// <summary>
        /// Moves _shortValue one percent toward Max or Min and returns whether another step is
        /// possible. With Max 100, 98% becomes 99% and returns true; 99% becomes 100% (65535) and
        /// returns false. Callers hold Lock.
        /// </summary>
        private bool step(bool up)
        {
            ushort was = FromCrestron(_shortValue);
            ushort now = up
                ? ((was < Max) ? (ushort)(was + 1) : Max)
                : ((was > Min) ? (ushort)(was - 1) : Min);
            set(ToCrestron(now));
            return up ? now < Max : now > Min;
        }

        /// <summary>
        /// _change counts every write so _trigger can tell whether an unreported value exists.
        /// </summary>
        private void set(ushort value) { _shortValue = value; _change++; }

        /// <summary>
        /// Called under Lock; the _switch bump makes callbacks already queued by the disposed timer
        /// return.
        /// </summary>
        private void stopTimer() { _switch++; if (_timer == null) return; _timer.Stop(); _timer.Dispose(); _timer = null; }

        private int _switch;
        private Timer? _timer;
        private int _change;
        private int _committed;
        private int _evaluation = 0;

        /// <summary>
        /// Only the caller that wins the _evaluation flag invokes onAnalog, each time reading the
        /// newest value, until _committed equals _change; other callers return at once. After the
        /// flag is cleared, the outer loop checks again so that a change from a caller that was
        /// turned away is not left unreported. Handler exceptions go to onException and do not stop
        /// delivery.
        /// </summary>
        private void _trigger()
        {
            while (true)
            {
                if (System.Threading.Interlocked.CompareExchange(ref _evaluation, 1, 0) != 0) return;
                try
                {
                    while (true)
                    {
                        ushort value;
                        lock (Lock)
                        {
                            if (_change == _committed) break;
                            _committed = _change;
                            value = _shortValue;
                        }
                        try { onAnalog?.Invoke(value); }
                        catch (Exception e) { onException?.Invoke("SOLNOTECAnalog._trigger", e); }
                    }
                }
                finally { System.Threading.Volatile.Write(ref _evaluation, 0); }
                lock (Lock) { if (_change == _committed) break; }
            }
        }
    }
}
