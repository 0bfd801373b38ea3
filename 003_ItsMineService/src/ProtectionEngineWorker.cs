/*
 * Runs the protection engine under the .NET generic host. It logs and starts the engine, then
 * idles until shutdown, when it stops the engine.
 */
using ItsMine.Core.Services;
using Microsoft.Extensions.Hosting;

namespace ItsMine.Service;

public sealed class ProtectionEngineWorker : BackgroundService
{
    private readonly IProtectionEngineService protectionEngineService;
    private readonly ILogService logService;

    public ProtectionEngineWorker(
        IProtectionEngineService protectionEngineService,
        ILogService logService)
    {
        this.protectionEngineService = protectionEngineService;
        this.logService = logService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        this.logService.Information("ItsMine.Service", "Protection Engine worker starting");
        this.protectionEngineService.Start();

        try
        {
            // Waits indefinitely so ExecuteAsync stays running; host shutdown cancels
            // stoppingToken, and catching the exception lets the task end without faulting.
            await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // The engine is stopped before base.StopAsync signals stoppingToken and waits for
        // ExecuteAsync to return.
        this.protectionEngineService.Stop();
        this.logService.Information("ItsMine.Service", "Protection Engine worker stopped");
        return base.StopAsync(cancellationToken);
    }
}
