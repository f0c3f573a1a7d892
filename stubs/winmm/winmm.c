/* Stand-in del dispositivo de sonido de Windows (winmm.dll, mciSendString), que aquí no se puede
 * tener. No suena: lleva por alias el estado de cada pista que le piden las órdenes MCI del
 * plug-in (open, set, status, play, pause, setaudio, close), con la posición al ritmo del reloj,
 * e imprime cada orden recibida en una línea. Las cadenas llegan en UTF-16 (CharSet.Unicode).
 * La compila el build con gcc como libwinmm.dll.so, que es como .NET busca "winmm.dll" en Linux. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289

typedef struct {
    char alias[64];
    long length_ms, from_ms, started_ms;
    int volume, playing, paused, repeat;
} Track;

static Track tracks[8];

static long now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

static Track *find(const char *alias) {
    for (int i = 0; i < 8; i++) if (tracks[i].alias[0] && strcmp(tracks[i].alias, alias) == 0) return &tracks[i];
    return NULL;
}

static long position(const Track *t) {
    if (!t->playing) return t->from_ms;
    long p = t->from_ms + now_ms() - t->started_ms;
    if (t->length_ms <= 0) return 0;
    return t->repeat ? p % t->length_ms : (p < t->length_ms ? p : t->length_ms);
}

static uint32_t le32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }

/* WAV: tamaño del bloque data entre los bytes por segundo del bloque fmt. */
static long wav_length(const unsigned char *b, long n) {
    uint32_t rate = 0;
    for (long i = 12; i + 8 <= n; i += 8 + le32(b + i + 4) + (le32(b + i + 4) & 1)) {
        if (memcmp(b + i, "fmt ", 4) == 0 && i + 20 <= n) rate = le32(b + i + 16);
        if (memcmp(b + i, "data", 4) == 0) return rate ? (long)(le32(b + i + 4) * 1000ULL / rate) : 0;
    }
    return 0;
}

/* MP3: bitrate de la primera trama (tras la etiqueta ID3v2, si la hay) y tamaño del archivo. */
static long mp3_length(const unsigned char *b, long n) {
    static const int v1[] = {0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0};
    static const int v2[] = {0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0};
    long i = 0;
    if (n >= 10 && memcmp(b, "ID3", 3) == 0) i = 10 + ((b[6] & 127) << 21 | (b[7] & 127) << 14 | (b[8] & 127) << 7 | (b[9] & 127));
    for (; i + 4 <= n; i++) {
        if (b[i] != 0xFF || (b[i + 1] & 0xE6) != 0xE2) continue; /* sincronía y Layer III */
        int kbps = ((b[i + 1] >> 3) & 3) == 3 ? v1[b[i + 2] >> 4] : v2[b[i + 2] >> 4];
        if (kbps) return (n - i) * 8 / kbps;
    }
    return 0;
}

static int open_track(const char *path, const char *alias) {
    if (find(alias)) return MCIERR_DUPLICATE_ALIAS;
    Track *t = NULL;
    for (int i = 0; !t && i < 8; i++) if (!tracks[i].alias[0]) t = &tracks[i];
    if (!t) return MCIERR_OUT_OF_MEMORY;
    char file[1024];
    snprintf(file, sizeof file, "%s", path);
    for (char *c = file; *c; c++) if (*c == '\\') *c = '/';
    FILE *f = fopen(file, "rb");
    if (!f) return MCIERR_FILE_NOT_FOUND;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    unsigned char *b = malloc(n > 0 ? n : 1);
    fseek(f, 0, SEEK_SET);
    n = (long)fread(b, 1, n, f);
    fclose(f);
    memset(t, 0, sizeof *t);
    snprintf(t->alias, sizeof t->alias, "%s", alias);
    const char *ext = strrchr(file, '.');
    t->length_ms = ext && strcasecmp(ext, ".wav") == 0 ? wav_length(b, n) : mp3_length(b, n);
    t->volume = 1000;
    free(b);
    return 0;
}

static int command(char *cmd, char *ret, size_t ret_len) {
    char verb[32] = "", alias[64] = "", rest[1024] = "", path[1024];
    long n;
    if (sscanf(cmd, "open \"%1023[^\"]\" type mpegvideo alias %63s", path, alias) == 2) return open_track(path, alias);
    sscanf(cmd, "%31s %63s %1023[^\n]", verb, alias, rest);
    Track *t = find(alias);
    if (!t) return MCIERR_INVALID_DEVICE_NAME;
    if (strcmp(verb, "close") == 0) memset(t, 0, sizeof *t);
    else if (strcmp(verb, "set") == 0 && strcmp(rest, "time format milliseconds") == 0) {}
    else if (strcmp(verb, "pause") == 0) { t->from_ms = position(t); t->playing = 0; t->paused = 1; }
    else if (strcmp(verb, "play") == 0) {
        if (sscanf(rest, "from %ld", &n) == 1) t->from_ms = n;
        t->repeat = strstr(rest, "repeat") != NULL;
        t->started_ms = now_ms(); t->playing = 1; t->paused = 0;
    }
    else if (strcmp(verb, "setaudio") == 0 && sscanf(rest, "volume to %ld", &n) == 1) t->volume = (int)n;
    else if (strcmp(verb, "status") == 0) {
        if (strcmp(rest, "length") == 0) snprintf(ret, ret_len, "%ld", t->length_ms);
        else if (strcmp(rest, "position") == 0) snprintf(ret, ret_len, "%ld", position(t));
        else if (strcmp(rest, "volume") == 0) snprintf(ret, ret_len, "%d", t->volume);
        else if (strcmp(rest, "mode") == 0) snprintf(ret, ret_len, "%s", t->playing ? "playing" : t->paused ? "paused" : "stopped");
        else return MCIERR_UNRECOGNIZED_COMMAND;
    }
    else return MCIERR_UNRECOGNIZED_COMMAND;
    return 0;
}

/* mciSendStringW: orden y respuesta en UTF-16; retLen en caracteres. */
int mciSendString(const uint16_t *command16, uint16_t *ret, int ret_len, void *callback) {
    (void)callback;
    char cmd[2048], reply[256] = "";
    size_t o = 0;
    for (; *command16 && o + 4 < sizeof cmd; command16++) {
        uint32_t c = *command16;
        if (c >= 0xD800 && c < 0xDC00 && command16[1] >= 0xDC00 && command16[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++command16 - 0xDC00);
        if (c < 0x80) cmd[o++] = (char)c;
        else if (c < 0x800) { cmd[o++] = 0xC0 | c >> 6; cmd[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { cmd[o++] = 0xE0 | c >> 12; cmd[o++] = 0x80 | (c >> 6 & 63); cmd[o++] = 0x80 | (c & 63); }
        else { cmd[o++] = 0xF0 | c >> 18; cmd[o++] = 0x80 | (c >> 12 & 63); cmd[o++] = 0x80 | (c >> 6 & 63); cmd[o++] = 0x80 | (c & 63); }
    }
    cmd[o] = 0;
    int err = command(cmd, reply, sizeof reply);
    printf("[winmm] %s -> %d%s%s\n", cmd, err, reply[0] ? " " : "", reply);
    fflush(stdout);
    if (ret && ret_len > 0) {
        int i = 0;
        for (; reply[i] && i < ret_len - 1; i++) ret[i] = (unsigned char)reply[i];
        ret[i] = 0;
    }
    return err;
}
