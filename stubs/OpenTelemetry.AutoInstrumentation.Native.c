/* Stand-in for the host's native CLR profiler, OpenTelemetry.AutoInstrumentation.Native.so: it
 * rewrites no method; AddInstrumentations appends one readable line per definition it receives
 * to profiler.records in the working directory. */
#include <stdint.h>
#include <stdio.h>

/* The layout of NativeLibs.NativeCallTargetDefinition: UTF-16 strings, 2 bytes a unit. */
typedef struct {
    const uint16_t *targetAssembly, *targetType, *targetMethod;
    const uint16_t **signatureTypes;
    uint16_t signatureTypesLength;
    uint16_t minimumMajor, minimumMinor, minimumPatch, maximumMajor, maximumMinor, maximumPatch;
    const uint16_t *integrationAssembly, *integrationType;
} Definition;

/* Writes a UTF-16 string as UTF-8. */
static void put_utf16(FILE *f, const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc(c, f);
        else if (c < 0x800) fprintf(f, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(f, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(f, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

void AddInstrumentations(const uint16_t *id, const Definition *definitions, int size)
{
    FILE *f = fopen("profiler.records", "a");
    if (!f)
        return;
    for (int i = 0; i < size; i++) {
        const Definition *d = &definitions[i];
        fputs("DEFINITION id=", f);
        put_utf16(f, id);
        fputs(" target=", f);
        put_utf16(f, d->targetAssembly);
        fputc(' ', f);
        put_utf16(f, d->targetType);
        fputc('.', f);
        put_utf16(f, d->targetMethod);
        fputc('(', f);
        for (int j = 0; j < d->signatureTypesLength; j++) {
            fputs(j ? "," : "", f);
            put_utf16(f, d->signatureTypes[j]);
        }
        fprintf(f, ") versions=%u.%u.%u-%u.%u.%u integration=", d->minimumMajor, d->minimumMinor,
                d->minimumPatch, d->maximumMajor, d->maximumMinor, d->maximumPatch);
        put_utf16(f, d->integrationType);
        fputs(", ", f);
        put_utf16(f, d->integrationAssembly);
        fputc('\n', f);
    }
    fclose(f);
}
