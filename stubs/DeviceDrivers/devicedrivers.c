/*
 * Stand-in for the unit's kernel drivers \\.\Cmu and \\.\FpgaFlash and the boards behind them,
 * reached from DriverHelper through the dllmap in DriverHelper.dll.config (kernel32.dll ->
 * libDeviceDrivers.so on Mono). It exports the kernel32 calls DriverHelper imports (CreateFile,
 * CloseHandle, DeviceIoControl, ReadFile, WriteFile) and answers the IOCTLs CmuInterfaceControl, FpgaFlashInterface and the HAL service send:
 *  - \\.\Cmu: the CMU and PMU microcontrollers. Messages ('e' 'v', class, type, length16, payload,
 *    Fletcher checksum) are checked (sync, length, checksum) and answered as the MCU firmware
 *    would: a Set stores its payload and is ACKed, a Get returns the stored state, an unknown
 *    class/type or a bad frame gets a NACK. Boot pins, production ID pins, bootloader mode and the
 *    CPU thermal status (from /sys/class/thermal) are served too. The driver's serial port
 *    (serial IOCTLs, ReadFile/WriteFile) reaches the MCU put in bootloader mode, which answers the
 *    STM32 USART bootloader protocol (AN3155: sync 0x7F, command + complement, ACK 0x79 / NACK
 *    0x1F; Get, Get Version, Get ID, Read/Write Memory, Go, Extended Erase) over its 1 MB flash
 *    (STM32F2 sectors) and 128 KB RAM, kept in memory.
 *  - \\.\FpgaFlash: a NOR flash kept in a file (FPGAFLASH_FILE, default FpgaFlash.bin in the
 *    current directory), erased to 0xFF in erase-size blocks, programmed by clearing bits.
 * Failures return FALSE and leave a Win32 error code in errno (Mono's GetLastWin32Error).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_IO_DEVICE 1117

#define HANDLE_CMU ((intptr_t)0x4D430001)
#define HANDLE_FLASH ((intptr_t)0x4D430002)

#define FILE_DEVICE_CMU 7
#define FILE_DEVICE_SERIAL_PORT 0x1B

static int fail(int code) { errno = code; return 0; }

/* ---------------------------------------------------------------- CMU / PMU boards */

enum { CLS_ACK = 1, CLS_IO = 2, CLS_ILLUM = 3, CLS_LENS = 4, CLS_MONITOR = 5, CLS_FIRMWARE = 6,
       CLS_LED = 7, CLS_KEEPALIVE = 8, CLS_PWRDELAY = 9, CLS_HALMEMORY = 10, CLS_HUMIDITY = 11 };

/* The firmware this stand-in board carries: major, minor, scm build, unstable flag. */
static const uint8_t CmuFirmware[5] = { 1, 7, 0xA6, 0x09, 0 };   /* 1.7.2470.0 */
static const uint8_t PmuFirmware[5] = { 1, 7, 0x2A, 0x00, 0 };   /* 1.7.42.0 */
static const uint8_t PmuBootVersion[5] = { 0, 1, 0, 1, 0 };      /* running app; factory 1.0; boot 1.0 */
static const uint32_t ProductionIdPins = 0x05;                   /* PCB 1.1 */

static struct {
    uint8_t illum_state[2];
    uint8_t frame_rate;
    uint8_t illum_id;
    uint8_t io_state[256], io_trigger[256];
    uint8_t led_state;
    uint8_t led_config[16][21];
    int iris_position[2];
    uint8_t heater;
    uint8_t boot_pins;
    uint8_t bootloader[2];
    uint8_t pmu_keepalive, pmu_led;
    uint8_t pmu_hal_storage[32];
    uint16_t pmu_restart_delay;
    time_t started;
} board = { .illum_id = 17 };

static void checksum(const uint8_t *msg, int len, uint8_t *a, uint8_t *b)
{
    uint8_t ck_a = 0, ck_b = 0;
    for (int i = 2; i < 6 + len; i++) { ck_a += msg[i]; ck_b += ck_a; }
    *a = ck_a; *b = ck_b;
}

