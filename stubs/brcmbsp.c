/*
 * Stand-in for the fingerprint sensor and its biometric service provider (brcmbsp.dll).
 * It is not the real provider: it has only the entry points that batest calls, and the
 * finger on the sensor is the text of a file. Mono loads it as libbrcmbsp.so for
 * DllImport("brcmbsp.dll").
 *
 * Settings, read from the environment at each sample:
 *   BSP_FINGER  the file whose text is the finger on the sensor (default finger.txt in the
 *               working folder); a missing or empty file is a bad swipe.
 *   BSP_SENSOR  "touch" gives the touch prompts instead of the swipe prompts.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define BSP_OK                 0
#define BSP_ERR_USER_CANCELLED 0x0110
#define BSP_ERR_TIMEOUT        0x0111
#define BSP_ERR_INVALID_HANDLE 0x0112
#define BSP_ERR_MEMORY         0x0113

/* Callback states and prompt codes, as the form reads them; a touch prompt is the swipe one + 1
   (TOUCH_AGAIN is SWIPE_AGAIN + 2). */
#define STATE_MESSAGE_PROVIDED 2
#define STATE_PROGRESS         4
#define MSG_FINGER_ON_SENSOR   1
#define MSG_REMOVE_PROMPT      3
#define MSG_FIRST_STEP         4
#define MSG_AGAIN              12
#define RESPONSE_CANCEL        2

#define ENROLL_SAMPLES     4
#define WAIT_TICKS         10 /* progress callbacks while waiting for the finger, 100 ms apart */
#define DEFAULT_TIMEOUT_MS 5000
#define MAX_SAMPLE         256
#define MAX_BIRS           256

typedef int (*gui_callback)(void *context, uint32_t state, uint32_t response, uint32_t msg,
                            uint32_t progress, uint32_t *buffer);

/* A BIR as handed out: its length in bytes (this word included), then the sample. */
typedef struct { uint32_t length; char data[MAX_SAMPLE]; } bir_t;
/* An input BIR: its form and the handle of the BIR it refers to. */
typedef struct { uint32_t form; uint32_t handle; } input_bir_t;

static gui_callback callback;
static void *callback_context;
static bir_t *birs[MAX_BIRS]; /* handle n is birs[n - 1] */
static uint32_t bir_count;

static double now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec + ts.tv_nsec / 1e9;
}

static int touch(void)
{
	const char *s = getenv("BSP_SENSOR");
	return s && strcmp(s, "touch") == 0;
}

/* The finger on the sensor: its length, 0 for a bad swipe. */
static size_t read_finger(char *out)
{
	const char *path = getenv("BSP_FINGER");
	FILE *f = fopen(path && *path ? path : "finger.txt", "r");
	size_t n = 0;
	if (f) {
		n = fread(out, 1, MAX_SAMPLE - 1, f);
		fclose(f);
	}
	while (n > 0 && (out[n - 1] == '\n' || out[n - 1] == '\r' || out[n - 1] == ' '))
		n--;
	out[n] = 0;
	return n;
}

/* Calls the form back; true when it answers cancel. */
static int notify(uint32_t state, uint32_t msg, uint32_t progress)
{
	return callback && callback(callback_context, state, 0, msg, progress, NULL) == RESPONSE_CANCEL;
}

/* Prompts with msg and waits for a finger, equal to want when want is given; a bad swipe is
   prompted again until the timeout. */
static int take_sample(uint32_t msg, const char *want, char *out, uint32_t timeout)
{
	double deadline = now() + (timeout ? timeout : DEFAULT_TIMEOUT_MS) / 1000.0;
	struct timespec tick = { 0, 100 * 1000 * 1000 };
	for (;;) {
		if (notify(STATE_MESSAGE_PROVIDED, msg, 0))
			return BSP_ERR_USER_CANCELLED;
		for (int i = 1; i <= WAIT_TICKS; i++) {
			nanosleep(&tick, NULL);
			if (notify(STATE_PROGRESS, msg, i * 100 / WAIT_TICKS))
				return BSP_ERR_USER_CANCELLED;
		}
		if (read_finger(out) && (!want || strcmp(out, want) == 0))
			return BSP_OK;
		if (now() >= deadline)
			return BSP_ERR_TIMEOUT;
		msg = MSG_AGAIN + 2 * touch();
	}
}

