// Stand-in for Serilog.Sinks.EventLog, which the registry does not serve and whose Windows event
// log is not here: the events go into EventLog/<source>.log beside the executable instead.
using System.IO;
using System.Reflection;
using Serilog.Configuration;

namespace Serilog
{
    public static class EventLogLoggerConfigurationExtensions
    {
        // manageEventSource has no event source to create here and is left unused.
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration, string source,
            bool manageEventSource = false, string outputTemplate = "{Message}{NewLine}{Exception}")
        {
            string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return loggerConfiguration.File(Path.Combine(assemblyLocation, "EventLog", source + ".log"),
                outputTemplate: outputTemplate);
        }
    }
}
