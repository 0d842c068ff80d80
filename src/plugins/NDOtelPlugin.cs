/*
 * Connects a native agent to OpenTelemetry .NET automatic instrumentation as a plugin whose
 * methods the host calls while it builds tracing and metrics. Initialize attaches an assembly
 * resolver so that dependencies can load from a shared folder. BeforeConfigureTracerProvider
 * starts the native agent, copies the tier, server and app names into NativeLibs statics, and
 * installs NDOtelSampler and NDOtelSpanProcessor; the sampler later reads NativeLibs state too.
 * The metrics hook adds a periodic reader that feeds NDOtelMetricExporter. ConfigureTracesOptions
 * adds header enrichment to ASP.NET Core spans and hands a fixed list of method targets to the
 * native side.
 */
using com.priteria.otel.extensions;
using OpenTelemetry;
using OpenTelemetry.Trace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Http;
using OpenTelemetry.Instrumentation.AspNetCore;
using Microsoft.AspNetCore.Http.Features;
using OpenTelemetry.Metrics;
using Microsoft.Net.Http.Headers;

namespace com.priteria.otel.plugins
{

    /// <summary>
    /// Resolves calls from the instrumentation assembly to dependency assemblies in the shared platform directory.
    /// </summary>
    internal class SharedAssemblyResolver
    {
        /// <summary>
        /// Handles AssemblyLoadContext.Default.Resolving, which fires only after the default
        /// context has failed to find an assembly; returning null lets that resolution fail as it
        /// would without this handler.
        /// </summary>
        public static Assembly LoadAssemblyFromSharedLocation(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            // Get the path to the shared assembly folder from
            // an environment variable.
            var sharedAssemblyFolder = Environment.GetEnvironmentVariable("NDOTEL_SHARED_ASSEMBLY_PATH");
            // Ignore satellite assemblies
            if (assemblyName.Name?.EndsWith("resources") == true)
            {
                // Names ending in "resources", such as "MyLib.resources", are declined without
                // looking in the folder.
                return null;
            }


            // When the variable is unset, nothing is loaded. Otherwise an unresolved assembly is
            // loaded from its own file in that folder, when the folder holds it.
            if (sharedAssemblyFolder != null)
            {
                // The file name is the simple assembly name plus ".dll"; the version and culture
                // in the requested name are not checked, so whatever build sits in the folder is
                // loaded.
                var assemblyLocation = Path.Combine(sharedAssemblyFolder, assemblyName.Name + ".dll");
                if (File.Exists(assemblyLocation))
                    return context.LoadFromAssemblyPath(assemblyLocation);
            }

            return null;
        }
    }


    /// <summary>
    /// Each public method is a hook that the automatic instrumentation host calls by name at its
    /// stage of setup; the class keeps no fields, and all shared state lives in NativeLibs.
    /// </summary>
    public class NDOtelPlugin
    {
        /// <summary>
        /// Masks credentials by header name before they reach span tags. Authorization,
        /// Proxy-Authorization, Cookie and Set-Cookie match regardless of case, so "cookie" with
        /// value "a=b" becomes "[REDACTED]", while every other value passes through.
        /// </summary>
        private static string HeaderValueForTag(string key, string value)
        {
            if (string.Equals(key, HeaderNames.Authorization, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, HeaderNames.ProxyAuthorization, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, HeaderNames.Cookie, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, HeaderNames.SetCookie, StringComparison.OrdinalIgnoreCase))
            {
                return "[REDACTED]";
            }

            return value;
        }

        /// <summary>
        /// Must run before any dependency lookup that should use the shared folder, because the
        /// handler only sees loads attempted after it is attached.
        /// </summary>
        public void Initialize()
        {
            // attach assembly resolver to current app domain
            AssemblyLoadContext.Default.Resolving += SharedAssemblyResolver.LoadAssemblyFromSharedLocation;
        }

        public void TracerProviderInitialized(TracerProvider tracerProvider)
        {
            Console.WriteLine("TRa inz");
        }

