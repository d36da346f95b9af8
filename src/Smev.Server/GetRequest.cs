/*
 * Pulls requests from SMEV, one per TCP connection. Each pass of ExecuteAsync reads the current
 * settings, and Receive sends a GetRequest frame and reads back a message id and a message. A
 * non-empty id is saved as a file of that name in the incoming folder, and the loop asks again at
 * once. An empty id or a failure makes the loop wait Interval ms first.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Smev.Server
{
    /// <summary>
    /// Receives SMEV's requests into the incoming folder, one GetRequest after another.
    /// </summary>
    public class GetRequest : BackgroundService
    {
        private readonly ILogger _logger;
        private readonly IOptionsMonitor<Configuration> _smevConfig;

        public GetRequest(ILogger<GetRequest> logger, IOptionsMonitor<Configuration> smevConfig)
        {
            _logger = logger;
            _smevConfig = smevConfig;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var config = _smevConfig.CurrentValue;
                try
                {
                    // A received request is followed at once by the next GetRequest.
                    if (await Receive(config, stoppingToken))
                    {
                        continue;
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // The filter lets cancellation exceptions leave the loop; any other failure is
                    // logged with its message only and then followed by the pause below.
                    _logger.LogError("Ошибка получения запроса из СМЭВ {Host}:{Port}: {Error}", config.Host, config.Port, ex.Message);
                }

                await Task.Delay(config.Interval, stoppingToken);
            }
        }

        private async Task<bool> Receive(Configuration config, CancellationToken stoppingToken)
        {
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(config.Host, config.Port, stoppingToken);
                var stream = client.GetStream();
                new BinaryWriter(stream).Write("GetRequest");
                var reader = new BinaryReader(stream);
                // Both frames are read before the check, since the answer always has two; an empty
                // id means nothing was queued.
                var messageId = reader.ReadString();
                var message = reader.ReadString();
                if (string.IsNullOrEmpty(messageId))
                {
                    return false;
                }

                string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // CreateDirectory returns the folder whether or not it exists; an absolute InPath
                // makes Path.Combine drop the executable's folder.
                var inPath = Directory.CreateDirectory(Path.Combine(assemblyLocation, config.InPath)).FullName;
                File.WriteAllText(Path.Combine(inPath, messageId), message);
                _logger.LogInformation("Получен запрос из СМЭВ, идентификатор сообщения {MessageId}", messageId);
                return true;
            }
        }
    }
}
