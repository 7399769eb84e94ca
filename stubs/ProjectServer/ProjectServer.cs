// Stand-in of the project server that HttpComponent calls (sol_server/...): the projects of
// projects.json beside the program, a new job id per trigger, and an inference answer computed from
// the uploaded PNG. Run: dotnet run --project stubs/ProjectServer [-- http://127.0.0.1:5000]
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkiaSharp;

public static class ProjectServer
{
    public static void Main(string[] args)
    {
        WebApplication app = Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5000");
        Console.WriteLine("Project server listening on " + app.Urls.First());
        app.WaitForShutdown();
    }

    /// <summary>Starts serving on url; with port 0 a free port is taken, and app.Urls names it.</summary>
    public static WebApplication Start(string url)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        WebApplication app = builder.Build();
        JsonArray projects = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "projects.json"))).AsArray();
        JsonNode Find(object id) => projects.FirstOrDefault(p => p["project_id"].ToString() == id?.ToString());
        int jobs = 0;

        app.Use(async (ctx, next) =>
        {
            await next();
            Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}");
        });
        app.MapGet("/sol_server/project/all_projects", ctx => Reply(ctx, 200, new JsonArray(projects.Select(p =>
            (JsonNode)new JsonObject { ["project_id"] = p["project_id"].DeepClone(), ["project_name"] = p["project_name"].DeepClone() }).ToArray()), "success"));
        app.MapGet("/sol_server/project/{id}", ctx =>
        {
            JsonNode project = Find(ctx.Request.RouteValues["id"]);
            return project == null ? Reply(ctx, 404, null, $"project {ctx.Request.RouteValues["id"]} not found")
                : Reply(ctx, 200, new JsonArray(project.DeepClone()), "success");
        });
        app.MapPost("/sol_server/job/trigger", async ctx =>
        {
            JsonNode job = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            if (Find(job["project_id"]) == null)
            {
                await Reply(ctx, 404, null, $"project {job["project_id"]} not found");
                return;
            }
            int id = Interlocked.Increment(ref jobs);
            await Reply(ctx, 200, new JsonObject { ["job_id"] = id, ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                $"job {id} for {job["user_name"]}, project {job["project_id"]}, state {job["state_id"]}");
        });
        app.MapPost("/sol_server/inference", async ctx =>
        {
            IFormFile file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files.GetFile("files") : null;
            using var upload = new MemoryStream();
            if (file != null) await file.CopyToAsync(upload);
            upload.Position = 0;
            using SKCodec codec = SKCodec.Create(upload);
            if (codec?.EncodedFormat != SKEncodedImageFormat.Png)
            {
                await Reply(ctx, 415, null, "the upload is no PNG");
                return;
            }
            using SKBitmap image = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            byte[] rgba = image.Bytes;
            int[] mean = Enumerable.Range(0, 4).Select(c => (int)Math.Round(Enumerable.Range(0, rgba.Length / 4).Average(i => rgba[i * 4 + c]))).ToArray();
            var data = new JsonObject { ["width"] = image.Width, ["height"] = image.Height, ["mean_rgba"] = new JsonArray(mean.Select(v => (JsonNode)v).ToArray()) };
            await Reply(ctx, 200, data, $"model {ctx.Request.Headers["Model-Id"]} ({ctx.Request.Headers["Tool-Name"]}), job {ctx.Request.Headers["Job-Id"]}: " +
                $"{file.FileName} {image.Width}x{image.Height}, mean RGBA {string.Join(",", mean)}");
        });
        app.StartAsync().Wait();
        return app;
    }

    private static Task Reply(HttpContext ctx, int status, JsonNode data, string message)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        return ctx.Response.WriteAsync(new JsonObject { ["data"] = data, ["message"] = message, ["result"] = status == 200 }.ToJsonString());
    }
}
