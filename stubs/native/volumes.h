/* Shared by the stand-ins for VSSTimeTraveler.dll and BOTL.dll (volume shadow copies and system restore).
 *
 * A volume is a directory named by the setting TIMETRAVELER_VOLUMES, e.g. "C=/srv/c;D=/srv/d".
 * Its shadow copy storage is the directory "<letter>:\System Volume Information" in the working
 * directory, the path the service names and watches on Windows. Each snapshot there is a directory
 * "{id}{3808876b-c176-4e48-b7ae-04046e6cc752}" (the form of the files VSS writes) holding "info"
 * (its FILETIME and attributes) and "tree", a copy of the volume. System restore points are the
 * lines "sequence<TAB>FILETIME<TAB>type<TAB>description" of the file "SystemRestorePoints".
 * Strings handed out are UTF-16 (char16_t), allocated with malloc and freed by deleteArray. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <inttypes.h>
#include <ftw.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>
#include "utf16.h"

#define SNAPSHOT_SUFFIX "{3808876b-c176-4e48-b7ae-04046e6cc752}"
#define RESTORE_POINTS "SystemRestorePoints"
#define MAX_VOLUMES 26
#define FILETIME_UNIX_OFFSET 116444736000000000LL

typedef struct { char letter; char path[PATH_MAX]; } volume_t;
typedef struct { char id[64]; int64_t time; char attributes[128]; } snapshot_t;

static int64_t filetime_now(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return FILETIME_UNIX_OFFSET + (int64_t)tv.tv_sec * 10000000 + (int64_t)tv.tv_usec * 10;
}

static int load_volumes(volume_t *volumes)
{
    const char *setting = getenv("TIMETRAVELER_VOLUMES");
    int n = 0;
    while (setting && *setting && n < MAX_VOLUMES) {
        const char *end = strchr(setting, ';');
        size_t len = end ? (size_t)(end - setting) : strlen(setting);
        if (len > 2 && setting[1] == '=' && len - 2 < PATH_MAX) {
            volumes[n].letter = (char)(setting[0] & ~0x20);
            memcpy(volumes[n].path, setting + 2, len - 2);
            volumes[n].path[len - 2] = 0;
            n++;
        }
        setting = end ? end + 1 : NULL;
    }
    return n;
}

/* The volume's name, \\?\Volume{GUID}\, derived from its letter and directory. */
static void volume_name(const volume_t *v, char *name, size_t size)
{
    uint64_t h = 1469598103934665603ULL, g = 0;
    for (const char *p = v->path; *p; p++)
        h = (h ^ (unsigned char)*p) * 1099511628211ULL;
    g = (h ^ (unsigned char)v->letter) * 1099511628211ULL;
    snprintf(name, size, "\\\\?\\Volume{%08x-%04x-%04x-%04x-%012llx}\\", (unsigned)(h >> 32),
             (unsigned)(h >> 16) & 0xFFFF, (unsigned)h & 0xFFFF, (unsigned)(g >> 48),
             (unsigned long long)g & 0xFFFFFFFFFFFFULL);
}

/* Finds a volume from its \\?\Volume{..}\ name or its drive ("C", "c:", "C:\"). */
static int find_volume(const char *given, volume_t *volume)
{
    volume_t volumes[MAX_VOLUMES];
    int n = load_volumes(volumes);
    char name[128];
    for (int i = 0; i < n && given; i++) {
        volume_name(&volumes[i], name, sizeof name);
        if (strcmp(given, name) == 0 ||
            (given[0] && given[0] != '\\' && (given[0] & ~0x20) == volumes[i].letter &&
             (given[1] == 0 || given[1] == ':'))) {
            *volume = volumes[i];
            return 1;
        }
    }
    return 0;
}

static void store_path(char letter, char *path, size_t size)
{
    char cwd[PATH_MAX];
    if (!getcwd(cwd, sizeof cwd))
        strcpy(cwd, ".");
    snprintf(path, size, "%s/%c:\\System Volume Information", cwd, letter);
}

/* The snapshot's record file ("info") or its copy of the volume ("tree"). */
static void snapshot_path(char letter, const char *id, const char *leaf, char *path, size_t size)
{
    char store[PATH_MAX];
    store_path(letter, store, sizeof store);
    snprintf(path, size, "%s/%s%s", store, id, strcmp(leaf, "info") == 0 ? SNAPSHOT_SUFFIX : "");
}

static int compare_snapshots(const void *a, const void *b)
{
    int64_t x = ((const snapshot_t *)a)->time, y = ((const snapshot_t *)b)->time;
    return x < y ? -1 : x > y;
}

