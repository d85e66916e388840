/* Stand-in for the native FNA3D library: the buffer and draw functions the mod calls. Buffers are kept in
 * memory and counted while alive; a draw is checked against its buffers and counted instead of rendered,
 * together with how many of its vertices have a visible colour. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int offset, format, usage, usageIndex; } VertexElement;
typedef struct { int vertexStride, elementCount; VertexElement *elements; } VertexDeclaration;
typedef struct { void *vertexBuffer; VertexDeclaration vertexDeclaration; int vertexOffset, instanceFrequency; } VertexBufferBinding;
typedef struct { int size; uint8_t *data; } Buffer;
typedef struct { VertexBufferBinding binding; int draws, litVertices, badDraws, liveBuffers; } Device;

enum { USAGE_COLOR = 1, INDEX_32 = 1 };

void *FNA3D_CreateDevice(void) { return calloc(1, sizeof(Device)); }

void FNA3D_GetDrawStats(Device *device, int *draws, int *litVertices, int *badDraws, int *liveBuffers)
{
    *draws = device->draws;
    *litVertices = device->litVertices;
    *badDraws = device->badDraws;
    *liveBuffers = device->liveBuffers;
}

static Buffer *gen_buffer(Device *device, int size)
{
    device->liveBuffers++;
    Buffer *buffer = malloc(sizeof(Buffer));
    buffer->size = size;
    buffer->data = calloc(1, size);
    return buffer;
}

static void set_data(Device *device, Buffer *buffer, int offset, const void *data, int length)
{
    if (offset < 0 || length < 0 || offset + length > buffer->size) { device->badDraws++; return; }
    memcpy(buffer->data + offset, data, length);
}

static void dispose(Device *device, Buffer *buffer) { device->liveBuffers--; free(buffer->data); free(buffer); }

void *FNA3D_GenVertexBuffer(Device *device, uint8_t dynamic, int usage, int sizeInBytes) { return gen_buffer(device, sizeInBytes); }
void *FNA3D_GenIndexBuffer(Device *device, uint8_t dynamic, int usage, int sizeInBytes) { return gen_buffer(device, sizeInBytes); }
void FNA3D_AddDisposeVertexBuffer(Device *device, Buffer *buffer) { dispose(device, buffer); }
void FNA3D_AddDisposeIndexBuffer(Device *device, Buffer *buffer) { dispose(device, buffer); }

void FNA3D_SetVertexBufferData(Device *device, Buffer *buffer, int offsetInBytes, const void *data, int elementCount, int elementSizeInBytes, int vertexStride, int options)
{
    set_data(device, buffer, offsetInBytes, data, elementCount * elementSizeInBytes);
}

void FNA3D_SetIndexBufferData(Device *device, Buffer *buffer, int offsetInBytes, const void *data, int dataLength, int options)
{
    set_data(device, buffer, offsetInBytes, data, dataLength);
}

void FNA3D_ApplyVertexBufferBindings(Device *device, VertexBufferBinding *bindings, int numBindings, uint8_t bindingsUpdated, int baseVertex)
{
    if (numBindings > 0) device->binding = bindings[0];
}

/* Primitive types: triangle list, triangle strip, line list, line strip. */
static int index_count(int primitiveType, int primitiveCount)
{
    switch (primitiveType) {
    case 0: return primitiveCount * 3;
    case 1: return primitiveCount + 2;
    case 2: return primitiveCount * 2;
    default: return primitiveCount + 1;
    }
}

void FNA3D_DrawIndexedPrimitives(Device *device, int primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount, Buffer *indices, int indexElementSize)
{
    Buffer *vertices = device->binding.vertexBuffer;
    int stride = device->binding.vertexDeclaration.vertexStride, size = indexElementSize == INDEX_32 ? 4 : 2;
    int count = index_count(primitiveType, primitiveCount);
    if (!vertices || !indices || stride <= 0 || (startIndex + count) * size > indices->size) { device->badDraws++; return; }
    for (int i = startIndex; i < startIndex + count; i++) {
        int index = baseVertex + (size == 4 ? ((int32_t *)indices->data)[i] : ((uint16_t *)indices->data)[i]);
        if (index < minVertexIndex || index >= minVertexIndex + numVertices || (index + 1) * stride > vertices->size) { device->badDraws++; return; }
    }
    device->draws++;
    VertexDeclaration *declaration = &device->binding.vertexDeclaration;
    for (int e = 0; e < declaration->elementCount; e++) {
        if (declaration->elements[e].usage != USAGE_COLOR) continue;
        for (int v = minVertexIndex; v < minVertexIndex + numVertices && (v + 1) * stride <= vertices->size; v++)
            if (vertices->data[v * stride + declaration->elements[e].offset + 3] > 0) device->litVertices++;
    }
}
