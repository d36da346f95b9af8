/*
 * Builds and runs the generic host for the service. Settings come from an optional
 * appsettings.json in the executing assembly's folder, which is reloaded on change. The same file
 * is read a second time inside ConfigureLogging to bind SmevConfig and the Serilog settings. Under
 * the Windows service manager, AppService is started by SmevServiceLifetime. Otherwise it is
 * registered as a hosted service and the host gets a console lifetime. GetRequest is a hosted
 * service in both modes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using Smev.Server;

namespace SMEVService
{
    public class Application
    {
        public static async Task Main(string[] args)
        {
            string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Filled only inside the ConfigureLogging callback, where it supplies the log and
            // error folders.
            var smevConfig = new SmevConfig();
            
            var builder = Host
                .CreateDefaultBuilder()
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    config.SetBasePath(assemblyLocation);
                    config.AddJsonFile("appsettings.json", true, true);
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddWindowsService();

                    if (WindowsServiceHelpers.IsWindowsService())
                    {
                        // Because the last IHostLifetime registration is the one resolved, this
                        // replaces the lifetime registered by AddWindowsService. It creates its
                        // own AppService, so AppService is not added as a hosted service in this
                        // branch.
                        services.AddSingleton<IHostLifetime, SmevServiceLifetime>();
                    }
                    else
                    {
                        services.AddSingleton<IHostedService, AppService>();
                    }

                    // No logger instance is passed, so the provider writes through the static
                    // Log.Logger assigned at the end of ConfigureLogging. With dispose true, that
                    // logger is flushed and closed when the provider is disposed.
                    services.AddLogging(loggingBuilder => { loggingBuilder.AddSerilog(dispose: true); });

                    // конфигурация для запуска: OpenSocketChannel, GetObjects, Exchange
                    services.Configure<Configuration>(
                        hostContext.Configuration.GetSection("Configuration"));

                    // конфигурация для GetRequest
                    services.AddSingleton<IHostedService, GetRequest>();
                    // Both Configure calls target the same Configuration type, so both run in
                    // order on one instance. Keys in Configuration:GetRequest overwrite those from
                    // Configuration for every consumer of these options, not only for GetRequest.
                    services.Configure<Configuration>(
                        hostContext.Configuration.GetSection("Configuration:GetRequest"));

                })
                .ConfigureLogging((hostingContext, logging) =>
                {
                    var loggerConfiguration = new LoggerConfiguration();

                    string errorsPath;
                    string logPath;

                    var serilogSection = hostingContext.Configuration.GetSection("Serilog");

                    // A separate root built from the same appsettings.json, used both for binding
                    // SmevConfig and as the source of Serilog settings below.
                    var configuration = new ConfigurationBuilder();

                    configuration.SetBasePath(assemblyLocation);
                    configuration.AddJsonFile("appsettings.json", true, true);
                    var configurationRoot = configuration.Build();

                    // заполняем экземпляр smevConfig
                    configurationRoot.GetSection("Configuration:SmevConfig").Bind(smevConfig);

                    // An empty or missing LogPath falls back to Logs. Both folders are later
                    // combined with the assembly directory, so a relative value lands beside the
                    // executable and an absolute value replaces it.
                    logPath = string.IsNullOrEmpty(smevConfig.LogPath) ? "Logs" : smevConfig.LogPath;

                    errorsPath = string.IsNullOrEmpty(smevConfig.ErrorsPath) ? "Errors" : smevConfig.ErrorsPath;

                    var log = "";
                    // The section's existence is checked on the host configuration, but the
                    // settings are then read from the file-only root built above.
                    if (serilogSection.Exists())
                    {
                        //Для логирования используется конфигурационный файл
                        loggerConfiguration.ReadFrom.Configuration(configurationRoot, "Serilog");

                        log = "Для логирования используется конфигурационный файл.";
                    }
                    else
                    {
                        //Для логирования используются настройки по-умолчанию
                        loggerConfiguration.ReadFrom.Configuration(configurationRoot)
                            .WriteTo.Async(conf =>
                            {
                                // All sinks in this block share one background worker with a
                                // 10000-event buffer. Events are grouped by the calendar day of
                                // their timestamp, so events stamped 23:59 and 00:01 go to two
                                // folders named yyyy-MM-dd. sinkMapCountLimit 1 keeps only one
                                // day's sink open at a time.
                                conf.Map(
                                    le => new DateTime(le.Timestamp.Year, le.Timestamp.Month, le.Timestamp.Day),
                                    (day, wt) =>
                                    {
                                        // Inside each day folder the file rolls daily, keeps 7
                                        // files and caps one file at 1024*1024*1024 =
                                        // 1,073,741,824 bytes, at which point writing to that file
                                        // stops.
                                        wt.File(Path.Combine(assemblyLocation, logPath, $"{day:yyyy-MM-dd}", "Log_.log"),
                                            outputTemplate:
                                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:t4}] {Message:j}{NewLine}",
                                            rollingInterval: RollingInterval.Day,
                                            retainedFileCountLimit: 7,
                                            fileSizeLimitBytes: 1024 * 1024 * 1024
                                            );
                                    },
                                    sinkMapCountLimit: 1);

                                conf.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                                    theme: AnsiConsoleTheme.Code);

                                // Only Error and higher levels reach this file. Because it rolls
                                // daily, the date is appended to the Errors_ name.
                                conf.File(Path.Combine(assemblyLocation, errorsPath, "Errors_.log"),
                                    LogEventLevel.Error,
                                    outputTemplate:
                                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:t4}] {Message:j}{NewLine}",
                                    rollingInterval: RollingInterval.Day,
                                    retainedFileCountLimit: 7,
                                    fileSizeLimitBytes: 1024 * 1024 * 1024);

                                // With manageEventSource true, the sink creates the event source
                                // if it does not already exist.
                                conf.EventLog("SMEVService App",
                                    manageEventSource: true,
                                    outputTemplate: "{Message}{NewLine}{Exception}");
                            },
                            10000);

                        log = "Для логирования используются настройки по-умолчанию.";
                    }   

                    // This static logger is what the Serilog provider added in ConfigureServices
                    // writes to.
                    Log.Logger = loggerConfiguration.CreateLogger();
                    Log.Information(log);
                });

            // Outside the service manager, the console lifetime stops the host on Ctrl+C or a
            // termination signal.
            if (!WindowsServiceHelpers.IsWindowsService())
            {
                builder.UseConsoleLifetime();
            }

            await builder.Build().RunAsync();
        }

    }
}
