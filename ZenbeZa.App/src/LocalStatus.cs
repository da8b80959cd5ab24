using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZenbeZa.App;

/// <summary>Estado local (http://127.0.0.1:47623/status) consultado por la app en línea de JaltaRen.</summary>
internal static class LocalStatus
{
    /// <summary>
    /// Fixed loopback port: the web status page expects the bridge at this exact address, so
    /// changing it breaks the link.
    /// </summary>
    public const int Port = 47623;
    private static WebApplication? _web;

    public static async Task StartAsync(Action showMain)
    {
        try
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{Port}");
            var web = builder.Build();
            _web = web;
            // Runs before the endpoints, so every response, the early 204 ones too, carries the
            // CORS headers the browser needs to reach a loopback address.
            web.Use(async (ctx, next) =>
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*"; // el origen desde el que llega es la propia app en línea
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                ctx.Response.Headers["Cache-Control"] = "no-store";
                // Preflight requests end here with 204 and never reach the endpoints.
                if (HttpMethods.IsOptions(ctx.Request.Method)) { ctx.Response.StatusCode = 204; return; }
                await next();
            });
            web.MapGet("/status", () => Results.Json(new { app = "JaltaRen Remote", version = Program.Version }));
            // La app en línea llama a esto para pedir que se muestre esta ventana.
            web.MapPost("/open", () =>
            {
                // Endpoints run on server threads; the window may only be touched through the WPF
                // dispatcher.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(showMain);
                return Results.Json(new { ok = true });
            });
            // A bind failure shows up here and falls to the catch, which leaves _web null so
            // StopAsync does nothing.
            await web.StartAsync();
        }
        catch { _web = null; } // puerto ocupado u otra causa: la app funciona igual, sin este puente
    }

    public static Task StopAsync() => _web?.StopAsync() ?? Task.CompletedTask;
}