static int frame(uint8_t *out, uint8_t cls, uint8_t type, const void *payload, int len)
{
    out[0] = 'e'; out[1] = 'v'; out[2] = cls; out[3] = type;
    out[4] = (uint8_t)(len & 0xFF); out[5] = (uint8_t)(len >> 8);
    if (len) memcpy(out + 6, payload, len);
    checksum(out, len, &out[6 + len], &out[7 + len]);
    return 8 + len;
}

static int ack(uint8_t *out, uint8_t ok, uint8_t cls, uint8_t type)
{
    uint8_t body[2] = { cls, type };
    return frame(out, CLS_ACK, ok, body, 2);
}

static int16_t board_temperature(void)
{
    /* Board temperature in C*256, from the host's first thermal zone (25 C when there is none). */
    long milli = 25000;
    FILE *f = fopen("/sys/class/thermal/thermal_zone0/temp", "r");
    if (f) { if (fscanf(f, "%ld", &milli) != 1) milli = 25000; fclose(f); }
    return (int16_t)(milli * 256 / 1000);
}

static void firmware_version(int mcu, const uint8_t *factory, uint8_t *version);
/* The inputs Din0 and Din1 as the user sets them: the file $CMU_INPUTS_FILE, read on each query, holds one 0 or 1
   per input, input 0 first ("1 0": input 0 set). Without the file an input keeps the last state set through the board. */
static uint8_t input_state(int input)
{
    int states[2] = { board.io_state[0], board.io_state[1] };
    const char *path = getenv("CMU_INPUTS_FILE");
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    if (f) {
        states[0] = states[1] = 0;   /* an input the file leaves out is clear */
        for (int i = 0; i < 2 && fscanf(f, "%d", &states[i]) == 1; i++) { }
        fclose(f);
    }
    return states[input] ? 1 : 0;
}

