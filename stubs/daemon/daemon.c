/*
 * A stand-in for FileSystemAnalyzer's helper daemon, which is not part of the source. It is written
 * from the requests that DaemonClient (src/App/Views/DaemonClient.cs) sends and the replies it
 * reads, so that a process that is not root can read disks through it, as the program does on
 * Linux (ServerLauncher starts the program named by FSA_DAEMON with the socket path).
 *
 *   build:  gcc -O2 -o fsa-daemon stubs/daemon/daemon.c
 *   run:    fsa-daemon SOCKET-PATH
 *
 * It listens on the Unix stream socket SOCKET-PATH, serves each connection in a child process, and
 * stops when the socket file is removed. A frame is a u32 little-endian length and the payload;
 * integers are little-endian and a string is a u16 length followed by UTF-8 bytes.
 *
 *   2 list                                -> i32 status, u16 count, count x {u64 size,
 *                                            u32 attributes, u8 isDirectory, str name, str path,
 *                                            str label}: the block devices in /sys/block
 *   3 open  str path                      -> i32 error; on 0: u32 handle, u64 size,
 *                                            u32 bytesPerSector (0 for a file), u8 removable,
 *                                            str identifier, str serial
 *   4 read  u32 handle, i64 offset, u32 n -> i32 errno, u32 count, count bytes (short at the end)
 *   5 close u32 handle                    -> i32 error
 *
 * Errors are errno values; -1 answers a request it cannot parse.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <linux/fs.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <sys/un.h>
#include <unistd.h>

#define MAX_HANDLES 64
#define MAX_REQUEST (1 << 20)
#define MAX_READ (64 << 20)

struct buffer {
    unsigned char *data;
    size_t length, capacity;
};

static void put(struct buffer *b, const void *bytes, size_t n)
{
    if (b->length + n > b->capacity) {
        b->capacity = (b->length + n) * 2 + 64;
        b->data = realloc(b->data, b->capacity);
        if (!b->data)
            exit(1);
    }
    memcpy(b->data + b->length, bytes, n);
    b->length += n;
}

static void put_le(struct buffer *b, uint64_t value, int n)
{
    unsigned char bytes[8];
    for (int i = 0; i < n; i++)
        bytes[i] = (unsigned char)(value >> (8 * i));
    put(b, bytes, n);
}

static void put_str(struct buffer *b, const char *s)
{
    size_t n = strlen(s);
    if (n > 65535)
        n = 65535;
    put_le(b, n, 2);
    put(b, s, n);
}

/* A request being parsed; a read past its end marks it bad. */
struct request {
    const unsigned char *data;
    size_t length, position;
    int bad;
};

static uint64_t get_le(struct request *r, int n)
{
    uint64_t value = 0;
    if (r->position + n > r->length) {
        r->bad = 1;
        return 0;
    }
    for (int i = 0; i < n; i++)
        value |= (uint64_t)r->data[r->position + i] << (8 * i);
    r->position += n;
    return value;
}

static char *get_str(struct request *r)
{
    size_t n = (size_t)get_le(r, 2);
    if (r->bad || r->position + n > r->length) {
        r->bad = 1;
        return NULL;
    }
    char *s = malloc(n + 1);
    memcpy(s, r->data + r->position, n);
    s[n] = 0;
    r->position += n;
    return s;
}

static int read_exact(int fd, void *data, size_t n)
{
    size_t done = 0;
    while (done < n) {
        ssize_t got = read(fd, (char *)data + done, n - done);
        if (got < 0 && errno == EINTR)
            continue;
        if (got <= 0)
            return -1;
        done += (size_t)got;
    }
    return 0;
}

static int write_exact(int fd, const void *data, size_t n)
{
    size_t done = 0;
    while (done < n) {
        ssize_t put = write(fd, (const char *)data + done, n - done);
        if (put < 0 && errno == EINTR)
            continue;
        if (put <= 0)
            return -1;
        done += (size_t)put;
    }
    return 0;
}

static int send_frame(int fd, struct buffer *reply)
{
    unsigned char header[4];
    for (int i = 0; i < 4; i++)
        header[i] = (unsigned char)(reply->length >> (8 * i));
    if (write_exact(fd, header, 4) != 0)
        return -1;
    return reply->length ? write_exact(fd, reply->data, reply->length) : 0;
}

/* The first line of a small text file, trimmed; empty when it can't be read. */
static void read_text(const char *path, char *text, size_t size)
{
    text[0] = 0;
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    if (!fgets(text, (int)size, f))
        text[0] = 0;
    fclose(f);
    size_t n = strlen(text);
    while (n > 0 && (text[n - 1] == '\n' || text[n - 1] == ' ' || text[n - 1] == '\t'))
        text[--n] = 0;
    size_t start = 0;
    while (text[start] == ' ' || text[start] == '\t')
        start++;
    memmove(text, text + start, n - start + 1);
}

