// Stand-in for UnityEngine.Time: seconds since the engine started.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time => (float)clock.Elapsed.TotalSeconds;
    }
}