/* Returns the reply length, or -1 for a NACK. */
static int cmu_reply(const uint8_t *p, int len, uint8_t cls, uint8_t type, uint8_t *out)
{
    uint8_t r[64];
    switch (cls) {
    case CLS_ILLUM:
        switch (type) {
        case 0: if (len != 2 || p[0] > 1) return -1; board.illum_state[p[0]] = p[1]; return ack(out, 1, cls, type);
        case 1: if (len != 1 || p[0] > 1) return -1; r[0] = p[0]; r[1] = board.illum_state[p[0]]; return frame(out, cls, type, r, 2);
        case 2: {
            uint16_t flags = (board.illum_state[0] ? 0x0080 : 0) | (board.illum_state[1] ? 0x0100 : 0);
            return frame(out, cls, type, &flags, 2);
        }
        case 3: if (len != 1) return -1; board.frame_rate = p[0]; return ack(out, 1, cls, type);
        case 4: return frame(out, cls, type, &board.frame_rate, 1);
        case 5: return frame(out, cls, type, &board.illum_id, 1);
        case 6: { int16_t max = 1000; return frame(out, cls, type, &max, 2); }
        case 7: { int16_t max = 1600; return frame(out, cls, type, &max, 2); }
        }
        return -1;
    case CLS_IO:
        if (len < 1) return -1;
        switch (type) {
        case 0: if (len != 2) return -1; board.io_state[p[0]] = p[1]; return ack(out, 1, cls, type);
        case 1: r[0] = p[0]; r[1] = p[0] < 2 ? input_state(p[0]) : board.io_state[p[0]]; return frame(out, cls, type, r, 2);
        case 2: if (len != 2) return -1; board.io_trigger[p[0]] = p[1]; return ack(out, 1, cls, type);
        case 3: r[0] = p[0]; r[1] = board.io_trigger[p[0]]; return frame(out, cls, type, r, 2);
        }
        return -1;
    case CLS_LENS:
        if (len < 1 || p[0] > 1) return -1;
        if (type == 0 && len == 2) { board.iris_position[p[0]] += (int8_t)p[1]; return ack(out, 1, cls, type); }
        if (type == 4) { r[0] = 1; return frame(out, cls, type, r, 1); }
        return -1;
    case CLS_MONITOR:
        if (type == 0) {
            uint16_t v[8] = { board.illum_state[0] ? 900 : 0, board.illum_state[0] ? 900 : 0, 650,
                              24000, 24000, 24000, 3100, 3100 };
            return frame(out, cls, type, v, sizeof v);
        }
        if (type == 1) { int16_t t[3] = { board_temperature(), board_temperature(), board_temperature() }; return frame(out, cls, type, t, sizeof t); }
        if (type == 2) { int16_t faults = 0; return frame(out, cls, type, &faults, 2); }
        return -1;
    case CLS_FIRMWARE:
        if (type == 0) { firmware_version(0, CmuFirmware, r); return frame(out, cls, type, r, 5); }
        return -1;
    case CLS_LED:
        switch (type) {
        case 0: if (len != 21 || p[0] >= 16) return -1; memcpy(board.led_config[p[0]], p, 21); return ack(out, 1, cls, type);
        case 1: if (len != 1 || p[0] >= 16) return -1; memcpy(r, board.led_config[p[0]], 21); r[0] = p[0]; return frame(out, cls, type, r, 21);
        case 2: if (len != 1) return -1; board.led_state = p[0]; return ack(out, 1, cls, type);
        case 3: return frame(out, cls, type, &board.led_state, 1);
        }
        return -1;
    case CLS_HUMIDITY:
        switch (type) {
        case 0: if (len != 1) return -1; return ack(out, 1, cls, type);
        case 1: {
            /* The CMU converts the sensor's readings: temperature in C * 100, humidity in %RH * 100
               (the board's air is at 40 %RH). */
            if (len != 1) return -1;
            int16_t value = p[0] == 0 ? (int16_t)(board_temperature() * 100 / 256) : (int16_t)(40 * 100);
            return frame(out, cls, type, &value, 2);
        }
        case 2: if (len != 1) return -1; board.heater = p[0]; return ack(out, 1, cls, type);
        case 3: { uint16_t id = 0x1050; return frame(out, cls, type, &id, 2); }
        }
        return -1;
    }
    return -1;
}

static int pmu_reply(const uint8_t *p, int len, uint8_t cls, uint8_t type, uint8_t *out)
{
    uint8_t r[5];
    switch (cls) {
    case CLS_FIRMWARE:
        if (type == 0) { firmware_version(1, PmuFirmware, r); return frame(out, cls, type, r, 5); }
        if (type == 1) return ack(out, 1, cls, type);
        if (type == 2) return frame(out, cls, type, PmuBootVersion, 5);
        return -1;
    case CLS_HALMEMORY:
        if (type == 0 && len == 32) { memcpy(board.pmu_hal_storage, p, 32); return ack(out, 1, cls, type); }
        if (type == 1) return frame(out, cls, type, board.pmu_hal_storage, 32);
        return -1;
    case CLS_KEEPALIVE:
        if (type == 0 && len == 1) { board.pmu_keepalive = p[0]; return ack(out, 1, cls, type); }
        if (type == 1) return frame(out, cls, type, &board.pmu_keepalive, 1);
        return -1;
    case CLS_LED:
        if (type == 0 && len == 1) { board.pmu_led = p[0]; return ack(out, 1, cls, type); }
        if (type == 1) return frame(out, cls, type, &board.pmu_led, 1);
        return -1;
    case CLS_PWRDELAY:
        if (type == 0 && len == 2) { memcpy(&board.pmu_restart_delay, p, 2); return ack(out, 1, cls, type); }
        return -1;
    case CLS_MONITOR:
        if (type == 0) {
            uint16_t v[20] = { 650, 640, 900, 400, 950, 650, 3000, 12000, 3300, 5000, 1000, 1800, 1000, 1200,
                               2500, 1350, 900, 0, 1050, 1500 };
            return frame(out, cls, type, v, sizeof v);
        }
        /* Platform, PoE class flag (PMU_POE_CLASS: 0 by default, as on a PoE+ port before the LLDP
           negotiation; 1 degraded), HSE clock 25 MHz, system clock 120 MHz, production jumper off. */
        if (type == 1) {
            const char *poe_class = getenv("PMU_POE_CLASS");
            uint8_t f[11] = { 1, poe_class ? (uint8_t)atoi(poe_class) : 0, 0x40, 0x78, 0x7D, 0x01, 0x00, 0x0E, 0x27, 0x07, 0 };
            return frame(out, cls, type, f, 11);
        }
        if (type == 2) { uint32_t up = (uint32_t)(time(NULL) - board.started); return frame(out, cls, type, &up, 4); }
        if (type == 3) { uint32_t info = 1; return frame(out, cls, type, &info, 4); }
        return -1;
    }
    return -1;
}

