/*
 * STAND-IN for the wgpu-native GPU driver library (libwgpu_native.so).
 *
 * Neither wgpu-native nor a GPU (or Mesa lavapipe) can be had on this machine, so this
 * small C library takes their place under Lornera's WgpuNative backend (part 006). It
 * exports every function that WgpuNativeMethods imports, with the webgpu.h / wgpu.h
 * calling conventions and struct layouts that backend passes. It hands out handles,
 * calls the adapter, device, buffer-map, log and uncaptured-error callbacks, and keeps
 * the bytes of buffers and textures (mip 0) so that queue writes, buffer mapping and
 * texture-to-buffer copies return what was written. It checks a few things a driver
 * checks (write and copy bounds, row alignment, shader entry points, attachment sizes,
 * features) and reports them as validation errors. It compiles no shader and draws
 * nothing: render and compute passes are accepted and leave every byte as it was.
 *
 * Build: make -C stubs/wgpu-native   (gcc -shared -fPIC -O2 -fvisibility=hidden -o libwgpu_native.so wgpu_native_stub.c -lpthread)
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))

/* ---- the webgpu.h shapes the backend passes --------------------------------------- */

typedef struct { const char *data; size_t length; } SV;
typedef struct { void *next; uint32_t sType; } Chained;
typedef struct { void *next; uint32_t mode; void *callback; void *u1; void *u2; } CallbackInfo;
typedef struct { uint32_t width, height, depth; } Extent3D;

typedef struct {
    void *next; SV label; size_t requiredFeatureCount; const int *requiredFeatures; const void *requiredLimits;
    struct { void *next; SV label; } defaultQueue;
    CallbackInfo lost;
    struct { void *next; void *callback; void *u1; void *u2; } error;
} DeviceDescriptor;

typedef struct { void *next; SV label; uint64_t usage; uint64_t size; uint32_t mappedAtCreation; } BufferDescriptor;
typedef struct {
    void *next; SV label; uint64_t usage; int dimension; Extent3D size; int format;
    uint32_t mipLevelCount, sampleCount; size_t viewFormatCount; const void *viewFormats;
} TextureDescriptor;
typedef struct {
    void *next; SV label; int format, dimension;
    uint32_t baseMipLevel, mipLevelCount, baseArrayLayer, arrayLayerCount; int aspect; uint64_t usage;
} TextureViewDescriptor;
typedef struct { Chained *next; SV label; } ChainedDescriptor; /* shader module and surface descriptors */
typedef struct { Chained chain; SV code; } ShaderSourceWGSL;

typedef struct { void *next; void *module; SV entryPoint; size_t constantCount; const void *constants; size_t count; const void *items; } StageState;
typedef struct {
    void *next; uint32_t binding; uint64_t visibility; uint32_t bindingArraySize;
    struct { void *next; int type; uint32_t hasDynamicOffset; uint64_t minBindingSize; } buffer;
    struct { void *next; int type; } sampler;
    struct { void *next; int sampleType, viewDimension; uint32_t multisampled; } texture;
    struct { void *next; int access, format, viewDimension; } storageTexture;
} BindGroupLayoutEntry;
typedef struct { void *next; SV label; size_t entryCount; const BindGroupLayoutEntry *entries; } BindGroupLayoutDescriptor;

typedef struct { void *next; int format; const void *blend; uint64_t writeMask; } ColorTargetState;
typedef struct { void *next; int topology, stripIndexFormat, frontFace, cullMode; uint32_t unclippedDepth; } PrimitiveState;
typedef struct { void *next; uint32_t count, mask, alphaToCoverageEnabled; } MultisampleState;
typedef struct {
    void *next; SV label; void *layout; StageState vertex; PrimitiveState primitive;
    const void *depthStencil; MultisampleState multisample; const StageState *fragment;
} RenderPipelineDescriptor;
typedef struct { void *next; SV label; void *layout; void *computeNext; void *module; SV entryPoint; } ComputePipelineDescriptor;

typedef struct { void *next; void *view; uint32_t depthSlice; void *resolveTarget; int loadOp, storeOp; double clear[4]; } ColorAttachment;
typedef struct { void *next; void *view; } DepthStencilAttachment;
typedef struct {
    void *next; SV label; size_t colorAttachmentCount; const ColorAttachment *colorAttachments;
    const DepthStencilAttachment *depthStencilAttachment; void *occlusionQuerySet; void *timestampWrites;
} RenderPassDescriptor;

typedef struct { void *texture; uint32_t mipLevel; uint32_t x, y, z; int aspect; } TexelCopyTextureInfo;
typedef struct { uint64_t offset; uint32_t bytesPerRow, rowsPerImage; } TexelCopyBufferLayout;
typedef struct { TexelCopyBufferLayout layout; void *buffer; } TexelCopyBufferInfo;