        public TracerProviderBuilder BeforeConfigureTracerProvider(TracerProviderBuilder builder)
        {
            // agent_init
            // app name and other data are hardcoded

            NativeLibs.agent_init("dotnetCoreApp", 5, "w3wp", "DotNet", null);
            // Each getter returns a native pointer that PtrToStringAnsi copies into a managed
            // string; a zero pointer yields null.
            IntPtr ptrTier = NativeLibs.getTierName();
            IntPtr ptrServer = NativeLibs.getAppServerName();
            IntPtr ptrApp = NativeLibs.getAppName();
            NativeLibs.tier_name = Marshal.PtrToStringAnsi(ptrTier);
            NativeLibs.server_name = Marshal.PtrToStringAnsi(ptrServer);
            NativeLibs.app_name = Marshal.PtrToStringAnsi(ptrApp);

            // The sampler replaces the provider's default, so its TR check and percentage decide
            // which spans are recorded; the processor is added alongside any others the host
            // registers.
            return builder.SetSampler(new NDOtelSampler()).AddProcessor(new NDOtelSpanProcessor());
        }

        public void MeterProviderInitialized(MeterProvider meterProvider)
        {
        }

        public MeterProviderBuilder BeforeConfigureMeterProvider(MeterProviderBuilder builder)
        {

            Console.WriteLine("metric initialized metater provider builder");
            // The reader collects and exports every 5000 ms and gives each export 30000 ms before
            // it times out.
            return builder.AddReader(new PeriodicExportingMetricReader(new NDOtelMetricExporter(), 5000, 30000));
        }

        /// <summary>
        /// Runs when the host configures ASP.NET Core tracing; besides setting the enrichers, it
        /// registers method targets with the native side, so neither takes effect unless this hook
        /// is called.
        /// </summary>
        public void ConfigureTracesOptions(AspNetCoreTraceInstrumentationOptions options)
        {
            // we can add code here to enrich all sortof contexts.
            options.EnrichWithHttpRequest = delegate (Activity activity, HttpRequest httpContext)
            {
                string headersInfo = null;

                // Each header becomes "key=value&"; a header with several values is joined by
                // StringValues.ToString with commas, so Accept with two values gives
                // "Accept=a,b&".
                foreach (var header in httpContext.Headers)
                {
                    headersInfo += $"{header.Key}={HeaderValueForTag(header.Key, header.Value.ToString())}&";
                }
                // This drops the trailing '&', so "A=1&B=2&" becomes "A=1&B=2". With no headers,
                // headersInfo stays null and no tag is set.
                string modifiedString = headersInfo?.Substring(0, headersInfo.Length - 1);

                activity.SetTag("http.request.headers", modifiedString);
            };

            // Builds the response tag the same way as the request tag, with the same redaction and
            // the same removal of the trailing '&'.
            options.EnrichWithHttpResponse = delegate (Activity activity, HttpResponse response)
            {
                string headersInfo = null;

                foreach (var header in response.Headers)
                {
                    headersInfo += $"{header.Key}={HeaderValueForTag(header.Key, header.Value.ToString())}&";
                }
                string modifiedString = headersInfo?.Substring(0, headersInfo.Length - 1);

                activity.SetTag("http.response.headers", modifiedString);
            };
            // The capacity of 11 matches the eleven definitions added below.
            List<NativeLibs.NativeCallTargetDefinition> methodArr = new List<NativeLibs.NativeCallTargetDefinition>(11);

            // Each handler is found from the full name of the assembly that defines it together
            // with the class name passed in its definition.
            string FullNameNoArg = typeof(MethodIntegrationWithNoArg).Assembly.FullName;
            string FullNameOneArg = typeof(MethodIntegrationWithOneArg).Assembly.FullName;
            string FullNameTwoArg = typeof(MethodIntegrationWithTwoArg).Assembly.FullName;
            string FullNameThreeArg = typeof(MethodIntegrationWithThreeArg).Assembly.FullName;
            string FullNameFourArg = typeof(MethodIntegrationWithFourArg).Assembly.FullName;
            string FullNameFiveArg = typeof(MethodIntegrationWithFiveArg).Assembly.FullName;
            string FullNameSixArg = typeof(MethodIntegrationWithSixArg).Assembly.FullName;
            string FullNameSevenArg = typeof(MethodIntegrationWithSevenArg).Assembly.FullName;
            string FullNameEightArg = typeof(MethodIntegrationWithEightArg).Assembly.FullName;
            string FullNameNineArg = typeof(MethodIntegrationWithNineArg).Assembly.FullName;
            string FullNameObjectArr = typeof(MethodIntegrationWithObjectArr).Assembly.FullName;

            // Each definition names the target assembly, type and method, then gives a string
            // array of the return type followed by the parameter types, six numbers passed as
            // given, and the handler's assembly and type. Here thirteen Int32 parameters go to the
            // object-array handler, since no fixed-arity handler goes past nine.
            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunctionObj",
                new string[] { "System.Void", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", 
                    "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32" },
                 1, 0, 0, 2, 0, 0, FullNameObjectArr, "com.priteria.otel.plugins.MethodIntegrationWithObjectArr"));

