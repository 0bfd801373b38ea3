using System.Net;
using ItsMine.Core.Services;

namespace ItsMine.Service;

/// <summary>
/// The service start. The Windows service manager is the real host; elsewhere AddWindowsService
/// does nothing and the generic host's console lifetime stands in for it.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        CreateHost(args).Run();
    }

    public static IHost CreateHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService();
        builder.Services.AddSingleton<ILogService, LogService>();
        builder.Services.AddSingleton<IEventBus, EventBus>();
        builder.Services.AddSingleton(services => new DiscoveryService(
            services.GetRequiredService<ILogService>(),
            services.GetRequiredService<IEventBus>(),
            IPAddress.Parse(builder.Configuration["Discovery:BroadcastAddress"] ?? IPAddress.Broadcast.ToString())));
        builder.Services.AddSingleton<IDiscoveryService>(services => services.GetRequiredService<DiscoveryService>());
        builder.Services.AddSingleton<IProtectionEngineService>(services => services.GetRequiredService<DiscoveryService>());
        builder.Services.AddHostedService<ProtectionEngineWorker>();
        return builder.Build();
    }
}
