/*
 * Stand-in for the Windows DLLs that Module1 imports from (KERNEL32, OLEAUT32, the C and C++
 * runtimes, MFC), for a 32-bit Mono on Linux: the calls that the module makes, and no more.
 * Pointer encoding, BSTRs and the heap do real work; the calls that never return end the process
 * with a message; the MFC and _cexit calls are plain stand-ins with nothing to start or stop.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WINAPI __attribute__((stdcall))

static uintptr_t cookie;

static uintptr_t pointer_cookie(void)
{
    if (cookie == 0)
        cookie = ((uintptr_t)getpid() * 2654435761u) ^ (uintptr_t)&cookie ^ 0x5a5a5a5au;
    return cookie;
}

static uintptr_t rotate(uintptr_t value, unsigned bits)
{
    bits %= sizeof(uintptr_t) * 8;
    return bits == 0 ? value : (value >> bits) | (value << (sizeof(uintptr_t) * 8 - bits));
}

void *EncodePointer(void *ptr)
{
    uintptr_t c = pointer_cookie();
    return (void *)rotate((uintptr_t)ptr ^ c, c & 31);
}

void *DecodePointer(void *ptr)
{
    uintptr_t c = pointer_cookie();
    return (void *)(rotate((uintptr_t)ptr, sizeof(uintptr_t) * 8 - (c & 31)) ^ c);
}

/* A BSTR as Mono reads and frees it: the byte length in the 4 bytes before the characters,
   the block allocated with malloc so that free(p - 4) releases it. */
uint16_t *WINAPI SysAllocString(const uint16_t *text)
{
    uint32_t length = 0;
    char *block;
    if (text == NULL)
        return NULL;
    while (text[length] != 0)
        length++;
    block = malloc(sizeof(uint32_t) + (length + 1) * sizeof(uint16_t));
    if (block == NULL)
        return NULL;
    *(uint32_t *)block = length * sizeof(uint16_t);
    memcpy(block + sizeof(uint32_t), text, (length + 1) * sizeof(uint16_t));
    return (uint16_t *)(block + sizeof(uint32_t));
}

void *new(uint32_t size)
{
    return malloc(size == 0 ? 1 : size);
}

void delete(void *block)
{
    free(block);
}

static void end_process(const char *message)
{
    fprintf(stderr, "%s\n", message);
    fflush(stderr);
    abort();
}

void _invalid_parameter_noinfo_noreturn(void)
{
    end_process("invalid parameter");
}

void ThrowBadArrayNewLength(void)
{
    end_process("bad array new length");
}

int WINAPI AfxIsModuleDll(void)
{
    return 1;
}

void *WINAPI AfxGetInstanceHandleHelper(void)
{
    return &cookie;
}

int WINAPI InternalDllMain(void *instance, uint32_t reason, void *reserved)
{
    return 1;
}

int WINAPI RawDllMain(void *instance, uint32_t reason, void *reserved)
{
    return 1;
}

void _cexit(void)
{
}
