/*
 * Stand-in for a TPM 1.2 chip and its driver, for fwupgrdtool: a device stand-in, not a real
 * TPM. Built as the shared library "tpm.dll" beside fwupgrdtool.exe (the tool's last-choice
 * driver, TDDL_*); the same file copied as "tbs.dll" serves the tool's TBS path (Tbs*).
 * It answers the commands the tool sends, big-endian as the tool builds them: GetCapability
 * (version), OIAP, FieldUpgrade (info, start, image start, chunks, final) and
 * CreateEndorsementKeyPair; any other ordinal is TPM_BAD_ORDINAL.
 *
 * Settings, read from the environment at open:
 *   TPM_OWNER  the owner password; when set, the TPM has an owner and FieldUpgrade's start needs
 *              OIAP authorisation with the SHA-1 of the password's ASCII bytes.
 *   TPM_FLAGS  further bits of the upgrade-info flag byte (0x04, 0x08); default 0.
 *   TPM_FW     the firmware version a.b.c.d; default 1.2.3.17.
 *   TPM_ROM    the ROM code version a.b.c.d; default 1.1.2.17.
 *   TPM_EK     0: no endorsement key yet; by default there is one.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>
#include <openssl/sha.h>

#define TPM_SUCCESS           0
#define TPM_AUTHFAIL          1
#define TPM_BAD_PARAMETER     3
#define TPM_DISABLED_CMD      8
#define TPM_BAD_ORDINAL       10
#define DRIVER_SMALL_BUFFER   0x80284005 /* the reply does not fit the caller's buffer */

#define TAG_RQU_COMMAND       0xC1
#define TAG_RQU_AUTH1_COMMAND 0xC2
#define TAG_RSP_COMMAND       0xC4
#define TAG_RSP_AUTH1_COMMAND 0xC5

#define ORD_OIAP              0x0A
#define ORD_GetCapability     0x65
#define ORD_CreateEKPair      0x78
#define ORD_FieldUpgrade      0xAA
#define CAP_VERSION           6
#define CAP_VERSION_VAL       26
#define TAG_CAP_VERSION_INFO  0x0030

#define HEADER     10 /* tag, size, ordinal or return code */
#define SUB_HEADER 15 /* FieldUpgrade: header, subcommand, length */
#define DESCRIPTOR 432
#define SIGNATURE  256
#define HASH       20
#define INFO_SIZE  28

enum { UPGRADE_INFO = 1, IMAGE_START = 2, IMAGE_CHUNK = 3, IMAGE_FINAL = 4, UPGRADE_START = 5 };
/* Where an upgrade stands: each step is taken only after the one before it. */
enum { IDLE, STARTED, LOADING };

static struct {
	int has_owner, has_ek, stage;
	uint8_t owner_auth[HASH];
	uint8_t flags, fw[4], rom[4];
	uint32_t auth_handle, next_handle;
	uint8_t nonce_even[HASH];
} tpm;

static uint32_t get32(const uint8_t *p)
{
	return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3];
}

static void put32(uint8_t *p, uint32_t v)
{
	p[0] = v >> 24;
	p[1] = v >> 16;
	p[2] = v >> 8;
	p[3] = v;
}

static void version(const char *name, const char *fallback, uint8_t *v)
{
	const char *s = getenv(name);
	unsigned a, b, c, d;
	if (!s || sscanf(s, "%u.%u.%u.%u", &a, &b, &c, &d) != 4)
		sscanf(fallback, "%u.%u.%u.%u", &a, &b, &c, &d);
	v[0] = a, v[1] = b, v[2] = c, v[3] = d;
}

static uint32_t open_tpm(void)
{
	const char *owner = getenv("TPM_OWNER"), *flags = getenv("TPM_FLAGS"), *ek = getenv("TPM_EK");
	memset(&tpm, 0, sizeof tpm);
	tpm.has_owner = owner != NULL;
	if (owner)
		SHA1((const unsigned char *)owner, strlen(owner), tpm.owner_auth);
	tpm.flags = (uint8_t)((tpm.has_owner ? 0x02 : 0) | (flags ? strtoul(flags, NULL, 0) & ~0x02 : 0));
	version("TPM_FW", "1.2.3.17", tpm.fw);
	version("TPM_ROM", "1.1.2.17", tpm.rom);
	tpm.has_ek = !ek || strcmp(ek, "0") != 0;
	tpm.next_handle = 0x02000000;
	return TPM_SUCCESS;
}

