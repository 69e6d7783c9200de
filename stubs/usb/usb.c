/*
 * Stand-in for the native USB.dll that Connex.UsbConnection calls (built as libUSB.so).
 * It plays one video-link unit, described by the text file that the environment variable
 * CONNEX_UNIT names (see tx.unit and rx.unit beside this file). The unit counts as plugged
 * while that file exists. The file is read when the unit is first opened; from then on the
 * unit's state lives in memory for the life of the process, so what the host writes is what
 * it later reads back. Naming another file plugs in another unit, read anew.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define REPORT 64
#define PAYLOAD 61
#define QUEUE 4096
#define CELLS 2048
#define CELL_SIZE 64
#define MAX_FREQ 32
#define MAX_RECV 8

/* commands (Shared/APPLICATION_COMMANDS.cs) */
enum {
    TOTAL_NUMBER_OF_FREQUENCY = 3, GET_FREQUENCY_DATA_BY_INDEX = 4, MAC_WRITE = 28, MAC_READ = 29,
    ENABLE_USER_CONFIGURATION_UPDATE = 49, SET_PROTECTION_LEVEL = 94, RM_SYSTEM_COMMAND = 96,
    RM_CEC_COMMAND = 97, RM_IR_COMMAND = 98, RM_HDCP_COMMAND = 99, RM_EEDID_COMMAND = 100,
    GET_APP_BOARD_TYPE = 122, UPDATE_MAC_START_SHAHAF_NEW = 123, EDID_GET_PROPS = 125,
    STORAGE_CELL_MODIFY = 139, BL_FWU_START = 140, BL_FWU_SEND = 142, BL_FWU_COMPLETED = 143,
    BL_RESTART = 144, EXEC_BOOTLOADER = 146, BL_ERASE_DONE_NOTIFICATOIN = 147, IS_BOOTLDR = 148,
    UNREGISTER_SPECIFIC_DEVICE = 154, CMD_UNREGISTER_ALL = 170, STORAGE_MODIFY_USER_CELL = 203,
    GET_APP_PROTOCOL_VERSION = 205, STORAGE_GET_CELL = 210, STORAGE_RESTORE_PARTIAL = 211,
    REQUIRED_DATA_BYTE = 227, GET_APP_VERSION = 226, USER_STATISTICS_DB_GET = 230,
    USER_STATISTICS_DB_CLEAN = 231, SYSTEM_RESTART = 255
};

/* size of the next raw chunk of a MAC image that the unit asks for */
#define MAC_CHUNK 32
/* MAC memory address where the unit keeps how many bytes of the last MAC image it received */
#define IMAGE_BYTES 0x7FF0

/* MAC memory addresses of the registered-receiver table */
enum { RECV_COUNT = 0x3060, RECV_SELECT = 0x3070, RECV_MAC = 0x3080, RECV_SERIAL = 0x31E0 };

