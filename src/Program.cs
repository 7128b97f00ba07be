/*
 * Builds a generic host that runs Worker in the background, registered as a Windows service.
 */
using ApiDownDetectorService;

Run(args);

void Run(string[] args)
{
    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options =>
    {
        options.ServiceName = DetectorService.ServiceDisplayName;
    });
    builder.Services.AddHostedService<Worker>();

    var host = builder.Build();
    host.Run();
}