static int cmu_message(int mcu, const uint8_t *in, uint32_t inLen, uint8_t *out, uint32_t outSize, uint32_t *returned)
{
    uint8_t reply[1100];
    int n;
    if (board.bootloader[mcu]) return fail(ERROR_IO_DEVICE);   /* the MCU's application is not running */
    if (inLen < 8 || in[0] != 'e' || in[1] != 'v') return fail(ERROR_INVALID_PARAMETER);
    int len = in[4] | (in[5] << 8);
    uint8_t a, b;
    if ((uint32_t)len + 8 != inLen) n = -1;
    else {
        checksum(in, len, &a, &b);
        if (a != in[6 + len] || b != in[7 + len]) n = -1;
        else n = mcu == 0 ? cmu_reply(in + 6, len, in[2], in[3], reply) : pmu_reply(in + 6, len, in[2], in[3], reply);
    }
    if (n < 0) n = ack(reply, 0, in[2], in[3]);
    if ((uint32_t)n > outSize) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(out, reply, n);
    *returned = n;
    return 1;
}

/* ---------------------------------------------------------------- STM32 bootloader on the serial port */

#define ACK 0x79
#define NACK 0x1F
#define FLASH_BASE 0x08000000u
#define FLASH_BYTES (1024 * 1024)
#define RAM_BASE 0x20000000u
#define RAM_BYTES (128 * 1024)

static const int Stm32F2Sectors[12] = { 16, 16, 16, 16, 64, 128, 128, 128, 128, 128, 128, 128 };
static const uint8_t BootloaderCommands[11] = { 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x44, 0x63, 0x73, 0x82, 0x92 };

static struct mcu {
    uint8_t flash[FLASH_BYTES];
    uint8_t ram[RAM_BYTES];
    int erased_once;
    int synced;
    uint8_t in[300];      /* bytes of the command being received */
    int in_count, expect, stage;
    uint8_t command;
    uint32_t address;
} mcus[2];

static uint8_t rx[4096];
static int rx_head, rx_tail;
static uint32_t line_control;

static void rx_put(uint8_t b) { rx[rx_tail] = b; rx_tail = (rx_tail + 1) % sizeof rx; }

static struct mcu *booting_mcu(void)
{
    for (int i = 0; i < 2; i++)
        if (board.bootloader[i]) {
            if (!mcus[i].erased_once) { memset(mcus[i].flash, 0xFF, FLASH_BYTES); mcus[i].erased_once = 1; }
            return &mcus[i];
        }
    return NULL;
}

/* The version an MCU's firmware reports: that of the image the bootloader wrote, from its signature
   ("SharpV CMU v<major>.<minor> (r<build>) [UNSTABLE ]built on ..."), else the factory firmware's. */
