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
        public static string NormalizeMode(string mode)
        {
            // Null, blank or unrecognized input falls through to the default mode, so the result
            // is never null.
            string normalized = mode?.Trim().ToLowerInvariant();
            if (normalized == Resources.Messages.ek()) return Resources.Messages.ek();
            if (normalized == Resources.Messages.eL()) return Resources.Messages.eL();
            return Resources.Messages.EO();
        }

        /// <summary>Exactly the mode→string mapping the host applies.</summary>
        public static string GetBrowserArguments(string mode) => NormalizeMode(mode) switch
        {
            _ when NormalizeMode(mode) == Resources.Messages.ek() => Resources.Messages.el(),
            _ when NormalizeMode(mode) == Resources.Messages.eL() => Resources.Messages.eM(),
            _ => Resources.Messages.em(),
        };

        public static string ParseModeArgument(string[] args)
        {
            // Stops one short of the end so args[i + 1] always exists, which means a flag given last
            // with no value is ignored. The first occurrence wins, and null means the flag was
            // absent.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i].Equals(Resources.Messages.eN(), StringComparison.OrdinalIgnoreCase))
                    return NormalizeMode(args[i + 1]);
            }
            return null;
        }
    }
}
