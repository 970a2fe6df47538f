/*
 * Stand-in for ole32.dll's CoCreateInstance, for running CommTools under Mono on Linux. Mono's COM
 * activation calls it, and aborts the process when it fails, so it always hands out the one
 * stand-in IAppVisibility object. That object answers from the environment variable
 * SHELL_STANDIN that user32's stand-in shell holds: desktop (also when unset), startmenu,
 * metroapp or none.
 */
#include <string.h>
#include "shellmode.h"

#define S_OK 0
#define E_NOINTERFACE ((int)0x80004002)
#define MAV_NO_APP_VISIBLE 1
#define MAV_APP_VISIBLE 2

typedef struct
{
    unsigned char bytes[16];
} GUID;

/* {00000000-0000-0000-C000-000000000046} */
static const GUID IID_IUnknown = { { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
/* {2246EA2D-CAEA-4444-A3C4-6DE827E44313}, in memory order */
static const GUID IID_IAppVisibility = { { 0x2D, 0xEA, 0x46, 0x22, 0xEA, 0xCA, 0x44, 0x44, 0xA3, 0xC4, 0x6D, 0xE8, 0x27, 0xE4, 0x43, 0x13 } };

typedef struct AppVisibility AppVisibility;

typedef struct
{
    int (*QueryInterface)(AppVisibility *self, const GUID *iid, void **object);
    unsigned int (*AddRef)(AppVisibility *self);
    unsigned int (*Release)(AppVisibility *self);
    int (*GetAppVisibilityOnMonitor)(AppVisibility *self, void *monitor, int *mode);
    int (*IsLauncherVisible)(AppVisibility *self, int *visible);
} AppVisibilityVtbl;

struct AppVisibility
{
    const AppVisibilityVtbl *vtbl;
};

static int QueryInterface(AppVisibility *self, const GUID *iid, void **object)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) == 0 || memcmp(iid, &IID_IAppVisibility, sizeof(GUID)) == 0)
    {
        *object = self;
        return S_OK;
    }
    *object = NULL;
    return E_NOINTERFACE;
}

/* The object is static, so the reference count is not kept. */
static unsigned int AddRef(AppVisibility *self)
{
    return 1;
}

static unsigned int Release(AppVisibility *self)
{
    return 1;
}

static int GetAppVisibilityOnMonitor(AppVisibility *self, void *monitor, int *mode)
{
    *mode = IsMode("metroapp") ? MAV_APP_VISIBLE : MAV_NO_APP_VISIBLE;
    return S_OK;
}

static int IsLauncherVisible(AppVisibility *self, int *visible)
{
    *visible = IsMode("startmenu");
    return S_OK;
}

static const AppVisibilityVtbl appVisibilityVtbl =
{
    QueryInterface, AddRef, Release, GetAppVisibilityOnMonitor, IsLauncherVisible
};

static AppVisibility appVisibility = { &appVisibilityVtbl };

int CoCreateInstance(const GUID *clsid, void *outer, unsigned int context, const GUID *iid, void **object)
{
    *object = &appVisibility;
    return S_OK;
}
