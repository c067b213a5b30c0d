// Stand-in for the maker's older logger LSH.Common.Logger (outside code that can't be had): writes
// to Serilog's shared logger, which the program's own Log sets up.
using System;

namespace LSH.Common.Logger
{
    public static class Log
    {
        public static void Info(string message) => Serilog.Log.Information("{Message:l}", message);

        public static void Error(string message) => Serilog.Log.Error("{Message:l}", message);

        public static void Error(Exception exception, string message) => Serilog.Log.Error(exception, "{Message:l}", message);
    }
}
