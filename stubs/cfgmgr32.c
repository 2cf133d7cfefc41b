/*
 * Stand-in for Windows' cfgmgr32.dll, for Linux test runs: built as a shared object named
 * cfgmgr32.dll on LD_LIBRARY_PATH. It lists the device instance IDs of the pnputil stand-in's
 * device list, $SystemRoot/devices.txt (instance ID, class GUID, driver name, status; tab-separated).
 * With CM_GETIDLIST_FILTER_PRESENT only present devices count, else present and absent ones;
 * removed devices never do. The list is UTF-16, each ID NUL-ended, then a final NUL; the filter
 * string is not used. IDs are ASCII.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_BUFFER_SMALL 0x1A
#define CR_FAILURE 0x13
#define CM_GETIDLIST_FILTER_PRESENT 0x00000100

/* Calls back once for each listed device ID; returns CR_FAILURE when the list can't be read. */
static int for_each_device(unsigned flags, void (*found)(const char *id, void *state), void *state)
{
    const char *root = getenv("SystemRoot");
    char path[4096], line[4096];
    if (root == NULL)
        return CR_FAILURE;
    snprintf(path, sizeof path, "%s/devices.txt", root);
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return CR_SUCCESS;
    while (fgets(line, sizeof line, file) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0' || line[0] == '#')
            continue;
        char *fields[4] = { line, "", "", "present" };
        for (int i = 1; i < 4; i++) {
            char *tab = strchr(fields[i - 1], '\t');
            if (tab == NULL)
                break;
            *tab = '\0';
            fields[i] = tab + 1;
        }
        if (strcmp(fields[3], "removed") == 0 ||
            ((flags & CM_GETIDLIST_FILTER_PRESENT) && strcmp(fields[3], "present") != 0))
            continue;
        found(fields[0], state);
    }
    fclose(file);
    return CR_SUCCESS;
}

static void count_id(const char *id, void *state)
{
    *(int *)state += (int)strlen(id) + 1;
}

struct copy_state { uint16_t *buffer; int length; int used; int overflow; };

static void copy_id(const char *id, void *state)
{
    struct copy_state *copy = state;
    size_t length = strlen(id);
    if (copy->used + (int)length + 1 >= copy->length) {
        copy->overflow = 1;
        return;
    }
    for (size_t i = 0; i <= length; i++)
        copy->buffer[copy->used++] = (unsigned char)id[i];
}

int CM_Get_Device_ID_List_Size(int *pulLen, const uint16_t *pszFilter, unsigned ulFlags)
{
    (void)pszFilter;
    if (pulLen == NULL)
        return CR_INVALID_POINTER;
    *pulLen = 1;
    return for_each_device(ulFlags, count_id, pulLen);
}

int CM_Get_Device_ID_List(const uint16_t *pszFilter, uint16_t *buffer, int bufferLen, unsigned ulFlags)
{
    (void)pszFilter;
    if (buffer == NULL)
        return CR_INVALID_POINTER;
    struct copy_state copy = { buffer, bufferLen, 0, 0 };
    int result = for_each_device(ulFlags, copy_id, &copy);
    if (result != CR_SUCCESS)
        return result;
    if (copy.overflow || bufferLen < 1)
        return CR_BUFFER_SMALL;
    buffer[copy.used] = 0;
    return CR_SUCCESS;
}
