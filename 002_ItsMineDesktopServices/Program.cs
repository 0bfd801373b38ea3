// The desktop start: serves the local HTTPS API until Ctrl+C or SIGTERM. The product's desktop
// window is not part of this code.
using System.Runtime.InteropServices;
using ItsMine.Core.Services;
using ItsMine.Desktop.Services;

var logService = new LogService();
var eventBus = new EventBus();
var libraryInventoryService = new LibraryInventoryService(logService, eventBus);
var certificateProvider = new DevelopmentHttpsCertificateProvider(logService);
var apiHostService = new DesktopApiHostService(logService, libraryInventoryService, certificateProvider);

apiHostService.Start();
Console.WriteLine("ItsMine desktop API: https://localhost:58443/api/library/inventory");
Console.WriteLine("Public certificate: " + DevelopmentHttpsCertificateProvider.GetPublicCertificatePath());
Console.WriteLine("Press Ctrl+C to stop.");

// The program waits on this task rather than exiting; the signal handler below completes it, and
// the host is stopped only after that.
var stopRequested = new TaskCompletionSource();
using var interruptRegistration = PosixSignalRegistration.Create(PosixSignal.SIGINT, RequestStop);
using var terminateRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, RequestStop);
// The awaited task completes on the first SIGINT or SIGTERM; both registrations stay live until
// the end of the top-level scope.
await stopRequested.Task;
apiHostService.Stop();

void RequestStop(PosixSignalContext context)
{
    // Setting Cancel stops the runtime's default handling, which would end the process, so
    // apiHostService.Stop still runs after the await.
    context.Cancel = true;
    // TrySetResult, not SetResult, so a second signal, such as Ctrl+C and then SIGTERM, does not
    // throw on the already-completed task.
    stopRequested.TrySetResult();
}
