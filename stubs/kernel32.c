/* Stand-in for kernel32's GetNativeSystemInfo and GetSystemInfo (Windows only), for BackupClient's
 * platform check: it fills wProcessorArchitecture, the SYSTEM_INFO's first field, with
 * PROCESSOR_ARCHITECTURE_AMD64 (9) in a 64-bit process and PROCESSOR_ARCHITECTURE_INTEL (0) in a 32-bit one.
 * Built by BackupClient.csproj with gcc, mapped by the <dllmap> in BackupClient's App.config. */
#include <stdint.h>

void GetNativeSystemInfo(uint16_t *lpSystemInfo)
{
    lpSystemInfo[0] = sizeof(void *) == 8 ? 9 : 0;
}

void GetSystemInfo(uint16_t *lpSystemInfo)
{
    GetNativeSystemInfo(lpSystemInfo);
}
