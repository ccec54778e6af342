/* Stand-in for BOTL.dll: system restore and the copies a restore of a file or folder makes.
 * restoreSystem puts each volume back as its snapshot of that restore point holds it (volumes.h gives
 * the layout); CopyDirectoryTransacted copies a tree into place only once all of it is copied. */
#include "volumes.h"

int restoreSystem(uint32_t sequenceNumber, char16_t **error)
{
    char line[1024];
    unsigned sequence;
    long long time = -1, t;
    FILE *f = fopen(RESTORE_POINTS, "r");
    while (f && fgets(line, sizeof line, f))
        if (sscanf(line, "%u\t%lld", &sequence, &t) == 2 && sequence == sequenceNumber)
            time = t;
    if (f)
        fclose(f);
    if (time < 0)
        return fail(error, "The restore point %u is not found", sequenceNumber);

    volume_t volumes[MAX_VOLUMES];
    int n = load_volumes(volumes), restored = 0;
    for (int i = 0; i < n; i++) {
        int count;
        snapshot_t *list = list_snapshots(volumes[i].letter, &count);
        for (int j = 0; j < count; j++) {
            long long difference = list[j].time - time;
            if (strstr(list[j].attributes, "Auto_Recover") && difference > -600000000LL && difference < 600000000LL) {
                if (restore_volume(&volumes[i], list[j].id) != 0) {
                    free(list);
                    return fail(error, "Cannot restore the volume %c: (%s): %s", volumes[i].letter, volumes[i].path, strerror(errno));
                }
                restored++;
                break;
            }
        }
        free(list);
    }
    return restored ? 1 : fail(error, "The restore point %u has no snapshot left", sequenceNumber);
}

int CopyDirectoryTransacted(const char *source, const char *destination, char16_t **error)
{
    char work[PATH_MAX + 32], old[PATH_MAX + 32];
    struct stat st;
    snprintf(work, sizeof work, "%s.restoring-%d", destination, (int)getpid());
    snprintf(old, sizeof old, "%s.replaced-%d", destination, (int)getpid());
    if (stat(source, &st) != 0)
        return fail(error, "Cannot read %s: %s", source, strerror(errno));
    if (copy_tree(source, work) != 0) {
        int code = errno;
        remove_tree(work);
        return fail(error, "Cannot copy %s: %s", source, strerror(code));
    }
    int existed = rename(destination, old) == 0;
    if (rename(work, destination) != 0) {
        int code = errno;
        if (existed)
            rename(old, destination);
        remove_tree(work);
        return fail(error, "Cannot replace %s: %s", destination, strerror(code));
    }
    if (existed)
        remove_tree(old);
    return 1;
}

int CopyLink(const char *source, const char *destination, char16_t **error)
{
    unlink(destination);
    return copy_tree(source, destination) == 0 ? 1 : fail(error, "Cannot copy %s: %s", source, strerror(errno));
}

void deleteBOTLArray(void **pointer)
{
    deleteArray(pointer);
}
