/*
 * Hosts the pet's gRPC API in an in-process ASP.NET Core app on a single plaintext HTTP/2
 * endpoint. The constructor settles host and port from its arguments, then environment variables,
 * then defaults. Start registers the given controller and dispatcher as singletons so DopyService
 * receives them, then launches the app without blocking. Stop shuts the app down with a bounded
 * wait.
 */
using Dopy.Core;
using Dopy.Core.Platform;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;

namespace Dopy.Grpc;

public sealed class DopyServer
{
    private readonly PetController _controller;
    private readonly IDispatcher _dispatcher;
    private readonly string _host;
    private readonly int _port;
    private WebApplication? _app;

    /// <summary>
    /// Arguments take priority over DOPY_HOST and DOPY_PORT. A DOPY_PORT that does not parse as an
    /// int, such as "abc", falls back to 50519, just like an unset one.
    /// </summary>
    public DopyServer(PetController controller, IDispatcher dispatcher, string? host = null, int? port = null)
    {
        _controller = controller;
        _dispatcher = dispatcher;
        _host = host ?? Environment.GetEnvironmentVariable("DOPY_HOST") ?? "127.0.0.1";
        _port = port ?? (int.TryParse(Environment.GetEnvironmentVariable("DOPY_PORT"), out var p) ? p : 50519);
    }

    public void Start()
    {
        var builder = WebApplication.CreateBuilder();
        // Removes the default logging providers, so the framework writes no logs of its own; this
        // class reports through Log instead.
        builder.Logging.ClearProviders();
        builder.Services.AddGrpc();
        // expose controller + dispatcher to the gRPC service via DI
        builder.Services.AddSingleton(_controller);
        builder.Services.AddSingleton(_dispatcher);

        // IPAddress.Parse accepts only literal addresses, so "localhost" is mapped by hand. Any
        // other host name makes Start throw a FormatException.
        var ip = _host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(_host);
        builder.WebHost.ConfigureKestrel(opts =>
        {
            // One HTTP/2 unencrypted (h2c) listener.
            opts.Listen(ip, _port, lo => lo.Protocols = HttpProtocols.Http2);
        });

        var app = builder.Build();
        app.MapGrpcService<DopyService>();
        _app = app;
        Log.Info($"grpc server listening on {_host}:{_port} (h2c)");
        // The task from RunAsync is discarded, so Start returns as soon as the server begins, and
        // later failures are not reported to the caller.
        _ = app.RunAsync();
    }

    /// <summary>
    /// _app is cleared first, so a second Stop, or a Stop before Start, returns at once. StopAsync
    /// gets 2 seconds and the outer Wait gets 3, so Stop blocks for about 3 seconds at most and
    /// swallows every shutdown error.
    /// </summary>
    public void Stop()
    {
        var app = _app;
        _app = null;
        if (app is null) return;
        try
        {
            // Shut Kestrel down off-thread, waiting at most a few seconds.
            _ = Task.Run(async () =>
            {
                try { await app.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
                catch { /* best-effort */ }
            }).Wait(TimeSpan.FromSeconds(3));
        }
        catch
        {
            // best-effort
        }
        Log.Info("grpc server stopped");
    }
}