static void firmware_version(int mcu, const uint8_t *factory, uint8_t *version)
{
    static const char *const signature[2] = { "SharpV CMU v", "SharpV PMU v" };
    char text[64] = "", unstable[16] = "";
    unsigned major, minor, build;
    memcpy(version, factory, 5);
    if (!mcus[mcu].erased_once) return;
    const uint8_t *found = memmem(mcus[mcu].flash, FLASH_BYTES, signature[mcu], strlen(signature[mcu]));
    if (!found) return;
    size_t left = FLASH_BYTES - (size_t)(found - mcus[mcu].flash);
    memcpy(text, found, left < sizeof text - 1 ? left : sizeof text - 1);
    if (sscanf(text + strlen(signature[mcu]), "%u.%u (r%u) %15s", &major, &minor, &build, unstable) < 3) return;
    version[0] = (uint8_t)major; version[1] = (uint8_t)minor;
    version[2] = (uint8_t)build; version[3] = (uint8_t)(build >> 8);
    version[4] = strcmp(unstable, "UNSTABLE") == 0;
}

static uint8_t *memory_at(struct mcu *m, uint32_t address, uint32_t length, int *is_flash)
{
    if (address >= FLASH_BASE && address + length <= FLASH_BASE + FLASH_BYTES) { *is_flash = 1; return m->flash + (address - FLASH_BASE); }
    if (address >= RAM_BASE && address + length <= RAM_BASE + RAM_BYTES) { *is_flash = 0; return m->ram + (address - RAM_BASE); }
    return NULL;
}

static uint8_t xor_of(const uint8_t *p, int n) { uint8_t x = 0; for (int i = 0; i < n; i++) x ^= p[i]; return x; }

static void erase_sector(struct mcu *m, int sector)
{
    int offset = 0;
    for (int i = 0; i < sector; i++) offset += Stm32F2Sectors[i] * 1024;
    memset(m->flash + offset, 0xFF, Stm32F2Sectors[sector] * 1024);
}

/* Stages: 0 command, 1 address, 2 read length, 3 write length, 4 write data, 5 erase count, 6 erase pages. */
static void bootloader_byte(struct mcu *m, uint8_t b)
{
    if (!m->synced) {
        if (b == 0x7F) { m->synced = 1; m->stage = 0; m->in_count = 0; m->expect = 2; rx_put(ACK); }
        return;
    }
    m->in[m->in_count++] = b;
    if (m->in_count < m->expect) return;
    int n = m->in_count;
    m->in_count = 0;
    switch (m->stage) {
    case 0:
        m->expect = 2;
        if ((uint8_t)(m->in[0] ^ m->in[1]) != 0xFF) { rx_put(NACK); return; }
        m->command = m->in[0];
        switch (m->command) {
        case 0x00:
            rx_put(ACK); rx_put(sizeof BootloaderCommands); rx_put(0x31);
            for (unsigned i = 0; i < sizeof BootloaderCommands; i++) rx_put(BootloaderCommands[i]);
            rx_put(ACK); return;
        case 0x01: rx_put(ACK); rx_put(0x31); rx_put(0); rx_put(0); rx_put(ACK); return;
        case 0x02: rx_put(ACK); rx_put(1); rx_put(0x04); rx_put(0x11); rx_put(ACK); return;
        case 0x11: case 0x21: case 0x31: rx_put(ACK); m->stage = 1; m->expect = 5; return;
        case 0x44: rx_put(ACK); m->stage = 5; m->expect = 2; return;
        default: rx_put(NACK); return;
        }
    case 1: {
        m->stage = 0; m->expect = 2;
        if (xor_of(m->in, 4) != m->in[4]) { rx_put(NACK); return; }
        m->address = (uint32_t)m->in[0] << 24 | (uint32_t)m->in[1] << 16 | (uint32_t)m->in[2] << 8 | m->in[3];
        int is_flash;
        if (!memory_at(m, m->address, 1, &is_flash)) { rx_put(NACK); return; }
        rx_put(ACK);
        if (m->command == 0x11) { m->stage = 2; m->expect = 2; }
        else if (m->command == 0x31) { m->stage = 3; m->expect = 1; }
        else m->synced = 0;   /* Go: the application runs, the bootloader is left */
        return;
    }
    case 2: {
        m->stage = 0; m->expect = 2;
        int is_flash = 0, length = m->in[0] + 1;
        uint8_t *p = memory_at(m, m->address, length, &is_flash);
        if ((uint8_t)(m->in[0] ^ m->in[1]) != 0xFF || !p) { rx_put(NACK); return; }
        rx_put(ACK);
        for (int i = 0; i < length; i++) rx_put(p[i]);
        return;
    }
    case 3: m->stage = 4; m->expect = m->in[0] + 3; m->in_count = 1; return;   /* keep N, then N+1 data bytes and checksum */
    case 4: {
        m->stage = 0; m->expect = 2;
        int is_flash = 0, length = m->in[0] + 1;
        uint8_t *p = memory_at(m, m->address, length, &is_flash);
        if (xor_of(m->in, length + 1) != m->in[n - 1] || !p) { rx_put(NACK); return; }
        for (int i = 0; i < length; i++) p[i] = is_flash ? (p[i] & m->in[1 + i]) : m->in[1 + i];
        rx_put(ACK);
        return;
    }
    case 5: {
        int count = m->in[0] << 8 | m->in[1];
        if (count >= 0xFFFD) { m->stage = 6; m->expect = 3; m->in_count = 2; return; }   /* special erase + checksum */
        if (2 + (count + 1) * 2 + 1 > (int)sizeof m->in) { m->stage = 0; m->expect = 2; rx_put(NACK); return; }
        m->stage = 6; m->expect = 2 + (count + 1) * 2 + 1; m->in_count = 2;
        return;
    }
    case 6: {
        m->stage = 0; m->expect = 2;
        int count = m->in[0] << 8 | m->in[1];
        if (xor_of(m->in, n - 1) != m->in[n - 1]) { rx_put(NACK); return; }
        if (count >= 0xFFFD) { memset(m->flash, 0xFF, FLASH_BYTES); rx_put(ACK); return; }
        for (int i = 0; i <= count; i++) {
            int sector = m->in[2 + 2 * i] << 8 | m->in[3 + 2 * i];
            if (sector >= 12) { rx_put(NACK); return; }
            erase_sector(m, sector);
        }
        rx_put(ACK);
        return;
    }
    }
}

