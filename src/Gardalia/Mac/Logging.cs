using System;

namespace Gardalia.Mac
{
    /// <summary>
    /// Writes to the host's log at four levels; messages take string.Format arguments.
    /// </summary>
    public static class Logging
    {
        public static void LogNormal(string format, params object[] args)
        {
            Facade.LogNormal(Format(format, args));
        }

        public static void LogVerbose(string format, params object[] args)
        {
            Facade.LogVerbose(Format(format, args));
        }

        public static void LogDetail(string format, params object[] args)
        {
            Facade.LogDetail(Format(format, args));
        }

        public static void LogError(string format, params object[] args)
        {
            Facade.LogError(Format(format, args));
        }

        public static void LogNormal(Exception e)
        {
            Facade.LogNormal(e.ToString());
        }

        public static void LogError(Exception e)
        {
            Facade.LogError(e.ToString());
        }

        static string Format(string format, object[] args)
        {
            if (format == null) return string.Empty;
            if (args == null || args.Length == 0) return format;
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(" ", Array.ConvertAll(args, a => a == null ? "null" : a.ToString()));
            }
        }
    }
}
