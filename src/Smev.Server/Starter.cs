/*
 * Pushes the files of the outgoing folder to SMEV over one TCP channel kept open across passes.
 * Container loops until the constructor's token is cancelled: it opens the channel if none is
 * open, sends each file with a SendRequest frame, deletes it once SMEV answers an id, then waits
 * Interval ms. A failure during a pass is logged and closes the channel, so the next pass
 * reconnects and retries the files still left. Stop closes the shared _client and waits for
 * Container to finish.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Smev.Server
{
    /// <summary>
    /// Sends the objects of the outgoing folder to SMEV: OpenSocketChannel, GetObjects, Exchange.
    /// </summary>
    public class Starter
    {
        private readonly IOptionsMonitor<Configuration> _smevConfig;
        private readonly ILogger _logger;
        private readonly CancellationToken _token;
        /// <summary>
        /// Completed only in Container's finally, when the loop has ended; Stop waits on it.
        /// </summary>
        private readonly TaskCompletionSource _stopped =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        private TcpClient _client;

        public Starter(IOptionsMonitor<Configuration> smevConfig, ILogger logger, CancellationToken token)
        {
            _smevConfig = smevConfig;
            _logger = logger;
            _token = token;
        }

        public async Task Container()
        {
            // AppService does not wait for the passes, so they run apart from its start.
            await Task.Yield();
            try
            {
                while (!_token.IsCancellationRequested)
                {
                    var config = _smevConfig.CurrentValue;
                    try
                    {
                        await OpenSocketChannel(config);
                        foreach (var file in GetObjects(config))
                        {
                            Exchange(file);
                        }
                    }
                    catch (Exception ex) when (!_token.IsCancellationRequested)
                    {
                        _logger.LogError("Ошибка обмена со СМЭВ {Host}:{Port}: {Error}", config.Host, config.Port, ex.Message);
                        CloseChannel();
                    }

                    await Task.Delay(config.Interval, _token);
                }
            }
            catch (Exception) when (_token.IsCancellationRequested)
            {
                // Остановка службы прерывает текущий проход.
            }
            finally
            {
                // Completing here lets Stop return. The loop ends only when _token is cancelled,
                // so without that cancellation Stop keeps waiting while passes fail and retry.
                _stopped.TrySetResult();
            }
        }

        public async Task Stop(CancellationToken token)
        {
            // Closing the channel ends a pass that waits for SMEV's answer.
            CloseChannel();
            await _stopped.Task;
        }

        private async Task OpenSocketChannel(Configuration config)
        {
            if (_client == null)
            {
                var client = new TcpClient();
                // Stored before ConnectAsync so that CloseChannel, called from the catch or from
                // Stop, disposes a client whose connect is pending or has failed.
                _client = client;
                await client.ConnectAsync(config.Host, config.Port, _token);
                _logger.LogInformation("Открыт канал к СМЭВ {Host}:{Port}", config.Host, config.Port);
            }
        }

        private FileInfo[] GetObjects(Configuration config)
        {
            string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Directory.CreateDirectory(Path.Combine(assemblyLocation, config.OutPath)).GetFiles();
        }

        private void Exchange(FileInfo file)
        {
            var stream = _client.GetStream();
            // leaveOpen keeps the shared stream usable for the next file and the next pass after
            // the writer and reader are disposed.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                writer.Write("SendRequest");
                writer.Write(File.ReadAllText(file.FullName));
                var messageId = reader.ReadString();
                _logger.LogInformation("Объект {File} отправлен в СМЭВ, идентификатор сообщения {MessageId}", file.Name, messageId);
            }

            // Deleting only after the id is read leaves the file for the next pass if the exchange
            // throws.
            file.Delete();
        }

        private void CloseChannel()
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
