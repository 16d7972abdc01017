// Runs Worker as a hosted service that can also run as a Windows service.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
builder.Services.AddHostedService<Worker>();
builder.Build().Run();
