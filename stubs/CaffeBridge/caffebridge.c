/*
 * Stand-in for the CaffeBridge native library (the CaffeBridge folder's NetworkBridge/BlobBridge over the Caffe engine,
 * which no registry serves), reached by CaffeManaged through its DllImport name "CaffeBridge"
 * (libCaffeBridge.so beside CaffeManaged.dll). It is no neural network and reads no weights:
 *  - A network reads its input blobs (names and shapes) from the .prototxt: `input` with
 *    `input_dim` (four per input) or `input_shape { dim }`, or an `Input` layer's `top` and
 *    `input_param { shape { dim } }`; its outputs are the last layer's tops. The weights file
 *    (and a mean file, when given) must be readable; their content is not used. A missing or
 *    unreadable file, a model without inputs or layers, and encrypted files (.prototxte,
 *    .caffemodele) are refused.
 *  - Output shape: (batch, N) where N is the last `num_output` in the file, else the input's shape.
 *  - Forward, its one rule: each output item is the first input's item (its CountFromDim(1)
 *    values) cut into N equal consecutive runs, each output value the mean of its run; without
 *    `num_output` the output is a copy of the input.
 *  - Blobs are float buffers with their shapes (Caffe's offsets, counts, reshape, copies).
 *    CopyImageFrom fills item n from channel c on (up to the item's end) with pixel * scale + bias,
 *    less the pixels' own mean when subtractMean is not 0 (the stand-in has no mean image);
 *    CopyAndNormalizeImageFrom fills one plane with (pixel - mean) / stddev. Layers hold no
 *    parameter blobs.
 * A refusal sets the text that CaffeBridge_GetLastError returns and raises SEHException in the
 * calling Mono runtime, as the Windows bridge's native exception reaches CaffeManaged's catch blocks.
 * Build: gcc -shared -fPIC -o libCaffeBridge.so caffebridge.c -ldl -lm
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_AXES 8
#define MAX_BLOBS 32
#define MAX_LAYERS 256

typedef struct { char name[128]; int axes, shape[MAX_AXES]; float *data; } Blob;
typedef struct {
    Blob blobs[MAX_BLOBS]; int blob_count, input_count, outputs[MAX_BLOBS], output_count, max_batch, num_output;
    char layers[MAX_LAYERS][128]; int layer_count;
} Network;
typedef struct { Network *net; int index; } BlobProxy;

static __thread char last_error[1024], last_source[128];
static int logs_disabled;

static void fail(const char *source, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    snprintf(last_source, sizeof last_source, "%s", source);
    if (!logs_disabled) fprintf(stderr, "%s: %s\n", source, last_error);
    void *(*corlib)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*from_name)(void *, const char *, const char *, const char *) =
        (void *(*)(void *, const char *, const char *, const char *))dlsym(RTLD_DEFAULT, "mono_exception_from_name_msg");
    void (*raise)(void *) = (void (*)(void *))dlsym(RTLD_DEFAULT, "mono_raise_exception");
    if (corlib && from_name && raise)
        raise(from_name(corlib(), "System.Runtime.InteropServices", "SEHException", last_error));
}

static int count_from(const Blob *b, int start)
{
    int n = 1;
    for (int i = start; i < b->axes; i++) n *= b->shape[i];
    return n;
}

static void reshape_blob(Blob *b, const int *shape, int axes)
{
    b->axes = axes < MAX_AXES ? axes : MAX_AXES;
    memcpy(b->shape, shape, b->axes * sizeof(int));
    b->data = realloc(b->data, (size_t)count_from(b, 0) * sizeof(float) + 1);
    memset(b->data, 0, (size_t)count_from(b, 0) * sizeof(float));
}

static int find_blob(Network *net, const char *name)
{
    for (int i = 0; i < net->blob_count; i++)
        if (!strcmp(net->blobs[i].name, name)) return i;
    return -1;
}

static int add_blob(Network *net, const char *name)
{
    int i = find_blob(net, name);
    if (i < 0 && net->blob_count < MAX_BLOBS) {
        i = net->blob_count++;
        snprintf(net->blobs[i].name, sizeof net->blobs[i].name, "%s", name);
    }
    return i;
}

/* Output shapes follow the first input (the batch, and the rest unless num_output says N). */
static void reshape_outputs(Network *net)
{
    Blob *in = &net->blobs[0];
    for (int k = 0; k < net->output_count; k++) {
        Blob *out = &net->blobs[net->outputs[k]];
        if (net->outputs[k] < net->input_count) continue;
        if (net->num_output > 0) { int s[2] = { in->shape[0], net->num_output }; reshape_blob(out, s, 2); }
        else reshape_blob(out, in->shape, in->axes);
    }
}

