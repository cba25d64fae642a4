// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// Building the app: options, services, error and Bearer handling, and the routes of /work/shared/API.md.
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace SyribexServer;

public sealed record ServerOptions(string Updates, int CallLeaseSeconds, int CallRingSeconds, JsonElement IceServers);

public static class SyribexServerHost
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var urls = config["urls"];
        if (string.IsNullOrWhiteSpace(urls)) builder.WebHost.UseUrls(urls = "http://127.0.0.1:5080");
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                throw new ArgumentException($"The stand-in listens on loopback only, not on {url}.");
        var updates = config["updates"] is { Length: > 0 } folder
            ? Path.GetFullPath(folder)
            : Path.Combine(builder.Environment.ContentRootPath, "updates");
        using var ice = JsonDocument.Parse(config["ice-servers"] is { Length: > 0 } servers ? servers : "[]");
        if (ice.RootElement.ValueKind != JsonValueKind.Array) throw new ArgumentException("ice-servers must be a JSON array.");
        builder.Services.AddSingleton(new ServerOptions(updates,
            config.GetValue("call-lease-seconds", 30), config.GetValue("call-ring-seconds", 45), ice.RootElement.Clone()));
        builder.Services.AddSingleton<MailStandIn>();
        builder.Services.AddSingleton<GoogleStandIn>();
        builder.Services.AddSingleton<Realtime>();
        builder.Services.AddSingleton<State>();
        builder.Services.AddHostedService<Ticker>();
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.Encoder = Wire.Options.Encoder;
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var app = builder.Build();
        app.UseStatusCodePages(context => Wire.WriteError(context.HttpContext, context.HttpContext.Response.StatusCode,
            context.HttpContext.Response.StatusCode switch { 404 => "Не найдено", 405 => "Метод не поддерживается", _ => "Ошибка запроса" }));
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (Exception e) when (!ctx.Response.HasStarted && !ctx.RequestAborted.IsCancellationRequested)
            {
                var (status, message) = e switch
                {
                    ApiError api => (api.Status, api.Message),
                    BadHttpRequestException { StatusCode: 413 } => (413, "Файл слишком большой"),
                    BadHttpRequestException bad => (bad.StatusCode, "Неверный запрос"),
                    InvalidDataException => (400, "Неверный запрос"),
                    _ => (500, "Внутренняя ошибка сервера"),
                };
                if (status == 500) app.Logger.LogError(e, "Unhandled error on {Path}", ctx.Request.Path);
                await Wire.WriteError(ctx, status, message);
            }
        });
        app.UseWebSockets();
        app.UseRouting();
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            if (ctx.GetEndpoint() is not null && !path.StartsWithSegments("/auth/email")
                && !path.StartsWithSegments("/auth/google") && !path.StartsWithSegments("/updates"))
                ctx.Items[typeof(User)] = ctx.RequestServices.GetRequiredService<State>()
                    .Authenticate(ctx.Request.Headers.Authorization.ToString())
                    ?? throw new ApiError(401, "Сессия недействительна, войди заново");
            await next(ctx);
        });
        Accounts.Map(app);
        Chats.Map(app);
        Calls.Map(app);
        Channels.Map(app);
        Groups.Map(app);
        Updates.Map(app);
        app.MapGet("/realtime", (HttpContext ctx, Realtime hub, State state, IHostApplicationLifetime life)
            => hub.ServeAsync(ctx, state, life.ApplicationStopping));
        return app;
    }
}
