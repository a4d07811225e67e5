/*
 * winstub.c - stand-in for the Windows DLLs the program calls, for running it under Mono.
 *
 * Mono maps UxTheme.dll, user32.dll, kernel32.dll, setupapi.dll and hid.dll to this library
 * (dllmap in App.config, which becomes FenveNor.exe.config; Windows ignores dllmap). It holds only
 * the functions the program calls:
 *  - UxTheme: no visual styles, so OpenThemeData answers no theme and the caption buttons draw
 *    the plain way.
 *  - user32: window calls succeed without effect (Windows Forms itself shows the window here);
 *    RegisterWindowMessage gives each name its own number; PostMessage reaches no other program.
 *  - kernel32 DefineDosDevice: the drive "X:" is a symbolic link named "X:" in the current folder,
 *    pointing at the target folder; DDD_REMOVE_DEFINITION removes it.
 *  - setupapi, hid and kernel32 file calls: one HID device, set by the environment variable
 *    WINSTUB_HID="<path>:<vid hex>:<pid hex>". It is present while <path> exists; <path> is a
 *    pseudo-terminal with a simulated instrument behind it (stubs/cel24x-sim.py). Each report
 *    crosses the pseudo-terminal as REPORT_LENGTH bytes: report id 0, then the data.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define REPORT_LENGTH 65
#define DDD_REMOVE_DEFINITION 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_IO_PENDING 997
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED -1
#define HIDP_STATUS_SUCCESS 0x00110000
#define FIRST_EVENT 0x10000
#define MAX_EVENTS 16

/* ---- UxTheme ---------------------------------------------------------------------------- */

void *OpenThemeData(void *window, const char *classList) { return NULL; }

/* ---- user32 ----------------------------------------------------------------------------- */

int SetForegroundWindow(void *window) { return 1; }
int PostMessage(void *window, int message, void *wParam, void *lParam) { return 1; }

/* Registered messages take numbers from 0xC000 to 0xFFFF, the same number for the same name. */
int RegisterWindowMessage(const char *name)
{
	unsigned hash = 5381;

	while (*name)
		hash = hash * 33 + (unsigned char)*name++;
	return 0xC000 + hash % 0x4000;
}

/* ---- kernel32: drives ------------------------------------------------------------------- */

int DefineDosDevice(unsigned flags, const char *device, const char *target)
{
	if (flags & DDD_REMOVE_DEFINITION)
		return unlink(device) == 0;
	return symlink(target, device) == 0;
}

/* ---- the HID device --------------------------------------------------------------------- */

static int hid_device(char *path, size_t size, unsigned *vid, unsigned *pid)
{
	const char *setting = getenv("WINSTUB_HID");
	const char *ids;
	size_t length;

	if (setting == NULL || (ids = strrchr(setting, ':')) == NULL || ids == setting)
		return 0;
	*pid = strtoul(ids + 1, NULL, 16);
	for (ids--; ids > setting && *ids != ':'; ids--)
		;
	length = ids - setting;
	if (length == 0 || length >= size)
		return 0;
	memcpy(path, setting, length);
	path[length] = '\0';
	*vid = strtoul(ids + 1, NULL, 16);
	return access(path, F_OK) == 0;
}

void HidD_GetHidGuid(unsigned char *guid)
{
	static const unsigned char hid_guid[16] = {
		0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };

	memcpy(guid, hid_guid, sizeof hid_guid);
}

void *SetupDiGetClassDevs(void *guid, void *enumerator, void *parent, int flags) { return (void *)1; }
int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

int SetupDiEnumDeviceInterfaces(void *set, void *info, void *guid, int index, void *data)
{
	char path[4096];
	unsigned vid, pid;

	if (index == 0 && hid_device(path, sizeof path, &vid, &pid))
		return 1;
	errno = ERROR_NO_MORE_ITEMS;
	return 0;
}

