/*
 * calm.c - stand-in for the vendor licence library calm64.dll and its
 * licence server, built as libcalm64.so so Mono can resolve
 * [DllImport("calm64.dll")] on Linux.
 *
 * It ALWAYS REFUSES activation. It makes no keys, reads and writes no
 * licence files, and no setting, date or file lets anything pass: the
 * licence status is always 0 (NotLicensed).
 *
 * Build: gcc -shared -fPIC -O2 -o libcalm64.so stubs/calm/calm.c
 * Signatures follow src/Belvofen/CALM.cs (ANSI char*, Win32 BOOL = int).
 */
#define _DEFAULT_SOURCE /* gethostname under -std=c99 */
#include <stdio.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/utsname.h>

#define EXPORT __attribute__((visibility("default")))
#define NOT_LICENSED 0

/* Mirrors CALM.LicenceInfo (LayoutKind.Sequential, natural alignment). */
typedef struct {
    char *Raw, *AppName, *UID, *Type, *AppID, *ClientName, *AppType, *AppVersion, *Limits;
    int Deadline;
    char *LicenceKey;
    int PoolTime;
    int LicType;
} LicenceInfo;

typedef void (*calm_callback)(void *param, int nOldState, int nNewState);

static char empty[] = "";
static const char *last_error = "";
/* Stored only: this library's status never changes (always NotLicensed),
 * so there is no state change on which the callback would be invoked. */
static calm_callback cb_func;
static void *cb_param;

static void copy_out(char *dst, size_t cap, const char *src)
{
    if (dst && cap) snprintf(dst, cap, "%s", src ? src : "");
}

/* FNV-1a 64-bit, continued from h. */
static uint64_t fnv1a(uint64_t h, const char *s)
{
    for (; *s; s++) { h ^= (unsigned char)*s; h *= 0x100000001b3ULL; }
    return h;
}

static void read_machine_id(char *buf, size_t cap)
{
    static const char *paths[] = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
    buf[0] = '\0';
    for (size_t i = 0; i < sizeof paths / sizeof *paths && !buf[0]; i++) {
        FILE *f = fopen(paths[i], "r");
        if (!f) continue;
        if (!fgets(buf, (int)cap, f)) buf[0] = '\0';
        fclose(f);
        buf[strcspn(buf, "\r\n")] = '\0';
    }
}

static void read_hostname(char *buf, size_t cap)
{
    if (gethostname(buf, cap) != 0) buf[0] = '\0';
    buf[cap - 1] = '\0';
}

EXPORT void CALMInit(const unsigned char *pProp, const unsigned char *pValue) { (void)pProp; (void)pValue; }

EXPORT void CALMGetVersion(uint32_t *dwHigh, uint32_t *dwLow)
{
    if (dwHigh) *dwHigh = 2;
    if (dwLow) *dwLow = 0;
}

EXPORT void SetCallBack(calm_callback callBack, void *param) { cb_func = callBack; cb_param = param; }

EXPORT int SetAppTypeAndVersion(const char *sAppType, const char *sAppVersion) { (void)sAppType; (void)sAppVersion; return 1; }
EXPORT int SetLicenceFilePath(const char *sPath) { (void)sPath; return 1; }
/* Accepted, but does not change what GetLicenceStatus reports. */
EXPORT int SetInitialStatus(int nInitialStatus) { (void)nInitialStatus; return 1; }
EXPORT int SetServerData(const char *sIpAddress, int nPort) { (void)sIpAddress; (void)nPort; return 1; }
EXPORT int SetProxy(int bUseProxy, const char *sAddr, int nPort, const char *sUser, const char *sPassword)
{
    (void)bUseProxy; (void)sAddr; (void)nPort; (void)sUser; (void)sPassword;
    return 1;
}
EXPORT int Start(void) { return 1; }
EXPORT int Stop(void) { return 1; }

EXPORT int Activate(const char *sAppId, const char *sClientName, const char *sHostUID, int bUpgrade)
{
    (void)sAppId; (void)sClientName; (void)sHostUID; (void)bUpgrade;
    last_error = "Activation refused: no licence server is available (stand-in library)";
    return 0;
}

EXPORT int FileActivate(const char *sSourceFile)
{
    (void)sSourceFile;
    last_error = "Activation refused: the activation file could not be accepted (stand-in library)";
    return 0;
}

EXPORT int GetAppLicense(const char *sAppType, const char *sVersion, const char *sAppId,
                         const char *sClientName, int bUpgrade, LicenceInfo *pLicInfo)
{
    (void)sAppType; (void)sVersion; (void)sAppId; (void)sClientName; (void)bUpgrade; (void)pLicInfo;
    last_error = "Activation refused: no licence server is available (stand-in library)";
    return 0;
}

EXPORT int GetLocalId(char *sbLocalUID)
{
    char id[256];
    read_machine_id(id, sizeof id);
    if (!id[0]) read_hostname(id, sizeof id);
    char out[40];
    snprintf(out, sizeof out, "%016llx", (unsigned long long)fnv1a(0xcbf29ce484222325ULL, id));
    copy_out(sbLocalUID, 128, out);
    return 1;
}

EXPORT int GetLicenceStatus(void) { return NOT_LICENSED; }

EXPORT int GetLicence(LicenceInfo *p)
{
    if (!p) return 0;
    p->Raw = p->AppName = p->UID = p->Type = p->AppID = empty;
    p->ClientName = p->AppType = p->AppVersion = p->Limits = p->LicenceKey = empty;
    p->Deadline = p->PoolTime = p->LicType = 0;
    return 1;
}

/* No licence is ever found; the struct is left untouched. */
EXPORT int LoadLicence(const char *sFilePath, LicenceInfo *pLicInfo)
{
    (void)sFilePath; (void)pLicInfo;
    last_error = "Licence file not found or not valid (stand-in library)";
    return 0;
}

EXPORT int SaveLicence(const char *sFilePath, const LicenceInfo *pLicInfo) { (void)sFilePath; (void)pLicInfo; return 0; }
EXPORT int ValidateLicenseProcess(const LicenceInfo *pLicInfo, int bOK) { (void)pLicInfo; (void)bOK; return 0; }

EXPORT int AppPool(const LicenceInfo *pLicInfo, int *bOK)
{
    (void)pLicInfo;
    if (bOK) *bOK = 0;
    return 0;
}

EXPORT void GetLastErrorText(char *sbText) { copy_out(sbText, 512, last_error); }
EXPORT void GetTraceRX(char *sbText) { copy_out(sbText, 10240, ""); }

EXPORT void GetLocalHardwareSignature(char *sbText)
{
    char mid[256], host[256], out[160];
    struct utsname u;
    read_machine_id(mid, sizeof mid);
    read_hostname(host, sizeof host);
    uint64_t h = fnv1a(0x84222325cbf29ce4ULL, host);
    h = fnv1a(h, "|");
    h = fnv1a(h, mid);
    if (uname(&u) == 0) { h = fnv1a(h, u.machine); h = fnv1a(h, u.sysname); }
    else u.machine[0] = '\0';
    snprintf(out, sizeof out, "%s-%016llx", u.machine[0] ? u.machine : "unknown", (unsigned long long)h);
    copy_out(sbText, 512, out);
}