/* HMAC with the owner's secret over SHA-1(params), nonceEven, nonceOdd and the continue byte. */
static void auth_hmac(const uint8_t *params, size_t len, const uint8_t *even, const uint8_t *odd,
                      uint8_t cont, uint8_t *mac)
{
	uint8_t data[HASH * 3 + 1];
	SHA1(params, len, data);
	memcpy(data + HASH, even, HASH);
	memcpy(data + HASH * 2, odd, HASH);
	data[HASH * 3] = cont;
	HMAC(EVP_sha1(), tpm.owner_auth, HASH, data, sizeof data, mac, NULL);
}

/* FieldUpgrade's start: unauthorised without an owner, else checked against the OIAP session. */
static uint32_t upgrade_start(const uint8_t *in, uint32_t inlen, uint8_t *out, uint32_t *len)
{
	uint8_t params[5], out_params[8], mac[HASH];
	const uint8_t *odd = in + 15;
	uint32_t handle = tpm.auth_handle;
	if (!tpm.has_owner) {
		tpm.stage = STARTED;
		return TPM_SUCCESS;
	}
	tpm.auth_handle = 0; /* the session ends with this command, its continue byte is 0 */
	if (in[1] != TAG_RQU_AUTH1_COMMAND || inlen != 56 || !handle || get32(in + 11) != handle)
		return TPM_AUTHFAIL;
	put32(params, ORD_FieldUpgrade);
	params[4] = UPGRADE_START;
	auth_hmac(params, 5, tpm.nonce_even, odd, in[35], mac);
	if (memcmp(mac, in + 36, HASH) != 0)
		return TPM_AUTHFAIL;
	/* The reply: a new nonceEven, the continue byte and the HMAC over (return code, ordinal). */
	RAND_bytes(out + HEADER, HASH);
	out[HEADER + HASH] = 0;
	put32(out_params, TPM_SUCCESS);
	put32(out_params + 4, ORD_FieldUpgrade);
	auth_hmac(out_params, 8, out + HEADER, odd, 0, out + HEADER + HASH + 1);
	out[1] = TAG_RSP_AUTH1_COMMAND;
	*len = HEADER + HASH + 1 + HASH;
	tpm.stage = STARTED;
	return TPM_SUCCESS;
}

static uint32_t field_upgrade(const uint8_t *in, uint32_t inlen, uint8_t *out, uint32_t *len)
{
	uint8_t sub = inlen > HEADER ? in[HEADER] : 0;
	uint32_t size = inlen >= SUB_HEADER ? get32(in + 11) : 0;
	static const uint8_t zero[DESCRIPTOR];
	switch (sub) {
	case UPGRADE_INFO:
		out[HEADER] = 0;
		out[HEADER + 1] = INFO_SIZE;
		memset(out + HEADER + 2, 0, INFO_SIZE);
		out[HEADER + 2 + 1] = 2;
		out[HEADER + 2 + 3] = tpm.flags;
		memcpy(out + HEADER + 2 + 24, tpm.rom, 4);
		*len = HEADER + 2 + INFO_SIZE;
		return TPM_SUCCESS;
	case UPGRADE_START:
		return upgrade_start(in, inlen, out, len);
	case IMAGE_START:
		if (tpm.stage != STARTED || size != DESCRIPTOR || inlen != SUB_HEADER + size + SIGNATURE
		    || memcmp(in + SUB_HEADER, zero, DESCRIPTOR) == 0)
			return TPM_BAD_PARAMETER;
		tpm.stage = LOADING;
		return TPM_SUCCESS;
	case IMAGE_CHUNK:
		if (tpm.stage != LOADING || size == 0 || inlen != SUB_HEADER + size)
			return TPM_BAD_PARAMETER;
		return TPM_SUCCESS;
	case IMAGE_FINAL:
		if (tpm.stage != LOADING || inlen != SUB_HEADER + size + SIGNATURE)
			return TPM_BAD_PARAMETER;
		tpm.stage = IDLE;
		return TPM_SUCCESS;
	}
	return TPM_BAD_PARAMETER;
}

