/*
 * Stand-in for the Windows host libraries credui.dll and secur32.dll (not rebuilt here). It is built
 * into libcredui.so and libsecur32.so beside the assembly, where Mono binds the provider's DllImports.
 *
 * CredPackAuthenticationBuffer packs the user name and password in this stand-in's own plain format:
 *   uint32 user bytes, uint32 password bytes, then both strings as UTF-16 without terminators.
 * The LSA calls hand out a handle, look a package name up in a small table and take the handle back.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define STATUS_SUCCESS 0x00000000u
#define STATUS_INVALID_HANDLE 0xC0000008u
#define STATUS_NO_SUCH_PACKAGE 0xC00000FEu
#define LSA_HANDLE_MAGIC 0x4C534148u

typedef struct {
    uint16_t Length;
    uint16_t MaximumLength;
    char *Buffer;
} LSA_STRING;

static const char *packages[] = { "Negotiate", "MICROSOFT_AUTHENTICATION_PACKAGE_V1_0", "Kerberos" };

static uint32_t utf16_bytes(const uint16_t *s)
{
    uint32_t n = 0;
    while (s[n] != 0)
        n++;
    return n * 2;
}

int CredPackAuthenticationBuffer(uint32_t flags, const uint16_t *user, const uint16_t *password,
                                 uint8_t *packed, uint32_t *packed_size)
{
    (void) flags;
    if (user == NULL || password == NULL || packed_size == NULL)
        return 0;
    uint32_t user_bytes = utf16_bytes(user);
    uint32_t password_bytes = utf16_bytes(password);
    uint32_t needed = 8 + user_bytes + password_bytes;
    if (packed == NULL || *packed_size < needed) {
        *packed_size = needed;
        return 0;
    }
    memcpy(packed, &user_bytes, 4);
    memcpy(packed + 4, &password_bytes, 4);
    memcpy(packed + 8, user, user_bytes);
    memcpy(packed + 8 + user_bytes, password, password_bytes);
    *packed_size = needed;
    return 1;
}

uint32_t LsaConnectUntrusted(void **handle)
{
    uint32_t *h = malloc(sizeof *h);
    *h = LSA_HANDLE_MAGIC;
    *handle = h;
    return STATUS_SUCCESS;
}

uint32_t LsaLookupAuthenticationPackage(void *handle, const LSA_STRING *name, uint32_t *package)
{
    if (handle == NULL || *(uint32_t *) handle != LSA_HANDLE_MAGIC)
        return STATUS_INVALID_HANDLE;
    for (uint32_t i = 0; i < sizeof packages / sizeof packages[0]; i++) {
        if (strlen(packages[i]) == name->Length && memcmp(packages[i], name->Buffer, name->Length) == 0) {
            *package = i;
            return STATUS_SUCCESS;
        }
    }
    return STATUS_NO_SUCH_PACKAGE;
}

uint32_t LsaDeregisterLogonProcess(void *handle)
{
    if (handle == NULL || *(uint32_t *) handle != LSA_HANDLE_MAGIC)
        return STATUS_INVALID_HANDLE;
    *(uint32_t *) handle = 0;
    free(handle);
    return STATUS_SUCCESS;
}
