/*
 * Exercises the plugin within one process: trace setup and sampling, backend naming on client
 * spans, metric export in milliseconds, ASP.NET Core enrichment and hook registration, logging,
 * assembly resolution and a CallTarget hook. The tests talk to the agent through files. Settings
 * writes ndagent.conf before each test and removes the records file, and assertions read back the
 * lines written to ndagent.records or profiler.records. Each tracer or meter provider is built
 * inside its test and disposed at the end, so one test's listeners do not reach the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using com.priteria.otel.extensions;
using com.priteria.otel.plugins;
using Microsoft.AspNetCore.Http;
using OpenTelemetry;
using OpenTelemetry.AutoInstrumentation.CallTarget;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Xunit;

namespace NDOtelPlugin.Tests;

/// <summary>
/// One class, so that its tests run one at a time: they share the agent stand-in's settings file
/// and records (in the working directory) and NativeLibs' static fields.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// One source shared by all tests; its spans are seen only while a tracer from Tracer is alive,
    /// because that builder adds this source by name.
    /// </summary>
    private static readonly ActivitySource Source = new ActivitySource("NDOtelPlugin.Tests");
    /// <summary>
    /// xUnit creates a class instance for each test, so every test gets a fresh plugin; NativeLibs'
    /// static fields are still shared, and Settings resets them.
    /// </summary>
    private readonly com.priteria.otel.plugins.NDOtelPlugin plugin = new com.priteria.otel.plugins.NDOtelPlugin();

    /// <summary>
    /// Every test starts from TR 7 and 100 percent, the values that TracerSetup and the sampler
    /// test's second step expect.
    /// </summary>
    public PluginTests() => Settings(tr: 7, pct: 100);

    /// <summary>
    /// Rewrites the whole file, so a test can change the TR or percentage midway and later
    /// decisions see the new values.
    /// </summary>
    private static void Settings(int tr, int pct)
    {
        File.WriteAllText("ndagent.conf", $"tier=tier1\nserver=server1\ninstance=instance1\ntr={tr}\npct={pct}\nrecords=ndagent.records\n");
        // Removing the records lets each test count and index lines from zero; File.Delete does
        // nothing when the file is absent.
        File.Delete("ndagent.records");
        // tr_number is static, so without this a value set by an earlier test would carry over.
        NativeLibs.tr_number = 0;
    }

    /// <summary>
    /// An absent file reads as no lines, so a test that expects nothing written gets an empty array
    /// rather than an exception.
    /// </summary>
    private static string[] Records(string file = "ndagent.records") => File.Exists(file) ? File.ReadAllLines(file) : new string[0];

    /// <summary>
    /// Adds the test source and the custom-method source, as Program does, then lets the plugin's
    /// hook add its own parts before Build.
    /// </summary>
    private TracerProvider Tracer() => plugin.BeforeConfigureTracerProvider(Sdk.CreateTracerProviderBuilder()
        .AddSource(Source.Name, "OpenTelemetry.AutoInstrumentation.customMethod")).Build();

    /// <summary>
    /// Starts and stops the span at once, so tags the plugin writes at start and at end are both
    /// present when the test reads them.
    /// </summary>
    private static Activity Span(ActivityKind kind, params (string Key, object Value)[] tags)
    {
        // StartActivity returns null unless a listener wants the span, so a tracer must be built
        // first or SetTag below throws.
        var activity = Source.StartActivity("span", kind);
        foreach (var tag in tags)
        {
            activity.SetTag(tag.Key, tag.Value);
        }
        activity.Stop();
        return activity;
    }

    [Fact]
    public void TracerSetup_ServerSpanGetsAgentTagsAndBT()
    {
        using var tracer = Tracer();
        var activity = Span(ActivityKind.Server, ("url.path", "/shop/cart"), ("http.request.method", "POST"));

        // The INIT line is written when the tracer is set up; StartsWith leaves room for fields
        // after type.
        Assert.Contains(Records(), r => r.StartsWith("INIT pool=dotnetCoreApp connect_to_ndc=5 process=w3wp type=DotNet"));
        Assert.Equal("tier1", activity.GetTagItem("cav.tier"));
        Assert.Equal("server1", activity.GetTagItem("cav.server"));
        Assert.Equal("instance1", activity.GetTagItem("cav.instance"));
        // 7 is the tr value from the constructor's Settings, stored as a boxed int.
        Assert.Equal(7, activity.GetTagItem("cav.TR"));
        // The BT name joins the method and the path: POST and /shop/cart.
        Assert.Equal("POST /shop/cart", activity.GetTagItem("cav.BT"));
    }

    [Fact]
    public void Sampler_DropsUntilTRThenFollowsPercentage()
    {
        Settings(tr: 0, pct: 100);
        using var tracer = Tracer();
        // With tr 0, no span is recorded even at 100 percent.
        Assert.False(Recorded());

        Settings(tr: 7, pct: 100);
        // Same tracer, new file: this decision sees tr 7 without a rebuild.
        Assert.True(Recorded());

        // The percentage is read again for each decision; no draw is at or below -1.
        Settings(tr: 7, pct: -1);
        // Settings has just zeroed tr_number; setting it back to the TR value leaves the -1
        // percentage as the only cause of the drop.
        NativeLibs.tr_number = 7;
        Assert.False(Recorded());
    }

    private static bool Recorded()
    {
        // A dropped span may come back null, so the check uses ?. and compares to true.
        using var activity = Source.StartActivity("sampled?");
        return activity?.Recorded == true;
    }

    [Fact]
    public void ClientSpans_GetBackendNameByType()
    {
        using var tracer = Tracer();
        var http = Span(ActivityKind.Client, ("server.address", "api.local"), ("server.port", 8443));
        var db = Span(ActivityKind.Client, ("db.system", "postgresql"), ("server.address", "db.local"), ("db.namespace", "shop"));
        var noAddress = Span(ActivityKind.Client, ("url.full", "http://api.local/"));

        // An HTTP backend is named address:port, with the port given as an int tag.
        Assert.Equal("api.local:8443", http.GetTagItem("cav.backend"));
        Assert.Equal("postgresql://db.local/shop", db.GetTagItem("cav.backend"));
        // Without server.address no backend tag is set, just as ProcessBackendDuration skips such
        // points.
        Assert.Null(noAddress.GetTagItem("cav.backend"));
    }

    [Fact]
    public void MetricExport_HandsDurationsInMillisecondsToTheAgent()
    {
        // AddMeter subscribes by this name, so only instruments on this meter are exported.
        using var meter = new Meter("NDOtelPlugin.Tests.Metrics");
        using var provider = plugin.BeforeConfigureMeterProvider(Sdk.CreateMeterProviderBuilder().AddMeter(meter.Name)).Build();
        // 0.25 with unit s is 250 milliseconds in every record below.
        meter.CreateHistogram<double>("http.server.request.duration", "s").Record(0.25,
            new("http.route", "/orders"), new("http.request.method", "GET"), new("http.response.status_code", 200));
        meter.CreateHistogram<double>("http.client.request.duration", "s").Record(0.25,
            new("server.address", "api.local"), new("server.port", 443));
        meter.CreateHistogram<double>("db.client.operation.duration", "s").Record(0.25,
            new("db.system", "postgresql"), new("server.address", "db.local"), new("db.namespace", "shop"));
        // This point has no server.address, so it yields no IP record.
        meter.CreateHistogram<double>("db.client.operation.duration", "s").Record(0.25, new KeyValuePair<string, object>("db.system", "postgresql"));
        // None of the three handlers takes this histogram name, so it adds no line.
        meter.CreateHistogram<double>("queue.wait.duration", "s").Record(0.25);
        // Exports now rather than waiting for the periodic reader.
        provider.ForceFlush();

        string[] records = Records();
        // Five recordings give three lines: the server BT, the HTTP backend, and the DB backend
        // that has an address.
        Assert.Equal(3, records.Length);
        // 0.25 s falls in the bucket above 0 and up to 5 s, so bound 0 counts 0 and bound 5000 ms
        // counts 1.
        Assert.StartsWith("BT name=GET /orders status=200 sum=250 count=1 min=250 max=250 buckets=<=0:0,<=5000:1,", records[0]);
        Assert.StartsWith("IP name=api.local:443 type=HTTP dbtype=NA sum=250 count=1 min=250 max=250", records[1]);
        Assert.StartsWith("IP name=postgresql://db.local/shop type=DB dbtype=postgresql sum=250", records[2]);
        // The largest finite default bound, 10000 s, becomes 1e+07 ms; the infinite bucket shows
        // only as the overflow count.
        Assert.EndsWith("<=1e+07:0 overflow=0", records[2]);
    }

    [Fact]
    public void ConfigureTracesOptions_EnrichesWithRedactedHeadersAndRegistersTheHooks()
    {
        // Deleted first, so the eleven definitions counted below all come from this
        // ConfigureTracesOptions call.
        File.Delete("profiler.records");
        var pluginOptions = new AspNetCoreTraceInstrumentationOptions();
        var samplerOptions = new AspNetCoreTraceInstrumentationOptions();
        plugin.ConfigureTracesOptions(pluginOptions);
        // NDOtelSampler's options hook gets the same headers and must enrich exactly as the
        // plugin's does.
        new NDOtelSampler().ConfigureTracesOptions(samplerOptions);

        var context = new DefaultHttpContext();
        context.Request.Headers["Authorization"] = "Bearer secret";
        // The lower-case cookie header is expected to be redacted just like Set-Cookie.
        context.Request.Headers["cookie"] = "id=1";
        context.Request.Headers["X-Test"] = "1";
        context.Response.Headers["Set-Cookie"] = "id=2";
        context.Response.Headers["Content-Type"] = "text/plain";
        foreach (var options in new[] { pluginOptions, samplerOptions })
        {
            var activity = new Activity("server");
            options.EnrichWithHttpRequest(activity, context.Request);
            options.EnrichWithHttpResponse(activity, context.Response);
            // Headers keep their insertion order and are joined as name=value pairs with &.
            Assert.Equal("Authorization=[REDACTED]&cookie=[REDACTED]&X-Test=1", activity.GetTagItem("http.request.headers"));
            Assert.Equal("Set-Cookie=[REDACTED]&Content-Type=text/plain", activity.GetTagItem("http.response.headers"));
        }

        string[] definitions = Records("profiler.records");
        Assert.Equal(11, definitions.Length);
        // customFunctionObj comes first and customFunction3 eighth, so the lines follow the
        // plugin's registration order, not the controller's.
        Assert.StartsWith("DEFINITION id=1 target=dotnetCoreApp dotnetCoreApp.Controllers.HomeController.customFunctionObj(System.Void,System.Int32,", definitions[0]);
        // The full line gives the target assembly and method, the return type then the parameter
        // types, the version range, and the integration's assembly-qualified name.
        Assert.Equal("DEFINITION id=1 target=dotnetCoreApp dotnetCoreApp.Controllers.HomeController.customFunction3(System.Void,System.Int32,System.String,System.Object) "
            + "versions=1.0.0-2.0.0 integration=com.priteria.otel.plugins.MethodIntegrationWithThreeArg, " + typeof(MethodIntegrationWithThreeArg).Assembly.FullName, definitions[7]);
    }

    [Fact]
    public void Logs_HandsTheCallersFileNameWithoutItsFolder()
    {
        // The record carries the caller's file without its folder, its line, and this test's name,
        // so caller details are taken at the call site.
        NativeLibs.Logs(1, "hello");

        Assert.Matches(@"^LOG level=1 file=PluginTests\.cs line=\d+ function=Logs_HandsTheCallersFileNameWithoutItsFolder message=hello$", Records().Single());
    }

    [Fact]
    public void Initialize_AnswersUnresolvedLoadsFromTheConfiguredFolder()
    {
        const string variable = "NDOTEL_SHARED_ASSEMBLY_PATH";
        // A fresh folder holding only a copy of the app assembly from the probe folder.
        string folder = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(folder, "dotnetCoreApp.dll");
        File.Copy(Path.Combine("probe", "dotnetCoreApp.dll"), path);
        // Initialize runs before the variable is set, so the folder is read when a load is
        // resolved, not when Initialize runs.
        plugin.Initialize();
        Environment.SetEnvironmentVariable(variable, folder);
        try
        {
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName("dotnetCoreApp"));
            Assert.Equal(path, assembly.Location);
            // A name that the folder does not hold is not answered with another assembly.
            Assert.Throws<FileNotFoundException>(() => AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName("NotInTheFolder")));
        }
        finally
        {
            // Cleared even on failure, so later tests do not resolve assemblies from this folder.
            Environment.SetEnvironmentVariable(variable, null);
        }
    }

    [Fact]
    public void MethodHook_NoArgTargetSpansTheCallingMethod()
    {
        using var tracer = Tracer();
        // Called straight from the test, so the test method stands where an instrumented method
        // would, four frames above the target.
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithNoArg), this);
        Assert.False(state.Activity.IsStopped);
        CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithNoArg), this, null, state);

        // The name is the calling method's declaring type and method name, found from the stack.
        Assert.Equal(typeof(PluginTests).FullName + "." + nameof(MethodHook_NoArgTargetSpansTheCallingMethod), state.Activity.DisplayName);
        Assert.Equal(nameof(MethodHook_NoArgTargetSpansTheCallingMethod), state.Activity.GetTagItem("code.function"));
        Assert.True(state.Activity.IsStopped);
    }
}