typedef struct {
    void *next; uint64_t usages; size_t formatCount; int *formats;
    size_t presentModeCount; int *presentModes; size_t alphaModeCount; int *alphaModes;
} SurfaceCapabilities;
typedef struct {
    void *next; void *device; int format; uint64_t usage; uint32_t width, height;
    size_t viewFormatCount; const void *viewFormats; int alphaMode, presentMode;
} SurfaceConfiguration;
typedef struct { void *next; void *texture; int status; } SurfaceTexture;

typedef void (*RequestCallback)(int status, void *handle, SV message, void *u1, void *u2);
typedef void (*MapCallback)(int status, SV message, void *u1, void *u2);
typedef void (*DeviceCallback)(void *const *device, int kind, SV message, void *u1, void *u2);
typedef void (*LogCallback)(int level, SV message, void *userdata);

/* webgpu.h values used here */
enum { STATUS_SUCCESS = 1, STATUS_ERROR = 3, ERROR_VALIDATION = 2, LOST_DESTROYED = 2, MODE_SPONTANEOUS = 3 };
enum { LOG_ERROR = 1, LOG_INFO = 3 };
enum { FEATURE_BC = 4, FEATURE_ASTC = 7 };
enum { STYPE_WGSL = 2, STYPE_METAL = 4, STYPE_WAYLAND = 7 };
enum { MAP_READ = 1, USAGE_MAP_READ = 1 };

/* ---- objects ------------------------------------------------------------------------ */

enum Kind { K_INSTANCE = 1, K_ADAPTER, K_DEVICE, K_QUEUE, K_BUFFER, K_TEXTURE, K_VIEW, K_SAMPLER, K_SHADER,
            K_LAYOUT, K_BIND_GROUP, K_PIPELINE, K_ENCODER, K_PASS, K_COMMANDS, K_SURFACE };

typedef struct Device Device;
typedef struct { int kind; int refs; Device *dev; } Obj;

struct Device {
    Obj h; int hasBC, hasASTC; Obj *queue;
    CallbackInfo lost; void *errorCallback, *errorU1, *errorU2;
};
typedef struct { Obj h; uint64_t usage, size; uint8_t *bytes; int mapState; /* 0 unmapped, 1 pending, 2 mapped */ } Buffer;
typedef struct {
    Obj h; uint32_t width, height, layers, mips, samples; int format;
    uint32_t blockBytes, blockDim; uint8_t *bytes; /* mip 0 of every layer */
} Texture;
typedef struct { Obj h; Texture *texture; uint32_t baseMip; } View;
typedef struct { Obj h; char *code; } Shader;
typedef struct Copy {
    Texture *texture; uint32_t x, y, z; Buffer *buffer; TexelCopyBufferLayout layout; Extent3D size; struct Copy *next;
} Copy;
typedef struct { Obj h; Copy *first, *last; } Commands; /* an encoder and the command buffer it finishes into */
typedef struct { Obj h; int configured, format, presentMode; uint32_t width, height; Texture *current; } Surface;

static LogCallback g_log;
static void *g_logUserdata;
static int g_logLevel = 2;
static uint64_t g_nextFuture = 1;

static void *make(size_t size, int kind, Device *dev)
{
    Obj *o = calloc(1, size);
    o->kind = kind; o->refs = 1; o->dev = dev;
    return o;
}

static void release(void *p);

static void free_copies(Copy *c)
{
    while (c) { Copy *n = c->next; release(c->texture); release(c->buffer); free(c); c = n; }
}

static void destroy(Obj *o)
{
    switch (o->kind) {
    case K_BUFFER: free(((Buffer *)o)->bytes); break;
    case K_TEXTURE: free(((Texture *)o)->bytes); break;
    case K_VIEW: release(((View *)o)->texture); break;
    case K_SHADER: free(((Shader *)o)->code); break;
    case K_ENCODER: case K_COMMANDS: free_copies(((Commands *)o)->first); break;
    case K_SURFACE: release(((Surface *)o)->current); break;
    case K_DEVICE: {
        Device *d = (Device *)o;
        if (d->lost.callback) {
            const char *m = "The device was destroyed.";
            ((DeviceCallback)d->lost.callback)((void *const *)&d, LOST_DESTROYED, (SV){ m, strlen(m) }, d->lost.u1, d->lost.u2);
        }
        release(d->queue);
        break;
    }
    }
    free(o);
}

static void release(void *p)
{
    Obj *o = p;
    if (o && --o->refs == 0) destroy(o);
}

static void log_message(int level, const char *text)
{
    if (g_log && level <= g_logLevel) g_log(level, (SV){ text, strlen(text) }, g_logUserdata);
}

