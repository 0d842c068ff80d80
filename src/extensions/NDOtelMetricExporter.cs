/*
 * Exports OpenTelemetry metric batches by picking out three duration histograms (HTTP server, HTTP
 * client and database client) by exact name and handing each to its own handler. Any other metric
 * in the batch is skipped, and a helper scales time values to milliseconds.
 */
using System;
using System.Diagnostics.Metrics;
using OpenTelemetry;
using OpenTelemetry.Metrics;

namespace com.priteria.otel.extensions;

public partial class NDOtelMetricExporter : BaseExporter<Metric>
{
    /// <summary>
    /// A metric must be a histogram and carry one of these exact names to be handled, so a counter
    /// with one of these names is ignored.
    /// </summary>
    public override ExportResult Export(in Batch<Metric> batch)
    {
        try
        {
            foreach (var metric in batch)
            {
                if (metric.MetricType == MetricType.Histogram && metric.Name == "http.server.request.duration")
                {
                    ProcessHttpServerDuration(metric);
                }
                else if (metric.MetricType == MetricType.Histogram && metric.Name == "http.client.request.duration")
                {
                    ProcessHttpClientRequestDuration(metric);
                }
                else if (metric.MetricType == MetricType.Histogram && metric.Name == "db.client.operation.duration")
                {
                    ProcessDbClientOperationDuration(metric);
                }
            }
        }
        catch (Exception e)
        {
            // When one handler throws, the loop ends at once, so later metrics in the batch are
            // left unprocessed and the whole batch reports Failure.
            NativeLibs.Logs((int)LogLevel.ERROR, "NDMetricExporter Export Exception: " + e.Message);
            return ExportResult.Failure;
        }

        return ExportResult.Success;
    }

    /// <summary>
    /// Only "s" and "ns" are scaled: 0.25 s gives 250, 2,500,000 ns gives 2.5, and "ms" or any
    /// other unit passes through unchanged.
    /// </summary>
    private double ConvertTimeToMilliseconds(double value, string unit)
    {
        if (unit == "s")
        {
            return value * 1000.0; // Convert seconds to milliseconds
        }
        else if (unit == "ns")
        {
            return value / 1_000_000.0; // Convert nanoseconds to milliseconds
        }
        return value; // Return value as-is if unit is not "s" or "ns"
    }

}