/* The detail is a 4-byte size followed by the device path. */
int SetupDiGetDeviceInterfaceDetail(void *set, void *data, char *detail, int size, int *required, void *info)
{
	char path[4096];
	unsigned vid, pid;
	int needed;

	if (!hid_device(path, sizeof path, &vid, &pid)) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	needed = 4 + strlen(path) + 1;
	if (required != NULL)
		*required = needed;
	if (detail == NULL || size < needed) {
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	strcpy(detail + 4, path);
	return 1;
}

struct attributes { int size; unsigned short vendor, product, version; };

int HidD_GetAttributes(int handle, struct attributes *attributes)
{
	char path[4096];
	unsigned vid, pid;

	if (!hid_device(path, sizeof path, &vid, &pid))
		return 0;
	attributes->vendor = vid;
	attributes->product = pid;
	attributes->version = 0;
	return 1;
}

int HidD_GetPreparsedData(int handle, void **data)
{
	*data = malloc(1);
	return 1;
}

int HidD_FreePreparsedData(void *data)
{
	free(data);
	return 1;
}

/* HIDP_CAPS: usage, usage page, input, output and feature report lengths, then 27 more words. */
int HidP_GetCaps(void *data, short *caps)
{
	memset(caps, 0, 32 * sizeof(short));
	caps[2] = REPORT_LENGTH;
	caps[3] = REPORT_LENGTH;
	return HIDP_STATUS_SUCCESS;
}

/* ---- kernel32: files and events --------------------------------------------------------- */

struct overlapped { uintptr_t internal, internal_high; uint32_t offset, offset_high; intptr_t event; };

/* A read left pending by an overlapped ReadFile; WaitForSingleObject on its event does it. */
static struct pending {
	int used, fd, length, done;
	unsigned char *buffer;
	struct overlapped *overlapped;
} pending[MAX_EVENTS];
static int next_event = FIRST_EVENT;

int CreateFile(const char *path, unsigned access, unsigned share, void *security, unsigned disposition, unsigned flags, int template)
{
	struct termios raw;
	int fd = open(path, O_RDWR | O_NOCTTY);

	if (fd < 0)
		return -1;
	if (tcgetattr(fd, &raw) == 0) {
		cfmakeraw(&raw);
		tcsetattr(fd, TCSANOW, &raw);
	}
	return fd;
}

int WriteFile(int handle, const unsigned char *buffer, int length, int *written, void *overlapped)
{
	int done = 0;

	while (done < length) {
		ssize_t count = write(handle, buffer + done, length - done);
		if (count <= 0)
			return 0;
		done += count;
	}
	if (written != NULL)
		*written = done;
	return 1;
}

int CreateEvent(void *security, int manualReset, int initialState, const char *name)
{
	return next_event++;
}

int ReadFile(int handle, unsigned char *buffer, int length, int *read, struct overlapped *overlapped)
{
	int slot = (overlapped == NULL) ? -1 : overlapped->event - FIRST_EVENT;

	if (slot < 0 || slot >= MAX_EVENTS)
		return 0;
	pending[slot] = (struct pending){ 1, handle, length, 0, buffer, overlapped };
	errno = ERROR_IO_PENDING;
	return 0;
}

int WaitForSingleObject(int event, int milliseconds)
{
	int slot = event - FIRST_EVENT;
	struct pending *request;
	struct timespec now;
	long deadline;

	if (slot < 0 || slot >= MAX_EVENTS || !pending[slot].used)
		return WAIT_FAILED;
	request = &pending[slot];
	clock_gettime(CLOCK_MONOTONIC, &now);
	deadline = now.tv_sec * 1000 + now.tv_nsec / 1000000 + milliseconds;
	while (request->done < request->length) {
		struct pollfd poller = { request->fd, POLLIN, 0 };
		ssize_t count;
		long left;
		int ready;

		clock_gettime(CLOCK_MONOTONIC, &now);
		left = deadline - (now.tv_sec * 1000 + now.tv_nsec / 1000000);
		if (left <= 0 || (ready = poll(&poller, 1, left)) == 0)
			return WAIT_TIMEOUT;
		if (ready < 0 && errno == EINTR)
			continue;
		count = read(request->fd, request->buffer + request->done, request->length - request->done);
		if (count <= 0) {
			request->used = 0;
			return WAIT_FAILED;
		}
		request->done += count;
	}
	request->overlapped->internal_high = request->done;
	request->used = 0;
	return WAIT_OBJECT_0;
}

static void cancel(int fd)
{
	for (int slot = 0; slot < MAX_EVENTS; slot++)
		if (pending[slot].used && pending[slot].fd == fd)
			pending[slot].used = 0;
}

int CancelIo(int handle)
{
	cancel(handle);
	return 1;
}

int CloseHandle(int handle)
{
	if (handle >= FIRST_EVENT)
		return 1;
	cancel(handle);
	return close(handle) == 0;
}