/* A validation error: logged and handed to the device's uncaptured-error callback. */
static void report(Device *d, const char *format, ...)
{
    char text[512];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    log_message(LOG_ERROR, text);
    if (d && d->errorCallback)
        ((DeviceCallback)d->errorCallback)((void *const *)&d, ERROR_VALIDATION, (SV){ text, strlen(text) }, d->errorU1, d->errorU2);
}

/* ---- callbacks that wait for ProcessEvents / DevicePoll ------------------------------- */

typedef struct Pending { int isMap; void *callback, *u1, *u2; int status; void *handle; Buffer *buffer; const char *message; struct Pending *next; } Pending;
static Pending *g_first, *g_last;
static pthread_mutex_t g_gate = PTHREAD_MUTEX_INITIALIZER;

static void fire(Pending *p)
{
    const char *m = p->message ? p->message : "";
    SV message = { m, strlen(m) };
    if (p->isMap) {
        if (p->buffer->mapState == 1) p->buffer->mapState = p->status == STATUS_SUCCESS ? 2 : 0;
        ((MapCallback)p->callback)(p->status, message, p->u1, p->u2);
        release(p->buffer);
    } else {
        ((RequestCallback)p->callback)(p->status, p->handle, message, p->u1, p->u2);
    }
    free(p);
}

static uint64_t schedule(const CallbackInfo *info, int isMap, int status, void *handle, Buffer *buffer, const char *message)
{
    Pending *p = calloc(1, sizeof *p);
    *p = (Pending){ isMap, info->callback, info->u1, info->u2, status, handle, buffer, message, NULL };
    if (buffer) buffer->h.refs++;
    if (info->mode == MODE_SPONTANEOUS) { fire(p); return g_nextFuture++; }
    pthread_mutex_lock(&g_gate);
    if (g_last) g_last->next = p; else g_first = p;
    g_last = p;
    uint64_t future = g_nextFuture++;
    pthread_mutex_unlock(&g_gate);
    return future;
}

static int fire_pending(void)
{
    int fired = 0;
    for (;;) {
        pthread_mutex_lock(&g_gate);
        Pending *p = g_first;
        if (p) { g_first = p->next; if (!g_first) g_last = NULL; }
        pthread_mutex_unlock(&g_gate);
        if (!p) return fired;
        fire(p);
        fired++;
    }
}

/* ---- instance, adapter, device ------------------------------------------------------ */

API uint32_t wgpuGetVersion(void) { return 0; /* a stand-in, not a wgpu-native release */ }
API void wgpuSetLogCallback(LogCallback callback, void *userdata) { g_log = callback; g_logUserdata = userdata; }
API void wgpuSetLogLevel(int level) { g_logLevel = level; }

API void *wgpuCreateInstance(const void *descriptor)
{
    (void)descriptor;
    log_message(LOG_INFO, "wgpu-native stand-in: no GPU; resources keep their bytes, passes draw nothing.");
    return make(sizeof(Obj), K_INSTANCE, NULL);
}

API void wgpuInstanceRelease(void *instance) { release(instance); }
API void wgpuInstanceProcessEvents(void *instance) { (void)instance; fire_pending(); }

API uint64_t wgpuInstanceRequestAdapter(void *instance, const void *options, CallbackInfo info)
{
    (void)instance; (void)options;
    return schedule(&info, 0, STATUS_SUCCESS, make(sizeof(Obj), K_ADAPTER, NULL), NULL, NULL);
}

API uint32_t wgpuAdapterHasFeature(void *adapter, int feature) { (void)adapter; return feature == FEATURE_BC || feature == FEATURE_ASTC; }
API void wgpuAdapterRelease(void *adapter) { release(adapter); }

API uint64_t wgpuAdapterRequestDevice(void *adapter, const DeviceDescriptor *desc, CallbackInfo info)
{
    Device *d = make(sizeof(Device), K_DEVICE, NULL);
    d->h.dev = d;
    for (size_t i = 0; desc && i < desc->requiredFeatureCount; i++) {
        int f = desc->requiredFeatures[i];
        if (!wgpuAdapterHasFeature(adapter, f)) {
            free(d);
            return schedule(&info, 0, STATUS_ERROR, NULL, NULL, "A required feature is not supported by the adapter.");
        }
        if (f == FEATURE_BC) d->hasBC = 1;
        if (f == FEATURE_ASTC) d->hasASTC = 1;
    }
    if (desc) {
        d->lost = desc->lost;
        d->errorCallback = desc->error.callback; d->errorU1 = desc->error.u1; d->errorU2 = desc->error.u2;
    }
    d->queue = make(sizeof(Obj), K_QUEUE, d);
    return schedule(&info, 0, STATUS_SUCCESS, d, NULL, NULL);
}

