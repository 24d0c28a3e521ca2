/* Stand-in for Windows' DPAPI (crypt32.dll) on Linux under Mono, for ConfigStore.Protect only.
 * It offers the two calls ConfigStore makes, CryptProtectData with CRYPTPROTECT_LOCAL_MACHINE |
 * CRYPTPROTECT_UI_FORBIDDEN and CryptUnprotectData with CRYPTPROTECT_UI_FORBIDDEN, no entropy and
 * no prompt. Data is sealed with AES-256-GCM (OpenSSL's libcrypto) under one machine-wide key that
 * is created on first use in KEY_PATH. A blob is "BDPAPI01", the description's length and UTF-16
 * text, a 12-byte nonce, the ciphertext and a 16-byte tag; the tag covers the header and the
 * description, so an altered or foreign blob is refused. Output and description are allocated with
 * malloc: the program's config maps kernel32's LocalFree to libc's free. Built by BADASS-VPN.csproj
 * on non-Windows systems only, into the output folder as crypt32.dll. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define KEY_DIR "/var/lib/badass-vpn-dpapi"
#define KEY_PATH KEY_DIR "/machine.key"
#define UI_FORBIDDEN 1u
#define LOCAL_MACHINE 4u

typedef struct { uint32_t size; unsigned char *data; } Blob;

static const unsigned char magic[8] = { 'B', 'D', 'P', 'A', 'P', 'I', '0', '1' };

static int fail(int code) { errno = code; return 0; }

/* Reads the machine key, creating it with fresh random bytes when it does not exist yet. */
static int machine_key(unsigned char key[32]) {
    mkdir(KEY_DIR, 0700);
    int fd = open(KEY_PATH, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd >= 0) {
        int ok = RAND_bytes(key, 32) == 1 && write(fd, key, 32) == 32;
        close(fd);
        if (!ok) unlink(KEY_PATH);
        return ok;
    }
    fd = open(KEY_PATH, O_RDONLY);
    if (fd < 0) return 0;
    int ok = read(fd, key, 32) == 32;
    close(fd);
    return ok;
}

/* Encrypts or decrypts len bytes with AES-256-GCM; aad is authenticated as well. */
static int seal(int encrypt, const unsigned char key[32], const unsigned char nonce[12], const unsigned char *aad,
                int aad_len, const unsigned char *in, int len, unsigned char *out, unsigned char tag[16]) {
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n, ok = ctx && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && EVP_CipherUpdate(ctx, NULL, &n, aad, aad_len) == 1
        && (len == 0 || EVP_CipherUpdate(ctx, out, &n, in, len) == 1)
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, 16, tag) == 1)
        && EVP_CipherFinal_ex(ctx, out + len, &n) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, 16, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

int CryptProtectData(const Blob *input, const uint16_t *description, const void *entropy, void *reserved,
                     const void *prompt, uint32_t flags, Blob *output) {
    unsigned char key[32];
    uint32_t chars = 0;
    output->size = 0; output->data = NULL;
    if (entropy || prompt || flags != (LOCAL_MACHINE | UI_FORBIDDEN) || input->size > 0x10000000) return fail(EINVAL);
    while (description && description[chars]) chars++;
    uint32_t header = 12 + chars * 2, total = header + 12 + input->size + 16;
    unsigned char *blob = malloc(total);
    if (!blob) return fail(ENOMEM);
    memcpy(blob, magic, 8);
    memcpy(blob + 8, &chars, 4);
    if (chars) memcpy(blob + 12, description, chars * 2);
    int ok = machine_key(key) && RAND_bytes(blob + header, 12) == 1
        && seal(1, key, blob + header, blob, header, input->data, input->size, blob + header + 12, blob + total - 16);
    OPENSSL_cleanse(key, sizeof key);
    if (!ok) { free(blob); return fail(EACCES); }
    output->size = total; output->data = blob;
    return 1;
}

int CryptUnprotectData(const Blob *input, uint16_t **description, const void *entropy, void *reserved,
                       const void *prompt, uint32_t flags, Blob *output) {
    unsigned char key[32], tag[16];
    uint32_t chars;
    output->size = 0; output->data = NULL;
    if (description) *description = NULL;
    if (entropy || prompt || flags != UI_FORBIDDEN) return fail(EINVAL);
    if (input->size < 12 + 12 + 16 || memcmp(input->data, magic, 8) != 0) return fail(EBADMSG);
    memcpy(&chars, input->data + 8, 4);
    if (chars > (input->size - 40) / 2) return fail(EBADMSG);
    uint32_t header = 12 + chars * 2, len = input->size - header - 12 - 16;
    unsigned char *plain = malloc(len + 1);
    uint16_t *text = malloc(chars * 2 + 2);
    if (!plain || !text) { free(plain); free(text); return fail(ENOMEM); }
    memcpy(tag, input->data + input->size - 16, 16);
    int ok = machine_key(key)
        && seal(0, key, input->data + header, input->data, header, input->data + header + 12, len, plain, tag);
    OPENSSL_cleanse(key, sizeof key);
    if (!ok) { OPENSSL_cleanse(plain, len + 1); free(plain); free(text); return fail(EBADMSG); }
    memcpy(text, input->data + 12, chars * 2);
    text[chars] = 0;
    if (description) *description = text; else free(text);
    output->size = len; output->data = plain;
    return 1;
}
