/* Stand-in for SOLNEFEN.dll, the product's native logger (ZenbeRix.Recorder).
 * Appends one line per message to the file set by setRecorderFile, or to stderr before one is set.
 * Strings arrive as UTF-8 (Mono marshals CharSet.Auto strings so on Linux). */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static char *s_path;

static const char *severity_name(int severity)
{
    static const char *names[] = { "Info", "Warning", "Error", "Critical" };
    return (severity >= 0 && severity < 4) ? names[severity] : "?";
}

void setRecorderFile(const char *path)
{
    pthread_mutex_lock(&s_lock);
    free(s_path);
    s_path = path ? strdup(path) : NULL;
    pthread_mutex_unlock(&s_lock);
}

void logMessage(const char *file, int line, int severity, const char *message)
{
    char stamp[32];
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    pthread_mutex_lock(&s_lock);
    FILE *out = s_path ? fopen(s_path, "a") : NULL;
    fprintf(out ? out : stderr, "%s [%s] %s(%d): %s\n", stamp, severity_name(severity),
            file ? file : "", line, message ? message : "");
    if (out)
        fclose(out);
    pthread_mutex_unlock(&s_lock);
}
