/*
 * Stand-in for Windows httpapi.dll (HTTP Server API): the SSL certificate bindings that 054's
 * HttpApi sets, queries and deletes (HttpServiceConfigSSLCertInfo only). Mono maps httpapi.dll to
 * this library (dllmap in Lantedor.LicensePlateManagement.PlateReader.Certificate.dll.config).
 * Bindings are kept as lines "<ip:port key hex> <certificate hash hex>" in the file named by the
 * HTTPAPI_BINDINGS environment variable, else /var/lib/httpapi/bindings.
 * Where http.sys serves a bound port with the certificate, Mono's HttpListener takes the port's certificate
 * from <ApplicationData>/.mono/httplistener/<port>.cer and .pvk: a binding writes them there from the
 * certificate of that hash in Mono's store (certs/<store name>) and its key pair (keypairs), machine or
 * user; a deleted binding removes them.
 * Build: gcc -shared -fPIC -o libhttpapi.so httpapi.c -lcrypto
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <dirent.h>
#include <unistd.h>
#include <openssl/sha.h>
#include <openssl/x509.h>
#include <openssl/evp.h>
#include <openssl/bn.h>

#define NO_ERROR 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define SSL_CERT_INFO 1
#define MAX_BINDINGS 256
#define MAX_HEX 160

typedef struct { unsigned short major, minor; } HTTPAPI_VERSION;
typedef struct { unsigned char *pIpPort; } SSL_KEY;
typedef struct {
    int SslHashLength; unsigned char *pSslHash; unsigned char AppId[16]; void *pSslCertStoreName;
    unsigned DefaultCertCheckMode; int DefaultRevocationFreshnessTime; int DefaultRevocationUrlRetrievalTimeout;
    void *pDefaultSslCtlIdentifier; void *pDefaultSslCtlStoreName; unsigned DefaultFlags;
} SSL_PARAM;
typedef struct { SSL_KEY KeyDesc; SSL_PARAM ParamDesc; } SSL_SET;
typedef struct { int QueryDesc; SSL_KEY KeyDesc; int Token; } SSL_QUERY;

static char keys[MAX_BINDINGS][MAX_HEX], hashes[MAX_BINDINGS][MAX_HEX];
static int count;

static const char *path(void) { const char *p = getenv("HTTPAPI_BINDINGS"); return p && *p ? p : "/var/lib/httpapi/bindings"; }

static void load(void) {
    FILE *f = fopen(path(), "r");
    count = 0;
    if (!f) return;
    while (count < MAX_BINDINGS && fscanf(f, "%159s %159s", keys[count], hashes[count]) == 2) count++;
    fclose(f);
}

static int save(void) {
    char dir[512]; char *slash;
    strncpy(dir, path(), sizeof dir - 1); dir[sizeof dir - 1] = 0;
    if ((slash = strrchr(dir, '/')) && slash != dir) { *slash = 0; mkdir(dir, 0755); }
    FILE *f = fopen(path(), "w");
    if (!f) return 0;
    for (int i = 0; i < count; i++) fprintf(f, "%s %s\n", keys[i], hashes[i]);
    fclose(f);
    return 1;
}

static void hex(const unsigned char *bytes, int length, char *out) {
    for (int i = 0; i < length && i * 2 + 2 < MAX_HEX; i++) sprintf(out + i * 2, "%02X", bytes[i]);
    out[length * 2 < MAX_HEX ? length * 2 : MAX_HEX - 1] = 0;
}

/* The socket address as .NET serializes it: family (2 bytes), port, address; 8 bytes for IPv4, 24 for IPv6. */
static void key_of(const unsigned char *address, char *out) {
    int family = address[0] | (address[1] << 8);
    hex(address, family == 2 ? 8 : 24, out);
}

static int find(const char *key) {
    for (int i = 0; i < count; i++) if (strcmp(keys[i], key) == 0) return i;
    return -1;
}

/* Mono's folders: <CommonApplicationData>/.mono (the machine's) and <ApplicationData>/.mono (the user's). */
static void mono_dir(int user, char *out, size_t size) {
    const char *config = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    if (!user) snprintf(out, size, "/usr/share/.mono");
    else if (config && *config) snprintf(out, size, "%s/.mono", config);
    else snprintf(out, size, "%s/.config/.mono", home ? home : "");
}

static unsigned char *read_all(const char *file, long *length) {
    FILE *f = fopen(file, "rb"); unsigned char *data;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END); *length = ftell(f); rewind(f);
    data = malloc(*length + 1);
    if (data && fread(data, 1, *length, f) != (size_t)*length) { free(data); data = NULL; }
    if (data) data[*length] = 0;
    fclose(f);
    return data;
}

