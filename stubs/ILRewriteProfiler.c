/* Stand-in for the native monitoring agent ILRewriteProfiler.so: exactly the functions that the
 * plugin's NativeLibs declares. Settings come from a key=value file, ndagent.conf in the working
 * directory; every call that hands data over appends one readable
 * line to the records file that the setting "records" names (else ndagent.records). */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char tier[256], server[256], instance[256], records[1024] = "ndagent.records";
static int tr, pct;

/* Re-reads the settings file; keys not in it keep their last value. */
static void load_settings(void)
{
    FILE *f = fopen("ndagent.conf", "r");
    char line[1200];
    if (!f)
        return;
    while (fgets(line, sizeof line, f)) {
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = '\0';
        value[strcspn(value, "\r\n")] = '\0';
        if (!strcmp(line, "tier")) snprintf(tier, sizeof tier, "%s", value);
        else if (!strcmp(line, "server")) snprintf(server, sizeof server, "%s", value);
        else if (!strcmp(line, "instance")) snprintf(instance, sizeof instance, "%s", value);
        else if (!strcmp(line, "tr")) tr = atoi(value);
        else if (!strcmp(line, "pct")) pct = atoi(value);
        else if (!strcmp(line, "records")) snprintf(records, sizeof records, "%s", value);
    }
    fclose(f);
}

static int setting(int *field)
{
    pthread_mutex_lock(&lock);
    load_settings();
    int value = *field;
    pthread_mutex_unlock(&lock);
    return value;
}

/* Opens the records file for one record; close_record ends the line and releases it. */
static FILE *open_record(void)
{
    pthread_mutex_lock(&lock);
    FILE *f = fopen(records, "a");
    if (!f)
        pthread_mutex_unlock(&lock);
    return f;
}

static void close_record(FILE *f)
{
    fputc('\n', f);
    fclose(f);
    pthread_mutex_unlock(&lock);
}

static void histogram(FILE *f, double sum, int64_t count, double min, double max,
                      const double *bounds, int n, const int64_t *counts)
{
    fprintf(f, " sum=%g count=%lld min=%g max=%g buckets=", sum, (long long)count, min, max);
    for (int i = 0; i < n; i++)
        fprintf(f, "%s<=%g:%lld", i ? "," : "", bounds[i], (long long)counts[i]);
    fprintf(f, " overflow=%lld", (long long)counts[n]);
}

void agent_init(const char *pool, int connect_to_ndc, const char *process_name, const char *agentType,
                const char *agentVersion)
{
    pthread_mutex_lock(&lock);
    load_settings();
    pthread_mutex_unlock(&lock);
    FILE *f = open_record();
    if (!f)
        return;
    fprintf(f, "INIT pool=%s connect_to_ndc=%d process=%s type=%s version=%s", pool, connect_to_ndc,
            process_name, agentType, agentVersion ? agentVersion : "NA");
    close_record(f);
}

char *getTierName(void) { return tier; }
char *getAppServerName(void) { return server; }
char *getAppName(void) { return instance; }
int getCurrentTR(void) { return setting(&tr); }
int getBciInstrSessionPctVal(void) { return setting(&pct); }
void freePtr(void *ptr) { free(ptr); }

/* BT name: "<method> <url>", "ANY" for a missing method and "/" for a missing URL. */
char *getBTName(const char *url, const char *parameters, const char *btHeaderValue, const char *httpMethod)
{
    char *name;
    if (asprintf(&name, "%s %s", httpMethod ? httpMethod : "ANY", url ? url : "/") < 0)
        return NULL;
    return name;
}

/* Fields: protocol|address|port|url|db name|db system|query|operation|collection|user|span kind.
 * HTTP: "address:port" ("address" when the port is NA); DB: "system://address/db name". */
char *settingBackendNameOtel(const char *backendName, const char *type)
{
    char *copy = strdup(backendName), *rest = copy, *field[11] = {0}, name[2048] = "";
    for (int i = 0; i < 11 && rest; i++)
        field[i] = strsep(&rest, "|");
    if (field[5] && strcmp(type, "DB") == 0)
        snprintf(name, sizeof name, "%s://%s/%s", *field[5] ? field[5] : "NA", field[1], field[4]);
    else if (field[2] && strcmp(type, "HTTP") == 0)
        snprintf(name, sizeof name, strcmp(field[2], "NA") ? "%s:%s" : "%s", field[1], field[2]);
    free(copy);
    return *name ? strdup(name) : NULL;
}

void UpdateBTCounters(const char *bt_name, int status, double sum, int64_t count, double min, double max,
                      const double *boundaries, int boundariesCount, const int64_t *counts)
{
    FILE *f = open_record();
    if (!f)
        return;
    fprintf(f, "BT name=%s status=%d", bt_name, status);
    histogram(f, sum, count, min, max, boundaries, boundariesCount, counts);
    close_record(f);
}

void UpdateIPCounters(const char *backendName, double sum, int64_t count, double min, double max,
                      const double *boundaries, int boundaries_count, const int64_t *counts, const char *type,
                      const char *dbtype)
{
    FILE *f = open_record();
    if (!f)
        return;
    fprintf(f, "IP name=%s type=%s dbtype=%s", backendName, type, dbtype);
    histogram(f, sum, count, min, max, boundaries, boundaries_count, counts);
    close_record(f);
}

void Log(int level, const char *logStr, const char *file, int line, const char *funcName)
{
    FILE *f = open_record();
    if (!f)
        return;
    fprintf(f, "LOG level=%d file=%s line=%d function=%s message=%s", level, file, line, funcName, logStr);
    close_record(f);
}
