/* Stand-in for the Windows host, for tests on Linux (see README): a library, preloaded by
 * stubs/windows-host, whose uname() reports the release given in WINDOWS_VERSION ("10.0", "6.1",
 * ...). Mono takes Environment.OSVersion from that release, and the stages pick their DISM
 * commands by it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *name)
{
    int (*real_uname)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    const char *version = getenv("WINDOWS_VERSION");
    int result = real_uname(name);

    if (result == 0 && version != NULL && version[0] != '\0') {
        strncpy(name->release, version, sizeof name->release - 1);
        name->release[sizeof name->release - 1] = '\0';
    }
    return result;
}