/* The volume's snapshots, oldest first; *count is their number. The caller frees the list. */
static snapshot_t *list_snapshots(char letter, int *count)
{
    char store[PATH_MAX], info[PATH_MAX];
    snapshot_t *list = NULL;
    int n = 0;
    store_path(letter, store, sizeof store);
    DIR *dir = opendir(store);
    struct dirent *entry;
    while (dir && (entry = readdir(dir))) {
        size_t len = strlen(entry->d_name), suffix = strlen(SNAPSHOT_SUFFIX);
        if (len <= suffix || len - suffix >= sizeof list->id || entry->d_name[0] != '{' ||
            strcmp(entry->d_name + len - suffix, SNAPSHOT_SUFFIX) != 0)
            continue;
        snapshot_t s;
        memset(&s, 0, sizeof s);
        memcpy(s.id, entry->d_name, len - suffix);
        snapshot_path(letter, s.id, "info", info, sizeof info);
        FILE *f = fopen(info, "r");
        if (!f)
            continue;
        /* A record still being written is left out until it is complete. */
        int complete = fscanf(f, "%" SCNd64 "\n", &s.time) == 1 && fgets(s.attributes, sizeof s.attributes, f) &&
                       strchr(s.attributes, '\n');
        fclose(f);
        if (!complete)
            continue;
        s.attributes[strcspn(s.attributes, "\n")] = 0;
        list = realloc(list, (n + 1) * sizeof *list);
        list[n++] = s;
    }
    if (dir)
        closedir(dir);
    if (n)
        qsort(list, n, sizeof *list, compare_snapshots);
    *count = n;
    return list;
}

static __thread unsigned long long s_size;
static int add_size(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)path; (void)ftw;
    if (type == FTW_F)
        s_size += (unsigned long long)st->st_size;
    return 0;
}

static unsigned long long tree_size(const char *path)
{
    s_size = 0;
    nftw(path, add_size, 32, FTW_PHYS);
    return s_size;
}

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)st; (void)ftw;
    return type == FTW_DP ? rmdir(path) : unlink(path);
}

static int remove_tree(const char *path)
{
    return nftw(path, remove_entry, 32, FTW_DEPTH | FTW_PHYS);
}

/* Copies a file, link or directory tree from source to destination, keeping modes and times. */
static int copy_tree(const char *source, const char *destination)
{
    struct stat st;
    if (lstat(source, &st) != 0)
        return -1;
    int rc = 0;
    if (S_ISLNK(st.st_mode)) {
        char target[PATH_MAX];
        ssize_t len = readlink(source, target, sizeof target - 1);
        if (len < 0)
            return -1;
        target[len] = 0;
        return symlink(target, destination);
    }
    if (S_ISDIR(st.st_mode)) {
        if (mkdir(destination, st.st_mode & 07777) != 0 && errno != EEXIST)
            return -1;
        DIR *dir = opendir(source);
        struct dirent *entry;
        char from[PATH_MAX], to[PATH_MAX];
        while (dir && (entry = readdir(dir))) {
            if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
                continue;
            snprintf(from, sizeof from, "%s/%s", source, entry->d_name);
            snprintf(to, sizeof to, "%s/%s", destination, entry->d_name);
            if (copy_tree(from, to) != 0)
                rc = -1;
        }
        if (dir)
            closedir(dir);
    } else {
        int in = open(source, O_RDONLY), out = open(destination, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 07777);
        char buffer[65536];
        ssize_t got;
        while (in >= 0 && out >= 0 && (got = read(in, buffer, sizeof buffer)) > 0)
            if (write(out, buffer, (size_t)got) != got)
                rc = -1;
        if (in < 0 || out < 0)
            rc = -1;
        if (in >= 0)
            close(in);
        if (out >= 0)
            close(out);
    }
    struct timespec times[2] = { st.st_atim, st.st_mtim };
    utimensat(AT_FDCWD, destination, times, 0);
    return rc;
}

/* Empties the volume's directory and copies the snapshot's tree back into it. */
static int restore_volume(const volume_t *volume, const char *id)
{
    char tree[PATH_MAX], entry_path[PATH_MAX];
    snapshot_path(volume->letter, id, "tree", tree, sizeof tree);
    DIR *dir = opendir(volume->path);
    struct dirent *entry;
    while (dir && (entry = readdir(dir))) {
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
            continue;
        snprintf(entry_path, sizeof entry_path, "%s/%s", volume->path, entry->d_name);
        remove_tree(entry_path);
    }
    if (dir)
        closedir(dir);
    return copy_tree(tree, volume->path);
}

void deleteArray(void **pointer)
{
    if (pointer) {
        free(*pointer);
        *pointer = NULL;
    }
}
