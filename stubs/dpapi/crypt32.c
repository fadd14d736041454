/* Stand-in for Windows DPAPI (crypt32 CryptProtectData/CryptUnprotectData, kernel32 LocalFree)
 * for SanDesktop under Mono on Linux. NOT the real DPAPI. Blob = nonce(12)|ciphertext|tag(16),
 * AES-256-GCM; key = HMAC-SHA256(random per-user key ~/.config/san-dpapi/key (0600),
 * uid|SHA256(entropy)). Description, flags, reserved and prompt arguments are ignored.
 * Build: gcc -shared -fPIC -O2 -o libcrypt32.so stubs/dpapi/crypt32.c -lcrypto */
#include <errno.h>
#include <fcntl.h>
#include <malloc.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

typedef struct { unsigned int cbData; unsigned char *pbData; } BLOB;
enum { NL = 12, TL = 16, KL = 32 };

static int derive(const BLOB *ent, unsigned char key[KL]) {
    const char *h = getenv("HOME");
    struct passwd *pw;
    char d[4096], p[4120], t[4130];
    unsigned char uk[KL], m[4 + KL];
    unsigned int uid = getuid(), n = KL;
    struct stat st;
    if ((!h || !*h) && (pw = getpwuid(uid))) h = pw->pw_dir;
    if (!h) return 0;
    snprintf(d, sizeof d, "%s/.config", h); mkdir(d, 0700);
    snprintf(d, sizeof d, "%s/.config/san-dpapi", h); mkdir(d, 0700);
    snprintf(p, sizeof p, "%s/key", d);
    int fd = open(p, O_RDONLY | O_NOFOLLOW);
    if (fd < 0 && errno == ENOENT) { /* first use: new 0600 temp file, linked into place */
        snprintf(t, sizeof t, "%s.XXXXXX", p);
        if ((fd = mkstemp(t)) < 0) return 0;
        int ok = RAND_bytes(uk, KL) == 1 && write(fd, uk, KL) == KL && fsync(fd) == 0;
        close(fd);
        ok = ok && (link(t, p) == 0 || errno == EEXIST);
        unlink(t);
        fd = ok ? open(p, O_RDONLY | O_NOFOLLOW) : -1;
    }
    if (fd < 0) return 0;
    int ok = fstat(fd, &st) == 0 && st.st_uid == uid && !(st.st_mode & 077) && read(fd, uk, KL) == KL;
    close(fd);
    memcpy(m, &uid, 4);
    ok = ok && EVP_Digest(ent && ent->pbData ? ent->pbData : m, ent && ent->pbData ? ent->cbData : 0,
                          m + 4, NULL, EVP_sha256(), NULL)
            && HMAC(EVP_sha256(), uk, KL, m, sizeof m, key, &n);
    OPENSSL_cleanse(uk, KL);
    return ok;
}

static int gcm(int enc, const BLOB *in, const BLOB *ent, BLOB *out) {
    unsigned char key[KL], *o = NULL;
    int len, ok = 0;
    if (!in || !out || (!in->pbData && in->cbData)) { errno = EINVAL; return 0; }
    out->cbData = 0; out->pbData = NULL;
    if (enc ? in->cbData > 0x7fffff00u : in->cbData < NL + TL) { errno = 13; return 0; }
    unsigned int n = enc ? in->cbData : in->cbData - NL - TL, sz = enc ? n + NL + TL : n + 1;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    if (!c || !(o = malloc(sz)) || !derive(ent, key)) goto done;
    unsigned char *iv = enc ? o : in->pbData, *dst = enc ? o + NL : o;
    if ((enc && RAND_bytes(o, NL) != 1)
        || EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, key, iv, enc) != 1
        || EVP_CipherUpdate(c, dst, &len, in->pbData + (enc ? 0 : NL), n) != 1
        || (!enc && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, TL, in->pbData + NL + n) != 1)
        || EVP_CipherFinal_ex(c, dst + len, &len) != 1
        || (enc && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, TL, o + NL + n) != 1)) goto done;
    out->cbData = enc ? sz : n; out->pbData = o; ok = 1;
done:
    OPENSSL_cleanse(key, KL); EVP_CIPHER_CTX_free(c);
    if (!ok) { if (o) OPENSSL_cleanse(o, sz); free(o); errno = 13; }  /* ERROR_INVALID_DATA */
    return ok;
}

int CryptProtectData(const BLOB *in, const void *descr, const BLOB *ent, void *r, void *pr,
                     unsigned int flags, BLOB *out)
{ return gcm(1, in, ent, out); }

int CryptUnprotectData(const BLOB *in, void **descr, const BLOB *ent, void *r, void *pr,
                       unsigned int flags, BLOB *out)
{ if (descr) *descr = NULL; return gcm(0, in, ent, out); }

void *LocalFree(void *p)   /* wipes and frees an output buffer; NULL = success */
{ if (p) { OPENSSL_cleanse(p, malloc_usable_size(p)); free(p); } return NULL; }
