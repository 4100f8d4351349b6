// Stand-in for the game's avatar server: the host, the location hub's gRPC endpoint, avatar files and map chunks.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GiiServer
{
    public static class AvatarServer
    {
        /// <summary>Builds the server: https://localhost:7114, or what --urls (or ASPNETCORE_URLS) gives. Run it, or StartAsync/StopAsync it.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (builder.Configuration["urls"] == null)
            {
                builder.WebHost.UseUrls("https://localhost:7114");
            }
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddFilter("Grpc", LogLevel.Warning);
            builder.Services.AddGrpc();
            builder.Services.AddSingleton<Rooms>();
            var app = builder.Build();
            app.MapGrpcService<LocationHubService>();
            var avatars = Path.Combine(AppContext.BaseDirectory, "avatars");
            var chunks = Path.Combine(AppContext.BaseDirectory, "chunks");
            app.MapGet("/assets/avatars/list", () => Directory.GetFiles(avatars).Select(f => Path.GetFileName(f)).Order().ToArray());
            app.MapGet("/assets/avatars/download/{name}", (string name) => FileIn(avatars, name));
            app.MapGet("/assets/chunks/{name}", (string name) => FileIn(chunks, name));
            return app;
        }

        static IResult FileIn(string folder, string name)
        {
            var path = Path.Combine(folder, name);
            return Path.GetFileName(name) == name && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        }
    }
}