/* Ends the operation's prompt, unless the user has closed it. */
static int finish(int rc)
{
	if (rc != BSP_ERR_USER_CANCELLED)
		notify(STATE_MESSAGE_PROVIDED, MSG_REMOVE_PROMPT, 0);
	return rc;
}

static int store(const char *sample, uint32_t *handle)
{
	bir_t *b;
	if (bir_count == MAX_BIRS || !(b = calloc(1, sizeof *b)))
		return BSP_ERR_MEMORY;
	b->length = (uint32_t)(sizeof b->length + strlen(sample));
	strcpy(b->data, sample);
	birs[bir_count++] = b;
	*handle = bir_count;
	return BSP_OK;
}

static bir_t *lookup(uint32_t handle)
{
	return handle >= 1 && handle <= bir_count ? birs[handle - 1] : NULL;
}

int BSP_SetGUICallbacks(uint32_t handle, uint32_t *streaming_callback, void *streaming_context,
                        gui_callback state_callback, void *state_context)
{
	callback = state_callback;
	callback_context = state_context;
	return BSP_OK;
}

int BSP_Capture(uint32_t handle, uint32_t purpose, uint32_t *new_feature_set, uint32_t timeout,
                uint32_t *audit_data)
{
	char sample[MAX_SAMPLE];
	int rc = finish(take_sample(MSG_FINGER_ON_SENSOR + touch(), NULL, sample, timeout));
	return rc == BSP_OK ? store(sample, new_feature_set) : rc;
}

int BSP_Enroll(uint32_t handle, uint32_t purpose, uint32_t *stored_template, uint32_t *new_template,
               uint32_t *payload, uint32_t timeout, uint32_t *audit_data)
{
	char first[MAX_SAMPLE], sample[MAX_SAMPLE];
	int rc = BSP_OK;
	for (int step = 0; step < ENROLL_SAMPLES && rc == BSP_OK; step++)
		rc = take_sample(MSG_FIRST_STEP + 2 * step + touch(), step ? first : NULL,
		                 step ? sample : first, timeout);
	rc = finish(rc);
	return rc == BSP_OK ? store(first, new_template) : rc;
}

int BSP_Verify(uint32_t handle, uint32_t *far_requested, uint32_t *frr_requested,
               uint32_t *far_precedence, uint32_t *stored_template, uint32_t *adapted_bir,
               uint32_t *result, uint32_t *far_achieved, uint32_t *frr_achieved,
               uint32_t *payload, uint32_t timeout, uint32_t *audit_data)
{
	char sample[MAX_SAMPLE];
	input_bir_t *in = (input_bir_t *)stored_template;
	bir_t *enrolled = in ? lookup(in->handle) : NULL;
	int rc;
	if (!enrolled)
		return BSP_ERR_INVALID_HANDLE;
	rc = finish(take_sample(MSG_FINGER_ON_SENSOR + touch(), NULL, sample, timeout));
	if (rc == BSP_OK)
		*result = strcmp(sample, enrolled->data) == 0;
	return rc;
}

int BSP_GetBIRFromHandle(uint32_t handle, uint32_t bir_handle, uint32_t **bir)
{
	bir_t *b = lookup(bir_handle);
	if (!b)
		return BSP_ERR_INVALID_HANDLE;
	*bir = (uint32_t *)b;
	return BSP_OK;
}

uint32_t *AllocBioAPI_Input_BIR(void)
{
	return calloc(1, sizeof(input_bir_t));
}

int SetBSPBir(uint32_t *bir, uint32_t *bir_handle, uint32_t form)
{
	input_bir_t *in = (input_bir_t *)bir;
	in->form = form;
	in->handle = *bir_handle;
	return BSP_OK;
}

int FreeBioAPI_Input_BIR(uint32_t *bir)
{
	free(bir);
	return BSP_OK;
}
