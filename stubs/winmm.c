/* Stand-in for the Windows waveIn API (winmm), with only the functions AudioInput declares. Its
   input devices are WAV files, 48 kHz 16-bit mono, listed in WAVEIN_FILES and separated by ':'.
   Each device is named after its file. After waveInStart a thread fills the queued buffers in
   the order they were added, at real time, and loops the file. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define BADDEVICEID 2
#define READERROR 1
#define BADFORMAT 32
#define DONE 1u

struct format { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t alignment, bits, extra; } __attribute__((packed, aligned(2)));
struct caps { uint16_t manufacturer, product; uint32_t version; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; };
struct header { int16_t *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct header *next; uintptr_t reserved; };

struct device {
	int16_t *samples;
	size_t count, position;
	struct header *first, *last;
	pthread_mutex_t lock;
	pthread_t thread;
	int running;
};

/* Copies the n-th file name of the list into path; returns 0 when there is none. */
static int file_name(unsigned n, char *path, size_t size)
{
	const char *list = getenv("WAVEIN_FILES");
	if (!list || !*list) return 0;
	for (; n > 0; n--) {
		list = strchr(list, ':');
		if (!list) return 0;
		list++;
	}
	size_t length = strcspn(list, ":");
	if (length == 0 || length >= size) return 0;
	memcpy(path, list, length);
	path[length] = 0;
	return 1;
}

uint32_t waveInGetNumDevs(void)
{
	char path[4096];
	uint32_t n = 0;
	while (file_name(n, path, sizeof path)) n++;
	return n;
}

uint32_t waveInGetDevCapsW(uintptr_t id, struct caps *caps, int size)
{
	char path[4096];
	if (size < (int)sizeof *caps || !file_name((unsigned)id, path, sizeof path)) return BADDEVICEID;
	memset(caps, 0, sizeof *caps);
	const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
	for (int i = 0; i < 31 && name[i]; i++) caps->name[i] = (unsigned char)name[i];
	caps->channels = 1;
	return 0;
}

static uint32_t read16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t read32(const unsigned char *p) { return read16(p) | read16(p + 2) << 16; }

/* Reads a RIFF WAVE file of 48 kHz 16-bit mono into device->samples. */
static uint32_t load(const char *path, struct device *device)
{
	FILE *file = fopen(path, "rb");
	if (!file) return READERROR;
	unsigned char chunk[8], riff[12], fmt[16];
	int format = 0;
	uint32_t result = READERROR;
	if (fread(riff, 1, 12, file) != 12 || memcmp(riff, "RIFF", 4) || memcmp(riff + 8, "WAVE", 4)) goto done;
	while (fread(chunk, 1, 8, file) == 8) {
		uint32_t length = read32(chunk + 4);
		if (!memcmp(chunk, "fmt ", 4) && length >= 16) {
			if (fread(fmt, 1, 16, file) != 16) goto done;
			format = read16(fmt) == 1 && read16(fmt + 2) == 1 && read32(fmt + 4) == 48000 && read16(fmt + 14) == 16;
			if (!format) { result = BADFORMAT; goto done; }
			fseek(file, (length - 16 + 1) & ~1u, SEEK_CUR);
		} else if (!memcmp(chunk, "data", 4) && format) {
			device->count = length / 2;
			device->samples = malloc(device->count * 2 + 2);
			if (!device->samples || fread(device->samples, 2, device->count, file) != device->count || device->count == 0) goto done;
			result = 0;
			goto done;
		} else fseek(file, (length + 1) & ~1u, SEEK_CUR);
	}
done:
	fclose(file);
	return result;
}

/* Every 2048 samples' time, the oldest queued buffer is filled and marked done. */
static void *record(void *argument)
{
	struct device *device = argument;
	struct timespec next;
	clock_gettime(CLOCK_MONOTONIC, &next);
	for (;;) {
		next.tv_nsec += 2048L * 1000000000L / 48000;
		if (next.tv_nsec >= 1000000000L) { next.tv_nsec -= 1000000000L; next.tv_sec++; }
		clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
		pthread_mutex_lock(&device->lock);
		if (!device->running) { pthread_mutex_unlock(&device->lock); return NULL; }
		struct header *header = device->first;
		uint32_t count = header ? header->length / 2 : 2048;
		for (uint32_t i = 0; i < count; i++) {
			if (header) header->data[i] = device->samples[device->position];
			device->position = (device->position + 1) % device->count;
		}
		if (header) {
			device->first = header->next;
			header->recorded = count * 2;
			__atomic_store_n(&header->flags, header->flags | DONE, __ATOMIC_RELEASE);
		}
		pthread_mutex_unlock(&device->lock);
	}
}

uint32_t waveInOpen(struct device **handle, uint32_t id, const struct format *format, void *callback, void *instance, uint32_t flags)
{
	char path[4096];
	if (!file_name(id, path, sizeof path)) return BADDEVICEID;
	if (format->tag != 1 || format->channels != 1 || format->rate != 48000 || format->bits != 16) return BADFORMAT;
	struct device *device = calloc(1, sizeof *device);
	uint32_t result = load(path, device);
	if (result) { free(device->samples); free(device); return result; }
	pthread_mutex_init(&device->lock, NULL);
	*handle = device;
	return 0;
}

uint32_t waveInPrepareHeader(struct device *device, struct header *header, int size) { return 0; }

uint32_t waveInUnprepareHeader(struct device *device, struct header *header, int size) { return 0; }

uint32_t waveInAddBuffer(struct device *device, struct header *header, int size)
{
	pthread_mutex_lock(&device->lock);
	header->flags &= ~DONE;
	header->recorded = 0;
	header->next = NULL;
	if (device->first) device->last->next = header;
	else device->first = header;
	device->last = header;
	pthread_mutex_unlock(&device->lock);
	return 0;
}

uint32_t waveInStart(struct device *device)
{
	if (device->running) return 0;
	device->running = 1;
	return pthread_create(&device->thread, NULL, record, device) ? READERROR : 0;
}

/* Stops recording and returns every queued buffer as done. */
uint32_t waveInReset(struct device *device)
{
	pthread_mutex_lock(&device->lock);
	int running = device->running;
	device->running = 0;
	for (struct header *header = device->first; header; header = header->next) header->flags |= DONE;
	device->first = device->last = NULL;
	pthread_mutex_unlock(&device->lock);
	if (running) pthread_join(device->thread, NULL);
	return 0;
}

uint32_t waveInClose(struct device *device)
{
	waveInReset(device);
	pthread_mutex_destroy(&device->lock);
	free(device->samples);
	free(device);
	return 0;
}

uint32_t waveInGetErrorTextW(uint32_t code, uint16_t *text, int length)
{
	const char *message = code == BADDEVICEID ? "The input device is out of range." : code == BADFORMAT ? "The input is not 48 kHz 16-bit mono." : "The input file cannot be read.";
	int i = 0;
	for (; i < length - 1 && message[i]; i++) text[i] = (unsigned char)message[i];
	if (length > 0) text[i] = 0;
	return 0;
}
