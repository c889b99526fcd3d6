/*
 * Stand-in for the Windows host, not part of ThinkBattery: under Mono on Linux it answers the
 * Win32 entry points that the program imports from kernel32.dll, setupapi.dll, advapi32.dll and
 * dwmapi.dll, which ThinkBattery.exe.config maps to this library.
 *
 * Devices are files in the folder that THINKBATTERY_DEVICES names (else the current one): EnergyDrv holds the
 * charge-mode state word (e.g. 0x00000020), and each Battery* file describes one battery in
 * key=value lines (tag, system, relative, chemistry, designed, full, cycles; state, remaining,
 * voltage, rate; name, manufacturer, serial, date, temperature, estimated). A key left out makes
 * its query fail, as a driver does for a level it does not support. The service dispatcher takes
 * control words from standard input and prints the states the service reports to standard error.
 *
 * Errors go out through errno with the Windows codes: Mono's Marshal.GetLastWin32Error reads errno
 * after a call with SetLastError.
 */
#include <dirent.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
enum {
	ERROR_INVALID_FUNCTION = 1, ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87,
	ERROR_INSUFFICIENT_BUFFER = 122, ERROR_NO_MORE_ITEMS = 259, ERROR_INVALID_USER_BUFFER = 1784
};
enum { IOCTL_BATTERY_QUERY_TAG = 0x294040, IOCTL_BATTERY_QUERY_INFORMATION = 0x294044, IOCTL_BATTERY_QUERY_STATUS = 0x29404C };
enum { IOCTL_CHARGE_MODE = 0x831020F8, BIT_RAPID = 0x04, BIT_CONSERVATION = 0x20 };
/* Handles are not file descriptors, so that Mono, which closes only what it opened, never closes
 * one of its own files through them: e.g. the first device opened is 0x7E000000. */
#define HANDLE_BASE 0x7E000000
#define INVALID_HANDLE ((intptr_t)-1)

static BOOL fail(int code) {
	errno = code;
	return 0;
}
static void device_file(const char *name, char *file, size_t size) {
	const char *folder = getenv("THINKBATTERY_DEVICES");
	snprintf(file, size, "%s/%s", folder ? folder : ".", name);
}
static void narrow(const uint16_t *wide, char *text, size_t size) {
	size_t i = 0;
	for (; wide[i] && i + 1 < size; i++) text[i] = wide[i] < 128 ? (char)wide[i] : '?';
	text[i] = 0;
}
/* UTF-16 with its terminator, as Windows returns strings; gives the byte count. */
static uint32_t widen(const char *text, uint16_t *wide) {
	size_t i = 0;
	for (; text[i]; i++) wide[i] = (unsigned char)text[i];
	wide[i] = 0;
	return (uint32_t)(i + 1) * 2;
}

/* ---- kernel32: devices ---- */

/* The handle names the device, which is read again at each call: one name a slot. */
static char *opened[256];
static int opened_count;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template) {
	char name[256], file[4096];
	struct stat st;
	int i;
	narrow(path, name, sizeof name);
	/* \\.\NAME and \\?\NAME are the device namespace: the device is the file NAME. */
	if ((strncmp(name, "\\\\.\\", 4) && strncmp(name, "\\\\?\\", 4)) || !name[4]) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE; }
	device_file(name + 4, file, sizeof file);
	if (stat(file, &st) || !S_ISREG(st.st_mode)) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE; }
	pthread_mutex_lock(&gate);
	for (i = 0; i < opened_count && strcmp(opened[i], name + 4); i++);
	if (i == opened_count && opened_count < 256) opened[opened_count++] = strdup(name + 4);
	pthread_mutex_unlock(&gate);
	if (i == 256) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE; }
	return HANDLE_BASE + i;
}

static BOOL reply(void *out, uint32_t out_size, uint32_t *returned, const void *data, uint32_t size) {
	if (out_size < size) return fail(ERROR_INSUFFICIENT_BUFFER);
	memcpy(out, data, size);
	*returned = size;
	return 1;
}
/* Finds "key=value" in a battery file; 0 when the key is left out. */
static int field(const char *file, const char *key, char *value, size_t size) {
	char line[512];
	size_t n = strlen(key);
	int found = 0;
	FILE *f = fopen(file, "r");
	if (!f) return 0;
	while (!found && fgets(line, sizeof line, f))
		if (!strncmp(line, key, n) && line[n] == '=') {
			line[strcspn(line, "\r\n")] = 0;
			snprintf(value, size, "%s", line + n + 1);
			found = 1;
		}
	fclose(f);
	return found;
}
/* Reads the space-separated keys into values, e.g. "state remaining voltage rate"; numbers may be
 * hex (0xFFFFFFFF, unknown) or negative (a discharge rate of -9000). */
