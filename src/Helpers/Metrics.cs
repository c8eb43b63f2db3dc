using System.Diagnostics;

namespace Braridex.IO.Helpers
{
    /// <summary>
    /// Times one frame. Passed by ref so the callee works on the caller's copy.
    /// </summary>
    internal struct Metrics
    {
        public enum MetricsMode
        {
            MeasureTime,
            Dummy
        }

        public Metrics(MetricsMode mode)
        {
            Stopwatch = new Stopwatch();
            // A dummy never starts, so its elapsed time stays zero.
            if (mode == MetricsMode.MeasureTime)
                Stopwatch.Start();
        }

        public Stopwatch Stopwatch { get; }

        public void Stop()
        {
            Stopwatch.Stop();
        }
    }
}
