// Stand-in for the Ares engine's logger: each call prints one line; a failed Assert prints and goes on.
using System;

namespace AresInterop
{
    public static class Logger
    {
        /// <summary>Where lines go; the host and tests may point it elsewhere.</summary>
        public static Action<string> Output = Console.WriteLine;

        public static void Trace(string asText, params object[] aArgs) { Output("[trace] " + Format(asText, aArgs)); }
        public static void Log(string asText, params object[] aArgs) { Output("[log] " + Format(asText, aArgs)); }
        public static void Warn(string asText, params object[] aArgs) { Output("[warn] " + Format(asText, aArgs)); }
        public static void Error(string asText, params object[] aArgs) { Output("[error] " + Format(asText, aArgs)); }

        static string Format(string asText, object[] aArgs)
        {
            return aArgs.Length > 0 ? string.Format(asText, aArgs) : asText;
        }

        public static void Assert(bool abCondition, string asText)
        {
            if (!abCondition)
                Output("[assert] " + asText);
        }

        public static void Assert(bool abCondition)
        {
            Assert(abCondition, "assertion failed");
        }
    }
}
