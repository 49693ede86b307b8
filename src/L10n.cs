using System;
using System.Text.RegularExpressions;

namespace PowerpointTimeroverlay
{
    /// <summary>The German text is its own key; %d and %@ take the arguments in order.</summary>
    internal static class L10n
    {
        public static string T(string key, params object[] args)
        {
            int next = 0;
            return Regex.Replace(key, "%[d@]",
                m => next < args.Length ? Convert.ToString(args[next++]) : m.Value);
        }
    }
}