            // Definitions are added from nine parameters down to none, and in each one the number
            // of types after System.Void equals the handler's argument count; for example,
            // customFunction9 lists nine Int32 values for MethodIntegrationWithNineArg.
            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction9",
                new string[] { "System.Void", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32" },
                1, 0, 0, 2, 0, 0, FullNameNineArg, "com.priteria.otel.plugins.MethodIntegrationWithNineArg"));

            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction8",
                new string[] { "System.Void", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32" },
                1, 0, 0, 2, 0, 0, FullNameEightArg, "com.priteria.otel.plugins.MethodIntegrationWithEightArg"));

            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction7",
                new string[] { "System.Void", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32" },
                1, 0, 0, 2, 0, 0, FullNameSevenArg, "com.priteria.otel.plugins.MethodIntegrationWithSevenArg"));

            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction6",
                new string[] { "System.Void", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32" },
                1, 0, 0, 2, 0, 0, FullNameSixArg, "com.priteria.otel.plugins.MethodIntegrationWithSixArg"));

            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction5",
                new string[] { "System.Void", "System.Int32", "System.Int32", "System.Int32", "System.Int32", "System.Int32" },
                1, 0, 0, 2, 0, 0, FullNameFiveArg, "com.priteria.otel.plugins.MethodIntegrationWithFiveArg"));

            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction4",
                new string[] { "System.Void", "System.Int32", "System.Int32", "System.Int32", "System.Int32" },
                1, 0, 0, 2, 0, 0, FullNameFourArg, "com.priteria.otel.plugins.MethodIntegrationWithFourArg"));

            // Generic handlers accept mixed parameter types, so an Int32, a String and an Object
            // still map to the three-argument handler.
            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction3",
                new string[] { "System.Void", "System.Int32", "System.String", "System.Object" },
                1, 0, 0, 2, 0, 0, FullNameThreeArg, "com.priteria.otel.plugins.MethodIntegrationWithThreeArg"));

            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction2",
                new string[] { "System.Void", "System.Object", "System.Object" },
                1, 0, 0, 2, 0, 0, FullNameTwoArg, "com.priteria.otel.plugins.MethodIntegrationWithTwoArg"));

            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction1",
                new string[] { "System.Void", "System.String" },
                1, 0, 0, 2, 0, 0, FullNameOneArg, "com.priteria.otel.plugins.MethodIntegrationWithOneArg"));

            // An array holding only System.Void describes a method with no parameters, which goes
            // to the no-argument handler, the only one that records a span.
            methodArr.Add(new NativeLibs.NativeCallTargetDefinition("dotnetCoreApp", "dotnetCoreApp.Controllers.HomeController", "customFunction",
                new string[] { "System.Void" },
                1, 0, 0, 2, 0, 0, FullNameNoArg, "com.priteria.otel.plugins.MethodIntegrationWithNoArg"));


            // The count is passed separately from the array and is kept equal to the eleven
            // definitions added above, so changing the list means changing this number.
            NativeLibs.AddInstrumentations("1", methodArr.ToArray(), 11);

            Console.WriteLine("ConfigureTracesOptions11");
        }
    }
}
