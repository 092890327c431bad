/*
 * Stand-in for the one kernel32.dll export the MIP plugin calls (GetSystemTimePreciseAsFileTime, used by
 * ACMSMipPluginEventManager for its performance metrics). Mono has no such function; the
 * VideoOS.ACMServer.MipPlugin.dll.config <dllmap> beside the plugin points kernel32.dll at this library.
 * Built by the MipPlugin project: gcc -shared -fPIC -o libkernel32shim.so kernel32.c
 */
#include <stdint.h>
#include <time.h>

/* Seconds from 1601-01-01 (FILETIME epoch) to 1970-01-01 (Unix epoch). */
#define EPOCH_DIFF_SECONDS 11644473600LL

/* Writes the current UTC time as a FILETIME: 100-nanosecond ticks since 1601-01-01. */
void GetSystemTimePreciseAsFileTime(int64_t *value)
{
    struct timespec ts;

    clock_gettime(CLOCK_REALTIME, &ts);
    *value = ((int64_t)ts.tv_sec + EPOCH_DIFF_SECONDS) * 10000000LL + ts.tv_nsec / 100;
}
