using System;

namespace ZalraRia.Keel.Performance
{
    // Reuses a computed value while its frame and an owner stamp are unchanged.
    // Invalidate() forces the next Get to compute again.
    public sealed class FrameMemo<T>
    {
        private readonly Func<T> compute;
        private bool has;
        private long frame;
        private long stamp;
        private T value;
        public FrameMemo(Func<T> compute) { this.compute = compute ?? throw new ArgumentNullException(nameof(compute)); }

        public T Get(long currentFrame, long currentStamp)
        {
            if (has && frame == currentFrame && stamp == currentStamp) return value;
            var v = compute();
            value = v; frame = currentFrame; stamp = currentStamp; has = true;
            return v;
        }

        public void Invalidate() => has = false;
    }
}
