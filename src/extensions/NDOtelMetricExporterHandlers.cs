using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTelemetry.Metrics;

namespace com.priteria.otel.extensions;

/// <summary>
/// The handlers of the three duration histograms: each metric point goes to the agent with its
/// durations in milliseconds and its bucket counts, the last count being the overflow bucket.
/// </summary>
public partial class NDOtelMetricExporter
{
    private void ProcessHttpServerDuration(Metric metric)
    {
        foreach (ref readonly var point in metric.GetMetricPoints())
        {
            var tags = ReadTags(point);
            // As in NDOtelSpanProcessor, the native string is copied before it is freed.
            IntPtr btPtr = NativeLibs.getBTName(tags.GetValueOrDefault("http.route"), null, null,
                tags.GetValueOrDefault("http.request.method"));
            string btName = Marshal.PtrToStringAnsi(btPtr);
            NativeLibs.freePtr(btPtr);
            int.TryParse(tags.GetValueOrDefault("http.response.status_code"), out int status);

            var h = ReadHistogram(point, metric.Unit);
            NativeLibs.UpdateBTCounters(btName, status, h.Sum, h.Count, h.Min, h.Max, h.Bounds, h.Bounds.Length, h.Counts);
        }
    }

    private void ProcessHttpClientRequestDuration(Metric metric) => ProcessBackendDuration(metric, "HTTP");

    private void ProcessDbClientOperationDuration(Metric metric) => ProcessBackendDuration(metric, "DB");

    /// <summary>
    /// The backend name is asked for with the eleven fields that NDOtelSpanProcessor.OnEnd joins,
    /// and, as there, not at all for a point without server.address.
    /// </summary>
    private void ProcessBackendDuration(Metric metric, string backendType)
    {
        foreach (ref readonly var point in metric.GetMetricPoints())
        {
            var tags = ReadTags(point);
            string serverAddress = tags.GetValueOrDefault("server.address");
            if (serverAddress == null)
            {
                continue;
            }
            string dbSystem = backendType == "DB" ? tags.GetValueOrDefault("db.system") ?? tags.GetValueOrDefault("db.system.name") : null;
            string encodeString = String.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}", "http",
                serverAddress, tags.GetValueOrDefault("server.port") ?? "NA", "NA", tags.GetValueOrDefault("db.namespace") ?? "NA",
                dbSystem, "NA", "NA", "NA", "NA", "NA");
            IntPtr backendNamePtr = NativeLibs.settingBackendNameOtel(encodeString, backendType);
            string backendName = Marshal.PtrToStringAnsi(backendNamePtr);
            NativeLibs.freePtr(backendNamePtr);
            if (backendName == null)
            {
                continue;
            }

            var h = ReadHistogram(point, metric.Unit);
            NativeLibs.UpdateIPCounters(backendName, h.Sum, h.Count, h.Min, h.Max, h.Bounds, h.Bounds.Length, h.Counts,
                backendType, dbSystem ?? "NA");
        }
    }

    private static Dictionary<string, string> ReadTags(in MetricPoint point)
    {
        var tags = new Dictionary<string, string>();
        foreach (var tag in point.Tags)
        {
            tags[tag.Key] = tag.Value?.ToString();
        }
        return tags;
    }

    /// <summary>
    /// The finite bucket bounds, converted, and one count more than them: the last bucket has no
    /// bound (positive infinity) and counts the overflow.
    /// </summary>
    private (double Sum, long Count, double Min, double Max, double[] Bounds, long[] Counts) ReadHistogram(in MetricPoint point, string unit)
    {
        var bounds = new List<double>();
        var counts = new List<long>();
        foreach (var bucket in point.GetHistogramBuckets())
        {
            if (!double.IsPositiveInfinity(bucket.ExplicitBound))
            {
                bounds.Add(ConvertTimeToMilliseconds(bucket.ExplicitBound, unit));
            }
            counts.Add(bucket.BucketCount);
        }
        point.TryGetHistogramMinMaxValues(out double min, out double max);
        return (ConvertTimeToMilliseconds(point.GetHistogramSum(), unit), point.GetHistogramCount(),
            ConvertTimeToMilliseconds(min, unit), ConvertTimeToMilliseconds(max, unit), bounds.ToArray(), counts.ToArray());
    }
}