/* A sysfs attribute of a block device: /sys/class/block/NAME/FILE. */
static void read_block_attribute(const char *name, const char *file, char *text, size_t size)
{
    char path[512];
    snprintf(path, sizeof path, "/sys/class/block/%s/%s", name, file);
    read_text(path, text, size);
}

static void list_devices(struct buffer *reply)
{
    struct buffer entries = { 0 };
    unsigned count = 0;
    DIR *dir = opendir("/sys/block");
    if (!dir) {
        put_le(reply, (uint64_t)(uint32_t)errno, 4);
        put_le(reply, 0, 2);
        return;
    }
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL && count < 65535) {
        if (entry->d_name[0] == '.')
            continue;
        char text[256], model[256], device[300];
        read_block_attribute(entry->d_name, "size", text, sizeof text);
        uint64_t size = strtoull(text, NULL, 10) * 512;
        if (size == 0)
            continue; /* an unattached loop device or an empty drive */
        read_block_attribute(entry->d_name, "removable", text, sizeof text);
        uint32_t attributes = (uint32_t)atoi(text);
        read_block_attribute(entry->d_name, "device/model", model, sizeof model);
        snprintf(device, sizeof device, "/dev/%s", entry->d_name);
        put_le(&entries, size, 8);
        put_le(&entries, attributes, 4);
        put_le(&entries, 0, 1);
        put_str(&entries, device);
        put_str(&entries, "");
        put_str(&entries, model);
        count++;
    }
    closedir(dir);
    put_le(reply, 0, 4);
    put_le(reply, count, 2);
    if (entries.length)
        put(reply, entries.data, entries.length);
    free(entries.data);
}

static void open_path(const char *path, int *handles, struct buffer *reply)
{
    int slot = 0;
    while (slot < MAX_HANDLES && handles[slot] >= 0)
        slot++;
    if (slot == MAX_HANDLES) {
        put_le(reply, EMFILE, 4);
        return;
    }
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) {
        put_le(reply, (uint32_t)errno, 4);
        return;
    }
    struct stat st;
    int error = fstat(fd, &st) != 0 ? errno : 0;
    if (!error && !S_ISREG(st.st_mode) && !S_ISBLK(st.st_mode))
        error = S_ISDIR(st.st_mode) ? EISDIR : ENODEV;
    if (error) {
        close(fd);
        put_le(reply, (uint32_t)error, 4);
        return;
    }
    uint64_t size = (uint64_t)st.st_size;
    uint32_t sector = 0;
    int removable = 0;
    char identifier[300], serial[256];
    snprintf(identifier, sizeof identifier, "%s", path);
    serial[0] = 0;
    if (S_ISBLK(st.st_mode)) {
        int logical = 0;
        ioctl(fd, BLKGETSIZE64, &size);
        if (ioctl(fd, BLKSSZGET, &logical) == 0 && logical > 0)
            sector = (uint32_t)logical;
        /* The device's name in sysfs, from its numbers. */
        char link[64], target[512], text[256];
        snprintf(link, sizeof link, "/sys/dev/block/%u:%u", major(st.st_rdev), minor(st.st_rdev));
        ssize_t n = readlink(link, target, sizeof target - 1);
        if (n > 0) {
            target[n] = 0;
            const char *name = strrchr(target, '/') ? strrchr(target, '/') + 1 : target;
            read_block_attribute(name, "removable", text, sizeof text);
            removable = atoi(text) != 0;
            read_block_attribute(name, "device/model", text, sizeof text);
            if (text[0])
                snprintf(identifier, sizeof identifier, "%s", text);
            read_block_attribute(name, "device/serial", serial, sizeof serial);
            if (!serial[0])
                read_block_attribute(name, "serial", serial, sizeof serial);
        }
    }
    handles[slot] = fd;
    put_le(reply, 0, 4);
    put_le(reply, (uint32_t)slot + 1, 4);
    put_le(reply, size, 8);
    put_le(reply, sector, 4);
    put_le(reply, (uint64_t)removable, 1);
    put_str(reply, identifier);
    put_str(reply, serial);
}

static int *handle_slot(int *handles, uint32_t handle)
{
    if (handle == 0 || handle > MAX_HANDLES || handles[handle - 1] < 0)
        return NULL;
    return &handles[handle - 1];
}

