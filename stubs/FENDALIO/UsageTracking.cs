// Stands in for FENDALIO.UsageTracking, the outside usage tracking library: a token traces when a
// feature starts being used and, when disposed, for how long.
using System;
using System.Diagnostics;

namespace FENDALIO.UsageTracking
{
    public static class UsageTracking
    {
        public static UsageTrackingToken EnableUsageTracking(string feature, string product, bool enabled)
        {
            return new UsageTrackingToken(product + "/" + feature, enabled);
        }
    }

    public class UsageTrackingToken : IDisposable
    {
        private readonly string _name;
        private readonly bool _enabled;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public UsageTrackingToken(string name, bool enabled)
        {
            _name = name;
            _enabled = enabled;
            if (_enabled)
            {
                Trace.WriteLine("Usage start: " + _name);
            }
        }

        public void Dispose()
        {
            if (_enabled)
            {
                Trace.WriteLine(string.Format("Usage end: {0} after {1} ms", _name, _watch.ElapsedMilliseconds));
            }
        }
    }
}