static int serial_ioctl(uint32_t function, void *in, uint32_t inLen, void *out, uint32_t outSize, uint32_t *returned)
{
    switch (function) {
    case 1: case 7: return 1;                                    /* baud rate, timeouts */
    case 3: if (inLen < 3) return fail(ERROR_INVALID_PARAMETER); memcpy(&line_control, in, 3); return 1;
    case 21: if (outSize < 3) return fail(ERROR_INSUFFICIENT_BUFFER); memcpy(out, &line_control, 3); *returned = 3; return 1;
    case 19: rx_head = rx_tail = 0; for (int i = 0; i < 2; i++) mcus[i].in_count = 0; return 1;   /* purge */
    case 27: {                                                   /* comm status: errors, holds, in/out queue */
        uint32_t status[5] = { 0, 0, (uint32_t)((rx_tail - rx_head + (int)sizeof rx) % (int)sizeof rx), 0, 0 };
        if (outSize < 20) return fail(ERROR_INSUFFICIENT_BUFFER);
        memcpy(out, status, 20); *returned = 20; return 1;
    }
    }
    return fail(ERROR_INVALID_FUNCTION);
}

static int cmu_ioctl(uint32_t function, void *in, uint32_t inLen, void *out, uint32_t outSize, uint32_t *returned)
{
    switch (function) {
    case 2048: if (outSize < 4) return fail(ERROR_INSUFFICIENT_BUFFER); memcpy(out, &ProductionIdPins, 4); *returned = 4; return 1;
    case 2049: if (inLen < 1) return fail(ERROR_INVALID_PARAMETER); board.boot_pins = *(uint8_t *)in; mcus[0].synced = 0; return 1;
    case 2050: return cmu_message(0, in, inLen, out, outSize, returned);
    case 2054: return cmu_message(1, in, inLen, out, outSize, returned);
    case 2051: case 2055:
        if (inLen < 1) return fail(ERROR_INVALID_PARAMETER);
        board.bootloader[function == 2051 ? 0 : 1] = *(uint8_t *)in != 0;
        mcus[function == 2051 ? 0 : 1].synced = 0;   /* the MCU restarts */
        return 1;
    case 2052: case 2056:
        if (outSize < 1) return fail(ERROR_INSUFFICIENT_BUFFER);
        *(uint8_t *)out = board.bootloader[function == 2052 ? 0 : 1]; *returned = 1; return 1;
    case 2053: {
        /* IA32_THERM_STATUS: digital readout (bits 22:16) = degrees below TjMax (110 C). */
        if (outSize < 8) return fail(ERROR_INSUFFICIENT_BUFFER);
        long readout = 110 - board_temperature() / 256;
        if (readout < 0) readout = 0;
        uint64_t status = ((uint64_t)(readout & 0x7F) << 16) | 0x80000000u;
        memcpy(out, &status, 8); *returned = 8; return 1;
    }
    }
    return fail(ERROR_INVALID_FUNCTION);
}