static int numbers(const char *file, const char *keys, uint32_t *values) {
	char list[128], value[64], *key, *rest;
	snprintf(list, sizeof list, "%s", keys);
	for (key = strtok_r(list, " ", &rest); key; key = strtok_r(NULL, " ", &rest), values++) {
		if (!field(file, key, value, sizeof value)) return 0;
		*values = (uint32_t)strtoll(value, NULL, 0);
	}
	return 1;
}

static BOOL battery(const char *file, uint32_t code, const uint8_t *in, uint32_t in_size, void *out, uint32_t out_size, uint32_t *returned) {
	uint32_t tag, asked, level, v[5], info[9] = { 0 };
	uint16_t wide[512];
	char text[256];
	unsigned year, month, day;
	if (code == IOCTL_BATTERY_QUERY_TAG) {
		if (in_size < 4) return fail(ERROR_INVALID_PARAMETER);
		return numbers(file, "tag", &tag) ? reply(out, out_size, returned, &tag, 4) : fail(ERROR_INVALID_FUNCTION);
	}
	if (code != IOCTL_BATTERY_QUERY_INFORMATION && code != IOCTL_BATTERY_QUERY_STATUS) return fail(ERROR_INVALID_FUNCTION);
	if (in_size < (code == IOCTL_BATTERY_QUERY_STATUS ? 20u : 12u)) return fail(ERROR_INVALID_PARAMETER);
	/* A tag that is not the battery's own names no battery, as after a battery swap. */
	memcpy(&asked, in, 4);
	if (!numbers(file, "tag", &tag) || !tag || asked != tag) return fail(ERROR_FILE_NOT_FOUND);
	if (code == IOCTL_BATTERY_QUERY_STATUS)
		return numbers(file, "state remaining voltage rate", v) ? reply(out, out_size, returned, v, 16) : fail(ERROR_INVALID_FUNCTION);
	memcpy(&level, in + 4, 4);
	switch (level) {
	case 0:
		/* BATTERY_INFORMATION: capabilities, technology, chemistry, designed and full-charge
		 * capacity, alerts and bias (left at zero), cycle count; 36 bytes. */
		if (!numbers(file, "system relative designed full cycles", v) || !field(file, "chemistry", text, sizeof text)) return fail(ERROR_INVALID_FUNCTION);
		info[0] = (v[0] ? 0x80000000u : 0) | (v[1] ? 0x40000000u : 0);
		((uint8_t *)info)[4] = 1; /* rechargeable */
		memcpy(&info[2], text, strlen(text) < 4 ? strlen(text) : 4);
		info[3] = v[2], info[4] = v[3], info[8] = v[4];
		return reply(out, out_size, returned, info, 36);
	case 2: /* tenths of a kelvin */
		return numbers(file, "temperature", v) ? reply(out, out_size, returned, v, 4) : fail(ERROR_INVALID_FUNCTION);
	case 3: /* seconds */
		return numbers(file, "estimated", v) ? reply(out, out_size, returned, v, 4) : fail(ERROR_INVALID_FUNCTION);
	case 4: case 6: case 8:
		if (!field(file, level == 4 ? "name" : level == 6 ? "manufacturer" : "serial", text, sizeof text)) return fail(ERROR_INVALID_FUNCTION);
		return reply(out, out_size, returned, wide, widen(text, wide));
	case 5: /* date=2023-05-17 gives day, month, then a 16-bit year */
		if (!field(file, "date", text, sizeof text) || sscanf(text, "%u-%u-%u", &year, &month, &day) != 3) return fail(ERROR_INVALID_FUNCTION);
		((uint8_t *)v)[0] = (uint8_t)day, ((uint8_t *)v)[1] = (uint8_t)month, ((uint16_t *)v)[1] = (uint16_t)year;
		return reply(out, out_size, returned, v, 4);
	default:
		return fail(ERROR_INVALID_FUNCTION);
	}
}