API void *wgpuDeviceGetQueue(Device *device) { device->queue->refs++; return device->queue; }
API uint64_t wgpuDeviceGetLostFuture(Device *device) { (void)device; return g_nextFuture++; }
API uint32_t wgpuDevicePoll(Device *device, uint32_t wait, const void *submissionIndex)
{
    (void)device; (void)wait; (void)submissionIndex;
    fire_pending();
    return 1; /* the queue is always empty: work runs at submit */
}
API void wgpuDeviceRelease(void *device) { release(device); }
API void wgpuQueueRelease(void *queue) { release(queue); }

/* ---- buffers ------------------------------------------------------------------------ */

API void *wgpuDeviceCreateBuffer(Device *device, const BufferDescriptor *desc)
{
    Buffer *b = make(sizeof(Buffer), K_BUFFER, device);
    b->usage = desc->usage; b->size = desc->size;
    b->bytes = calloc(1, desc->size ? desc->size : 1);
    if (desc->mappedAtCreation) b->mapState = 2;
    return b;
}

API void wgpuBufferRelease(void *buffer) { release(buffer); }

API void wgpuQueueWriteBuffer(Obj *queue, Buffer *buffer, uint64_t offset, const void *data, size_t size)
{
    if (offset + size > buffer->size) {
        report(queue->dev, "Queue::write_buffer: %zu bytes at offset %llu overrun a buffer of %llu bytes.",
               size, (unsigned long long)offset, (unsigned long long)buffer->size);
        return;
    }
    if (buffer->mapState) { report(queue->dev, "Queue::write_buffer: the buffer is mapped."); return; }
    memcpy(buffer->bytes + offset, data, size);
}

API uint64_t wgpuBufferMapAsync(Buffer *buffer, uint64_t mode, size_t offset, size_t size, CallbackInfo info)
{
    const char *error = NULL;
    if (!(mode & MAP_READ) || !(buffer->usage & USAGE_MAP_READ)) error = "Buffer::map_async: the buffer cannot be mapped for reading.";
    else if (offset + size > buffer->size) error = "Buffer::map_async: the range is outside the buffer.";
    else if (buffer->mapState) error = "Buffer::map_async: the buffer is already mapped.";
    if (error) { report(buffer->h.dev, "%s", error); return schedule(&info, 1, STATUS_ERROR, NULL, buffer, error); }
    buffer->mapState = 1;
    return schedule(&info, 1, STATUS_SUCCESS, NULL, buffer, NULL);
}

API void *wgpuBufferGetMappedRange(Buffer *buffer, size_t offset, size_t size)
{
    if (buffer->mapState != 2 || offset + size > buffer->size) return NULL;
    return buffer->bytes + offset;
}

API void wgpuBufferUnmap(Buffer *buffer) { buffer->mapState = 0; }

/* ---- textures, views, samplers ------------------------------------------------------ */

/* Bytes per texel (or per 4x4 block for the compressed formats), by WGPUTextureFormat. */
static void format_layout(int format, uint32_t *blockBytes, uint32_t *blockDim)
{
    *blockDim = 1;
    switch (format) {
    case 0x01: case 0x2C: *blockBytes = 1; break;                   /* R8Unorm, Stencil8 */
    case 0x07: case 0x2D: *blockBytes = 2; break;                   /* R16Uint, Depth16Unorm */
    case 0x16: case 0x17: case 0x1B: case 0x1C:                     /* RGBA8 / BGRA8 (sRGB) */
    case 0x2E: case 0x2F: case 0x30: *blockBytes = 4; break;        /* Depth24Plus(Stencil8), Depth32Float */
    case 0x28: *blockBytes = 8; break;                              /* RGBA16Float */
    case 0x29: *blockBytes = 16; break;                             /* RGBA32Float */
    case 0x3E: case 0x3F: case 0x4A: case 0x4B: *blockBytes = 16; *blockDim = 4; break; /* BC7, ASTC 4x4 */
    default: *blockBytes = 0; break;
    }
}

static Texture *new_texture(Device *device, uint32_t width, uint32_t height, uint32_t layers, int format, uint32_t mips, uint32_t samples)
{
    Texture *t = make(sizeof(Texture), K_TEXTURE, device);
    t->width = width; t->height = height; t->layers = layers ? layers : 1; t->format = format;
    t->mips = mips ? mips : 1; t->samples = samples ? samples : 1;
    format_layout(format, &t->blockBytes, &t->blockDim);
    if (!t->blockBytes) report(device, "Device::create_texture: texture format 0x%X is not supported.", format);
    else if ((format >= 0x3E && format <= 0x3F && !device->hasBC) || (format >= 0x4A && format <= 0x4B && !device->hasASTC))
        report(device, "Device::create_texture: format 0x%X needs a feature the device was not created with.", format);
    uint64_t rowBytes = (uint64_t)((width + t->blockDim - 1) / t->blockDim) * t->blockBytes;
    uint64_t rows = (height + t->blockDim - 1) / t->blockDim;
    t->bytes = calloc(1, rowBytes * rows * t->layers + 1);
    return t;
}

