using Lornelor.Api;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddLornelor(builder.Configuration);

var app = builder.Build();
await app.Services.CreateDatabaseAsync();
app.Services.StartDailyChecks();
app.UseLornelorSession();
app.MapLornelor();
app.Run();

/// <summary>The start; public so tests can name it.</summary>
public partial class Program;
