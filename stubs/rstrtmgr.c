/*
 * Stand-in for the Windows Restart Manager (rstrtmgr.dll), which FileUtil.WhoIsLocking calls
 * and which does not exist outside Windows. Every session works, and no process ever holds
 * a file.
 */
#include <stdint.h>

int RmStartSession(uint32_t *pSessionHandle, int dwSessionFlags, const void *strSessionKey)
{
    (void)dwSessionFlags;
    (void)strSessionKey;
    *pSessionHandle = 1;
    return 0;
}

int RmRegisterResources(uint32_t dwSessionHandle, uint32_t nFiles, const void *rgsFilenames,
                        uint32_t nApplications, const void *rgApplications,
                        uint32_t nServices, const void *rgsServiceNames)
{
    (void)dwSessionHandle; (void)nFiles; (void)rgsFilenames; (void)nApplications;
    (void)rgApplications; (void)nServices; (void)rgsServiceNames;
    return 0;
}

int RmGetList(uint32_t dwSessionHandle, uint32_t *pnProcInfoNeeded, uint32_t *pnProcInfo,
              void *rgAffectedApps, uint32_t *lpdwRebootReasons)
{
    (void)dwSessionHandle;
    (void)rgAffectedApps;
    *pnProcInfoNeeded = 0;
    *pnProcInfo = 0;
    *lpdwRebootReasons = 0;
    return 0;
}

int RmEndSession(uint32_t dwSessionHandle)
{
    (void)dwSessionHandle;
    return 0;
}
