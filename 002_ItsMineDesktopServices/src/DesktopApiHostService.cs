using ItsMine.Core.Models;
using ItsMine.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace ItsMine.Desktop.Services;

/// <summary>
/// Controls the lifetime of the local web interface host; Start and Stop are called as a pair.
/// </summary>
public interface IDesktopApiHostService
{
    void Start();
    void Stop();
}
