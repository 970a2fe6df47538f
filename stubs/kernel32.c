/*
 * Stand-in for the kernel32.dll calls of CommTools' Win32Api, for running CommTools under Mono on
 * Linux: a stand-in optical drive. It ejects nothing.
 * CreateFile opens "\\.\X:" when the letter X is listed in the environment variable CDROM_STANDIN
 * (for example CDROM_STANDIN=E), else it gives INVALID_HANDLE_VALUE. DeviceIoControl with
 * IOCTL_STORAGE_EJECT_MEDIA prints that X: was ejected; CloseHandle closes the handle.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INVALID_HANDLE_VALUE ((void *)-1)
#define IOCTL_STORAGE_EJECT_MEDIA 0x2D4808u

typedef struct
{
    char letter;
} Drive;

static int IsListed(char letter)
{
    const char *listed = getenv("CDROM_STANDIN");

    for (; listed != NULL && *listed != '\0'; listed++)
    {
        if (toupper((unsigned char)*listed) == letter)
        {
            return 1;
        }
    }
    return 0;
}

void *CreateFile(const char *fileName, unsigned int access, unsigned int shareMode, void *securityAttributes,
    unsigned int creationDisposition, unsigned int flags, void *templateFile)
{
    Drive *drive;

    if (fileName == NULL || strlen(fileName) != 6 || strncmp(fileName, "\\\\.\\", 4) != 0 || fileName[5] != ':'
        || !isalpha((unsigned char)fileName[4]) || !IsListed((char)toupper((unsigned char)fileName[4])))
    {
        return INVALID_HANDLE_VALUE;
    }

    drive = malloc(sizeof(Drive));
    if (drive == NULL)
    {
        return INVALID_HANDLE_VALUE;
    }
    drive->letter = (char)toupper((unsigned char)fileName[4]);
    return drive;
}

int DeviceIoControl(void *device, unsigned int ioControlCode, void *inBuffer, unsigned int inBufferSize,
    void *outBuffer, unsigned int outBufferSize, unsigned int *bytesReturned, void *overlapped)
{
    if (device == NULL || device == INVALID_HANDLE_VALUE || ioControlCode != IOCTL_STORAGE_EJECT_MEDIA)
    {
        return 0;
    }

    if (bytesReturned != NULL)
    {
        *bytesReturned = 0;
    }
    printf("%c: ejected\n", ((Drive *)device)->letter);
    fflush(stdout);
    return 1;
}

int CloseHandle(void *handle)
{
    if (handle == NULL || handle == INVALID_HANDLE_VALUE)
    {
        return 0;
    }

    free(handle);
    return 1;
}
