/*
 * Stand-in for Windows' kernel32.dll: its disk and volume calls only, for running Wiper under Mono
 * where there is no Windows. Mono loads it for kernel32.dll through the dllmap in Wiper.exe.config,
 * which only non-Windows builds ship. It answers the calls NativeMethods makes for the disks of a
 * stand-in machine: one description per disk, diskN.txt, in the folder WIPER_MACHINE names (default
 * stubs/machine); disk N's bytes live in diskN.img beside it, made at first open from its size.
 * A failed call sets errno to the Windows error code, which Mono hands to GetLastWin32Error.
 * Mono closes a SafeFileHandle itself, so CloseHandle never reaches this library.
 */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_LOCKED 158
#define ERROR_IO_DEVICE 1117

#define IOCTL_DISK_GET_LENGTH_INFO 0x7405C
#define IOCTL_STORAGE_QUERY_PROPERTY 0x2D1400
#define IOCTL_STORAGE_PREDICT_FAILURE 0x2D1100
#define IOCTL_ATA_PASS_THROUGH_DIRECT 0x4D030
#define DFP_RECEIVE_DRIVE_DATA 0x7C088
#define FSCTL_LOCK_VOLUME 0x90018
#define FSCTL_UNLOCK_VOLUME 0x9001C
#define FSCTL_DISMOUNT_VOLUME 0x90020

#define SECTOR 512
#define MAX_DISKS 100

struct attr { int id, current, worst, threshold; unsigned long long raw; };

/* One diskN.txt: "key: value" lines, '#' starts a comment line. */
struct disk {
    int number;
    long long size;
    int adapter_bus, device_bus; /* STORAGE_BUS_TYPE; adapter_bus -1: that query fails */
    char vendor[64], product[64], serial[64], ata_model[64], ata_serial[64];
    char answers[128];           /* which calls it answers: ata, dfp, predict */
    int predict_failure;
    char letters[27];
    struct attr attrs[30];
    int nattrs;
    long long bad[16][2];        /* LBA ranges whose writes fail */
    int nbad;
};

struct handle {
    void *mono_guard[2]; /* left zero: Mono's own close sees no handle of its own here */
    char letter;         /* a volume \\.\X:, or 0 for a physical drive */
    struct disk disk;
    long long pos;
};

static char state_dir[4096];
static char unmounted[26];
static struct handle *lock_owner[26];

static const char *machine_dir(void)
{
    const char *dir = getenv("WIPER_MACHINE");
    if (!dir || !*dir) dir = "stubs/machine";
    /* A new machine starts with every letter mounted and no volume locked. */
    if (strcmp(dir, state_dir) != 0) {
        snprintf(state_dir, sizeof state_dir, "%s", dir);
        memset(unmounted, 0, sizeof unmounted);
        memset(lock_owner, 0, sizeof lock_owner);
    }
    return dir;
}

static int fail(int code)
{
    errno = code;
    return 0;
}

static void narrow(const uint16_t *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < size; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    size_t n = strlen(s);
    while (n && (s[n - 1] == ' ' || s[n - 1] == '\t' || s[n - 1] == '\r' || s[n - 1] == '\n')) s[--n] = 0;
    return s;
}

static int load_disk(int number, struct disk *d)
{
    char path[4200], line[512];
    snprintf(path, sizeof path, "%s/disk%d.txt", machine_dir(), number);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    memset(d, 0, sizeof *d);
    d->number = number;
    d->adapter_bus = -1;
    while (fgets(line, sizeof line, f)) {
        char *key = trim(line), *value = strchr(key, ':');
        if (*key == '#' || !value) continue;
        *value++ = 0;
        value = trim(value);
        if (!strcmp(key, "size")) d->size = atoll(value);
        else if (!strcmp(key, "adapter-bus")) d->adapter_bus = atoi(value);
        else if (!strcmp(key, "device-bus")) d->device_bus = atoi(value);
        else if (!strcmp(key, "vendor")) snprintf(d->vendor, sizeof d->vendor, "%s", value);
        else if (!strcmp(key, "product")) snprintf(d->product, sizeof d->product, "%s", value);
        else if (!strcmp(key, "serial")) snprintf(d->serial, sizeof d->serial, "%s", value);
        else if (!strcmp(key, "ata-model")) snprintf(d->ata_model, sizeof d->ata_model, "%s", value);
        else if (!strcmp(key, "ata-serial")) snprintf(d->ata_serial, sizeof d->ata_serial, "%s", value);
        else if (!strcmp(key, "answers")) snprintf(d->answers, sizeof d->answers, " %s ", value);
        else if (!strcmp(key, "predict-failure")) d->predict_failure = atoi(value);
        else if (!strcmp(key, "letters")) {
            for (int n = 0; *value && n < 26; value++)
                if (isalpha((unsigned char)*value)) d->letters[n++] = (char)toupper((unsigned char)*value);
        } else if (!strcmp(key, "bad") && d->nbad < 16 &&
                   sscanf(value, "%lld-%lld", &d->bad[d->nbad][0], &d->bad[d->nbad][1]) == 2) d->nbad++;
        else if (!strcmp(key, "smart") && d->nattrs < 30) {
            struct attr *a = &d->attrs[d->nattrs];
            if (sscanf(value, "%d %d %d %d %llu", &a->id, &a->current, &a->worst, &a->threshold, &a->raw) == 5) d->nattrs++;
        }
    }
    fclose(f);
    return 1;
}

