/*
 * Runs the Starter from Smev.Server inside the generic host. StartAsync runs StartService on a
 * thread-pool task, which builds a Starter from the monitored Configuration, the logger and a
 * shared cancellation token, then calls its Container method. StopAsync cancels that same token,
 * asks the Starter to stop, and then waits for the start task to end. The cancellation source and
 * the starter field set by StartService are the state the start and stop paths share.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Smev.Server;

namespace SMEVService
{
    public partial class AppService : IHostedService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IOptionsMonitor<Configuration> _smevConfig;

        /// <summary>
        /// One source serves the whole instance lifetime, and once cancelled it stays cancelled, so
        /// an instance cannot be started again after StopAsync or Dispose.
        /// </summary>
        private readonly CancellationTokenSource _stoppingCts =
            new CancellationTokenSource();

        /// <summary>
        /// Stays null until StartAsync runs, which is how StopAsync tells that there is nothing to
        /// stop.
        /// </summary>
        private Task _executingTask;
        private Starter starter;
        
        public AppService(ILogger<AppService> logger, IOptionsMonitor<Configuration> smevConfig)
        {
            _logger = logger;
            _logger.LogInformation("Инициализировался {AppService}", GetType());
            _smevConfig = smevConfig;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The caller awaits this task, so startup goes on only after StartService returns.
            // Exceptions there are logged, not rethrown, so the task completes even when Starter
            // fails.
            _executingTask = Task.Run(StartService);
            return _executingTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_executingTask == null)
            {
                return;
            }

            try
            {
                // Cancelling first means the token given to Starter at construction is already
                // signalled before Stop is called with that same token.
                _stoppingCts.Cancel();
                if (starter != null)
                {
                    _logger.LogInformation($"{nameof(AppService)} остановлен");
                    await starter.Stop(_stoppingCts.Token);
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogInformation("Служба остановлена");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Delay(-1) never ends on its own, so this waits for the start task unless the
                // caller's token is cancelled first.
                await Task.WhenAny(_executingTask, Task.Delay(-1, cancellationToken));
            }
        }

        public void Dispose()
        {
            if (!_stoppingCts.IsCancellationRequested)
            {
                _stoppingCts.Cancel();
            }
        }

        private void StartService()
        {
            try
            {
                if (_logger == null)
                {
                    _logger.LogInformation("{AppService} не будет запущен, проверьте наличие конфигурационного файла", GetType());
                    _stoppingCts.Cancel();
                }

                starter = new Starter(_smevConfig, _logger, _stoppingCts.Token);
                // The value returned by Container is discarded.
                _ = starter.Container();

                _logger.LogInformation("{AppService} запущен", GetType());
            }
            catch (Exception ex)
            {
                _logger.LogError($"{ex}");
            }
        }
    }
}