static uint64_t row_bytes(const Texture *t, uint32_t width) { return (uint64_t)((width + t->blockDim - 1) / t->blockDim) * t->blockBytes; }
static uint8_t *texel(const Texture *t, uint32_t x, uint32_t y, uint32_t layer)
{
    uint64_t pitch = row_bytes(t, t->width), rows = (t->height + t->blockDim - 1) / t->blockDim;
    return t->bytes + (layer * rows + y / t->blockDim) * pitch + (uint64_t)(x / t->blockDim) * t->blockBytes;
}

static int region_fits(const Texture *t, uint32_t x, uint32_t y, uint32_t z, const Extent3D *size)
{
    return (uint64_t)x + size->width <= t->width && (uint64_t)y + size->height <= t->height
        && (uint64_t)z + (size->depth ? size->depth : 1) <= t->layers;
}

API void *wgpuDeviceCreateTexture(Device *device, const TextureDescriptor *desc)
{
    return new_texture(device, desc->size.width, desc->size.height, desc->size.depth, desc->format, desc->mipLevelCount, desc->sampleCount);
}

API void wgpuTextureRelease(void *texture) { release(texture); }

API void *wgpuTextureCreateView(Texture *texture, const TextureViewDescriptor *desc)
{
    View *v = make(sizeof(View), K_VIEW, texture->h.dev);
    v->texture = texture; texture->h.refs++;
    v->baseMip = desc ? desc->baseMipLevel : 0;
    return v;
}

API void wgpuTextureViewRelease(void *view) { release(view); }

API void wgpuQueueWriteTexture(Obj *queue, const TexelCopyTextureInfo *dst, const uint8_t *data, size_t dataSize,
                               const TexelCopyBufferLayout *layout, const Extent3D *size)
{
    Texture *t = dst->texture;
    if (!region_fits(t, dst->x, dst->y, dst->z, size)) { report(queue->dev, "Queue::write_texture: the region is outside the texture."); return; }
    if (dst->mipLevel != 0 || !t->blockBytes) return; /* only mip 0 is kept */
    uint64_t rowBytes = row_bytes(t, size->width), rows = (size->height + t->blockDim - 1) / t->blockDim;
    uint64_t perImage = (uint64_t)layout->bytesPerRow * (layout->rowsPerImage ? layout->rowsPerImage : rows);
    uint32_t layers = size->depth ? size->depth : 1;
    if (rows && layout->offset + (layers - 1) * perImage + (rows - 1) * layout->bytesPerRow + rowBytes > dataSize) {
        report(queue->dev, "Queue::write_texture: %zu bytes of data are too few for the region.", dataSize);
        return;
    }
    for (uint32_t z = 0; z < layers; z++)
        for (uint64_t r = 0; r < rows; r++)
            memcpy(texel(t, dst->x, dst->y + (uint32_t)r * t->blockDim, dst->z + z),
                   data + layout->offset + z * perImage + r * layout->bytesPerRow, rowBytes);
}

API void *wgpuDeviceCreateSampler(Device *device, const void *desc) { (void)desc; return make(sizeof(Obj), K_SAMPLER, device); }
API void wgpuSamplerRelease(void *sampler) { release(sampler); }

/* ---- shaders, layouts, bind groups, pipelines --------------------------------------- */

API void *wgpuDeviceCreateShaderModule(Device *device, const ChainedDescriptor *desc)
{
    Shader *s = make(sizeof(Shader), K_SHADER, device);
    const ShaderSourceWGSL *wgsl = (const ShaderSourceWGSL *)desc->next;
    if (!wgsl || wgsl->chain.sType != STYPE_WGSL) {
        report(device, "Device::create_shader_module: no WGSL source is chained to the descriptor.");
        s->code = calloc(1, 1);
        return s;
    }
    size_t n = wgsl->code.length == SIZE_MAX ? strlen(wgsl->code.data) : wgsl->code.length;
    s->code = malloc(n + 1);
    memcpy(s->code, wgsl->code.data, n);
    s->code[n] = 0;
    return s;
}

API void wgpuShaderModuleRelease(void *module) { release(module); }

/* True when the WGSL declares "fn <name>(". */
static int declares_entry(const Shader *s, SV name)
{
    if (!s || !name.data || !name.length) return 0;
    for (const char *p = strstr(s->code, "fn "); p; p = strstr(p + 3, "fn ")) {
        const char *q = p + 3;
        while (*q == ' ' || *q == '\t') q++;
        if (strncmp(q, name.data, name.length) != 0) continue;
        q += name.length;
        while (*q == ' ' || *q == '\t') q++;
        if (*q == '(') return 1;
    }
    return 0;
}