/* The state word is written through a new file and a rename, so that a window and a service
 * reading it at the same time never see it half written. */
static BOOL energy(const char *file, uint32_t code, const void *in, uint32_t in_size, void *out, uint32_t out_size, uint32_t *returned) {
	char text[64], temp[4200];
	uint32_t command, state;
	FILE *f;
	if (code != IOCTL_CHARGE_MODE) return fail(ERROR_INVALID_FUNCTION);
	if (in_size < 4) return fail(ERROR_INVALID_PARAMETER);
	memcpy(&command, in, 4);
	if (!(f = fopen(file, "r"))) return fail(ERROR_FILE_NOT_FOUND);
	state = fgets(text, sizeof text, f) ? (uint32_t)strtoll(text, NULL, 0) : 0;
	fclose(f);
	switch (command) {
	case 0xFF: return reply(out, out_size, returned, &state, 4);
	case 0x03: state |= BIT_CONSERVATION; break;
	case 0x05: state &= ~BIT_CONSERVATION; break;
	case 0x07: state |= BIT_RAPID; break;
	case 0x08: state &= ~BIT_RAPID; break;
	default: return fail(ERROR_INVALID_PARAMETER);
	}
	snprintf(temp, sizeof temp, "%s.%d", file, (int)getpid());
	if (!(f = fopen(temp, "w"))) return fail(ERROR_INVALID_FUNCTION);
	fprintf(f, "0x%08X\n", state);
	fclose(f);
	if (rename(temp, file)) return fail(ERROR_INVALID_FUNCTION);
	return reply(out, out_size, returned, &state, 4);
}

BOOL DeviceIoControl(intptr_t handle, uint32_t code, const void *in, uint32_t in_size, void *out, uint32_t out_size, uint32_t *returned, void *overlapped) {
	char file[4096];
	const char *name;
	pthread_mutex_lock(&gate);
	name = handle - HANDLE_BASE >= 0 && handle - HANDLE_BASE < opened_count ? opened[handle - HANDLE_BASE] : NULL;
	pthread_mutex_unlock(&gate);
	if (!name) return fail(ERROR_INVALID_HANDLE);
	device_file(name, file, sizeof file);
	if (!strcmp(name, "EnergyDrv")) return energy(file, code, in, in_size, out, out_size, returned);
	if (!strncmp(name, "Battery", 7)) return battery(file, code, in, in_size, out, out_size, returned);
	return fail(ERROR_INVALID_FUNCTION);
}

/* ---- setupapi: the battery interfaces, the Battery* files in name order ---- */

typedef struct { int count; char names[64][256]; } device_set;
typedef struct { uint32_t size; uint8_t guid[16]; uint32_t flags; uintptr_t reserved; } interface_data;

static int by_name(const void *a, const void *b) { return strcmp(a, b); }

intptr_t SetupDiGetClassDevsW(const void *guid, const uint16_t *enumerator, void *parent, uint32_t flags) {
	char folder[4096];
	struct dirent *entry;
	device_set *set = calloc(1, sizeof *set);
	DIR *dir;
	device_file("", folder, sizeof folder);
	if (!set) { errno = ERROR_INSUFFICIENT_BUFFER; return INVALID_HANDLE; }
	if ((dir = opendir(folder))) {
		while ((entry = readdir(dir)) && set->count < 64)
			if (!strncmp(entry->d_name, "Battery", 7)) snprintf(set->names[set->count++], 256, "%s", entry->d_name);
		closedir(dir);
	}
	qsort(set->names, set->count, 256, by_name);
	return (intptr_t)set;
}

BOOL SetupDiEnumDeviceInterfaces(device_set *set, void *device, const uint8_t *guid, uint32_t index, interface_data *data) {
	if (index >= (uint32_t)set->count) return fail(ERROR_NO_MORE_ITEMS);
	memcpy(data->guid, guid, 16);
	data->flags = 1; /* SPINT_ACTIVE */
	data->reserved = index;
	return 1;
}

/* The detail is cbSize (8 on 64-bit, 6 on 32-bit) and then the device path, e.g.
 * \\?\Battery1; a call without room gives the size it needs. */
