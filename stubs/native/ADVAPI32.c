/* Stand-in for SetServiceStatus of ADVAPI32.DLL. Mono's service runner plays the Windows service
 * manager, so the state the service reports is only recorded: to stderr, and in the file named by
 * TIMETRAVELER_SERVICE_STATUS when that is set. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int SetServiceStatus(void *handle, const int32_t *status)
{
    static const char *names[] = { "?", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING",
                                   "CONTINUE_PENDING", "PAUSE_PENDING", "PAUSED" };
    int32_t state = status[1];
    const char *name = state >= 1 && state <= 7 ? names[state] : names[0];
    const char *path = getenv("TIMETRAVELER_SERVICE_STATUS");
    FILE *f = path ? fopen(path, "w") : NULL;
    fprintf(stderr, "SetServiceStatus(%p): %s\n", handle, name);
    if (f) {
        fprintf(f, "%s\n", name);
        fclose(f);
    }
    return 1;
}
