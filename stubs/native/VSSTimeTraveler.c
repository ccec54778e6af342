/* Stand-in for VSSTimeTraveler.dll, the product's bridge to the Windows volume shadow copy service.
 * Volumes, snapshot storage and restore points are laid out as volumes.h describes: a snapshot is a
 * real copy of the volume's directory, and every answer is computed from those files. A point in time
 * is mounted as a link "Mounts/<letter>$/@GMT-yyyy.MM.dd-HH.mm.ss" in the working directory. Shares
 * come from the setting TIMETRAVELER_SHARES, e.g. "Documents=C:\Users\Documents;Music=D:\Music". */
#include "volumes.h"
#include <pthread.h>
#include <utime.h>
#include <sys/statvfs.h>

#define DIFF_AREA_MAX "DiffAreaMaximumSize"

typedef struct {
    char16_t *m_name, *m_driveLetter, *m_diffAreaName;
    uint64_t m_volumeSize, m_freeSpaceAvailable;
    int64_t m_maxForShadowCopiesSize;
    uint64_t m_allocatedForShadowCopiesSize, m_occupiedByShadowCopiesSize, m_numberOfShadowCopies;
} VolumeInformation;

typedef struct {
    char16_t *m_snapshotId;
    int64_t m_time;
    uint64_t m_size;
    char16_t *m_attributes;
    int32_t m_triggerType;
    char16_t *m_rule;
    uint32_t m_sequenceNumber;
} WcfSnapshotInformation;

typedef struct {
    int64_t m_creationTime;
    char16_t *m_description, *m_type;
    uint32_t m_sequenceNumber;
} SystemRestorePoint;

/* Snapshot creation and deletion take this lock; a creation that cannot have it in time is busy. */
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static char s_mountPoint[PATH_MAX];

static int lock_store(char16_t **error)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 30;
    return pthread_mutex_timedlock(&s_lock, &until) == 0 ? 1 : fail(error, "Operation timeout");
}

static int64_t diff_area_maximum(const volume_t *volume, uint64_t volumeSize)
{
    char path[PATH_MAX];
    long long size = (long long)(volumeSize / 10);
    store_path(volume->letter, path, sizeof path);
    strcat(path, "/" DIFF_AREA_MAX);
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%lld", &size) != 1)
            size = (long long)(volumeSize / 10);
        fclose(f);
    }
    return size;
}

static unsigned long long occupied(char letter, const snapshot_t *list, int n)
{
    char tree[PATH_MAX];
    unsigned long long total = 0;
    for (int i = 0; i < n; i++) {
        snapshot_path(letter, list[i].id, "tree", tree, sizeof tree);
        total += tree_size(tree);
    }
    return total;
}

static int delete_snapshot_files(char letter, const char *id)
{
    char path[PATH_MAX];
    snapshot_path(letter, id, "info", path, sizeof path);
    int rc = unlink(path);
    snapshot_path(letter, id, "tree", path, sizeof path);
    return rc == 0 ? remove_tree(path) : rc;
}

/* VSS goes on writing a snapshot's store file after making it; here the record is touched once more. */
static void *touch_later(void *path)
{
    sleep(2);
    utime(path, NULL);
    free(path);
    return NULL;
}