BOOL SetupDiGetDeviceInterfaceDetailW(device_set *set, const interface_data *data, uint8_t *detail, uint32_t size, uint32_t *required, void *device) {
	char path[300];
	uint16_t wide[300];
	uint32_t bytes;
	snprintf(path, sizeof path, "\\\\?\\%s", set->names[data->reserved]);
	bytes = widen(path, wide);
	if (required) *required = 4 + bytes;
	if (!detail || size < 4 + bytes) return fail(ERROR_INSUFFICIENT_BUFFER);
	if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8u : 6u)) return fail(ERROR_INVALID_USER_BUFFER);
	memcpy(detail + 4, wide, bytes);
	return 1;
}

BOOL SetupDiDestroyDeviceInfoList(device_set *set) {
	free(set);
	return 1;
}

/* ---- advapi32: the service dispatcher ---- */

typedef struct { const uint16_t *name; void (*main)(int argc, const uint16_t **argv); } service_entry;
typedef int (*handler_proc)(int control, int event, void *data, void *context);
typedef struct { int type, state, accepted, exit_code, specific_exit_code, check_point, wait_hint; } service_status;

static handler_proc handler;
static void *handler_context;
static volatile int stopped;

static void *service_thread(void *arg) {
	const service_entry *entry = arg;
	const uint16_t *argv[] = { entry->name, NULL };
	entry->main(1, argv);
	return NULL;
}

/* One word a line, with the control and event codes that BatteryService names: e.g. "suspend" is
 * a power event (13) of type PBT_APMSUSPEND (4). */
static void control(const char *word) {
	static const struct { const char *word; int control, event; } words[] = {
		{ "stop", 1, 0 }, { "shutdown", 5, 0 }, { "preshutdown", 15, 0 }, { "interrogate", 4, 0 },
		{ "suspend", 13, 4 }, { "resume", 13, 7 }, { "power", 13, 10 }, { "logoff", 14, 6 }, { "logon", 14, 5 }
	};
	size_t i;
	if (!*word) return;
	for (i = 0; i < sizeof words / sizeof *words; i++)
		if (!strcmp(word, words[i].word)) {
			if (handler) handler(words[i].control, words[i].event, NULL, handler_context);
			return;
		}
	fprintf(stderr, "unknown control word: %s\n", word);
}

/* Runs the first service on a thread of its own, as the service control manager does, and hands
 * it the control words from standard input until it reports STOPPED. */
BOOL StartServiceCtrlDispatcherW(const service_entry *table) {
	service_entry entry = table[0];
	char line[256];
	size_t have = 0;
	int input = 1;
	pthread_t thread;
	if (!entry.main) return fail(ERROR_INVALID_PARAMETER);
	stopped = 0;
	if (pthread_create(&thread, NULL, service_thread, &entry)) return fail(ERROR_INVALID_FUNCTION);
	while (!stopped) {
		struct pollfd wait = { 0, POLLIN, 0 };
		char *end;
		ssize_t n;
		/* Polling lets the loop see STOPPED while no line comes; at the end of the input it only
		 * waits for the service. */
		if (!input || poll(&wait, 1, 200) <= 0) { if (!input) usleep(200000); continue; }
		if ((n = read(0, line + have, sizeof line - 1 - have)) <= 0) { input = 0; continue; }
		have += (size_t)n;
		while ((end = memchr(line, '\n', have))) {
			*end = 0;
			if (end > line && end[-1] == '\r') end[-1] = 0;
			control(line);
			have -= (size_t)(end + 1 - line);
			memmove(line, end + 1, have);
		}
		if (have == sizeof line - 1) have = 0;
	}
	pthread_join(thread, NULL);
	return 1;
}

intptr_t RegisterServiceCtrlHandlerExW(const uint16_t *name, handler_proc proc, void *context) {
	handler = proc;
	handler_context = context;
	return 1;
}

BOOL SetServiceStatus(intptr_t handle, const service_status *status) {
	static const char *states[] = { "?", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING", "CONTINUE_PENDING", "PAUSE_PENDING", "PAUSED" };
	fprintf(stderr, "service %s\n", status->state >= 1 && status->state <= 7 ? states[status->state] : states[0]);
	if (status->state == 1) stopped = 1;
	return 1;
}

/* ---- dwmapi: X11 has no DWM title bar to darken ---- */

int DwmSetWindowAttribute(intptr_t hwnd, uint32_t attribute, const void *value, uint32_t size) {
	return 0;
}