static uint32_t get_capability(const uint8_t *in, uint32_t inlen, uint8_t *out, uint32_t *len)
{
	uint32_t cap = inlen >= 14 ? get32(in + 10) : 0;
	int is12 = tpm.fw[0] == 1 && tpm.fw[1] == 2;
	uint8_t *r = out + HEADER + 4;
	if (cap == CAP_VERSION) {
		/* A 1.2 TPM gives 1.1.0.0 here and its version under CAP_VERSION_VAL. */
		static const uint8_t v11[4] = { 1, 1, 0, 0 };
		memcpy(r, is12 ? v11 : tpm.fw, 4);
		put32(out + HEADER, 4);
	} else if (cap == CAP_VERSION_VAL && is12) {
		/* TPM_CAP_VERSION_INFO: tag, version, specLevel, errataRev, vendor ID, no vendor data. */
		memset(r, 0, 15);
		r[1] = TAG_CAP_VERSION_INFO;
		memcpy(r + 2, tpm.fw, 4);
		r[7] = 2;
		memcpy(r + 9, "STND", 4);
		put32(out + HEADER, 15);
	} else
		return TPM_BAD_PARAMETER;
	*len = HEADER + 4 + get32(out + HEADER);
	return TPM_SUCCESS;
}

/* Runs one command; returns the driver's status, the TPM's is in the reply. */
static uint32_t transmit(const uint8_t *in, uint32_t inlen, uint8_t *out, uint32_t *outlen)
{
	uint8_t reply[256] = { 0 };
	uint32_t len = HEADER, rc;
	reply[1] = TAG_RSP_COMMAND;
	if (inlen < HEADER || get32(in + 2) != inlen)
		rc = TPM_BAD_PARAMETER;
	else switch (get32(in + 6)) {
	case ORD_GetCapability:
		rc = get_capability(in, inlen, reply, &len);
		break;
	case ORD_OIAP:
		tpm.auth_handle = tpm.next_handle++;
		put32(reply + HEADER, tpm.auth_handle);
		RAND_bytes(tpm.nonce_even, HASH);
		memcpy(reply + HEADER + 4, tpm.nonce_even, HASH);
		len = HEADER + 4 + HASH;
		rc = TPM_SUCCESS;
		break;
	case ORD_FieldUpgrade:
		rc = field_upgrade(in, inlen, reply, &len);
		break;
	case ORD_CreateEKPair:
		rc = tpm.has_ek ? TPM_DISABLED_CMD : TPM_SUCCESS;
		tpm.has_ek = 1;
		break;
	default:
		rc = TPM_BAD_ORDINAL;
	}
	put32(reply + 2, len);
	put32(reply + 6, rc);
	if (len > *outlen)
		return DRIVER_SMALL_BUFFER;
	memcpy(out, reply, len);
	*outlen = len;
	return 0;
}

uint32_t TDDL_Open(void)
{
	return open_tpm();
}

uint32_t TDDL_Close(void)
{
	return 0;
}

int TDDL_TransmitData(const uint8_t *in, uint32_t inlen, uint8_t *out, uint32_t *outlen)
{
	return (int)transmit(in, inlen, out, outlen);
}

uint32_t Tbsi_Context_Create(const uint32_t *params, void **context)
{
	*context = &tpm;
	return open_tpm();
}

int Tbsip_Submit_Command(void *context, uint32_t locality, uint32_t priority, const uint8_t *in,
                         uint32_t inlen, uint8_t *out, uint32_t *outlen)
{
	return (int)transmit(in, inlen, out, outlen);
}

uint32_t Tbsip_Context_Close(void *context)
{
	return 0;
}
