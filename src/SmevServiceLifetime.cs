/*
 * Windows service lifetime that owns its own AppService, built from the injected logger and
 * configuration rather than resolved from the container, and drives it from the service manager's
 * start and stop callbacks.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Smev.Server;

namespace SMEVService
{
    //Класс для поддержки windows services
    public class SmevServiceLifetime : WindowsServiceLifetime
    {
        private readonly IHostedService _service;
        

        public SmevServiceLifetime(ILogger<AppService> logger, IHostEnvironment environment, 
            IHostApplicationLifetime applicationLifetime, 
            ILoggerFactory loggerFactory, 
            IOptions<HostOptions> optionsAccessor, 
            IOptionsMonitor<Configuration> smevConfig) 
            : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
        {
            // This instance is not among the host's hosted services, so only these overrides start
            // and stop it.
            _service = new AppService(logger, smevConfig);
        }

        protected override void OnStart(string[] args)
        {
            // Blocks the start callback until StartAsync's task, that is StartService, completes,
            // and only then calls the base class.
            _service.StartAsync(new System.Threading.CancellationToken()).GetAwaiter().GetResult();
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            // The default token is never cancelled, so StopAsync waits for the start task without
            // a timeout before base.OnStop runs.
            _service.StopAsync(new System.Threading.CancellationToken()).GetAwaiter().GetResult();
            base.OnStop();
        }
    }
}
