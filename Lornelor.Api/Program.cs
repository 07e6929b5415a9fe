using Lornelor.Api;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddLornelor(builder.Configuration);

var app = builder.Build();
await app.Services.CreateDatabaseAsync();
app.UseStaticFiles(new StaticFileOptions { RequestPath = "/objects", ServeUnknownFileTypes = true, FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Directory.CreateDirectory(app.Configuration["ObjectStorage:Root"] ?? Path.Combine("data", "objects")).FullName) });
app.Services.StartDailyChecks();
app.UseLornelorSession();
app.MapLornelor();
app.Run();

/// <summary>The start; public so tests can name it.</summary>
public partial class Program;