static int check_stage(Device *device, const char *what, void *module, SV entry)
{
    if (declares_entry(module, entry)) return 1;
    report(device, "Device::create_%s_pipeline: the shader module has no entry point '%.*s'.", what, (int)entry.length, entry.data ? entry.data : "");
    return 0;
}

API void *wgpuDeviceCreateRenderPipeline(Device *device, const RenderPipelineDescriptor *desc)
{
    if (check_stage(device, "render", desc->vertex.module, desc->vertex.entryPoint) && desc->fragment)
        check_stage(device, "render", desc->fragment->module, desc->fragment->entryPoint);
    return make(sizeof(Obj), K_PIPELINE, device);
}

API void *wgpuDeviceCreateComputePipeline(Device *device, const ComputePipelineDescriptor *desc)
{
    check_stage(device, "compute", desc->module, desc->entryPoint);
    return make(sizeof(Obj), K_PIPELINE, device);
}

/* Each entry must say exactly one kind of binding: a buffer, sampler, texture or storage texture. */
API void *wgpuDeviceCreateBindGroupLayout(Device *device, const BindGroupLayoutDescriptor *desc)
{
    for (size_t i = 0; i < desc->entryCount; i++) {
        const BindGroupLayoutEntry *e = &desc->entries[i];
        int kinds = (e->buffer.type != 0) + (e->sampler.type != 0) + (e->texture.sampleType != 0) + (e->storageTexture.access != 0);
        if (kinds != 1)
            report(device, "Device::create_bind_group_layout: binding %u declares %d binding types; it needs exactly one.", e->binding, kinds);
    }
    return make(sizeof(Obj), K_LAYOUT, device);
}
API void *wgpuDeviceCreatePipelineLayout(Device *device, const void *desc) { (void)desc; return make(sizeof(Obj), K_LAYOUT, device); }
API void *wgpuDeviceCreateBindGroup(Device *device, const void *desc) { (void)desc; return make(sizeof(Obj), K_BIND_GROUP, device); }
API void wgpuRenderPipelineRelease(void *p) { release(p); }
API void wgpuComputePipelineRelease(void *p) { release(p); }
API void wgpuBindGroupRelease(void *p) { release(p); }
API void wgpuBindGroupLayoutRelease(void *p) { release(p); }
API void wgpuPipelineLayoutRelease(void *p) { release(p); }

/* ---- encoding and submission -------------------------------------------------------- */

API void *wgpuDeviceCreateCommandEncoder(Device *device, const void *desc) { (void)desc; return make(sizeof(Commands), K_ENCODER, device); }
API void wgpuCommandEncoderRelease(void *encoder) { release(encoder); }
API void wgpuCommandBufferRelease(void *commands) { release(commands); }

API void wgpuCommandEncoderCopyTextureToBuffer(Commands *encoder, const TexelCopyTextureInfo *src, const TexelCopyBufferInfo *dst, const Extent3D *size)
{
    Copy *c = calloc(1, sizeof *c);
    *c = (Copy){ src->texture, src->x, src->y, src->z, dst->buffer, dst->layout, *size, NULL };
    c->texture->h.refs++; c->buffer->h.refs++;
    if (src->mipLevel != 0) report(encoder->h.dev, "CommandEncoder::copy_texture_to_buffer: the stand-in keeps mip 0 only.");
    if (encoder->last) encoder->last->next = c; else encoder->first = c;
    encoder->last = c;
}

API void *wgpuCommandEncoderFinish(Commands *encoder, const void *desc)
{
    (void)desc;
    Commands *done = make(sizeof(Commands), K_COMMANDS, encoder->h.dev);
    done->first = encoder->first; done->last = encoder->last;
    encoder->first = encoder->last = NULL;
    return done;
}

