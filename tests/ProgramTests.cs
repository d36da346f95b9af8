/*
 * Runs the built service as its own process from a copy of the build folder and stops it with
 * SIGINT, once with and once without a Serilog section in appsettings.json. Nothing listens on the
 * configured port, so each pass fails and logs an exchange error. The test checks for a zero exit
 * code and that the start and stop messages reach each log. With the section that log is
 * serilog.log. Without it the logs are a file under the LogPath folder Daily and one under
 * EventLog, and exchange errors go to the Failures folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace SMEVService.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Program_StartsFromConsoleLogsAndStopsOnCtrlC(bool serilogSection)
        {
            // A copy of the build with its own appsettings.json; no SMEV listens on the port.
            var folder = Support.NewFolder();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // LogPath and ErrorsPath get distinct names so the checks below can tell where each
            // log went.
            var settings = new Dictionary<string, object>
            {
                ["Configuration"] = new
                {
                    Host = "localhost",
                    Port = SmevStandIn.FreePort(),
                    OutPath = "Out",
                    InPath = "In",
                    SmevConfig = new { LogPath = "Daily", ErrorsPath = "Failures" }
                }
            };
            if (serilogSection)
            {
                settings["Serilog"] = new
                {
                    Using = new[] { "Serilog.Sinks.File" },
                    WriteTo = new[] { new { Name = "File", Args = new { path = Path.Combine(folder, "serilog.log") } } }
                };
            }

            File.WriteAllText(Path.Combine(folder, "appsettings.json"), JsonSerializer.Serialize(settings));

            // env gives back SIGINT, which a shell leaves ignored for what it starts in the background.
            var process = Process.Start(new ProcessStartInfo("env")
            {
                ArgumentList = { "--default-signal=INT", "dotnet", Path.Combine(folder, "SMEVService.dll") },
                RedirectStandardOutput = true
            });
            var output = new ConcurrentQueue<string>();
            process.OutputDataReceived += (_, e) => output.Enqueue(e.Data ?? "");
            process.BeginOutputReadLine();
            // Waiting for an exchange error as well makes sure at least one pass ran before the
            // stop.
            Support.WaitFor(() => output.Any(l => l.Contains("AppService запущен")) && output.Any(l => l.Contains("Ошибка обмена со СМЭВ")));
            // kill -INT delivers the same signal as Ctrl+C in a console.
            Process.Start("kill", $"-INT {process.Id}").WaitForExit();
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);

            // Single fails unless exactly one file sits in the day's yyyy-MM-dd subfolder, and
            // exactly one in EventLog.
            var logs = serilogSection
                ? new[] { Path.Combine(folder, "serilog.log") }
                : new[]
                {
                    Directory.GetFiles(Path.Combine(folder, "Daily", DateTime.Now.ToString("yyyy-MM-dd"))).Single(),
                    Directory.GetFiles(Path.Combine(folder, "EventLog")).Single()
                };
            foreach (var log in logs)
            {
                var text = File.ReadAllText(log);
                Assert.Contains("запущен", text);
                Assert.Contains("AppService остановлен", text);
            }

            // The Daily folder must appear only when no Serilog section is given.
            Assert.Equal(!serilogSection, Directory.Exists(Path.Combine(folder, "Daily")));
            if (!serilogSection)
            {
                var errors = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Failures")).Single());
                Assert.Contains("Ошибка обмена со СМЭВ", errors);
                Assert.DoesNotContain("запущен", errors);
            }
        }
    }
}