/* The certificate (DER) of that SHA-1 hash in <mono>/certs/<store>. */
static unsigned char *find_certificate(const char *store, const unsigned char *hash, long *length) {
    char dir[512], file[1024]; struct dirent *entry; DIR *d; unsigned char digest[SHA_DIGEST_LENGTH], *data;
    for (int user = 0; user < 2; user++) {
        mono_dir(user, dir, sizeof dir - 64);
        strcat(dir, "/certs/"); strcat(dir, store);
        if (!(d = opendir(dir))) continue;
        while ((entry = readdir(d))) {
            snprintf(file, sizeof file, "%s/%s", dir, entry->d_name);
            if (!(data = read_all(file, length))) continue;
            SHA1(data, *length, digest);
            if (memcmp(digest, hash, SHA_DIGEST_LENGTH) == 0) { closedir(d); return data; }
            free(data);
        }
        closedir(d);
    }
    return NULL;
}

/* The base64 value of <tag> in a key pair's XML, decoded (big-endian as .NET writes RSAParameters). */
static int xml_value(const char *xml, const char *tag, unsigned char *out, int size) {
    char open[32], close[32]; const char *start, *end; int length, pad = 0;
    snprintf(open, sizeof open, "<%s>", tag); snprintf(close, sizeof close, "</%s>", tag);
    if (!(start = strstr(xml, open)) || !(end = strstr(start, close))) return -1;
    start += strlen(open);
    if ((end - start) / 4 * 3 > size) return -1;
    for (const char *p = end - 1; p >= start && *p == '='; p--) pad++;
    length = EVP_DecodeBlock(out, (const unsigned char *)start, (int)(end - start));
    return length < 0 ? -1 : length - pad;
}

/* A little-endian field of a PRIVATEKEYBLOB, padded to its size. */
static void put_le(FILE *f, const unsigned char *value, int length, int size) {
    for (int i = 0; i < size; i++) fputc(i < length ? value[length - 1 - i] : 0, f);
}

/* Writes the key pair whose modulus is the certificate's as a PVK file (PRIVATEKEYBLOB, not encrypted). */
static int write_private_key(const unsigned char *modulus, int modulusLength, const char *pvk) {
    static const char *fields[] = { "P", "Q", "DP", "DQ", "InverseQ", "D" };
    char dir[512], file[1024]; struct dirent *entry; DIR *d; long length; unsigned char *xml, value[1024];
    int found = 0;
    for (int user = 0; user < 2 && !found; user++) {
        mono_dir(user, dir, sizeof dir - 16);
        strcat(dir, "/keypairs");
        if (!(d = opendir(dir))) continue;
        while (!found && (entry = readdir(d))) {
            snprintf(file, sizeof file, "%s/%s", dir, entry->d_name);
            if (!strstr(entry->d_name, ".xml") || !(xml = read_all(file, &length))) continue;
            if (xml_value((char *)xml, "Modulus", value, sizeof value) == modulusLength && memcmp(value, modulus, modulusLength) == 0) {
                FILE *f = fopen(pvk, "wb");
                unsigned header[] = { 0xb0b5f11e, 0, 1, 0, 0, 0 }, bits = modulusLength * 8, exponent = 0;
                int n = xml_value((char *)xml, "Exponent", value, sizeof value);
                for (int i = 0; i < n; i++) exponent = exponent << 8 | value[i];
                header[5] = 20 + modulusLength * 2 + modulusLength / 2 * 5;
                if (f) {
                    unsigned blob[] = { 0x00000207, 0x0000a400, 0x32415352, bits, exponent };
                    fwrite(header, 4, 6, f); fwrite(blob, 4, 5, f);
                    put_le(f, modulus, modulusLength, modulusLength);
                    for (int i = 0; i < 6; i++) {
                        n = xml_value((char *)xml, fields[i], value, sizeof value);
                        put_le(f, value, n < 0 ? 0 : n, i == 5 ? modulusLength : modulusLength / 2);
                    }
                    found = fclose(f) == 0;
                }
            }
            free(xml);
        }
        closedir(d);
    }
    return found;
}

static void listener_file(int port, const char *extension, char *out, size_t size) {
    char dir[512];
    mono_dir(1, dir, sizeof dir - 16);
    snprintf(out, size, "%s/httplistener/%d.%s", dir, port, extension);
}