static void run_copy(Device *device, const Copy *c)
{
    Texture *t = c->texture;
    Buffer *b = c->buffer;
    uint64_t rowBytes = row_bytes(t, c->size.width), rows = (c->size.height + t->blockDim - 1) / t->blockDim;
    uint32_t layers = c->size.depth ? c->size.depth : 1;
    uint64_t perImage = (uint64_t)c->layout.bytesPerRow * (c->layout.rowsPerImage ? c->layout.rowsPerImage : rows);
    if (!region_fits(t, c->x, c->y, c->z, &c->size)) { report(device, "copy_texture_to_buffer: the region is outside the texture."); return; }
    if (rows > 1 && c->layout.bytesPerRow % 256 != 0) { report(device, "copy_texture_to_buffer: bytesPerRow %u is not a multiple of 256.", c->layout.bytesPerRow); return; }
    if (rows && c->layout.offset + (layers - 1) * perImage + (rows - 1) * c->layout.bytesPerRow + rowBytes > b->size) {
        report(device, "copy_texture_to_buffer: the copy overruns the buffer.");
        return;
    }
    if (b->mapState) { report(device, "copy_texture_to_buffer: the buffer is mapped."); return; }
    for (uint32_t z = 0; z < layers; z++)
        for (uint64_t r = 0; r < rows; r++)
            memcpy(b->bytes + c->layout.offset + z * perImage + r * c->layout.bytesPerRow,
                   texel(t, c->x, c->y + (uint32_t)r * t->blockDim, c->z + z), rowBytes);
}

API void wgpuQueueSubmit(Obj *queue, size_t count, Commands *const *commands)
{
    for (size_t i = 0; i < count; i++) {
        for (const Copy *c = commands[i]->first; c; c = c->next) run_copy(queue->dev, c);
        free_copies(commands[i]->first);
        commands[i]->first = commands[i]->last = NULL;
    }
}

static uint32_t view_width(const View *v) { uint32_t w = v->texture->width >> v->baseMip; return w ? w : 1; }
static uint32_t view_height(const View *v) { uint32_t h = v->texture->height >> v->baseMip; return h ? h : 1; }

/* Checks what a driver checks of the attachments; the pass itself draws nothing. */
API void *wgpuCommandEncoderBeginRenderPass(Commands *encoder, const RenderPassDescriptor *desc)
{
    Device *d = encoder->h.dev;
    const View *first = NULL;
    for (size_t i = 0; i <= desc->colorAttachmentCount; i++) {
        const View *views[2] = { NULL, NULL };
        if (i < desc->colorAttachmentCount) {
            views[0] = desc->colorAttachments[i].view;
            views[1] = desc->colorAttachments[i].resolveTarget;
            if (!views[0]) { report(d, "CommandEncoder::begin_render_pass: color attachment %zu has no view.", i); continue; }
        } else if (desc->depthStencilAttachment) {
            views[0] = desc->depthStencilAttachment->view;
        }
        for (int k = 0; k < 2; k++) {
            if (!views[k]) continue;
            if (!first) first = views[k];
            else if (view_width(views[k]) != view_width(first) || view_height(views[k]) != view_height(first))
                report(d, "CommandEncoder::begin_render_pass: attachments differ in size (%ux%u and %ux%u).",
                       view_width(first), view_height(first), view_width(views[k]), view_height(views[k]));
        }
    }
    return make(sizeof(Obj), K_PASS, d);
}

API void *wgpuCommandEncoderBeginComputePass(Commands *encoder, const void *desc) { (void)desc; return make(sizeof(Obj), K_PASS, encoder->h.dev); }

API void wgpuRenderPassEncoderSetPipeline(void *pass, void *pipeline) { (void)pass; (void)pipeline; }
API void wgpuRenderPassEncoderSetBindGroup(void *pass, uint32_t index, void *group, size_t count, const uint32_t *offsets) { (void)pass; (void)index; (void)group; (void)count; (void)offsets; }
API void wgpuRenderPassEncoderSetVertexBuffer(void *pass, uint32_t slot, void *buffer, uint64_t offset, uint64_t size) { (void)pass; (void)slot; (void)buffer; (void)offset; (void)size; }
API void wgpuRenderPassEncoderSetIndexBuffer(void *pass, void *buffer, uint32_t format, uint64_t offset, uint64_t size) { (void)pass; (void)buffer; (void)format; (void)offset; (void)size; }
API void wgpuRenderPassEncoderSetViewport(void *pass, float x, float y, float w, float h, float mn, float mx) { (void)pass; (void)x; (void)y; (void)w; (void)h; (void)mn; (void)mx; }
API void wgpuRenderPassEncoderSetScissorRect(void *pass, uint32_t x, uint32_t y, uint32_t w, uint32_t h) { (void)pass; (void)x; (void)y; (void)w; (void)h; }
API void wgpuRenderPassEncoderDraw(void *pass, uint32_t vc, uint32_t ic, uint32_t fv, uint32_t fi) { (void)pass; (void)vc; (void)ic; (void)fv; (void)fi; }
API void wgpuRenderPassEncoderDrawIndexed(void *pass, uint32_t ic, uint32_t n, uint32_t fi, int32_t bv, uint32_t fin) { (void)pass; (void)ic; (void)n; (void)fi; (void)bv; (void)fin; }
API void wgpuRenderPassEncoderDrawIndirect(void *pass, void *buffer, uint64_t offset) { (void)pass; (void)buffer; (void)offset; }
API void wgpuRenderPassEncoderDrawIndexedIndirect(void *pass, void *buffer, uint64_t offset) { (void)pass; (void)buffer; (void)offset; }
API void wgpuRenderPassEncoderEnd(void *pass) { (void)pass; }
API void wgpuRenderPassEncoderRelease(void *pass) { release(pass); }
API void wgpuComputePassEncoderSetPipeline(void *pass, void *pipeline) { (void)pass; (void)pipeline; }
API void wgpuComputePassEncoderSetBindGroup(void *pass, uint32_t index, void *group, size_t count, const uint32_t *offsets) { (void)pass; (void)index; (void)group; (void)count; (void)offsets; }
API void wgpuComputePassEncoderDispatchWorkgroups(void *pass, uint32_t x, uint32_t y, uint32_t z) { (void)pass; (void)x; (void)y; (void)z; }
API void wgpuComputePassEncoderEnd(void *pass) { (void)pass; }
API void wgpuComputePassEncoderRelease(void *pass) { release(pass); }

