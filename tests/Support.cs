/*
 * Helpers shared by the tests. SmevStandIn runs the Smev.dll process from the test output folder
 * on a chosen or free loopback port and speaks its frames, each a length-prefixed string written
 * by BinaryWriter. TestLogger records what the code under test logs. Support makes temporary
 * folders, options with short intervals, and a polling wait.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Smev.Server;
using Xunit;

namespace SMEVService.Tests
{
    // The SMEV stand-in of stubs/ as a process on a port of this machine, and a client of its frames.
    public sealed class SmevStandIn : IDisposable
    {
        private readonly Process _process;

        public SmevStandIn(int port = 0)
        {
            // Port 0 picks a free port; passing a port lets a new process take over the port of a
            // killed one.
            Port = port == 0 ? FreePort() : port;
            _process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Smev.dll"), Port.ToString() },
                RedirectStandardOutput = true
            });
            // The process prints this line after it starts listening, so once the read returns,
            // connections will be accepted.
            _process.StandardOutput.ReadLine();
        }

        public int Port { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped so the process can bind the port it found.
            listener.Stop();
            return port;
        }

        public string[] Call(int answers, params string[] frames)
        {
            using var client = new TcpClient(IPAddress.Loopback.ToString(), Port);
            var writer = new BinaryWriter(client.GetStream());
            var reader = new BinaryReader(client.GetStream());
            foreach (var frame in frames)
            {
                writer.Write(frame);
            }

            // answers must match the frames SMEV writes back, or ReadString blocks: Call(1,
            // "SendRequest", "<a/>") yields [id], and Call(2, "GetRequest") yields [id, message].
            return Enumerable.Range(0, answers).Select(_ => reader.ReadString()).ToArray();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    // Keeps each logged message as "Level: text".
    public class TestLogger<T> : ILogger<T>
    {
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            Messages.Enqueue($"{logLevel}: {formatter(state, exception)}");
        }
    }

    public static class Support
    {
        public static string NewFolder()
        {
            var folder = Directory.CreateTempSubdirectory("smev").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "Out"));
            return folder;
        }

        /// <summary>
        /// Out and In are absolute, so Path.Combine drops the executable folder that Starter and
        /// GetRequest combine them with. 200 ms instead of the default 5000 keeps passes frequent.
        /// </summary>
        public static IOptionsMonitor<Configuration> Settings(int port, string folder) =>
            new ServiceCollection()
                .Configure<Configuration>(config =>
                {
                    config.Host = IPAddress.Loopback.ToString();
                    config.Port = port;
                    config.OutPath = Path.Combine(folder, "Out");
                    config.InPath = Path.Combine(folder, "In");
                    config.Interval = 200;
                })
                .BuildServiceProvider()
                .GetRequiredService<IOptionsMonitor<Configuration>>();

        public static void WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 100 ms and fails the test after 30 s.
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "условие не выполнилось за 30 с");
                Thread.Sleep(100);
            }
        }
    }
}