/* ---------------------------------------------------------------- NOR flash */

#define FLASH_SIZE (16 * 1024 * 1024)
#define FLASH_PAGE 256
#define FLASH_ERASE (64 * 1024)

static int flash_fd = -1;

static int flash_open(void)
{
    if (flash_fd >= 0) return 1;
    const char *path = getenv("FPGAFLASH_FILE");
    if (!path || !*path) path = "FpgaFlash.bin";
    int fd = open(path, O_RDWR | O_CREAT, 0644);
    if (fd < 0) return 0;
    off_t size = lseek(fd, 0, SEEK_END);
    if (size < FLASH_SIZE) {
        /* A new device comes erased. */
        static uint8_t erased[FLASH_ERASE];
        memset(erased, 0xFF, sizeof erased);
        for (off_t o = size - size % FLASH_ERASE; o < FLASH_SIZE; o += FLASH_ERASE)
            if (pwrite(fd, erased, FLASH_ERASE, o) != FLASH_ERASE) { close(fd); return 0; }
    }
    flash_fd = fd;
    return 1;
}

static int flash_range(int32_t address, int32_t length)
{
    return address >= 0 && length >= 0 && (int64_t)address + length <= FLASH_SIZE;
}

static int flash_ioctl(uint32_t function, void *in, uint32_t inLen, void *out, uint32_t outSize, uint32_t *returned)
{
    int32_t rw[2];
    if (function != 2048) {
        if (inLen < 8) return fail(ERROR_INVALID_PARAMETER);
        memcpy(rw, in, 8);
        if (!flash_range(rw[0], rw[1])) return fail(ERROR_INVALID_PARAMETER);
    }
    switch (function) {
    case 2048: {
        struct { char name[16]; int32_t size, page, addr_width; uint32_t read_op, erase_op, program_op; int32_t erase_size; uint32_t flags; } scan;
        if (outSize < sizeof scan) return fail(ERROR_INSUFFICIENT_BUFFER);
        memset(&scan, 0, sizeof scan);
        strncpy(scan.name, "n25q128a13", sizeof scan.name);
        scan.size = FLASH_SIZE; scan.page = FLASH_PAGE; scan.addr_width = 3;
        scan.read_op = 0x03; scan.erase_op = 0xD8; scan.program_op = 0x02; scan.erase_size = FLASH_ERASE;
        memcpy(out, &scan, sizeof scan); *returned = sizeof scan; return 1;
    }
    case 2049: {
        if (rw[0] % FLASH_ERASE || rw[1] % FLASH_ERASE) return fail(ERROR_INVALID_PARAMETER);
        static uint8_t erased[FLASH_ERASE];
        memset(erased, 0xFF, sizeof erased);
        for (int32_t o = rw[0]; o < rw[0] + rw[1]; o += FLASH_ERASE)
            if (pwrite(flash_fd, erased, FLASH_ERASE, o) != FLASH_ERASE) return fail(ERROR_GEN_FAILURE);
        return 1;
    }
    case 2050:
        if (outSize < (uint32_t)rw[1]) return fail(ERROR_INSUFFICIENT_BUFFER);
        if (pread(flash_fd, out, rw[1], rw[0]) != rw[1]) return fail(ERROR_GEN_FAILURE);
        *returned = rw[1]; return 1;
    case 2051: {
        /* Programming can only clear bits: new = old AND data. */
        if (inLen < 8 + (uint32_t)rw[1]) return fail(ERROR_INVALID_PARAMETER);
        uint8_t *cells = malloc(rw[1] ? rw[1] : 1);
        if (pread(flash_fd, cells, rw[1], rw[0]) != rw[1]) { free(cells); return fail(ERROR_GEN_FAILURE); }
        for (int32_t i = 0; i < rw[1]; i++) cells[i] &= ((uint8_t *)in)[8 + i];
        int ok = pwrite(flash_fd, cells, rw[1], rw[0]) == rw[1];
        free(cells);
        return ok ? 1 : fail(ERROR_GEN_FAILURE);
    }
    }
    return fail(ERROR_INVALID_FUNCTION);
}