/* ---- surfaces ----------------------------------------------------------------------- */

static const int kFormats[] = { 0x1C, 0x1B, 0x16 };   /* BGRA8UnormSrgb, BGRA8Unorm, RGBA8Unorm */
static const int kPresentModes[] = { 1, 3, 4 };       /* Fifo, Immediate, Mailbox */
static const int kAlphaModes[] = { 1, 2 };            /* Opaque, Premultiplied */

static int *copy_list(const int *values, size_t count, size_t *outCount)
{
    int *list = malloc(count * sizeof *list);
    memcpy(list, values, count * sizeof *list);
    *outCount = count;
    return list;
}

static int listed(const int *values, size_t count, int value)
{
    for (size_t i = 0; i < count; i++) if (values[i] == value) return 1;
    return 0;
}

API void *wgpuInstanceCreateSurface(void *instance, const ChainedDescriptor *desc)
{
    (void)instance;
    const Chained *source = desc->next;
    if (!source || source->sType < STYPE_METAL || source->sType > STYPE_WAYLAND) {
        log_message(LOG_ERROR, "Instance::create_surface: no known surface source is chained to the descriptor.");
        return NULL;
    }
    return make(sizeof(Surface), K_SURFACE, NULL);
}

API int wgpuSurfaceGetCapabilities(Surface *surface, void *adapter, SurfaceCapabilities *caps)
{
    (void)surface; (void)adapter;
    caps->usages = 0x10 | 0x01; /* RenderAttachment | CopySrc */
    caps->formats = copy_list(kFormats, 3, &caps->formatCount);
    caps->presentModes = copy_list(kPresentModes, 3, &caps->presentModeCount);
    caps->alphaModes = copy_list(kAlphaModes, 2, &caps->alphaModeCount);
    return STATUS_SUCCESS;
}

API void wgpuSurfaceCapabilitiesFreeMembers(SurfaceCapabilities caps)
{
    free(caps.formats); free(caps.presentModes); free(caps.alphaModes);
}

API void wgpuSurfaceConfigure(Surface *surface, const SurfaceConfiguration *config)
{
    Device *d = config->device;
    if (!config->width || !config->height || !listed(kFormats, 3, config->format)
        || (config->presentMode && !listed(kPresentModes, 3, config->presentMode))
        || (config->alphaMode && !listed(kAlphaModes, 2, config->alphaMode))) {
        report(d, "Surface::configure: %ux%u, format 0x%X, present mode %d or alpha mode %d is not supported.",
               config->width, config->height, config->format, config->presentMode, config->alphaMode);
        return;
    }
    surface->h.dev = d;
    surface->configured = 1;
    surface->width = config->width; surface->height = config->height;
    surface->format = config->format; surface->presentMode = config->presentMode;
    release(surface->current);
    surface->current = NULL;
}

API void wgpuSurfaceGetCurrentTexture(Surface *surface, SurfaceTexture *out)
{
    out->texture = NULL;
    out->status = 8; /* Error */
    if (!surface->configured) return;
    if (!surface->current)
        surface->current = new_texture(surface->h.dev, surface->width, surface->height, 1, surface->format, 1, 1);
    surface->current->h.refs++;
    out->texture = surface->current;
    out->status = 1; /* SuccessOptimal */
}

API void wgpuSurfacePresent(Surface *surface)
{
    if (!surface->current) { report(surface->h.dev, "Surface::present: there is no current texture."); return; }
    release(surface->current); /* the next frame gets a fresh swapchain texture */
    surface->current = NULL;
}

API void wgpuSurfaceUnconfigure(Surface *surface)
{
    surface->configured = 0;
    release(surface->current);
    surface->current = NULL;
}

API void wgpuSurfaceRelease(void *surface) { release(surface); }
