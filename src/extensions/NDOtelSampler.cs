using System;
using System.Diagnostics;
using OpenTelemetry.Trace;
using OpenTelemetry.Instrumentation.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace com.priteria.otel.extensions;

/// <summary>
/// Samples each trace by a percentage that comes from the native agent. Traces are dropped until
/// the agent reports a nonzero TR value.
/// </summary>
public class NDOtelSampler : Sampler
{
    public override SamplingResult ShouldSample(in SamplingParameters samplingParameters)
    {
        // The TR value is fetched lazily and cached in a static field. Once it becomes nonzero it
        // is never queried again.
        if(NativeLibs.tr_number ==0)
        {
            NativeLibs.tr_number = NativeLibs.getCurrentTR();
        }

        if (NativeLibs.tr_number == 0)
        {
            return new SamplingResult(SamplingDecision.Drop);
        }

        // The percentage is re-read for every decision, so changes in the native agent take effect
        // immediately.
        sessionPctVal = NativeLibs.getBciInstrSessionPctVal();
        // This gives a value from 0.00 to 99.99 in steps of 0.01. For example, 0.12345 becomes
        // 1234 and then 12.34. With a setting of 100, every trace is kept. With 0, none is.
        float percentage = ((int)(new Random().NextDouble() * 10000)) / 100f;

        // A setting of 50 keeps the draws 0.00 through 49.99, which is 5000 of the 10000 possible
        // values.
        if (percentage < sessionPctVal)
        {
            return new SamplingResult(SamplingDecision.RecordAndSample);
        }

        return new SamplingResult(SamplingDecision.Drop);
    }

    /// <summary>
    /// This is written on every call, so concurrent ShouldSample calls share it.
    /// </summary>
    private int sessionPctVal;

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
    /// This duplicates the header enrichment in NDOtelPlugin and builds the same "key=value&amp;"
    /// string.
    /// </summary>
    public void ConfigureTracesOptions(AspNetCoreTraceInstrumentationOptions options)
    {
        // we can add code here to enrich all sortof contexts.
        options.EnrichWithHttpRequest = delegate (Activity activity, HttpRequest httpContext)
        {
            string headersInfo = null;

            foreach (var header in httpContext.Headers)
            {
                headersInfo += $"{header.Key}={HeaderValueForTag(header.Key, header.Value.ToString())}&";
            }
            // With no headers, headersInfo is null and no tag is set.
            string modifiedString = headersInfo?.Substring(0, headersInfo.Length - 1);

            activity.SetTag("http.request.headers", modifiedString);
        };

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
    }

}
