/*
 * Connects OpenTelemetry tracing to a native library: NativeLibs holds the P/Invoke declarations,
 * and NDOtelSpanProcessor tags each Activity with values taken from them. At span start, the
 * processor copies the shared static tier, server, instance and TR values onto the activity,
 * fetching the TR number from native code only while it is still zero. At span end, a server span
 * sends its url path and method to getBTName, and a client span with a server address sends an
 * eleven-field, pipe-joined string to settingBackendNameOtel. Each returned native string is
 * copied into a tag and then passed to freePtr. NativeCallTargetDefinition packs records into
 * unmanaged memory for AddInstrumentations and frees them in Dispose.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using OpenTelemetry;
using System;


/// <summary>
/// Declared outside the namespace, so it is global; the integer value is what gets passed as the
/// level argument of the native Log.
/// </summary>
enum LogLevel : int { ERROR = 0, INFO = 1, DEBUG = 2, INFO_2 = 3, COMMENTRY = 4};

namespace com.priteria.otel.extensions
{
        public static class NativeLibs
        {
                /// <summary>
                /// These public static fields are shared by every span that OnStart tags; nothing
                /// in this file assigns the three name fields.
                /// </summary>
                public static string tier_name;
                public static string server_name;
                public static string app_name;
                /// <summary>
                /// Zero means not yet fetched; OnStart caches the first non-zero value returned by
                /// getCurrentTR.
                /// </summary>
                public static int tr_number;

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern void agent_init(string pool, int connect_to_ndc, string process_name, string agentType,
                    string agentVersion);

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern IntPtr getTierName();
                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern IntPtr getAppServerName();
                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern IntPtr getAppName();

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern int getCurrentTR();

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern IntPtr getBTName(string url, string parameters, string btHeaderValue, string httpMethod);

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern void freePtr(IntPtr ptr);

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern int getBciInstrSessionPctVal();

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern void Log(int level, string logStr, string file, int line, string funcName);

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern void UpdateBTCounters(string bt_name, int status, double sum, Int64 count, double min,
                    double max, [In] double[] boundaries,  int boundariesCount, [In] Int64[] counts);

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern void UpdateIPCounters(string backendName, double sum, Int64 count, double min, double max,
                    [In] double[] boundaries, int boundaries_count, [In] Int64[] counts, string type, string dbtype);

                [DllImport("ILRewriteProfiler.so", CallingConvention = CallingConvention.Cdecl)]
                public static extern IntPtr settingBackendNameOtel(string backendName, string type);

                public static void Logs(Int32 level, string logStr, [System.Runtime.CompilerServices.CallerFilePath] string file ="",
                    [System.Runtime.CompilerServices.CallerLineNumber] int line = 0, [System.Runtime.CompilerServices.CallerMemberName] string funcName = "")
                {
                    // Keeps only the text after the last '/' of the caller's path, so
                    // "/src/extensions/X.cs" becomes "X.cs"; with no '/', LastIndexOf gives -1,
                    // the start index becomes 0, and the whole path is kept.
                    Log(level, logStr, file[(file.LastIndexOf("/") + 1)..], line, funcName);
                }

                [DllImport("OpenTelemetry.AutoInstrumentation.Native")]
                public static extern void AddInstrumentations(
                    [MarshalAs(UnmanagedType.LPWStr)] string id,
                    [In] NativeCallTargetDefinition[] methodArrays,
                    int size);

                /// <summary>
                /// Sequential layout keeps the fields in declaration order for native code, and the
                /// three string fields are marshalled as UTF-16 pointers.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
                public struct NativeCallTargetDefinition
                {
                    [MarshalAs(UnmanagedType.LPWStr)] public string TargetAssembly;
                    [MarshalAs(UnmanagedType.LPWStr)] public string TargetType;
                    [MarshalAs(UnmanagedType.LPWStr)] public string TargetMethod;
                    /// <summary>
                    /// Points to an unmanaged array of pointers, each pointing to a UTF-16 string,
                    /// or is IntPtr.Zero when no signature types were given.
                    /// </summary>
                    public IntPtr TargetSignatureTypes;
                    public ushort TargetSignatureTypesLength;
                    public ushort TargetMinimumMajor;
                    public ushort TargetMinimumMinor;
                    public ushort TargetMinimumPatch;
                    public ushort TargetMaximumMajor;
                    public ushort TargetMaximumMinor;
                    public ushort TargetMaximumPatch;
                    [MarshalAs(UnmanagedType.LPWStr)] public string IntegrationAssembly;
                    [MarshalAs(UnmanagedType.LPWStr)] public string IntegrationType;

                    public NativeCallTargetDefinition(
                        string targetAssembly,
                        string targetType,
                        string targetMethod,
                        string[] targetSignatureTypes,
                        ushort targetMinimumMajor,
                        ushort targetMinimumMinor,
                        ushort targetMinimumPatch,
                        ushort targetMaximumMajor,
                        ushort targetMaximumMinor,
                        ushort targetMaximumPatch,
                        string integrationAssembly,
                        string integrationType)
                    {
                        TargetAssembly = targetAssembly;
                        TargetType = targetType;
                        TargetMethod = targetMethod;

                        // Starts at zero so that a null or empty signature array leaves the
                        // pointer zero and the length zero.
                        TargetSignatureTypes = IntPtr.Zero;
                        if (targetSignatureTypes is { Length: > 0 })
                        {
                            // Allocates one pointer-sized slot per type, for example 3 types on a
                            // 64-bit process take 3 × 8 = 24 bytes; each slot then receives a
                            // separately allocated UTF-16 copy of the string.
                            TargetSignatureTypes = Marshal.AllocHGlobal(targetSignatureTypes.Length * Marshal.SizeOf(typeof(IntPtr)));
                            IntPtr item = TargetSignatureTypes;
                            for (int i = 0; i < targetSignatureTypes.Length; i++)
                            {
                                Marshal.WriteIntPtr(item, Marshal.StringToHGlobalUni(targetSignatureTypes[i]));
                                item += Marshal.SizeOf(typeof(IntPtr));
                            }
                        }

                        // Gives the count that Dispose loops over; a null array counts as 0.
                        TargetSignatureTypesLength = (ushort)(targetSignatureTypes?.Length ?? 0);
                        TargetMinimumMajor = targetMinimumMajor;
                        TargetMinimumMinor = targetMinimumMinor;
                        TargetMinimumPatch = targetMinimumPatch;
                        TargetMaximumMajor = targetMaximumMajor;
                        TargetMaximumMinor = targetMaximumMinor;
                        TargetMaximumPatch = targetMaximumPatch;
                        IntegrationAssembly = integrationAssembly;
                        IntegrationType = integrationType;
                    }

                    /// <summary>
                    /// Frees each string first, reading the pointers back slot by slot, and then
                    /// frees the pointer array itself. Until this runs, the unmanaged memory from
                    /// the constructor stays allocated. With length 0 the loop is skipped, and
                    /// FreeHGlobal on IntPtr.Zero does nothing.
                    /// </summary>
                    public void Dispose()
                    {
                        IntPtr item = TargetSignatureTypes;
                        for (int i = 0; i < TargetSignatureTypesLength; i++)
                        {
                            Marshal.FreeHGlobal(Marshal.ReadIntPtr(item));
                            item += Marshal.SizeOf(typeof(IntPtr));
                        }

                        Marshal.FreeHGlobal(TargetSignatureTypes);
                    }
                }
        }

    public class NDOtelSpanProcessor : BaseProcessor<Activity>
    {
        public override void OnStart(Activity activity)
        {
            try
            {
                // If native code still returns 0, the lookup is repeated on every span until it
                // returns a non-zero value.
                if (NativeLibs.tr_number == 0)
                {
                    NativeLibs.tr_number = NativeLibs.getCurrentTR();
                }
                // The tier, server and instance come from static fields that
                // NDOtelPlugin.BeforeConfigureTracerProvider sets; until then these tags get a null value.
                activity.SetTag("cav.tier", NativeLibs.tier_name);
                activity.SetTag("cav.server", NativeLibs.server_name);
                activity.SetTag("cav.instance", NativeLibs.app_name);
                activity.SetTag("cav.TR", NativeLibs.tr_number);
            }
            catch (Exception e)
            {
                // Any exception while fetching or tagging is logged instead of thrown, so span
                // start continues even when the native library fails.
                NativeLibs.Logs((int)LogLevel.ERROR, "Failed to set native attributes on activity: " + e.Message);
            }
        }

        public override void OnEnd(Activity activity)
        {
            // Grab the url.path and http.request.method tags
            if (activity.Kind == ActivityKind.Server)
            {
                // Stays null if the span has no url.path tag, and null is then passed to getBTName
                // as it stands.
                string url = null;
                string methodType = null;

                // Tags yields only string-valued tags; when a key appears twice, the later value
                // wins.
                foreach (var kvp in activity.Tags)
                {
                    if (string.Equals(kvp.Key, "url.path", StringComparison.Ordinal))
                    {
                        url = kvp.Value;
                    }
                    else if (string.Equals(kvp.Key, "http.request.method", StringComparison.Ordinal))
                    {
                        methodType = kvp.Value;
                    }
                }

                try
                {
                    // The parameters and header arguments are always null here; only the path and
                    // the HTTP method are supplied.
                    IntPtr btNamePtr = NativeLibs.getBTName(url, null, null, methodType);
                    string btName = Marshal.PtrToStringAnsi(btNamePtr);
                    activity.SetTag("cav.BT", btName);
                    // Frees the native buffer after PtrToStringAnsi has copied it into a managed
                    // string, so the tag does not depend on the freed memory.
                    NativeLibs.freePtr(btNamePtr);
                }
                catch (Exception e)
                {
                    NativeLibs.Logs((int)LogLevel.ERROR, "Error while fetching BT Name:  " + e.Message);
                }
            }

            // otel attributes for db: https://opentelemetry.io/docs/specs/semconv/database/database-spans/
            if (activity.Kind == ActivityKind.Client)
            {
                //If a tag is not needed, set it to NA in here
                string protocol = "http";
                // Becomes "DB" once a db.system tag is seen; otherwise the backend is reported as
                // HTTP.
                string backendType = "HTTP";
                string serverAddress = null;
                string serverPort = "NA";
                string urlFullPath = "NA";
                string dbName = "NA";
                string dbSystem = null;
                // Query text, operation, collection name and span kind are never read from tags,
                // so they are always sent as "NA".
                string dbQueryText = "NA";
                string dbOperation = "NA";
                string dbCollectionName = "NA";
                string dbUser  = "NA";
                string spanKind = "NA";

                // TagObjects is used here instead of Tags so that non-string values such as an
                // integer port are included, through ToString.
                foreach (var kvp in activity.TagObjects)
                {
                    if (string.Equals(kvp.Key, "db.system", StringComparison.Ordinal))
                    {
                        dbSystem = kvp.Value.ToString();
                        backendType = "DB"; // Assuming db.system is valid for DB operations there will always be some value in db.system
                    }
                    else if (string.Equals(kvp.Key, "db.user", StringComparison.Ordinal))
                    {
                        dbUser = kvp.Value.ToString();
                    }
                    else if (string.Equals(kvp.Key, "db.name", StringComparison.Ordinal) || string.Equals(kvp.Key, "db.namespace", StringComparison.Ordinal))
                    {
                        // db.name and db.namespace fill the same field; whichever comes later in
                        // the tag list wins.
                        dbName = kvp.Value.ToString();
                    }
                    else if (string.Equals(kvp.Key, "server.address", StringComparison.Ordinal) || string.Equals(kvp.Key, "net.peer.ip", StringComparison.Ordinal))
                    {
                        serverAddress = kvp.Value.ToString();
                    }
                    else if (string.Equals(kvp.Key, "server.port", StringComparison.Ordinal))
                    {
                        serverPort = kvp.Value.ToString();
                    }
                    else if (string.Equals(kvp.Key, "url.full", StringComparison.Ordinal))
                    {
                        urlFullPath = kvp.Value.ToString();
                    }
                }

                // Client spans without server.address or net.peer.ip get no backend tag at all.
                if (serverAddress != null)
                {
                    //Setting Backend Name
                    try
                    {
                        // Joins the eleven fields in a fixed order, for example
                        // "http|db1|5432|NA|orders|postgresql|NA|NA|NA|NA|NA"; a null dbSystem is
                        // written as an empty field, giving "...|orders||NA|...".
                        string encodeString = String.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}",protocol,
                            serverAddress,serverPort,urlFullPath,dbName,dbSystem,dbQueryText,dbOperation,
                            dbCollectionName,dbUser,spanKind);
                        IntPtr backendNamePtr = NativeLibs.settingBackendNameOtel(encodeString,backendType);
                        string backendName = Marshal.PtrToStringAnsi(backendNamePtr);
                        // PtrToStringAnsi returns null for a zero pointer, so a zero result from
                        // native code adds no tag.
                        if(backendName != null)
                            activity.SetTag("cav.backend", backendName);
                        NativeLibs.freePtr(backendNamePtr);
                    }
                    catch (Exception e)
                    {
                        // Failures are logged, and span end continues without the backend tag.
                        NativeLibs.Logs((int)LogLevel.ERROR, "Error while fetching Backend Name:  " + e.Message);
                    }
                }
            }

        }
    }
}