/* Tokens of the protobuf text format: words (keys, values), quoted strings, '{', '}'. */
static const char *next_token(const char **p, char *token, int size)
{
    const char *s = *p;
    for (;;) {
        while (*s && (isspace((unsigned char)*s) || *s == ':' || *s == ';' || *s == ',')) s++;
        if (*s != '#') break;
        while (*s && *s != '\n') s++;
    }
    int n = 0;
    if (!*s) return NULL;
    if (*s == '{' || *s == '}') token[n++] = *s++;
    else if (*s == '"' || *s == '\'') { char q = *s++; while (*s && *s != q) { if (n < size - 1) token[n++] = *s; s++; } if (*s) s++; }
    else while (*s && !isspace((unsigned char)*s) && !strchr(":{}#;,", *s)) { if (n < size - 1) token[n++] = *s; s++; }
    token[n] = 0;
    *p = s;
    return token;
}

static int parse_model(Network *net, const char *text)
{
    char key[128] = "", token[128];
    char layer_type[128] = "", tops[MAX_BLOBS][128];
    int depth = 0, top_count = 0, dims[MAX_BLOBS][MAX_AXES], dim_count[MAX_BLOBS] = { 0 }, shapes = 0, input_dims = 0;
    char inputs[MAX_BLOBS][128], last_tops[MAX_BLOBS][128];
    int input_count = 0, last_top_count = 0, in_layer = 0;
    const char *p = text;
    while (next_token(&p, token, sizeof token)) {
        if (!strcmp(token, "{")) {
            if (depth == 0 && (!strcmp(key, "layer") || !strcmp(key, "layers"))) {
                in_layer = 1; top_count = 0; layer_type[0] = 0;
                if (net->layer_count < MAX_LAYERS) net->layers[net->layer_count][0] = 0;
            }
            if ((depth == 0 && !strcmp(key, "input_shape")) || (in_layer && !strcmp(layer_type, "Input") && !strcmp(key, "shape"))) shapes++;
            depth++; key[0] = 0;
            continue;
        }
        if (!strcmp(token, "}")) {
            if (--depth == 0 && in_layer) {
                in_layer = 0;
                if (net->layer_count < MAX_LAYERS) net->layer_count++;
                if (!strcmp(layer_type, "Input"))
                    for (int i = 0; i < top_count && input_count < MAX_BLOBS; i++) strcpy(inputs[input_count++], tops[i]);
                memcpy(last_tops, tops, sizeof tops);
                last_top_count = top_count;
            }
            if (depth < 0) return 0;
            continue;
        }
        if (!key[0]) { snprintf(key, sizeof key, "%s", token); continue; }
        /* token is the value of key */
        if (depth == 0 && !strcmp(key, "input") && input_count < MAX_BLOBS) strcpy(inputs[input_count++], token);
        else if (depth == 0 && !strcmp(key, "input_dim") && input_dims / 4 < MAX_BLOBS) {
            int i = input_dims++ / 4;
            dims[i][dim_count[i]++] = atoi(token);
        } else if (!strcmp(key, "dim") && shapes > 0 && shapes <= MAX_BLOBS && dim_count[shapes - 1] < MAX_AXES)
            dims[shapes - 1][dim_count[shapes - 1]++] = atoi(token);
        else if (!strcmp(key, "num_output")) net->num_output = atoi(token);
        else if (in_layer && depth == 1 && !strcmp(key, "name") && net->layer_count < MAX_LAYERS)
            snprintf(net->layers[net->layer_count], 128, "%s", token);
        else if (in_layer && depth == 1 && !strcmp(key, "type")) snprintf(layer_type, sizeof layer_type, "%s", token);
        else if (in_layer && depth == 1 && !strcmp(key, "top") && top_count < MAX_BLOBS) strcpy(tops[top_count++], token);
        key[0] = 0;
    }
    for (int i = 0; i < input_count; i++) {
        int b = add_blob(net, inputs[i]);
        if (b < 0 || dim_count[i] == 0) return 0;
        reshape_blob(&net->blobs[b], dims[i], dim_count[i]);
    }
    net->input_count = net->blob_count;
    if (net->input_count == 0) return 0;
    for (int i = 0; i < last_top_count; i++) {
        int b = add_blob(net, last_tops[i]);
        if (b >= 0) net->outputs[net->output_count++] = b;
    }
    if (net->output_count == 0) return 0;
    net->max_batch = net->blobs[0].shape[0];
    reshape_outputs(net);
    return 1;
}

