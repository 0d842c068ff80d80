using com.priteria.otel.plugins;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;

// Does what the host, the OpenTelemetry .NET automatic instrumentation, does with the plugin, in
// its order: Initialize, the plugin's hook on each builder, the host's own setup, then the
// "initialized" calls with the built providers.
var plugin = new NDOtelPlugin();
plugin.Initialize();

var tracerProvider = plugin.BeforeConfigureTracerProvider(Sdk.CreateTracerProviderBuilder())
    .AddSource("OpenTelemetry.AutoInstrumentation.customMethod")
    .AddAspNetCoreInstrumentation(plugin.ConfigureTracesOptions)
    .AddHttpClientInstrumentation()
    .AddConsoleExporter()
    .Build();
var meterProvider = plugin.BeforeConfigureMeterProvider(Sdk.CreateMeterProviderBuilder())
    .AddAspNetCoreInstrumentation()
    .AddHttpClientInstrumentation()
    .Build();
plugin.TracerProviderInitialized(tracerProvider);
plugin.MeterProviderInitialized(meterProvider);

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
var app = builder.Build();
app.MapControllers();
app.Run();