/* ---------------------------------------------------------------- kernel32 exports */

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, uint32_t security, uint32_t disposition,
                    uint32_t flags, int templateFile)
{
    if (name && strcmp(name, "\\\\.\\Cmu") == 0) {
        if (!board.started) board.started = time(NULL);
        return HANDLE_CMU;
    }
    if (name && strcmp(name, "\\\\.\\FpgaFlash") == 0) {
        if (!flash_open()) { errno = ERROR_GEN_FAILURE; return -1; }
        return HANDLE_FLASH;
    }
    errno = ERROR_FILE_NOT_FOUND;
    return -1;
}

int CloseHandle(intptr_t handle)
{
    if (handle == HANDLE_CMU || handle == HANDLE_FLASH) return 1;
    return fail(ERROR_INVALID_HANDLE);
}

int DeviceIoControl(intptr_t handle, uint32_t code, void *in, uint32_t inLen, void *out, uint32_t outSize,
                    uint32_t *returned, uint32_t overlapped)
{
    *returned = 0;
    uint32_t function = (code >> 2) & 0xFFF;
    if (handle == HANDLE_CMU && code >> 16 == FILE_DEVICE_SERIAL_PORT) return serial_ioctl(function, in, inLen, out, outSize, returned);
    if (code >> 16 != FILE_DEVICE_CMU) return fail(ERROR_INVALID_FUNCTION);
    if (handle == HANDLE_CMU) return cmu_ioctl(function, in, inLen, out, outSize, returned);
    if (handle == HANDLE_FLASH) return flash_ioctl(function, in, inLen, out, outSize, returned);
    return fail(ERROR_INVALID_HANDLE);
}

/* The serial port: what the booting MCU sent (nothing when the read times out). */
int ReadFile(intptr_t handle, void *buffer, uint32_t size, uint32_t *read, uint32_t overlapped)
{
    *read = 0;
    if (handle != HANDLE_CMU) return fail(handle == HANDLE_FLASH ? ERROR_INVALID_FUNCTION : ERROR_INVALID_HANDLE);
    while (*read < size && rx_head != rx_tail) {
        ((uint8_t *)buffer)[(*read)++] = rx[rx_head];
        rx_head = (rx_head + 1) % sizeof rx;
    }
    return 1;
}

int WriteFile(intptr_t handle, const void *buffer, uint32_t size, uint32_t *written, uint32_t overlapped)
{
    *written = 0;
    if (handle != HANDLE_CMU) return fail(handle == HANDLE_FLASH ? ERROR_INVALID_FUNCTION : ERROR_INVALID_HANDLE);
    struct mcu *m = booting_mcu();
    for (uint32_t i = 0; i < size; i++)
        if (m) bootloader_byte(m, ((const uint8_t *)buffer)[i]);
    *written = size;
    return 1;
}
