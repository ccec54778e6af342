/* Stand-in for LaunchDiffer.dll, which lists the comparison programs installed on the machine; the
 * band writes its first Association.xml from them. Here they are the known comparison programs found
 * on the PATH, graphical ones first; each is offered for any file ("file"), the first found wins. */
#define _GNU_SOURCE
#include <limits.h>
#include <unistd.h>
#include "utf16.h"

typedef struct {
    char16_t *m_extensions, *m_path, *m_command;
} DiffProgramInfo;

static const char *s_programs[] = { "meld", "kdiff3", "kompare", "diffuse", "tkdiff", "diff" };

int getDiffPrograms(DiffProgramInfo **programs, unsigned *count, char16_t **error)
{
    const char *path = getenv("PATH");
    unsigned n = 0;
    *programs = calloc(sizeof s_programs / sizeof *s_programs, sizeof **programs);
    *count = 0;
    *error = NULL;
    for (size_t i = 0; path && i < sizeof s_programs / sizeof *s_programs; i++) {
        char *directories = strdup(path), *next = directories, *directory, file[PATH_MAX], command[PATH_MAX + 32];
        while ((directory = strsep(&next, ":"))) {
            snprintf(file, sizeof file, "%s/%s", *directory ? directory : ".", s_programs[i]);
            if (access(file, X_OK) == 0) {
                snprintf(command, sizeof command, "%s <path1> <path2>", file);
                (*programs)[n].m_extensions = u16("file");
                (*programs)[n].m_path = u16(file);
                (*programs)[n].m_command = u16(command);
                n++;
                break;
            }
        }
        free(directories);
    }
    *count = n;
    return n ? 1 : fail(error, "No comparison program is installed (none of meld, kdiff3, kompare, diffuse, tkdiff, diff on the PATH)");
}

void deleteArray(void *pointer)
{
    free(pointer);
}

void deleteDiffPrograms(DiffProgramInfo *programs, unsigned count)
{
    for (unsigned i = 0; i < count; i++) {
        free(programs[i].m_extensions);
        free(programs[i].m_path);
        free(programs[i].m_command);
    }
    free(programs);
}
