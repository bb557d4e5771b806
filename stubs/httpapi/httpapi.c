/*
 * Stand-in for Windows httpapi.dll (HTTP Server API): the SSL certificate bindings that PlateReader.Certificate's
 * HttpApi sets, queries and deletes (HttpServiceConfigSSLCertInfo only). Mono maps httpapi.dll to
 * this library (dllmap in Lantedor.LicensePlateManagement.PlateReader.Certificate.dll.config).
 * Bindings are kept as lines "<ip:port key hex> <certificate hash hex>" in the file named by the
 * HTTPAPI_BINDINGS environment variable, else /var/lib/httpapi/bindings.
 * Build: gcc -shared -fPIC -o libhttpapi.so httpapi.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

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
    return save() ? NO_ERROR : ERROR_INVALID_PARAMETER;
}

unsigned HttpDeleteServiceConfiguration(void *handle, int configId, SSL_SET *set, int length, void *overlapped) {
    char key[MAX_HEX]; int i;
    if (configId != SSL_CERT_INFO || !set || !set->KeyDesc.pIpPort) return ERROR_INVALID_PARAMETER;
    load();
    key_of(set->KeyDesc.pIpPort, key);
    if ((i = find(key)) < 0) return ERROR_FILE_NOT_FOUND;
    for (; i < count - 1; i++) { strcpy(keys[i], keys[i + 1]); strcpy(hashes[i], hashes[i + 1]); }
    count--;
    return save() ? NO_ERROR : ERROR_INVALID_PARAMETER;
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