static int readable(const char *file)
{
    FILE *f = fopen(file, "rb");
    int ok = f && (fgetc(f), !ferror(f));  /* a folder opens, but does not read */
    if (f) fclose(f);
    return ok;
}

void CaffeBridge_DisableLogs(void) { logs_disabled = 1; }
char *CaffeBridge_GetLastError(void) { return strdup(last_error); }
char *CaffeBridge_GetLastErrorSource(void) { return strdup(last_source); }
void CaffeBridge_SetMode(unsigned char gpu) { if (gpu) fail("CaffeBridge_SetMode", "no GPU: the stand-in computes on the CPU only"); }
void CaffeBridge_SetModeAndDevice(unsigned char gpu, int device, int solvers) { (void)device; (void)solvers; CaffeBridge_SetMode(gpu); }
void CaffeBridge_DeviceQuery(void) { printf(" ===== CPU only =====\n"); }

Network *CaffeNetwork_Create(const char *model, const char *weights, const char *mean, unsigned char encrypted)
{
    const char *source = "CaffeNetwork_Create";
    if (encrypted) { fail(source, "encrypted model files are not supported by the CaffeBridge stand-in"); return NULL; }
    const char *files[3] = { model, weights, mean };
    for (int i = 0; i < 3; i++)
        if (files[i] && (i < 2 || files[i][0]) && !readable(files[i])) { fail(source, "cannot read file '%s'", files[i]); return NULL; }
    FILE *f = fopen(model, "rb");
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    char *text = malloc(size > 0 ? size + 1 : 1);
    fseek(f, 0, SEEK_SET);
    size_t n = size > 0 ? fread(text, 1, size, f) : 0;
    fclose(f);
    text[n] = 0;
    Network *net = calloc(1, sizeof *net);
    int ok = parse_model(net, text);
    free(text);
    if (!ok) {
        for (int i = 0; i < net->blob_count; i++) free(net->blobs[i].data);
        free(net);
        fail(source, "'%s' declares no input with a shape, or no layer", model);
        return NULL;
    }
    return net;
}

void CaffeNetwork_Delete(Network *net)
{
    if (!net) return;
    for (int i = 0; i < net->blob_count; i++) free(net->blobs[i].data);
    free(net);
}

char *CaffeNetwork_GetInitializationStatus(Network *net) { (void)net; return strdup("OK"); }
int CaffeNetwork_GetMaxBatchSize(Network *net) { return net->max_batch; }
int CaffeNetwork_GetBatchSize(Network *net) { return net->blobs[0].shape[0]; }

void CaffeNetwork_SetBatchSize(Network *net, int batch)
{
    if (batch < 1 || batch > net->max_batch) { fail("CaffeNetwork_SetBatchSize", "batch size %d is not in 1..%d", batch, net->max_batch); return; }
    for (int i = 0; i < net->input_count; i++) {
        Blob *b = &net->blobs[i];
        int shape[MAX_AXES];
        memcpy(shape, b->shape, sizeof shape);
        shape[0] = batch;
        reshape_blob(b, shape, b->axes);
    }
    reshape_outputs(net);
}

void CaffeNetwork_Reshape(Network *net) { reshape_outputs(net); }

void CaffeNetwork_Forward(Network *net)
{
    Blob *in = &net->blobs[0];
    int batch = in->shape[0], size = count_from(in, 1);
    for (int k = 0; k < net->output_count; k++) {
        Blob *out = &net->blobs[net->outputs[k]];
        if (net->outputs[k] < net->input_count) continue;
        int runs = count_from(out, 1);
        for (int n = 0; n < batch && n < out->shape[0]; n++)
            for (int r = 0; r < runs; r++) {
                int start = (int)((long)r * size / runs), end = (int)((long)(r + 1) * size / runs);
                double sum = 0;
                for (int i = start; i < end; i++) sum += in->data[n * size + i];
                out->data[n * runs + r] = end > start ? (float)(sum / (end - start)) : 0.0f;
            }
    }
}

int CaffeNetwork_GetBlobIndex(Network *net, const char *name) { return find_blob(net, name); }
int CaffeNetwork_GetBlobCount(Network *net) { return net->blob_count; }

int CaffeNetwork_GetLayerIndex(Network *net, const char *name)
{
    for (int i = 0; i < net->layer_count; i++)
        if (!strcmp(net->layers[i], name)) return i;
    return -1;
}

