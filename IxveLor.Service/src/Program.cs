/*
 * Runs Worker as a hosted service under the Windows service name IxveLor.
 */
using IxveLor.Service;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "IxveLor");
builder.Services.AddHostedService<Worker>();
builder.Build().Run();
