/*
 * Hosts a Kestrel web server over HTTPS on a fixed port. Posted library inventories go to the
 * inventory service, and the service's current inventory is returned on GET. Start builds and
 * starts the host synchronously and keeps it in a field. Stop takes the host from that field, so
 * calling Stop before Start, or a second time, does nothing.
 */
using ItsMine.Core.Models;
using ItsMine.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace ItsMine.Desktop.Services;

public interface IDesktopApiHostService
{
    void Start();
    void Stop();
}

/// <summary>
/// Serves the local HTTPS API on the pairing port that discovery advertises, with the development
/// certificate, so a phone that discovered this machine can post its library inventory.
/// </summary>
public sealed class DesktopApiHostService : IDesktopApiHostService
{
    private const string LogSource = "DesktopApiHostService";
    private const int PairingApiPort = 58443;

    private readonly ILogService logService;
    private readonly ILibraryInventoryService libraryInventoryService;
    private readonly DevelopmentHttpsCertificateProvider certificateProvider;
    /// <summary>
    /// Null until Start succeeds. Stop clears it before stopping, so a repeated Stop returns early.
    /// </summary>
    private WebApplication? webApplication;

    public DesktopApiHostService(
        ILogService logService,
        ILibraryInventoryService libraryInventoryService,
        DevelopmentHttpsCertificateProvider certificateProvider)
    {
        this.logService = logService;
        this.libraryInventoryService = libraryInventoryService;
        this.certificateProvider = certificateProvider;
    }

    public void Start()
    {
        // The certificate is fetched before the host is built, so a certificate failure throws
        // before anything listens.
        var certificate = certificateProvider.GetCertificate();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(options =>
            options.ListenAnyIP(PairingApiPort, listenOptions => listenOptions.UseHttps(certificate)));

        var application = builder.Build();
        // The JSON body is bound into LibraryInventoryRequest, and the service's return value
        // becomes the response.
        application.MapPost("/api/library/inventory", (LibraryInventoryRequest request) =>
            libraryInventoryService.ReceiveInventory(request));
        application.MapGet("/api/library/inventory", () =>
            libraryInventoryService.CurrentInventory is { } inventory ? Results.Ok(inventory) : Results.NotFound());

        // Blocks the caller until the host has started. The field is set only after this returns,
        // so a failed start leaves nothing for Stop.
        application.StartAsync().GetAwaiter().GetResult();
        webApplication = application;
        logService.Information(LogSource, "Desktop API host started on port " + PairingApiPort);
    }

    public void Stop()
    {
        var application = webApplication;
        webApplication = null;
        if (application is null)
        {
            return;
        }

        application.StopAsync().GetAwaiter().GetResult();
        // Disposing after stopping releases the host's services as well.
        application.DisposeAsync().AsTask().GetAwaiter().GetResult();
        logService.Information(LogSource, "Desktop API host stopped");
    }
}
