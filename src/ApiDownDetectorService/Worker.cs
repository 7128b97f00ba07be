/*
 * Runs as a hosted background loop that reads the interval, endpoint list and SMTP settings once.
 * It then calls DetectorService.PingAll after each wait until the host stops.
 */
namespace ApiDownDetectorService
{
    public class Worker(IConfiguration appsettings, ILogger<Worker> logger) : BackgroundService
    {
        private readonly IConfiguration _appsettings = appsettings;
        private readonly ILogger<Worker> _logger = logger;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Falls back to 5 minutes when the key is absent.
                int intervalMinutes = _appsettings.GetValue<int>("PingIntervalMinutes", 5);

                var apis = _appsettings.GetSection("Apis").GetChildren();
                var smtp = _appsettings.GetSection("Smtp");

                var service = new DetectorService(apis, smtp, _logger);

                while (!stoppingToken.IsCancellationRequested)
                {
                    // The wait comes first, so the first check runs one full interval after
                    // startup. Stopping during the wait throws OperationCanceledException, which
                    // ends the loop quietly.
                    await Task.Delay(TimeSpan.FromMinutes(intervalMinutes), stoppingToken);
                    await service.PingAll();
                }
            }
            catch (OperationCanceledException)
            {
                // tarefa cancelada
            }
            catch (Exception ex)
            {
                _logger.LogCritical("{Message}", ex.Message);
                // Any other error logs only its top-level message and ends the process with exit
                // code 1.
                Environment.Exit(1);
            }
        }
    }
}