/* Copies the volume into a new snapshot with the given time and attributes; sets id (38 chars). */
static int take_snapshot(const volume_t *volume, int64_t time, const char *attributes, char *id, char16_t **error)
{
    unsigned char r[16];
    char path[PATH_MAX];
    FILE *random = fopen("/dev/urandom", "rb");
    if (!random || fread(r, 1, sizeof r, random) != sizeof r) {
        if (random)
            fclose(random);
        return fail(error, "Cannot make a snapshot id");
    }
    fclose(random);
    sprintf(id, "{%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x}", r[0], r[1], r[2], r[3],
            r[4], r[5], (r[6] & 0x0F) | 0x40, r[7], (r[8] & 0x3F) | 0x80, r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
    store_path(volume->letter, path, sizeof path);
    mkdir(path, 0755);
    snapshot_path(volume->letter, id, "tree", path, sizeof path);
    if (copy_tree(volume->path, path) != 0) {
        remove_tree(path);
        return fail(error, "Cannot copy the volume %c: (%s): %s", volume->letter, volume->path, strerror(errno));
    }
    /* The record is written last, so the snapshot is listed only once its copy is complete. */
    snapshot_path(volume->letter, id, "info", path, sizeof path);
    FILE *info = fopen(path, "w");
    if (!info)
        return fail(error, "Cannot write %s: %s", path, strerror(errno));
    fprintf(info, "%" PRId64 "\n%s\n", time, attributes);
    fclose(info);
    pthread_t toucher;
    if (pthread_create(&toucher, NULL, touch_later, strdup(path)) == 0)
        pthread_detach(toucher);

    /* Like VSS, the oldest snapshots go when the storage exceeds its maximum. */
    struct statvfs fs;
    uint64_t volumeSize = statvfs(volume->path, &fs) == 0 ? (uint64_t)fs.f_blocks * fs.f_frsize : 0;
    int64_t maximum = diff_area_maximum(volume, volumeSize);
    int n;
    snapshot_t *list = list_snapshots(volume->letter, &n);
    for (int i = 0; maximum >= 0 && n - i > 1 && occupied(volume->letter, list + i, n - i) > (uint64_t)maximum; i++)
        delete_snapshot_files(volume->letter, list[i].id);
    free(list);
    return 1;
}

/* Every volume has its shadow copy storage from the start, as on Windows. */
void initialize(char16_t **error)
{
    volume_t volumes[MAX_VOLUMES];
    char path[PATH_MAX];
    int n = load_volumes(volumes);
    *error = NULL;
    if (n == 0)
        fail(error, "No volume is set: TIMETRAVELER_VOLUMES names none (e.g. C=/srv/c;D=/srv/d)");
    for (int i = 0; i < n; i++) {
        store_path(volumes[i].letter, path, sizeof path);
        mkdir(path, 0755);
    }
}

int getNumberOfVersions(const char *drive)
{
    volume_t volume;
    int n = 0;
    if (find_volume(drive, &volume))
        free(list_snapshots(volume.letter, &n));
    return n;
}

int getPointsInTime(const char *drive, int64_t **pointsInTime, int *count, char16_t **error)
{
    volume_t volume;
    int n;
    *pointsInTime = NULL;
    *count = 0;
    if (!find_volume(drive, &volume))
        return fail(error, "The volume is not found: %s", drive);
    snapshot_t *list = list_snapshots(volume.letter, &n);
    *pointsInTime = malloc((n ? n : 1) * sizeof(int64_t));
    for (int i = 0; i < n; i++)
        (*pointsInTime)[i] = list[i].time;
    *count = n;
    free(list);
    return 1;
}

static int mount(const volume_t *volume, const snapshot_t *snapshot, char16_t **mountPoint, int *size)
{
    char directory[PATH_MAX], tree[PATH_MAX], stamp[32];
    time_t seconds = (time_t)((snapshot->time - FILETIME_UNIX_OFFSET) / 10000000);
    strftime(stamp, sizeof stamp, "@GMT-%Y.%m.%d-%H.%M.%S", gmtime(&seconds));
    if (!getcwd(directory, sizeof directory))
        strcpy(directory, ".");
    size_t len = strlen(directory);
    snprintf(directory + len, sizeof directory - len, "/Mounts");
    mkdir(directory, 0755);
    snprintf(directory + len, sizeof directory - len, "/Mounts/%c$", volume->letter);
    mkdir(directory, 0755);
    if (s_mountPoint[0])
        unlink(s_mountPoint);
    snprintf(s_mountPoint, sizeof s_mountPoint, "%s/%s", directory, stamp);
    snapshot_path(volume->letter, snapshot->id, "tree", tree, sizeof tree);
    unlink(s_mountPoint);
    if (symlink(tree, s_mountPoint) != 0)
        return 0;
    *mountPoint = u16(s_mountPoint);
    *size = (int)strlen(s_mountPoint);
    return 1;
}

static int mount_where(const char *drive, int index, int64_t time, char16_t **mountPoint, int *size, char16_t **error)
{
    volume_t volume;
    int n, done = 0;
    *mountPoint = NULL;
    *size = 0;
    if (!find_volume(drive, &volume))
        return fail(error, "The volume is not found: %s", drive);
    pthread_mutex_lock(&s_lock);
    snapshot_t *list = list_snapshots(volume.letter, &n);
    for (int i = 0; i < n && !done; i++)
        if (index >= 0 ? i == index : list[i].time == time)
            done = mount(&volume, &list[i], mountPoint, size) ? 1 : -1;
    pthread_mutex_unlock(&s_lock);
    free(list);
    if (done == 0)
        return fail(error, index >= 0 ? "There is no point in time %d on %s" : "There is no point in time at that time on %s",
                    index >= 0 ? index : 0, drive);
    return done > 0 ? 1 : fail(error, "Cannot mount the point in time: %s", strerror(errno));
}

int mountPointInTime(const char *drive, int index, char16_t **mountPoint, int *size, char16_t **error)
{
    if (index < 0)
        return fail(error, "There is no point in time %d on %s", index, drive);
    return mount_where(drive, index, 0, mountPoint, size, error);
}

int mountTime(const char *drive, int64_t time, char16_t **mountPoint, int *size, char16_t **error)
{
    return mount_where(drive, -1, time, mountPoint, size, error);
}

int getMountPoint(char16_t **mountPoint, int *size)
{
    pthread_mutex_lock(&s_lock);
    *mountPoint = u16(s_mountPoint);
    *size = (int)strlen(s_mountPoint);
    pthread_mutex_unlock(&s_lock);
    return 1;
}

int deleteMountPoint(void)
{
    pthread_mutex_lock(&s_lock);
    int rc = s_mountPoint[0] == 0 || unlink(s_mountPoint) == 0 || errno == ENOENT;
    s_mountPoint[0] = 0;
    pthread_mutex_unlock(&s_lock);
    return rc;
}

int getVolumeInformation(VolumeInformation **volumeInformation, int *count, char16_t **error)
{
    volume_t volumes[MAX_VOLUMES];
    char name[128], letter[2] = { 0, 0 };
    int n = load_volumes(volumes);
    *count = 0;
    *volumeInformation = NULL;
    if (n == 0)
        return fail(error, "No volume is set: TIMETRAVELER_VOLUMES names none");
    VolumeInformation *list = calloc(n, sizeof *list);
    for (int i = 0; i < n; i++) {
        struct statvfs fs;
        int snapshots;
        if (statvfs(volumes[i].path, &fs) != 0) {
            free(list);
            return fail(error, "Cannot read the volume %c: (%s): %s", volumes[i].letter, volumes[i].path, strerror(errno));
        }
        volume_name(&volumes[i], name, sizeof name);
        letter[0] = volumes[i].letter;
        list[i].m_name = u16(name);
        list[i].m_driveLetter = u16(letter);
        list[i].m_diffAreaName = u16(name);
        list[i].m_volumeSize = (uint64_t)fs.f_blocks * fs.f_frsize;
        list[i].m_freeSpaceAvailable = (uint64_t)fs.f_bavail * fs.f_frsize;
        list[i].m_maxForShadowCopiesSize = diff_area_maximum(&volumes[i], list[i].m_volumeSize);
        snapshot_t *snapshotList = list_snapshots(volumes[i].letter, &snapshots);
        list[i].m_occupiedByShadowCopiesSize = occupied(volumes[i].letter, snapshotList, snapshots);
        list[i].m_allocatedForShadowCopiesSize = list[i].m_occupiedByShadowCopiesSize;
        list[i].m_numberOfShadowCopies = (uint64_t)snapshots;
        free(snapshotList);
    }
    *volumeInformation = list;
    *count = n;
    return 1;
}

int setVolumeDiffAreaSize(const char *volumeName, const char *diffAreaName, int64_t newSize, char16_t **error)
{
    volume_t volume;
    char path[PATH_MAX];
    (void)diffAreaName;
    if (!find_volume(volumeName, &volume))
        return fail(error, "The volume is not found: %s", volumeName);
    store_path(volume.letter, path, sizeof path);
    mkdir(path, 0755);
    strcat(path, "/" DIFF_AREA_MAX);
    FILE *f = fopen(path, "w");
    if (!f)
        return fail(error, "Cannot write %s: %s", path, strerror(errno));
    fprintf(f, "%" PRId64 "\n", newSize);
    fclose(f);
    return 1;
}

int getVolumeSnaphots(const char *volumeName, WcfSnapshotInformation **snapshots, unsigned *count, char16_t **error)
{
    volume_t volume;
    char tree[PATH_MAX];
    int n;
    *snapshots = NULL;
    *count = 0;
    if (!find_volume(volumeName, &volume))
        return fail(error, "The volume is not found: %s", volumeName);
    snapshot_t *list = list_snapshots(volume.letter, &n);
    if (n) {
        *snapshots = calloc(n, sizeof **snapshots);
        for (int i = 0; i < n; i++) {
            snapshot_path(volume.letter, list[i].id, "tree", tree, sizeof tree);
            (*snapshots)[i].m_snapshotId = u16(list[i].id);
            (*snapshots)[i].m_time = list[i].time;
            (*snapshots)[i].m_size = tree_size(tree);
            (*snapshots)[i].m_attributes = u16(list[i].attributes);
            (*snapshots)[i].m_rule = u16("");
        }
    }
    *count = (unsigned)n;
    free(list);
    return 1;
}

int getSystemRestorePoints(SystemRestorePoint **restorePoints, unsigned *count, char16_t **error)
{
    char line[1024];
    unsigned n = 0;
    *restorePoints = NULL;
    *count = 0;
    FILE *f = fopen(RESTORE_POINTS, "r");
    if (!f)
        return errno == ENOENT ? 1 : fail(error, "Cannot read the restore points: %s", strerror(errno));
    while (fgets(line, sizeof line, f)) {
        unsigned sequence;
        long long time;
        int used = 0;
        char type[64];
        line[strcspn(line, "\n")] = 0;
        if (sscanf(line, "%u\t%lld\t%63[^\t]\t%n", &sequence, &time, type, &used) < 3 || used == 0)
            continue;
        *restorePoints = realloc(*restorePoints, (n + 1) * sizeof **restorePoints);
        (*restorePoints)[n].m_creationTime = time;
        (*restorePoints)[n].m_type = u16(type);
        (*restorePoints)[n].m_description = u16(line + used);
        (*restorePoints)[n].m_sequenceNumber = sequence;
        n++;
    }
    fclose(f);
    *count = n;
    return 1;
}

int createSnapshot(const char *volumeName, char16_t **snapshotId, char16_t **error)
{
    volume_t volume;
    char id[64];
    *snapshotId = NULL;
    if (!find_volume(volumeName, &volume))
        return fail(error, "The volume is not found: %s", volumeName);
    if (!lock_store(error))
        return 0;
    int rc = take_snapshot(&volume, filetime_now(), "Persistent, Client accessible, Differential", id, error);
    pthread_mutex_unlock(&s_lock);
    if (rc)
        *snapshotId = u16(id);
    return rc;
}

/* The restore point is recorded first, then each volume gets its Auto_Recover snapshot of that time. */
int createRestorePoint(const char *description, char16_t **error)
{
    volume_t volumes[MAX_VOLUMES];
    char id[64], line[1024];
    unsigned last = 0, sequence;
    int n = load_volumes(volumes), rc = 1;
    if (n == 0)
        return fail(error, "No volume is set: TIMETRAVELER_VOLUMES names none");
    if (!lock_store(error))
        return 0;
    int64_t now = filetime_now();
    FILE *f = fopen(RESTORE_POINTS, "a+");
    if (f) {
        rewind(f);
        while (fgets(line, sizeof line, f))
            if (sscanf(line, "%u", &sequence) == 1 && sequence > last)
                last = sequence;
        fprintf(f, "%u\t%" PRId64 "\tMODIFY_SETTINGS\t%s\n", last + 1, now, description ? description : "");
        fclose(f);
    } else {
        rc = fail(error, "Cannot write the restore point: %s", strerror(errno));
    }
    for (int i = 0; i < n && rc; i++)
        rc = take_snapshot(&volumes[i], now, "Persistent, Differential, Auto_Recover", id, error);
    pthread_mutex_unlock(&s_lock);
    return rc;
}

int deleteSnapshot(const char *snapshotId, unsigned *deleted, char16_t **error)
{
    volume_t volumes[MAX_VOLUMES];
    char path[PATH_MAX];
    struct stat st;
    int n = load_volumes(volumes);
    *deleted = 0;
    pthread_mutex_lock(&s_lock);
    for (int i = 0; i < n; i++) {
        snapshot_path(volumes[i].letter, snapshotId, "info", path, sizeof path);
        if (snapshotId[0] == '{' && strchr(snapshotId, '/') == NULL && stat(path, &st) == 0 &&
            delete_snapshot_files(volumes[i].letter, snapshotId) == 0)
            (*deleted)++;
    }
    pthread_mutex_unlock(&s_lock);
    return *deleted ? 1 : fail(error, "The snapshot is not found: %s", snapshotId);
}

int getNetShares(const char *serverName, char16_t ***shares, unsigned *count, char16_t **error)
{
    const char *setting = getenv("TIMETRAVELER_SHARES");
    unsigned n = 0;
    (void)serverName;
    *shares = NULL;
    *count = 0;
    if (!setting)
        return fail(error, "No share is set: TIMETRAVELER_SHARES names none");
    char *copy = strdup(setting), *next = copy, *item;
    while ((item = strsep(&next, ";"))) {
        char *path = strchr(item, '=');
        if (!path || path == item)
            continue;
        *path++ = 0;
        *shares = realloc(*shares, (2 * n + 2) * sizeof **shares);
        (*shares)[2 * n] = u16(item);
        (*shares)[2 * n + 1] = u16(path);
        n++;
    }
    free(copy);
    if (!*shares)
        *shares = malloc(sizeof **shares);
    *count = n;
    return 1;
}

/* Explorer's own windows and colours: on Linux there is no Explorer list or tree view to hand out,
 * nor an OLE system colour table, so these answer none. */
void *getExplorerListViewHandle(void *explorerHandle)
{
    (void)explorerHandle;
    return NULL;
}

void *getExplorerTreeViewHandle(void *explorerHandle)
{
    (void)explorerHandle;
    return NULL;
}

int getSystemColorForOle(int index, int *oleColor)
{
    (void)index;
    *oleColor = 0;
    return 0;
}

void deleteVolumeInformation(VolumeInformation **pointer)
{
    VolumeInformation *v = *pointer;
    free(v->m_name);
    free(v->m_driveLetter);
    free(v->m_diffAreaName);
    v->m_name = v->m_driveLetter = v->m_diffAreaName = NULL;
}

void deleteVolumeInformationArray(VolumeInformation **pointer)
{
    deleteArray((void **)pointer);
}

void deleteSnapshotInformation(WcfSnapshotInformation **pointer)
{
    WcfSnapshotInformation *s = *pointer;
    free(s->m_snapshotId);
    free(s->m_attributes);
    free(s->m_rule);
    s->m_snapshotId = s->m_attributes = s->m_rule = NULL;
}

void deleteSnapshotInformationArray(WcfSnapshotInformation **pointer)
{
    deleteArray((void **)pointer);
}

void deleteSystemRestorePointArray(SystemRestorePoint **pointer, unsigned count)
{
    for (unsigned i = 0; *pointer && i < count; i++) {
        free((*pointer)[i].m_description);
        free((*pointer)[i].m_type);
    }
    deleteArray((void **)pointer);
}