/* Hands a binding on to Mono's HttpListener: the port's .cer and .pvk. */
static void export_binding(const unsigned char *address, const unsigned char *hash, int hashLength, const unsigned short *storeName) {
    char store[64] = "My", cer[1024], pvk[1024], dir[512]; long length; unsigned char *der, modulus[1024];
    const unsigned char *p; X509 *certificate; EVP_PKEY *key; BIGNUM *n = NULL;
    int port = address[2] << 8 | address[3], i;
    if (hashLength != SHA_DIGEST_LENGTH) return;
    for (i = 0; storeName && storeName[i] && i < 63; i++) store[i] = (char)storeName[i];
    if (storeName && i) store[i] = 0;
    if (!(der = find_certificate(store, hash, &length))) return;
    p = der;
    if ((certificate = d2i_X509(NULL, &p, length)) && (key = X509_get_pubkey(certificate))) {
        if (EVP_PKEY_get_bn_param(key, "n", &n)) {
            mono_dir(1, dir, sizeof dir - 16);
            mkdir(dir, 0700);
            strcat(dir, "/httplistener");
            mkdir(dir, 0700);
            listener_file(port, "cer", cer, sizeof cer);
            listener_file(port, "pvk", pvk, sizeof pvk);
            if (BN_num_bytes(n) <= (int)sizeof modulus && write_private_key(modulus, BN_bn2bin(n, modulus), pvk)) {
                FILE *f = fopen(cer, "wb");
                if (f) { fwrite(der, 1, length, f); fclose(f); }
            }
            BN_free(n);
        }
        EVP_PKEY_free(key);
    }
    X509_free(certificate);
    free(der);
}

static void remove_binding(const unsigned char *address) {
    char file[1024]; int port = address[2] << 8 | address[3];
    listener_file(port, "cer", file, sizeof file); unlink(file);
    listener_file(port, "pvk", file, sizeof file); unlink(file);
}

unsigned HttpInitialize(HTTPAPI_VERSION version, unsigned flags, void *reserved) { return NO_ERROR; }

unsigned HttpTerminate(unsigned flags, void *reserved) { return NO_ERROR; }

unsigned HttpSetServiceConfiguration(void *handle, int configId, SSL_SET *set, int length, void *overlapped) {
    char key[MAX_HEX];
    if (configId != SSL_CERT_INFO || !set || !set->KeyDesc.pIpPort || count >= MAX_BINDINGS) return ERROR_INVALID_PARAMETER;
    load();
    key_of(set->KeyDesc.pIpPort, key);
    if (find(key) >= 0) return ERROR_ALREADY_EXISTS;
    strcpy(keys[count], key);
    hex(set->ParamDesc.pSslHash, set->ParamDesc.SslHashLength, hashes[count]);
    count++;
    if (!save()) return ERROR_INVALID_PARAMETER;
    export_binding(set->KeyDesc.pIpPort, set->ParamDesc.pSslHash, set->ParamDesc.SslHashLength, set->ParamDesc.pSslCertStoreName);
    return NO_ERROR;
}

unsigned HttpDeleteServiceConfiguration(void *handle, int configId, SSL_SET *set, int length, void *overlapped) {
    char key[MAX_HEX]; int i;
    if (configId != SSL_CERT_INFO || !set || !set->KeyDesc.pIpPort) return ERROR_INVALID_PARAMETER;
    load();
    key_of(set->KeyDesc.pIpPort, key);
    if ((i = find(key)) < 0) return ERROR_FILE_NOT_FOUND;
    for (; i < count - 1; i++) { strcpy(keys[i], keys[i + 1]); strcpy(hashes[i], hashes[i + 1]); }
    count--;
    if (!save()) return ERROR_INVALID_PARAMETER;
    remove_binding(set->KeyDesc.pIpPort);
    return NO_ERROR;
}

unsigned HttpQueryServiceConfiguration(void *handle, int configId, SSL_QUERY *query, int length, void *output, int outputLength, int *returnLength, void *overlapped) {
    char key[MAX_HEX]; int i, hashLength, needed;
    if (configId != SSL_CERT_INFO || !query || !query->KeyDesc.pIpPort) return ERROR_INVALID_PARAMETER;
    load();
    key_of(query->KeyDesc.pIpPort, key);
    if ((i = find(key)) < 0) return ERROR_FILE_NOT_FOUND;
    hashLength = (int)strlen(hashes[i]) / 2;
    needed = (int)sizeof(SSL_SET) + hashLength;
    if (returnLength) *returnLength = needed;
    if (!output || outputLength < needed) return ERROR_INSUFFICIENT_BUFFER;
    SSL_SET *set = (SSL_SET *)output;
    unsigned char *hash = (unsigned char *)output + sizeof(SSL_SET);
    memset(set, 0, sizeof(SSL_SET));
    for (int b = 0; b < hashLength; b++) { unsigned v; sscanf(hashes[i] + b * 2, "%2X", &v); hash[b] = (unsigned char)v; }
    set->KeyDesc.pIpPort = query->KeyDesc.pIpPort;
    set->ParamDesc.SslHashLength = hashLength;
    set->ParamDesc.pSslHash = hash;
    return NO_ERROR;
}
