using System;

namespace ZalraRia.Keel.Performance
{
    // Decides reuse against a clock this library never reads; the caller passes `now`.
    // Reset() starts over.
    public sealed class RefreshGate
    {
        private readonly double interval;
        private bool started;
        private double next;
        public RefreshGate(double intervalSeconds) { interval = double.IsNaN(intervalSeconds) ? 0.0 : Math.Max(0.0, intervalSeconds); }

        public bool Due(double now)
        {
            if (started && now >= next - interval && now < next) return false;
            started = true; next = now + interval;
            return true;
        }

        public void Reset() => started = false;
    }

    // "Has this value changed?", as a caller-owned gate. The first call is
    // always true; Reset() starts over.
    public sealed class ChangeGate<T>
    {
        private bool has;
        private T last;
        public bool Changed(T value)
        {
            if (has && System.Collections.Generic.EqualityComparer<T>.Default.Equals(last, value)) return false;
            last = value; has = true;
            return true;
        }

        public void Reset() => has = false;
    }
}