int CaffeNetwork_GetLayerBlobCount(Network *net, int layer) { (void)net; (void)layer; return 0; }
int CaffeNetwork_GetInputIndicesSize(Network *net) { return net->input_count; }
int CaffeNetwork_GetInputBlobIndex(Network *net, int i) { return i; }
int CaffeNetwork_GetOutputIndicesSize(Network *net) { return net->output_count; }
int CaffeNetwork_GetOutputBlobIndex(Network *net, int i) { return net->outputs[i]; }

BlobProxy *CaffeBlob_Create(Network *net, int index)
{
    if (!net || index < 0 || index >= net->blob_count) { fail("CaffeBlob_Create", "no blob %d", index); return NULL; }
    BlobProxy *blob = malloc(sizeof *blob);
    blob->net = net;
    blob->index = index;
    return blob;
}

BlobProxy *CaffeBlob_CreateLayer(Network *net, int index, int layer)
{
    (void)net;
    fail("CaffeBlob_CreateLayer", "layer %d has no parameter blob %d", layer, index);
    return NULL;
}

void CaffeBlob_Delete(BlobProxy *blob) { free(blob); }

#define BLOB(p) (&(p)->net->blobs[(p)->index])
char *CaffeBlob_GetName(BlobProxy *p) { return strdup(BLOB(p)->name); }
int CaffeBlob_GetShapeSize(BlobProxy *p) { return BLOB(p)->axes; }
void CaffeBlob_GetShape(BlobProxy *p, int *shape) { memcpy(shape, BLOB(p)->shape, BLOB(p)->axes * sizeof(int)); }
int CaffeBlob_GetCount(BlobProxy *p) { return count_from(BLOB(p), 0); }
int CaffeBlob_CountFromDim(BlobProxy *p, int start) { return count_from(BLOB(p), start); }
void CaffeBlob_Reshape(BlobProxy *p, const int *shape, int axes) { reshape_blob(BLOB(p), shape, axes); }

/* Caffe's legacy offset: axes past the blob's own count as 1. */
int CaffeBlob_Offset(BlobProxy *p, int n, int c, int h, int w)
{
    Blob *b = BLOB(p);
    int index[4] = { n, c, h, w }, offset = 0;
    for (int i = 0; i < 4; i++) offset = offset * (i < b->axes ? b->shape[i] : 1) + index[i];
    return offset;
}

static int in_range(BlobProxy *p, const char *source, int offset, int count)
{
    if (offset >= 0 && count >= 0 && offset + count <= count_from(BLOB(p), 0)) return 1;
    fail(source, "offset %d + count %d is outside the blob '%s'", offset, count, BLOB(p)->name);
    return 0;
}

void CaffeBlob_CopyTo(BlobProxy *p, float *destination, int offset, int count)
{
    if (in_range(p, "CaffeBlob_CopyTo", offset, count)) memcpy(destination, BLOB(p)->data + offset, count * sizeof(float));
}

void CaffeBlob_CopyFrom(BlobProxy *p, const float *source, int length, int offset, int count)
{
    if (count > length) { fail("CaffeBlob_CopyFrom", "count %d is more than the %d values given", count, length); return; }
    if (in_range(p, "CaffeBlob_CopyFrom", offset, count)) memcpy(BLOB(p)->data + offset, source, count * sizeof(float));
}

void CaffeBlob_CopyImageFrom(BlobProxy *p, const unsigned char *pixels, int length, int n, int c, float scale, float bias, int subtract_mean)
{
    int offset = CaffeBlob_Offset(p, n, c, 0, 0), count = count_from(BLOB(p), 1) - c * count_from(BLOB(p), 2);
    if (count > length) count = length;
    if (!in_range(p, "CaffeBlob_CopyImageFrom", offset, count)) return;
    double mean = 0;
    if (subtract_mean) { for (int i = 0; i < count; i++) mean += pixels[i]; mean = count ? mean / count : 0; }
    for (int i = 0; i < count; i++) BLOB(p)->data[offset + i] = (float)((pixels[i] - mean) * scale + bias);
}

void CaffeBlob_CopyAndNormalizeImageFrom(BlobProxy *p, const unsigned char *pixels, int length, int n, int c)
{
    int offset = CaffeBlob_Offset(p, n, c, 0, 0), count = count_from(BLOB(p), 2);
    if (count > length || !in_range(p, "CaffeBlob_CopyAndNormalizeImageFrom", offset, count)) return;
    double sum = 0, squares = 0;
    for (int i = 0; i < count; i++) { sum += pixels[i]; squares += (double)pixels[i] * pixels[i]; }
    double mean = sum / count, deviation = sqrt(squares / count - mean * mean);
    for (int i = 0; i < count; i++) BLOB(p)->data[offset + i] = (float)(deviation > 0 ? (pixels[i] - mean) / deviation : 0.0);
}