struct cell { int len; unsigned char data[CELL_SIZE]; };
struct receiver { unsigned char mac[6]; char serial[64]; char name[32]; };
struct report { unsigned char data[REPORT]; long long ready; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char loaded[512];
static int side, bootloader, protocol, restarts;
static unsigned char app_version[3], product[16];
static struct cell cells[CELLS], file_cells[CELLS];
static unsigned char mac[0x10000];
static unsigned char freqs[MAX_FREQ][7];
static int freq_count;
static struct receiver receivers[MAX_RECV];
static int receiver_count, selected;
static unsigned short stats[16];
static int stats_count;
static struct report queue[QUEUE];
static int q_head, q_tail, drop_pending, trace_pending, mac_transfer;
static int handle;
/* unit file lines "silent CMD...": commands left unanswered; "unreadable ADDR": MAC reads at
 * ADDR answered with no data; "lose N...": raw MAC image chunks (counted from 1) that never
 * arrive, so they get no answer either */
static unsigned char silent[256];
static int unreadable, lose[8], lose_count, image_chunks, image_bytes;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static int plugged(void)
{
    const char *path = getenv("CONNEX_UNIT");
    return path != NULL && access(path, R_OK) == 0;
}

static void push_report(const unsigned char *payload, int n, int delay)
{
    struct report *r = &queue[q_tail];
    memset(r->data, 0, REPORT);
    memcpy(r->data + 2, payload, n);
    r->data[REPORT - 1] = (unsigned char)(2 + n);
    r->ready = now_ms() + delay;
    q_tail = (q_tail + 1) % QUEUE;
}

/* A reply frame: 00 24 x x x cmd lenHi lenLo data... trailer, cut into 61-byte reports, readable
 * delay milliseconds after the write that caused it. */
static void reply_later(int cmd, const unsigned char *data, int len, int delay)
{
    unsigned char frame[8 + 0x10000 + 1];
    int n = 0, i;
    frame[n++] = 0x00; frame[n++] = 0x24;
    frame[n++] = 0x00; frame[n++] = 0x00; frame[n++] = 0x00;
    frame[n++] = (unsigned char)cmd;
    frame[n++] = (unsigned char)(len >> 8); frame[n++] = (unsigned char)len;
    if (len > 0)
        memcpy(frame + n, data, len);
    n += len;
    frame[n++] = 0x00;
    for (i = 0; i < n; i += PAYLOAD)
        push_report(frame + i, n - i < PAYLOAD ? n - i : PAYLOAD, delay);
}

/* a reply is readable a few milliseconds after the write, as on a bus */
static void reply(int cmd, const unsigned char *data, int len)
{
    reply_later(cmd, data, len, 5);
}

/* the unit answers, then drops off the bus once and comes back in the given mode */
static void restart(int cmd, int in_bootloader)
{
    reply(cmd, NULL, 0);
    bootloader = in_bootloader;
    restarts++;
    drop_pending = trace_pending = 1;
}

/* each part of a MAC image is answered with the size of the next chunk */
static void next_mac_chunk(void)
{
    unsigned char size[2] = { MAC_CHUNK, 0 };
    reply(REQUIRED_DATA_BYTE, size, 2);
}

static int lost(int chunk)
{
    int i;
    for (i = 0; i < lose_count; i++)
        if (lose[i] == chunk)
            return 1;
    return 0;
}

static void reply_byte(int cmd, int value)
{
    unsigned char b = (unsigned char)value;
    reply(cmd, &b, 1);
}

/* A trace record B7 side sev idHi idLo count {type lenHi lenLo value} D9, in one report. */
static void push_trace(void)
{
    unsigned char t[] = { 0xB7, side == 2 ? 0xBB : 0xAA, 0x00, 0x00, 0x01, 0x01,
                          0x01, 0x00, 0x04, 0x00, 0x00, 0x00, (unsigned char)(restarts & 0x7F), 0xD9 };
    push_report(t, sizeof t, 5);
}

static int parse_mac(const char *s, unsigned char *out)
{
    unsigned int b[6];
    int i;
    if (sscanf(s, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6)
        return -1;
    for (i = 0; i < 6; i++)
        out[i] = (unsigned char)b[i];
    return 0;
}

/* Reads the unit description: one "keyword values..." line each, '#' starts a comment. */
static void load(const char *path)
{
    FILE *f = fopen(path, "r");
    char line[512];
    if (f == NULL)
        return;
    side = bootloader = protocol = restarts = freq_count = receiver_count = selected = stats_count = 0;
    memset(cells, 0, sizeof cells);
    memset(mac, 0, sizeof mac);
    memset(product, 0, sizeof product);
    memset(app_version, 0, sizeof app_version);
    q_head = q_tail = drop_pending = trace_pending = 0;
    memset(silent, 0, sizeof silent);
    unreadable = -1;
    lose_count = 0;
    while (fgets(line, sizeof line, f) != NULL) {
        char *hash = strchr(line, '#'), *key, *arg, *save = NULL;
        if (hash != NULL)
            *hash = '\0';
        key = strtok_r(line, " \t\r\n", &save);
        if (key == NULL)
            continue;
        if (strcmp(key, "side") == 0) {
            side = (int)strtol(strtok_r(NULL, " \t\r\n", &save), NULL, 0);
        } else if (strcmp(key, "bootloader") == 0) {
            bootloader = (int)strtol(strtok_r(NULL, " \t\r\n", &save), NULL, 0);
        } else if (strcmp(key, "protocol") == 0) {
            protocol = (int)strtol(strtok_r(NULL, " \t\r\n", &save), NULL, 0);
        } else if (strcmp(key, "app_version") == 0) {
            int i;
            for (i = 0; i < 3 && (arg = strtok_r(NULL, " \t\r\n", &save)) != NULL; i++)
                app_version[i] = (unsigned char)strtol(arg, NULL, 0);
        } else if (strcmp(key, "product") == 0) {
            memset(product, 0, sizeof product);
            strncpy((char *)product, strtok_r(NULL, " \t\r\n", &save), sizeof product);
        } else if (strcmp(key, "serial") == 0) {
            memset(mac + 0x30, 0, 0x40);
            strncpy((char *)mac + 0x30, strtok_r(NULL, " \t\r\n", &save), 0x40 - 1);
        } else if (strcmp(key, "cell") == 0 || strcmp(key, "mac") == 0) {
            int id = (int)strtol(strtok_r(NULL, " \t\r\n", &save), NULL, 0), n = 0;
            unsigned char bytes[CELL_SIZE];
            while (n < CELL_SIZE && (arg = strtok_r(NULL, " \t\r\n", &save)) != NULL)
                bytes[n++] = (unsigned char)strtol(arg, NULL, 0);
            if (key[0] == 'c' && id >= 0 && id < CELLS) {
                cells[id].len = n;
                memcpy(cells[id].data, bytes, n);
            } else if (key[0] == 'm' && id >= 0 && id + n <= (int)sizeof mac) {
                memcpy(mac + id, bytes, n);
            }
        } else if (strcmp(key, "freq") == 0 && freq_count < MAX_FREQ) {
            unsigned long khz = strtoul(strtok_r(NULL, " \t\r\n", &save), NULL, 0);
            unsigned char *fr = freqs[freq_count++];
            int i;
            for (i = 0; i < 4; i++)
                fr[i] = (unsigned char)(khz >> (8 * i));
            for (i = 4; i < 7 && (arg = strtok_r(NULL, " \t\r\n", &save)) != NULL; i++)
                fr[i] = (unsigned char)strtol(arg, NULL, 0);
        } else if (strcmp(key, "receivers") == 0) {
            receiver_count = 0;
        } else if (strcmp(key, "receiver") == 0 && receiver_count < MAX_RECV) {
            struct receiver *r = &receivers[receiver_count];
            char *m = strtok_r(NULL, " \t\r\n", &save), *sn = strtok_r(NULL, " \t\r\n", &save);
            char *name = strtok_r(NULL, "\r\n", &save);
            if (m == NULL || sn == NULL || name == NULL || parse_mac(m, r->mac) < 0)
                continue;
            strncpy(r->serial, sn, sizeof r->serial - 1);
            strncpy(r->name, name, sizeof r->name - 1);
            receiver_count++;
        } else if (strcmp(key, "silent") == 0) {
            while ((arg = strtok_r(NULL, " \t\r\n", &save)) != NULL)
                silent[strtol(arg, NULL, 0) & 0xFF] = 1;
        } else if (strcmp(key, "unreadable") == 0) {
            unreadable = (int)strtol(strtok_r(NULL, " \t\r\n", &save), NULL, 0);
        } else if (strcmp(key, "lose") == 0) {
            while (lose_count < 8 && (arg = strtok_r(NULL, " \t\r\n", &save)) != NULL)
                lose[lose_count++] = (int)strtol(arg, NULL, 0);
        } else if (strcmp(key, "stats") == 0) {
            stats_count = 0;
            while (stats_count < 16 && (arg = strtok_r(NULL, " \t\r\n", &save)) != NULL)
                stats[stats_count++] = (unsigned short)strtol(arg, NULL, 0);
        }
    }
    fclose(f);
    memcpy(file_cells, cells, sizeof cells);
    strncpy(loaded, path, sizeof loaded - 1);
}

static void read_mac(int cmd, int address, int length)
{
    unsigned char out[0x10000];
    memset(out, 0, length);
    if (address == unreadable) {
        reply(cmd, NULL, 0);
        return;
    } else if (address == RECV_COUNT) {
        out[0] = (unsigned char)receiver_count;
    } else if (address == RECV_MAC && selected < receiver_count) {
        memcpy(out, receivers[selected].mac, length < 6 ? length : 6);
    } else if (address == RECV_SERIAL && selected < receiver_count) {
        strncpy((char *)out, receivers[selected].serial, length);
    } else if (address + length <= (int)sizeof mac) {
        memcpy(out, mac + address, length);
    }
    reply(cmd, out, length);
}

static void write_cell(int cmd, const unsigned char *p, int len)
{
    int id = p[0] | (p[1] << 8);
    if (len >= 2 && id < CELLS && len - 2 <= CELL_SIZE) {
        cells[id].len = len - 2;
        memcpy(cells[id].data, p + 2, len - 2);
    }
    reply(cmd, NULL, 0);
}

static void unregister(int cmd, const unsigned char *p, int len)
{
    int i;
    for (i = 0; len >= 6 && i < receiver_count; i++) {
        if (memcmp(receivers[i].mac, p, 6) == 0) {
            memmove(&receivers[i], &receivers[i + 1], (receiver_count - i - 1) * sizeof receivers[0]);
            receiver_count--;
            break;
        }
    }
    reply(cmd, NULL, 0);
}

static void command(int cmd, const unsigned char *p, int len)
{
    int code = len >= 2 ? p[0] | (p[1] << 8) : 0;
    int length = len >= 4 ? p[2] | (p[3] << 8) : 0;
    unsigned char buf[2 * 16];
    int i;
    switch (cmd) {
    case GET_APP_BOARD_TYPE: reply_byte(cmd, side); break;
    case IS_BOOTLDR: reply_byte(cmd, bootloader); break;
    case GET_APP_VERSION: reply(cmd, app_version, 3); break;
    case GET_APP_PROTOCOL_VERSION: reply_byte(cmd, protocol); break;
    case RM_EEDID_COMMAND: reply(cmd, product, sizeof product); break;
    case RM_IR_COMMAND:
    case STORAGE_GET_CELL:
        if (code < CELLS)
            reply(cmd, cells[code].data, cells[code].len);
        else
            reply(cmd, NULL, 0);
        break;
    case RM_CEC_COMMAND:
    case STORAGE_CELL_MODIFY:
    case STORAGE_MODIFY_USER_CELL: write_cell(cmd, p, len); break;
    case ENABLE_USER_CONFIGURATION_UPDATE: reply(cmd, NULL, 0); break;
    case RM_SYSTEM_COMMAND:
        memcpy(cells, file_cells, sizeof cells);
        reply(cmd, NULL, 0);
        break;
    case SYSTEM_RESTART: restart(cmd, 0); break;
    case EXEC_BOOTLOADER: restart(cmd, 1); break;
    case BL_RESTART: restart(cmd, 0); break;
    case BL_FWU_START:
        reply(cmd, NULL, 0);
        reply_later(BL_ERASE_DONE_NOTIFICATOIN, NULL, 0, 200); /* erase done, a little later */
        break;
    case BL_FWU_SEND:
    case BL_FWU_COMPLETED:
    case SET_PROTECTION_LEVEL:
    case STORAGE_RESTORE_PARTIAL: reply(cmd, NULL, 0); break;
    case UPDATE_MAC_START_SHAHAF_NEW:
        mac_transfer = 1;
        image_chunks = image_bytes = 0;
        next_mac_chunk();
        break;
    case RM_HDCP_COMMAND:
        memset(product, 0, sizeof product);
        memcpy(product, p, len < (int)sizeof product ? len : (int)sizeof product);
        reply(cmd, NULL, 0);
        break;
    case MAC_READ: read_mac(cmd, code, length); break;
    case MAC_WRITE:
        if (code == RECV_SELECT && len > 4)
            selected = p[4];
        else if (code + length <= (int)sizeof mac && len >= 4 + length)
            memcpy(mac + code, p + 4, length);
        reply(cmd, NULL, 0);
        break;
    case EDID_GET_PROPS:
        if (selected < receiver_count)
            reply(cmd, (unsigned char *)receivers[selected].name, (int)strlen(receivers[selected].name));
        else
            reply(cmd, NULL, 0);
        break;
    case CMD_UNREGISTER_ALL:
        receiver_count = 0;
        reply(cmd, NULL, 0);
        break;
    case UNREGISTER_SPECIFIC_DEVICE: unregister(cmd, p, len); break;
    case TOTAL_NUMBER_OF_FREQUENCY: reply_byte(cmd, freq_count); break;
    case GET_FREQUENCY_DATA_BY_INDEX:
        if (len >= 1 && p[0] < freq_count)
            reply(cmd, freqs[p[0]], 7);
        break;
    case USER_STATISTICS_DB_GET:
        for (i = 0; i < stats_count; i++) {
            buf[2 * i] = (unsigned char)stats[i];
            buf[2 * i + 1] = (unsigned char)(stats[i] >> 8);
        }
        reply(cmd, buf, 2 * stats_count);
        break;
    case USER_STATISTICS_DB_CLEAN:
        memset(stats, 0, sizeof stats);
        reply(cmd, NULL, 0);
        break;
    }
}

int usb_init(void)
{
    return 0;
}

int usb_is_available(int vid, int pid)
{
    (void)vid; (void)pid;
    return plugged();
}

void *usb_open(int vid, int pid)
{
    (void)vid; (void)pid;
    if (!plugged())
        return NULL;
    pthread_mutex_lock(&lock);
    if (strcmp(loaded, getenv("CONNEX_UNIT")) != 0)
        load(getenv("CONNEX_UNIT"));
    if (trace_pending) {
        trace_pending = 0;
        push_trace();
    }
    pthread_mutex_unlock(&lock);
    return &handle;
}

int usb_close(void *device)
{
    (void)device;
    pthread_mutex_lock(&lock);
    q_head = q_tail = drop_pending = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int usb_write_raw(void *device, unsigned char *data, int size)
{
    (void)device;
    if (!plugged())
        return -1;
    pthread_mutex_lock(&lock);
    if (size >= 5 && data[0] == 0xAA && data[1] == 0xBB && data[3] + 5 == size) {
        mac_transfer = 0; /* a frame ends a MAC image transfer */
        if (!silent[data[2]])
            command(data[2], data + 4, data[3]);
    } else if (mac_transfer && !lost(++image_chunks)) {
        image_bytes += size;
        mac[IMAGE_BYTES] = (unsigned char)image_bytes;
        mac[IMAGE_BYTES + 1] = (unsigned char)(image_bytes >> 8);
        next_mac_chunk();
    }
    pthread_mutex_unlock(&lock);
    return size;
}

int usb_read_raw(void *device, unsigned char *data, int size)
{
    (void)device;
    if (!plugged())
        return -4;
    pthread_mutex_lock(&lock);
    if (q_head != q_tail && queue[q_head].ready <= now_ms()) {
        memcpy(data, queue[q_head].data, size < REPORT ? size : REPORT);
        q_head = (q_head + 1) % QUEUE;
        pthread_mutex_unlock(&lock);
        return REPORT;
    }
    if (q_head == q_tail && drop_pending) {
        drop_pending = 0; /* the unit restarts: it drops off the bus once */
        pthread_mutex_unlock(&lock);
        return -4;
    }
    pthread_mutex_unlock(&lock);
    usleep(5000);
    return -7;
}
