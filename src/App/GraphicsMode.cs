using System;

namespace App
{
    internal static class GraphicsMode
    {
        public const string Auto = "auto";
        public const string Compat = "compat";
        public const string Software = "software";

        public static string Mode { get; set; } = Resources.Messages.EO();

        private const string Common = "--disable-background-timer-throttling " +
                                      "--disable-renderer-backgrounding " +
                                      "--disable-backgrounding-occluded-windows";

        /// <summary>Normalizes the requested mode; unknown values fall back to the default.</summary>
        public static string NormalizeMode(string m)
        {
            // Null, blank or unrecognized input falls through to the default mode, so the result
            // is never null.
            string v = m?.Trim().ToLowerInvariant();
            if (v == Resources.Messages.ek()) return Resources.Messages.ek();
            if (v == Resources.Messages.eL()) return Resources.Messages.eL();
            return Resources.Messages.EO();
        }

        /// <summary>Exactly the mode→string mapping the host applies.</summary>
        public static string GetBrowserArguments(string m) => NormalizeMode(m) switch
        {
            _ when NormalizeMode(m) == Resources.Messages.ek() => Resources.Messages.el(),
            _ when NormalizeMode(m) == Resources.Messages.eL() => Resources.Messages.eM(),
            _ => Resources.Messages.em(),
        };

        public static string ParseModeArgument(string[] v)
        {
            // Stops one short of the end so v[i + 1] always exists, which means a flag given last
            // with no value is ignored. The first occurrence wins, and null means the flag was
            // absent.
            for (int i = 0; i < v.Length - 1; i++)
            {
                if (v[i].Equals(Resources.Messages.eN(), StringComparison.OrdinalIgnoreCase))
                    return NormalizeMode(v[i + 1]);
            }
            return null;
        }
    }
}
