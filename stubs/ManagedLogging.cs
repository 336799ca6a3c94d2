// Stand-in for the product's ManagedLogging library: writes each line, formatted, to the console.
using System;

namespace ManagedLogging
{
    public class ManagedLoggerDynamic
    {
        private string name;
        public int Focus { get; set; }

        public void Initialize(string name, int log_debug_level, int msg_log_level, bool log_with_pid)
        {
            this.name = log_with_pid ? name + " " + Environment.ProcessId : name;
        }

        public void Log(string format, params object[] args)
        {
            Console.WriteLine("{0:u} {1} {2}", DateTime.Now, name, string.Format(format, args));
        }

        public void LogFunction(int level, string function, int code, string format, params object[] args)
        {
            Log(function + ": " + format, args);
        }

        public void LogFunction(string function, int code, string format, params object[] args)
        {
            Log(function + ": " + format, args);
        }
    }
}