static int answers(const struct disk *d, const char *call)
{
    char word[32];
    snprintf(word, sizeof word, " %s ", call);
    return strstr(d->answers, word) != NULL;
}

static int disk_of_letter(char letter, struct disk *d)
{
    for (int n = 0; n < MAX_DISKS; n++)
        if (load_disk(n, d) && strchr(d->letters, letter)) return 1;
    return 0;
}

static struct handle *to_handle(void *h)
{
    return (h && h != (void *)-1) ? (struct handle *)h : NULL;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t creation, uint32_t flags, void *template_file)
{
    char path[300];
    int number;
    narrow(name, path, sizeof path);
    machine_dir();
    struct handle *h = calloc(1, sizeof *h);
    if (sscanf(path, "\\\\.\\PHYSICALDRIVE%d", &number) == 1 && load_disk(number, &h->disk)) {
        char image[4200];
        snprintf(image, sizeof image, "%s/disk%d.img", machine_dir(), number);
        int fd = open(image, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (fd >= 0) {
            (void)!ftruncate(fd, h->disk.size);
            close(fd);
        }
        return h;
    }
    if (strlen(path) == 6 && !strncmp(path, "\\\\.\\", 4) && path[5] == ':' && path[4] >= 'A' && path[4] <= 'Z' &&
        !unmounted[path[4] - 'A'] && disk_of_letter(path[4], &h->disk)) {
        h->letter = path[4];
        return h;
    }
    free(h);
    errno = ERROR_FILE_NOT_FOUND;
    return (void *)-1;
}

/* The ATA attribute page: a 2-byte revision, then 12-byte slots of id, flags, current, worst and a
 * 48-bit raw value. The thresholds page has the same slots with the threshold in byte 1. */
static void smart_page(const struct disk *d, unsigned char *page, int thresholds)
{
    memset(page, 0, SECTOR);
    page[0] = 0x10;
    for (int i = 0; i < d->nattrs; i++) {
        unsigned char *slot = page + 2 + 12 * i;
        slot[0] = (unsigned char)d->attrs[i].id;
        if (thresholds) {
            slot[1] = (unsigned char)d->attrs[i].threshold;
            continue;
        }
        slot[1] = 0x03;
        slot[3] = (unsigned char)d->attrs[i].current;
        slot[4] = (unsigned char)d->attrs[i].worst;
        for (int b = 0; b < 6; b++) slot[5 + b] = (unsigned char)(d->attrs[i].raw >> (8 * b));
    }
}

/* ATA strings are space-padded, two characters to a word, the first in the high byte. */
static void ata_string(unsigned char *dst, const char *s, int chars)
{
    for (int i = 0; i < chars; i++) dst[i ^ 1] = (unsigned char)(i < (int)strlen(s) ? s[i] : ' ');
}

struct ata_pass_through_direct {
    uint16_t Length, AtaFlags;
    uint8_t PathId, TargetId, Lun, ReservedAsUchar;
    uint32_t DataTransferLength, TimeOutValue, ReservedAsUlong;
    unsigned char *DataBuffer;
    uint8_t PreviousTaskFile[8], CurrentTaskFile[8];
};

static int ata_pass_through(const struct disk *d, void *in, uint32_t in_size)
{
    struct ata_pass_through_direct *p = in;
    if (!answers(d, "ata")) return fail(ERROR_INVALID_FUNCTION);
    if (in_size < sizeof *p) return fail(ERROR_INVALID_PARAMETER);
    uint8_t feature = p->CurrentTaskFile[0], command = p->CurrentTaskFile[6];
    if (command == 0xEC && p->DataTransferLength >= SECTOR) {
        memset(p->DataBuffer, 0, SECTOR);
        ata_string(p->DataBuffer + 20, d->ata_serial, 20);
        ata_string(p->DataBuffer + 54, d->ata_model, 40);
        return 1;
    }
    /* SMART wants its signature in the cylinder registers. */
    if (command != 0xB0 || p->CurrentTaskFile[3] != 0x4F || p->CurrentTaskFile[4] != 0xC2) return fail(ERROR_INVALID_PARAMETER);
    if (feature == 0xD8) return 1;
    if (feature == 0xD0 && p->DataTransferLength >= SECTOR) {
        smart_page(d, p->DataBuffer, 0);
        return 1;
    }
    return fail(ERROR_INVALID_PARAMETER);
}

/* SENDCMDINPARAMS (packed): cBufferSize, then IDEREGS from byte 4; SENDCMDOUTPARAMS: the page
 * from byte 16. */
static int dfp_receive(const struct disk *d, unsigned char *in, uint32_t in_size, unsigned char *out,
                       uint32_t out_size, uint32_t *returned)
{
    if (!answers(d, "dfp")) return fail(ERROR_INVALID_FUNCTION);
    if (in_size < 12 || out_size < 16 + SECTOR) return fail(ERROR_INSUFFICIENT_BUFFER);
    uint8_t feature = in[4];
    if (in[10] != 0xB0 || in[7] != 0x4F || in[8] != 0xC2 || (feature != 0xD0 && feature != 0xD1))
        return fail(ERROR_INVALID_PARAMETER);
    memset(out, 0, 16);
    *(uint32_t *)out = SECTOR;
    smart_page(d, out + 16, feature == 0xD1);
    *returned = 16 + SECTOR;
    return 1;
}

static int query_property(const struct disk *d, void *in, uint32_t in_size, unsigned char *out, uint32_t out_size,
                          uint32_t *returned)
{
    if (in_size < 8) return fail(ERROR_INVALID_PARAMETER);
    int property = *(int32_t *)in;
    if (property == 1) { /* STORAGE_ADAPTER_DESCRIPTOR: BusType at byte 24 */
        if (d->adapter_bus < 0) return fail(ERROR_INVALID_FUNCTION);
        if (out_size < 25) return fail(ERROR_INSUFFICIENT_BUFFER);
        memset(out, 0, out_size);
        *(uint32_t *)out = *(uint32_t *)(out + 4) = 32;
        out[24] = (unsigned char)d->adapter_bus;
        *returned = out_size < 32 ? out_size : 32;
        return 1;
    }
    if (property != 0) return fail(ERROR_INVALID_FUNCTION);
    /* STORAGE_DEVICE_DESCRIPTOR: string offsets at 12..24, BusType at 28, the strings from 40. */
    const char *strings[4] = { d->vendor, d->product, "1.0", d->serial };
    uint32_t at = 40;
    for (int i = 0; i < 4; i++) at += strlen(strings[i]) + 1;
    if (out_size < at) return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(out, 0, at);
    *(uint32_t *)out = 40;
    *(uint32_t *)(out + 4) = at;
    at = 40;
    for (int i = 0; i < 4; i++) {
        *(uint32_t *)(out + 12 + 4 * i) = at;
        strcpy((char *)out + at, strings[i]);
        at += strlen(strings[i]) + 1;
    }
    *(uint32_t *)(out + 28) = (uint32_t)d->device_bus;
    *returned = at;
    return 1;
}

static int volume_control(struct handle *h, uint32_t code)
{
    struct handle **owner = &lock_owner[h->letter - 'A'];
    if (code == FSCTL_LOCK_VOLUME) {
        if (*owner && *owner != h) return fail(ERROR_ACCESS_DENIED);
        *owner = h;
        return 1;
    }
    if (code == FSCTL_UNLOCK_VOLUME) {
        if (*owner != h) return fail(ERROR_NOT_LOCKED);
        *owner = NULL;
        return 1;
    }
    if (code == FSCTL_DISMOUNT_VOLUME) return 1;
    return fail(ERROR_INVALID_FUNCTION);
}

int DeviceIoControl(void *device, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                    uint32_t *returned, void *overlapped)
{
    struct handle *h = to_handle(device);
    if (!h) return fail(ERROR_INVALID_HANDLE);
    machine_dir();
    *returned = 0;
    if (h->letter) return volume_control(h, code);
    const struct disk *d = &h->disk;
    switch (code) {
    case IOCTL_DISK_GET_LENGTH_INFO:
        if (out_size < 8) return fail(ERROR_INSUFFICIENT_BUFFER);
        *(int64_t *)out = d->size;
        *returned = 8;
        return 1;
    case IOCTL_STORAGE_QUERY_PROPERTY:
        return query_property(d, in, in_size, out, out_size, returned);
    case IOCTL_STORAGE_PREDICT_FAILURE:
        if (!answers(d, "predict")) return fail(ERROR_INVALID_FUNCTION);
        if (out_size < 4 + SECTOR) return fail(ERROR_INSUFFICIENT_BUFFER);
        memset(out, 0, 4 + SECTOR);
        *(uint32_t *)out = (uint32_t)d->predict_failure;
        *returned = 4 + SECTOR;
        return 1;
    case IOCTL_ATA_PASS_THROUGH_DIRECT:
        if (!ata_pass_through(d, in, in_size)) return 0;
        *returned = in_size;
        return 1;
    case DFP_RECEIVE_DRIVE_DATA:
        return dfp_receive(d, in, in_size, out, out_size, returned);
    }
    return fail(ERROR_INVALID_FUNCTION);
}

int SetFilePointerEx(void *file, long long distance, long long *new_pos, uint32_t method)
{
    struct handle *h = to_handle(file);
    if (!h) return fail(ERROR_INVALID_HANDLE);
    long long base = method == 0 ? 0 : method == 1 ? h->pos : method == 2 ? h->disk.size : -1;
    if (base < 0 || base + distance < 0) return fail(ERROR_INVALID_PARAMETER);
    h->pos = base + distance;
    if (new_pos) *new_pos = h->pos;
    return 1;
}

/* Raw writes go whole sectors at a time, inside the disk, and only while every volume on the disk
 * is locked; a write touching a bad sector fails. */
int WriteFile(void *file, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    struct handle *h = to_handle(file);
    char image[4200];
    if (!h) return fail(ERROR_INVALID_HANDLE);
    *written = 0;
    const struct disk *d = &h->disk;
    machine_dir();
    if (h->letter) return fail(ERROR_ACCESS_DENIED);
    for (const char *l = d->letters; *l; l++)
        if (!lock_owner[*l - 'A']) return fail(ERROR_ACCESS_DENIED);
    if (h->pos % SECTOR || count % SECTOR || h->pos + count > d->size) return fail(ERROR_INVALID_PARAMETER);
    long long first = h->pos / SECTOR, last = (h->pos + count) / SECTOR - 1;
    for (int i = 0; i < d->nbad; i++)
        if (first <= d->bad[i][1] && last >= d->bad[i][0]) return fail(ERROR_IO_DEVICE);
    snprintf(image, sizeof image, "%s/disk%d.img", machine_dir(), d->number);
    int fd = open(image, O_WRONLY);
    if (fd < 0) return fail(ERROR_FILE_NOT_FOUND);
    ssize_t n = pwrite(fd, buffer, count, h->pos);
    close(fd);
    if (n != (ssize_t)count) return fail(ERROR_IO_DEVICE);
    h->pos += count;
    *written = count;
    return 1;
}

static int letter_of(const uint16_t *mount_point)
{
    char mp[16];
    narrow(mount_point, mp, sizeof mp);
    return (strlen(mp) == 3 && mp[0] >= 'A' && mp[0] <= 'Z' && !strcmp(mp + 1, ":\\")) ? mp[0] : 0;
}

static void volume_name(int disk, char letter, char *out, size_t size)
{
    snprintf(out, size, "\\\\?\\Volume{%08x-0000-4000-8000-%012x}\\", disk, letter);
}

int GetVolumeNameForVolumeMountPointW(const uint16_t *mount_point, uint16_t *name, uint32_t length)
{
    struct disk d;
    char volume[64];
    int letter = letter_of(mount_point);
    machine_dir();
    if (!letter || unmounted[letter - 'A'] || !disk_of_letter(letter, &d)) return fail(ERROR_FILE_NOT_FOUND);
    volume_name(d.number, letter, volume, sizeof volume);
    if (length <= strlen(volume)) return fail(ERROR_INSUFFICIENT_BUFFER);
    for (size_t i = 0; i <= strlen(volume); i++) name[i] = (uint16_t)volume[i];
    return 1;
}

int DeleteVolumeMountPointW(const uint16_t *mount_point)
{
    struct disk d;
    int letter = letter_of(mount_point);
    machine_dir();
    if (!letter || unmounted[letter - 'A'] || !disk_of_letter(letter, &d)) return fail(ERROR_FILE_NOT_FOUND);
    unmounted[letter - 'A'] = 1;
    return 1;
}

/* A letter goes back only to the volume it came from. */
int SetVolumeMountPointW(const uint16_t *mount_point, const uint16_t *volume_path)
{
    struct disk d;
    char given[64], volume[64];
    int letter = letter_of(mount_point);
    machine_dir();
    if (!letter || !unmounted[letter - 'A'] || !disk_of_letter(letter, &d)) return fail(ERROR_INVALID_PARAMETER);
    narrow(volume_path, given, sizeof given);
    volume_name(d.number, letter, volume, sizeof volume);
    if (strcmp(given, volume) != 0) return fail(ERROR_INVALID_PARAMETER);
    unmounted[letter - 'A'] = 0;
    return 1;
}