static void read_handle(int *handles, uint32_t handle, int64_t offset, uint32_t count, struct buffer *reply)
{
    int *fd = handle_slot(handles, handle);
    if (!fd || offset < 0 || count > MAX_READ) {
        put_le(reply, fd ? EINVAL : EBADF, 4);
        put_le(reply, 0, 4);
        return;
    }
    unsigned char *data = malloc(count ? count : 1);
    size_t done = 0;
    while (done < count) {
        ssize_t got = pread(*fd, data + done, count - done, (off_t)(offset + (int64_t)done));
        if (got < 0 && errno == EINTR)
            continue;
        if (got < 0) {
            int error = errno;
            free(data);
            put_le(reply, (uint32_t)error, 4);
            put_le(reply, 0, 4);
            return;
        }
        if (got == 0)
            break; /* the end of the file or device */
        done += (size_t)got;
    }
    put_le(reply, 0, 4);
    put_le(reply, done, 4);
    put(reply, data, done);
    free(data);
}

/* Serves one connection until the client closes it; a connection may send nothing at all. */
static void serve(int client)
{
    int handles[MAX_HANDLES];
    for (int i = 0; i < MAX_HANDLES; i++)
        handles[i] = -1;
    unsigned char header[4];
    while (read_exact(client, header, 4) == 0) {
        uint32_t length = header[0] | (header[1] << 8) | (header[2] << 16) | ((uint32_t)header[3] << 24);
        if (length > MAX_REQUEST)
            break;
        unsigned char *data = malloc(length ? length : 1);
        if (length && read_exact(client, data, length) != 0) {
            free(data);
            break;
        }
        struct request r = { data, length, 0, 0 };
        struct buffer reply = { 0 };
        int op = (int)get_le(&r, 1);
        if (op == 2) {
            list_devices(&reply);
        } else if (op == 3) {
            char *path = get_str(&r);
            if (path)
                open_path(path, handles, &reply);
            free(path);
        } else if (op == 4) {
            uint32_t handle = (uint32_t)get_le(&r, 4);
            int64_t offset = (int64_t)get_le(&r, 8);
            uint32_t count = (uint32_t)get_le(&r, 4);
            if (!r.bad)
                read_handle(handles, handle, offset, count, &reply);
        } else if (op == 5) {
            int *fd = handle_slot(handles, (uint32_t)get_le(&r, 4));
            if (fd) {
                close(*fd);
                *fd = -1;
            }
            put_le(&reply, fd ? 0 : EBADF, 4);
        }
        if (reply.length == 0)
            put_le(&reply, (uint32_t)-1, 4);
        free(data);
        int sent = send_frame(client, &reply);
        free(reply.data);
        if (sent != 0)
            break;
    }
    close(client);
}

int main(int argc, char **argv)
{
    if (argc != 2) {
        fprintf(stderr, "usage: %s SOCKET-PATH\n", argv[0]);
        return 2;
    }
    const char *path = argv[1];
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    if (strlen(path) >= sizeof address.sun_path) {
        fprintf(stderr, "%s: socket path too long\n", path);
        return 2;
    }
    strcpy(address.sun_path, path);

    /* A socket file left by an earlier run that nothing answers on any more. */
    struct stat st;
    if (lstat(path, &st) == 0 && S_ISSOCK(st.st_mode))
        unlink(path);

    int listener = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (listener < 0 || bind(listener, (struct sockaddr *)&address, sizeof address) != 0 || listen(listener, 16) != 0) {
        perror(path);
        return 1;
    }
    chmod(path, 0666);
    if (stat(path, &st) != 0) {
        perror(path);
        return 1;
    }
    ino_t inode = st.st_ino;

    /* Let go of the caller's terminal or pipes, so that nothing waits on this process's output. */
    int null = open("/dev/null", O_RDWR);
    if (null >= 0) {
        dup2(null, 0);
        dup2(null, 1);
        dup2(null, 2);
        if (null > 2)
            close(null);
    }
    signal(SIGCHLD, SIG_IGN);
    signal(SIGPIPE, SIG_IGN);

    for (;;) {
        struct stat now;
        if (stat(path, &now) != 0 || now.st_ino != inode)
            return 0; /* the socket file was removed or replaced */
        struct pollfd waiting = { .fd = listener, .events = POLLIN };
        if (poll(&waiting, 1, 500) <= 0)
            continue;
        int client = accept4(listener, NULL, NULL, SOCK_CLOEXEC);
        if (client < 0)
            continue;
        pid_t child = fork();
        if (child == 0) {
            close(listener);
            serve(client);
            _exit(0);
        }
        close(client);
    }
}
