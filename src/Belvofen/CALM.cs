/*
 * Wraps a native licensing library, calling either calm64.dll or calm.dll depending on whether the
 * process is 64-bit, and keeps a managed copy of the licence status. The constructor initialises
 * the library and registers CallbackFunction. Through that callback the native side reports status
 * changes, which are mapped onto LicenceStatus and raised as OnStateChanged. Callers configure the
 * library through the setters and then call Start. Start may launch DoWork, which every 30 seconds
 * re-reads the licence, compares it with data from OnGetDBCurrentLicenceData, applies the
 * experimental period, reports changes and calls AppPool. Licence records cross the native
 * boundary as LicenceInfo blocks in unmanaged memory and are converted to and from LicenceData,
 * while _licStatus is shared by the callback, the checking thread and callers until Stop ends the
 * thread and then stops the library.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Belvofen
{
    /// <summary>
    /// Each construction calls CALMInit and SetCallBack again. An instance then holds the status
    /// last reported by the native callback or computed by its own checking thread, so Status can
    /// differ from a fresh GetLicenceStatus query.
    /// </summary>
    internal class CALM
    {
        /// <summary>
        /// Every native entry point is declared twice, once against calm64.dll and once against
        /// calm.dll under the same entry name. The private static wrappers further down pick
        /// between them at run time, so a new export needs both declarations plus a wrapper.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "CALMInit")]
        private static extern void CALMInit64(byte[] pProp, byte[] pValue);

        [DllImport("calm.dll", EntryPoint = "CALMInit")]
        private static extern void CALMInit32(byte[] pProp, byte[] pValue);


        [DllImport("calm64.dll", EntryPoint = "CALMGetVersion")]
        private static extern void CALMGetVersion64(ref UInt32 dwHigh, ref UInt32 dwLow);

        [DllImport("calm.dll", EntryPoint = "CALMGetVersion")]
        private static extern void CALMGetVersion32(ref UInt32 dwHigh, ref UInt32 dwLow);


        /// <summary>
        /// The callback goes across as a raw function pointer, so the marshaller keeps nothing
        /// alive on its behalf. That is why the constructor stores the delegate in a field and also
        /// holds a GCHandle to it.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "SetCallBack")]
        private static extern void SetCallBack64([MarshalAs(UnmanagedType.FunctionPtr)] IntPtr callBack, IntPtr param);

        [DllImport("calm.dll", EntryPoint = "SetCallBack")]
        private static extern void SetCallBack32([MarshalAs(UnmanagedType.FunctionPtr)] IntPtr callBack, IntPtr param);


        /// <summary>
        /// String parameters in these imports are marshalled as ANSI char pointers, so characters
        /// outside the current ANSI code page may not reach the native side unchanged.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "SetAppTypeAndVersion", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetAppTypeAndVersion64([MarshalAs(UnmanagedType.LPStr)]string sAppType, [MarshalAs(UnmanagedType.LPStr)]string sAppVersion);

        [DllImport("calm.dll", EntryPoint = "SetAppTypeAndVersion", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetAppTypeAndVersion32([MarshalAs(UnmanagedType.LPStr)]string sAppType, [MarshalAs(UnmanagedType.LPStr)]string sAppVersion);


        [DllImport("calm64.dll", EntryPoint = "SetLicenceFilePath", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetLicenceFilePath64([MarshalAs(UnmanagedType.LPStr)]string sLicenceFilePath);

        [DllImport("calm.dll", EntryPoint = "SetLicenceFilePath", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetLicenceFilePath32([MarshalAs(UnmanagedType.LPStr)]string sLicenceFilePath);


        [DllImport("calm64.dll", EntryPoint = "SetInitialStatus")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetInitialStatus64(int nInitialStatus);

        [DllImport("calm.dll", EntryPoint = "SetInitialStatus")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetInitialStatus32(int nInitialStatus);


        [DllImport("calm64.dll", EntryPoint = "SetServerData", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetServerData64([MarshalAs(UnmanagedType.LPStr)]string sIpAddress, int nPort);

        [DllImport("calm.dll", EntryPoint = "SetServerData", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetServerData32([MarshalAs(UnmanagedType.LPStr)]string sIpAddress, int nPort);

        [DllImport("calm64.dll", EntryPoint = "SetProxy", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetProxy64(bool bUseProxy, [MarshalAs(UnmanagedType.LPStr)]string sProxyAddress, int nProxyPort, [MarshalAs(UnmanagedType.LPStr)]string sProxyUser, [MarshalAs(UnmanagedType.LPStr)]string sProxyPassword);

        [DllImport("calm.dll", EntryPoint = "SetProxy", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSetProxy32(bool bUseProxy, [MarshalAs(UnmanagedType.LPStr)]string sProxyAddress, int nProxyPort, [MarshalAs(UnmanagedType.LPStr)]string sProxyUser, [MarshalAs(UnmanagedType.LPStr)]string sProxyPassword);


        [DllImport("calm64.dll", EntryPoint = "Start")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllStart64();

        [DllImport("calm.dll", EntryPoint = "Start")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllStart32();


        [DllImport("calm64.dll", EntryPoint = "Stop")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllStop64();

        [DllImport("calm.dll", EntryPoint = "Stop")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllStop32();


        [DllImport("calm64.dll", EntryPoint = "Activate", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllActivate64([MarshalAs(UnmanagedType.LPStr)]string sAppId, [MarshalAs(UnmanagedType.LPStr)]string sClientName, [MarshalAs(UnmanagedType.LPStr)]string sHostUID, bool bUpgrade);

        [DllImport("calm.dll", EntryPoint = "Activate", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllActivate32([MarshalAs(UnmanagedType.LPStr)]string sAppId, [MarshalAs(UnmanagedType.LPStr)]string sClientName, [MarshalAs(UnmanagedType.LPStr)]string sHostUID, bool bUpgrade);


        [DllImport("calm64.dll", EntryPoint = "FileActivate", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllFileActivate64([MarshalAs(UnmanagedType.LPStr)]string sSourceFile);

        [DllImport("calm.dll", EntryPoint = "FileActivate", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllFileActivate32([MarshalAs(UnmanagedType.LPStr)]string sSourceFile);


        /// <summary>
        /// The StringBuilder acts as a caller-allocated buffer that the native side writes into.
        /// Its capacity decides how much room that write gets, so the caller must size it before
        /// the call.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "GetLocalId", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllGetLocalUID64([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbGetLocalUID);

        [DllImport("calm.dll", EntryPoint = "GetLocalId", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllGetLocalUID32([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbGetLocalUID);


        /// <summary>
        /// Returns a raw int status. GetLicenceStatus maps it onto LicenceStatus and replaces
        /// values the enum does not define.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "GetLicenceStatus")]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int DllGetLicenceStatus64();

        [DllImport("calm.dll", EntryPoint = "GetLicenceStatus")]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int DllGetLicenceStatus32();


        /// <summary>
        /// pLicInfo points to a LicenceInfo block that the managed caller allocates, fills and
        /// frees. The native side reads and writes it in place.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "GetLicence")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllGetLicence64(IntPtr pLicInfo);

        [DllImport("calm.dll", EntryPoint = "GetLicence")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllGetLicence32(IntPtr pLicInfo);


        [DllImport("calm64.dll", EntryPoint = "LoadLicence", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllLoadLicence64([MarshalAs(UnmanagedType.LPStr)]string sFilePath, IntPtr pLicInfo);

        [DllImport("calm.dll", EntryPoint = "LoadLicence", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllLoadLicence32([MarshalAs(UnmanagedType.LPStr)]string sFilePath, IntPtr pLicInfo);


        [DllImport("calm64.dll", EntryPoint = "SaveLicence", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSaveLicence64([MarshalAs(UnmanagedType.LPStr)]string sFilePath, IntPtr pLicInfo);

        [DllImport("calm.dll", EntryPoint = "SaveLicence", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllSaveLicence32([MarshalAs(UnmanagedType.LPStr)]string sFilePath, IntPtr pLicInfo);


        [DllImport("calm64.dll", EntryPoint = "GetAppLicense", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllGetAppLicense64([MarshalAs(UnmanagedType.LPStr)]string sAppType, [MarshalAs(UnmanagedType.LPStr)]string sInstalledVerion, [MarshalAs(UnmanagedType.LPStr)]string sAppId, [MarshalAs(UnmanagedType.LPStr)]string sClientName, bool bUpgrade, IntPtr pLicInfo);

        [DllImport("calm.dll", EntryPoint = "GetAppLicense", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllGetAppLicense32([MarshalAs(UnmanagedType.LPStr)]string sAppType, [MarshalAs(UnmanagedType.LPStr)]string sInstalledVerion, [MarshalAs(UnmanagedType.LPStr)]string sAppId, [MarshalAs(UnmanagedType.LPStr)]string sClientName, bool bUpgrade, IntPtr pLicInfo);


        /// <summary>
        /// bOK is passed by value here, whereas AppPool passes its flag by reference so the native
        /// side can write it back.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "ValidateLicenseProcess")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllValidateLicenseProcess64(IntPtr pLicInfo, [MarshalAs(UnmanagedType.Bool)]bool bOK);

        [DllImport("calm.dll", EntryPoint = "ValidateLicenseProcess")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllValidateLicenseProcess32(IntPtr pLicInfo, [MarshalAs(UnmanagedType.Bool)]bool bOK);


        /// <summary>
        /// The ref bool lets the native side return a second flag alongside the bool result.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "AppPool")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllAppPool64(IntPtr pLicInfo, ref bool bOK);

        [DllImport("calm.dll", EntryPoint = "AppPool")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DllAppPool32(IntPtr pLicInfo, ref bool bOK);


        /// <summary>
        /// GetLastErrorText, GetTraceRX and GetLocalHardwareSignature return nothing. They only
        /// fill the caller's buffer, so the sole failure signal is an exception raised while
        /// loading or marshalling.
        /// </summary>
        [DllImport("calm64.dll", EntryPoint = "GetLastErrorText", CharSet = CharSet.Ansi)]
        private static extern void DllGetLastErrorText64([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbText);

        [DllImport("calm.dll", EntryPoint = "GetLastErrorText", CharSet = CharSet.Ansi)]
        private static extern void DllGetLastErrorText32([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbText);


        [DllImport("calm64.dll", EntryPoint = "GetTraceRX", CharSet = CharSet.Ansi)]
        private static extern void DllGetTraceRX64([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbText);

        [DllImport("calm.dll", EntryPoint = "GetTraceRX", CharSet = CharSet.Ansi)]
        private static extern void DllGetTraceRX32([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbText);


        [DllImport("calm64.dll", EntryPoint = "GetLocalHardwareSignature", CharSet = CharSet.Ansi)]
        private static extern void DllGetLocalHardwareSignature64([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbText);

        [DllImport("calm.dll", EntryPoint = "GetLocalHardwareSignature", CharSet = CharSet.Ansi)]
        private static extern void DllGetLocalHardwareSignature32([MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder sbText);



        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so this test selects the DLL
        /// matching the process bitness. Because P/Invoke loads a library on its first call, only
        /// the file for the running bitness has to be present.
        /// </summary>
        private static void CALMInit(byte[] pProp, byte[] pValue)
        {
            if (IntPtr.Size == 8)
            {
                CALMInit64(pProp, pValue);
            }
            else
            {
                CALMInit32(pProp, pValue);
            }
        }

        /// <summary>
        /// Both arguments are in/out, so the native call may overwrite the values the caller seeds
        /// them with.
        /// </summary>
        private static void CALMGetVersion(ref UInt32 dwHigh, ref UInt32 dwLow)
        {
            if (IntPtr.Size == 8)
            {
                CALMGetVersion64(ref dwHigh, ref dwLow);
            }
            else
            {
                CALMGetVersion32(ref dwHigh, ref dwLow);
            }
        }

        /// <summary>
        /// Forwards the function pointer and the opaque param unchanged. The constructor passes
        /// IntPtr.Zero as param.
        /// </summary>
        private static void SetCallBack(IntPtr callBack, IntPtr param)
        {
            if (IntPtr.Size == 8)
            {
                SetCallBack64(callBack, param);
            }
            else
            {
                SetCallBack32(callBack, param);
            }
        }

        /// <summary>
        /// Like the other bool wrappers, this returns the native result untouched. The public
        /// setters above it discard that result.
        /// </summary>
        private static bool DllSetAppTypeAndVersion(string sAppType, string sAppVersion)
        {
            if (IntPtr.Size == 8)
            {
                return DllSetAppTypeAndVersion64(sAppType, sAppVersion);
            }
            else
            {
                return DllSetAppTypeAndVersion32(sAppType, sAppVersion);
            }
        }

        private static bool DllSetLicenceFilePath(string sLicenceFilePath)
        {
            if (IntPtr.Size == 8)
            {
                return DllSetLicenceFilePath64(sLicenceFilePath);
            }
            else
            {
                return DllSetLicenceFilePath32(sLicenceFilePath);
            }
        }

        private static bool DllSetInitialStatus(int nInitialStatus)
        {
            if (IntPtr.Size == 8)
            {
                return DllSetInitialStatus64(nInitialStatus);
            }
            else
            {
                return DllSetInitialStatus32(nInitialStatus);
            }
        }

        private static bool DllSetServerData(string sIpAddress, int nPort)
        {
            if (IntPtr.Size == 8)
            {
                return DllSetServerData64(sIpAddress, nPort);
            }
            else
            {
                return DllSetServerData32(sIpAddress, nPort);
            }
        }

        private static bool DllSetProxy(bool bUseProxy, string sProxyAddress, int nProxyPort, string sProxyUser, string sProxyPassword)
        {
            if (IntPtr.Size == 8)
            {
                return DllSetProxy64(bUseProxy, sProxyAddress, nProxyPort, sProxyUser, sProxyPassword);
            }
            else
            {
                return DllSetProxy32(bUseProxy, sProxyAddress, nProxyPort, sProxyUser, sProxyPassword);
            }
        }

        /// <summary>
        /// The only native call whose result Start acts on: a false here makes Start return false
        /// without launching the checking thread.
        /// </summary>
        private static bool DllStart()
        {
            if (IntPtr.Size == 8)
            {
                return DllStart64();
            }
            else
            {
                return DllStart32();
            }
        }

        /// <summary>
        /// Called by Stop only after the checking loop has ended.
        /// </summary>
        private static bool DllStop()
        {
            if (IntPtr.Size == 8)
            {
                return DllStop64();
            }
            else
            {
                return DllStop32();
            }
        }

        private static bool DllActivate(string sAppId, string sClientName, string sHostUID, bool bUpgrade)
        {
            if (IntPtr.Size == 8)
            {
                return DllActivate64(sAppId, sClientName, sHostUID, bUpgrade);
            }
            else
            {
                return DllActivate32(sAppId, sClientName, sHostUID, bUpgrade);
            }
        }

        private static bool DllFileActivate(string sSourceFile)
        {
            if (IntPtr.Size == 8)
            {
                return DllFileActivate64(sSourceFile);
            }
            else
            {
                return DllFileActivate32(sSourceFile);
            }
        }

        private static bool DllGetLocalUID(System.Text.StringBuilder sbGetLocalUID)
        {
            if (IntPtr.Size == 8)
            {
                return DllGetLocalUID64(sbGetLocalUID);
            }
            else
            {
                return DllGetLocalUID32(sbGetLocalUID);
            }
        }

        /// <summary>
        /// Returns the native int as is. Mapping and validation happen in GetLicenceStatus.
        /// </summary>
        private static int DllGetLicenceStatus()
        {
            if (IntPtr.Size == 8)
            {
                return DllGetLicenceStatus64();
            }
            else
            {
                return DllGetLicenceStatus32();
            }
        }

        /// <summary>
        /// Its bool result is not checked by GetLicence, which reads the buffer back regardless.
        /// </summary>
        private static bool DllGetLicence(IntPtr pLicInfo)
        {
            if (IntPtr.Size == 8)
            {
                return DllGetLicence64(pLicInfo);
            }
            else
            {
                return DllGetLicence32(pLicInfo);
            }
        }

        private static bool DllLoadLicence(string sFilePath, IntPtr pLicInfo)
        {
            if (IntPtr.Size == 8)
            {
                return DllLoadLicence64(sFilePath, pLicInfo);
            }
            else
            {
                return DllLoadLicence32(sFilePath, pLicInfo);
            }
        }

        private static bool DllSaveLicence(string sFilePath, IntPtr pLicInfo)
        {
            if (IntPtr.Size == 8)
            {
                return DllSaveLicence64(sFilePath, pLicInfo);
            }
            else
            {
                return DllSaveLicence32(sFilePath, pLicInfo);
            }
        }

        private static bool DllGetAppLicense(string sAppType, string sInstalledVerion, string sAppId, string sClientName, bool bUpgrade, IntPtr pLicInfo)
        {
            if (IntPtr.Size == 8)
            {
                return DllGetAppLicense64(sAppType, sInstalledVerion, sAppId, sClientName, bUpgrade, pLicInfo);
            }
            else
            {
                return DllGetAppLicense32(sAppType, sInstalledVerion, sAppId, sClientName, bUpgrade, pLicInfo);
            }
        }

        private static bool DllValidateLicenseProcess(IntPtr pLicInfo, bool bOK)
        {
            if (IntPtr.Size == 8)
            {
                return DllValidateLicenseProcess64(pLicInfo, bOK);
            }
            else
            {
                return DllValidateLicenseProcess32(pLicInfo, bOK);
            }
        }

        private static bool DllAppPool(IntPtr pLicInfo, ref bool bOK)
        {
            if (IntPtr.Size == 8)
            {
                return DllAppPool64(pLicInfo, ref bOK);
            }
            else
            {
                return DllAppPool32(pLicInfo, ref bOK);
            }
        }

        private static void DllGetLastErrorText(System.Text.StringBuilder sbText)
        {
            if (IntPtr.Size == 8)
            {
                DllGetLastErrorText64(sbText);
            }
            else
            {
                DllGetLastErrorText32(sbText);
            }
        }

        private static void DllGetTraceRX(System.Text.StringBuilder sbText)
        {
            if (IntPtr.Size == 8)
            {
                DllGetTraceRX64(sbText);
            }
            else
            {
                DllGetTraceRX32(sbText);
            }
        }

        private static void DllGetLocalHardwareSignature(System.Text.StringBuilder sbText)
        {
            if (IntPtr.Size == 8)
            {
                DllGetLocalHardwareSignature64(sbText);
            }
            else
            {
                DllGetLocalHardwareSignature32(sbText);
            }
        }


        /// <summary>
        /// Shape of the native state-change callback. CallbackFunction receives the two states as
        /// plain ints and converts them itself.
        /// </summary>
        private delegate void CallbackDelegate(IntPtr param, int nOldState, int nNewState);
        /// <summary>
        /// Holds the delegate so the garbage collector cannot reclaim it while native code still
        /// owns the function pointer made from it.
        /// </summary>
        private CallbackDelegate _delegateCallBack;
        /// <summary>
        /// An extra root for the delegate, allocated in the constructor, which keeps the callback
        /// reachable.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle _cbKeepAlive;

        /// <summary>
        /// Unmanaged entry point for _delegateCallBack. It stays valid only as long as that
        /// delegate is alive.
        /// </summary>
        private IntPtr _callbackPointer = IntPtr.Zero;


        /// <summary>
        /// Stop clears this flag to ask DoWork to leave its loop. DoWork tests it after every 500
        /// ms sleep.
        /// </summary>
        private bool _bThreadRun;
        /// <summary>
        /// DoWork sets this on entry and clears it on exit. Stop spins on it so that DllStop runs
        /// only after the loop has finished.
        /// </summary>
        private bool _bThreadRunning;

        /// <summary>
        /// Last known status, written by CallbackFunction, SetInitialStatus and DoWork. It starts
        /// as NotLicensed, the enum's zero value.
        /// </summary>
        private LicenceStatus _licStatus;

        /// <summary>
        /// DateTime.MinValue means no experimental period. Any later value makes Start launch
        /// DoWork and makes LicenceInfoToLicence compute ExperimentalPeriodEnds.
        /// </summary>
        private DateTime _dtExperimentalPeriodStarted = DateTime.MinValue;
        /// <summary>
        /// Length of the experimental period in whole days, added to the start date.
        /// </summary>
        private int _nExperimentalPeriodDuration;

        /// <summary>
        /// Raised from CallbackFunction and from DoWork. Handlers may therefore run on the thread
        /// the native callback uses or on the checking thread, not necessarily the one that created
        /// this object.
        /// </summary>
        internal event DelStateChangedHandler OnStateChanged;
        internal delegate void DelStateChangedHandler(LicenceStatus nOldState, LicenceStatus nNewState);

        /// <summary>
        /// Supplies the licence data and status held in the database. When it is subscribed, Start
        /// launches DoWork, which calls it once per check and compares the result with the native
        /// licence.
        /// </summary>
        internal event DelGetDBCurrentLicenceDataHandler OnGetDBCurrentLicenceData;
        internal delegate void DelGetDBCurrentLicenceDataHandler(out LicenceData licDataDB, out LicenceStatus licStatusDB);

        /// <summary>
        /// Must be set before Start for the experimental period alone to launch the checking
        /// thread. It must also be set before any licence read for ExperimentalPeriodEnds to be
        /// filled.
        /// </summary>
        internal DateTime ExperimentalPeriodStarted
        {
            get { return _dtExperimentalPeriodStarted; }
            set { _dtExperimentalPeriodStarted = value; }
        }

        /// <summary>
        /// Whole days. The value is used only when ExperimentalPeriodStarted is later than
        /// DateTime.MinValue.
        /// </summary>
        internal int ExperimentalPeriodDuration
        {
            get { return _nExperimentalPeriodDuration; }
            set { _nExperimentalPeriodDuration = value; }
        }

        /// <summary>
        /// Returns the cached _licStatus, not a native query, so it lags until the next callback or
        /// check.
        /// </summary>
        internal LicenceStatus Status
        {
            get { return _licStatus; }
        }

        /// <summary>
        /// Calls GetLicence on every read. Each access therefore allocates an unmanaged buffer and
        /// queries the library, and a traced exception from GetLicence reaches the reader.
        /// </summary>
        internal LicenceData Licence
        {
            get
            {
                LicenceData licence;
                GetLicence(out licence);
                return licence;
            }
        }

        /// <summary>
        /// The numbers match the ints the native side reports and must not be renumbered. Their
        /// order matters too: DoWork tests status &gt;= LockedInvalidDBAppID, so only the 40-49
        /// codes, NotLicensedExperimentalPeriod and FullLicensed undergo database comparison.
        /// </summary>
        [Serializable]
        [DataContract]
        internal enum LicenceStatus
        {
            /// <summary>
            /// Zero is also the fallback whenever a native value is undefined, or when
            /// GetLicenceStatus fails.
            /// </summary>
            [EnumMember]
            NotLicensed = 0, //0
            [EnumMember]
            LockedTamperedFile = 10, //10
            [EnumMember]
            LockedInvalidAppType = 11, //11
            [EnumMember]
            LockedInvalidUID = 12, //12
            [EnumMember]
            LockedExpired = 13, //13
            [EnumMember]
            LockedPartnersRejected = 14, //14
            [EnumMember]
            LockedInvalidAppVersion = 15, //15

            [EnumMember]
            LockedInvalidDBAppID = 40, //40  DBAppID!=AppId de la licencia

            [EnumMember]
            LockedInvalidDBAppType = 41, //41  DBAppType!=AppType de la licencia
            [EnumMember]
            LockedInvalidDBAppVersion = 42, //42  dbAppVersion no incluye el AppVersion en la licencia
            [EnumMember]
            LockedInvalidDBClientName = 43,//43  dbClientName != ClientName de la licencia

            [EnumMember]
            LockedInvalidDBLimits = 45, //45 Limita de la licencia != de lo q aparece la BD
            [EnumMember]
            LockedInvalidDBDeadLine = 46, //46 Fecha de vencimiento de la licencia != de la q aparece en la BD
            [EnumMember]
            LockedInvalidDBPooltime = 47, //47 El pool_time es la frecuencia con la que se comprueba la licencia

            [EnumMember]
            LockedInvalidDBLicType = 48, //48 LicType de la licencia y ownd_license.lic_type deben ser iguales
            [EnumMember]
            LockedInvalidDBUID = 49, //49 La licencia solo será valida si el host_uid de la ownd_license == a la uid del host donde se esta ejecutando.

            /// <summary>
            /// DoWork switches between this and NotLicensed according to ExperimentalPeriodEnds.
            /// </summary>
            [EnumMember]
            NotLicensedExperimentalPeriod = 90, //90
            /// <summary>
            /// When the native callback reports 100 as the old state, CallbackFunction substitutes
            /// this instance's own current status.
            /// </summary>
            [EnumMember]
            FullLicensed = 100
        }


        /// <summary>
        /// Serialisable managed form of a licence. It holds Deadline as a DateTime and PoolTime in
        /// seconds, where LicenceInfo uses a day count and milliseconds.
        /// </summary>
        [Serializable]
        [DataContract]
        internal class LicenceData
        {
            [DataMember]
            internal string Raw;
            [DataMember]
            internal string AppName;
            [DataMember]
            internal string UID;
            [DataMember]
            internal string Type;
            [DataMember]
            internal string AppID;
            [DataMember]
            internal string ClientName;
            [DataMember]
            internal string AppType;
            [DataMember]
            internal string AppVersion;
            [DataMember]
            internal string Limits;
            /// <summary>
            /// True for a freshly built object, so code-built data keeps its Deadline when saved
            /// unless this is cleared. Converted native data sets it from the day count.
            /// </summary>
            [DataMember]
            internal bool DeadlineValid = true;
            /// <summary>
            /// Meaningful only while DeadlineValid is true. For a native day count of 0 it holds
            /// the converters' epoch itself.
            /// </summary>
            [DataMember]
            internal DateTime Deadline;
            [DataMember]
            internal string LicenceKey;
            /// <summary>
            /// Seconds here. Conversion multiplies or divides by 1000 to match the native
            /// milliseconds.
            /// </summary>
            [DataMember]
            internal int PoolTime;
            [DataMember]
            internal int LicType;
            /// <summary>
            /// Computed locally from ExperimentalPeriodStarted and ExperimentalPeriodDuration, with
            /// no LicenceInfo field. It is therefore dropped when sent to the native side and
            /// recomputed on each conversion.
            /// </summary>
            [DataMember]
            internal DateTime ExperimentalPeriodEnds;
        }

        /// <summary>
        /// Sequential layout means field order and types must match the native licence struct
        /// exactly. Reordering, inserting or retyping a field shifts every offset the native side
        /// reads or writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class LicenceInfo
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string Raw;
            [MarshalAs(UnmanagedType.LPStr)]
            public string AppName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string UID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Type;
            [MarshalAs(UnmanagedType.LPStr)]
            public string AppID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string ClientName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string AppType;
            [MarshalAs(UnmanagedType.LPStr)]
            public string AppVersion;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Limits;
            /// <summary>
            /// Whole days since the converters' epoch. A value of 0 or less means there is no valid
            /// deadline.
            /// </summary>
            public int Deadline;
            [MarshalAs(UnmanagedType.LPStr)]
            public string LicenceKey;
            /// <summary>
            /// Milliseconds, unlike LicenceData.PoolTime.
            /// </summary>
            public int PoolTime;
            public int LicType;

        }


        /// <summary>
        /// Queries the version, initialises the library, then registers the callback, so
        /// registration happens on an initialised library.
        /// </summary>
        internal CALM()
        {
            // Seed values passed by reference. The native call may overwrite them.
            UInt32 high = 2, low = 0;
            CALMGetVersion(ref high, ref low);

            // Two 30-byte arrays: byProp is filled with random bytes and byValue is derived from
            // it below.
            byte[] byProp = new byte[30];
            byte[] byValue = new byte[30];
            System.Random rnd = new Random();
            rnd.NextBytes(byProp);
            // For each i, with x = byProp[i] XOR byProp[29 - i], byValue[29 - i] = (byte)(10 *
            // ln(100 * x * x)). Pairs (i, 29 - i) and (29 - i, i) give the same x, so byValue
            // reads the same from both ends. For x = 1 the result is 10 * ln(100) ≈ 46.05, which
            // truncates to 46. For x = 255 the int product is 6,502,500, which fits in an int, and
            // the result is 156.
            for (int i = 0; i <= 29; i++)
            {
                byValue[29 - i] = (byte)(10 * Math.Log(100 * (byProp[i] ^ byProp[29 - i]) * (byProp[i] ^ byProp[29 - i])));
            }
            CALMInit(byProp, byValue);

            // The delegate is stored, rooted with GCHandle and only then turned into a function
            // pointer. A delegate held only in a local could be collected while native code still
            // calls it.
            _delegateCallBack = new CallbackDelegate(CallbackFunction);
            _cbKeepAlive = GCHandle.Alloc(_delegateCallBack);
            _callbackPointer = Marshal.GetFunctionPointerForDelegate(_delegateCallBack);
            SetCallBack(_callbackPointer, System.IntPtr.Zero);
        }

        /// <summary>
        /// Converts native ints to LicenceStatus, updates _licStatus and raises OnStateChanged. For
        /// example, with _licStatus = 90 and native (100, 13), handlers receive
        /// (NotLicensedExperimentalPeriod, LockedExpired).
        /// </summary>
        private void CallbackFunction(IntPtr param, int nOldState, int nNewState)
        {
            if (nOldState == 100)
            {
                nOldState = (int)_licStatus;
            }

            // An undefined old value is reported as NotLicensed.
            LicenceStatus licStatusOld = LicenceStatus.NotLicensed;

            if (System.Enum.IsDefined(typeof(LicenceStatus), nOldState))
            {
                licStatusOld = (LicenceStatus)nOldState;
            }

            // An undefined new value leaves _licStatus untouched, so the event then repeats the
            // previous status as the new one.
            if (System.Enum.IsDefined(typeof(LicenceStatus), nNewState))
            {
                _licStatus = (LicenceStatus)nNewState;
            }

            // Raised on every callback, even when old and new are equal.
            if (OnStateChanged != null)
            {
                OnStateChanged(licStatusOld, _licStatus);
            }
        }

        /// <summary>
        /// The native bool result is discarded. Failures such as a missing DLL surface only as
        /// trace output, and the same holds for the other setters.
        /// </summary>
        internal void SetAppTypeAndVersion(string sAppType, string sAppVersion)
        {
            try
            {
                CALM.DllSetAppTypeAndVersion(sAppType, sAppVersion);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.SetAppTypeAndVersion: " + ex.Message);
            }
        }

        internal void SetLicenceFilePath(string sLicenceFilePath)
        {
            try
            {
                CALM.DllSetLicenceFilePath(sLicenceFilePath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.SetLicenceFilePath: " + ex.Message);
            }
        }

        /// <summary>
        /// _licStatus is assigned before the native call, so the managed status changes even if
        /// that call throws.
        /// </summary>
        internal void SetInitialStatus(LicenceStatus initialStatus)
        {
            try
            {
                _licStatus = initialStatus;

                CALM.DllSetInitialStatus((int)initialStatus);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.SetInitialStatus: " + ex.Message);
            }
        }

        internal void SetServerData(string sIpAddress, int nPort)
        {
            try
            {
                CALM.DllSetServerData(sIpAddress, nPort);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.SetServerData: " + ex.Message);
            }

        }

        /// <summary>
        /// Like the other setters, this drops the native result and only traces exceptions.
        /// </summary>
        internal void SetProxy(bool bUseProxy, string sProxyAddress, int nProxyPort, string sProxyUser, string sProxyPassword)
        {
            try
            {
                CALM.DllSetProxy(bUseProxy, sProxyAddress, nProxyPort, sProxyUser, sProxyPassword);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.SetProxy: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false only when DllStart reports failure; a thrown exception is traced and true
        /// is still returned. Whether to launch the checking thread is decided once, here, so
        /// subscriptions and experimental-period settings must come first.
        /// </summary>
        internal bool Start()
        {
            try
            {
                if (!CALM.DllStart())
                {
                    return false;
                }

                // Without a database handler or an experimental period, status changes come solely
                // from the native callback.
                if (OnGetDBCurrentLicenceData != null || _dtExperimentalPeriodStarted > DateTime.MinValue)
                {
                    _bThreadRun = true;
                    // The thread is created without IsBackground, so it is a foreground thread and
                    // keeps the process alive until Stop clears _bThreadRun.
                    Thread thrStatus = new Thread(new ThreadStart(DoWork));
                    thrStatus.Start();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.Start: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// If no thread was started, _bThreadRunning is false and DllStop runs at once. Otherwise
        /// the wait lasts up to one 500 ms sleep plus any check in progress.
        /// </summary>
        internal void Stop()
        {
            try
            {
                _bThreadRun = false;

                while (_bThreadRunning)
                {
                    Thread.Sleep(20);
                }

                CALM.DllStop();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.Stop: " + ex.Message);
            }
        }

        /// <summary>
        /// Checking loop run on the thread started by Start. It ends only after _bThreadRun is
        /// cleared.
        /// </summary>
        public void DoWork()
        {
            _bThreadRunning = true;

            // Seconds between checks.
            int nStarted = 30;
            // Starting the last-check time 25 seconds back makes the first check run about 5
            // seconds after start instead of 30 (30 - 25 = 5).
            DateTime dtLastCheck = DateTime.Now - new System.TimeSpan(0, 0, nStarted - 5);

            LicenceStatus licStatusDB = LicenceStatus.NotLicensed;

            // Permits one forced state-change report, the first time the experimental period is
            // evaluated while PoolTime is 0.
            bool bIgnoreNotLicensedStatus = true;

            while (_bThreadRun)
            {
                // The 500 ms sleep sets how quickly Stop is noticed. The 30-second gap below sets
                // how often checks actually run.
                Thread.Sleep(500);

                if (DateTime.Now - dtLastCheck < new System.TimeSpan(0, 0, nStarted))
                {
                    continue;
                }

                LicenceData data;
                // Read fresh each cycle, so comparisons use the native side's current licence
                // fields.
                GetLicence(out data);

                // Status before this cycle's changes, compared at the end to decide whether to
                // report.
                LicenceStatus nOldState = _licStatus;

                LicenceData licDataDB;

                // Si existe la función de leer datos desde la db y CALM se encuentra licenciado

                if (OnGetDBCurrentLicenceData != null)
                {
                    // Leo datos de la db
                    OnGetDBCurrentLicenceData(out licDataDB, out licStatusDB);
                    // Only statuses 40 and above enter here, so NotLicensed and the 10-15 codes
                    // stay as they are. The status is reset to FullLicensed, and the first
                    // differing field, in the order checked below, sets the lock code. A status of
                    // 90 with all fields matching therefore becomes FullLicensed, and fixing the
                    // database clears a mismatch on the next cycle.
                    if (_licStatus >= LicenceStatus.LockedInvalidDBAppID)
                    {
                        // En principio se encuentra licenciado
                        _licStatus = LicenceStatus.FullLicensed;

                        // Verificamos si la licencia es válida comparando el status leido de la db y de la licencia
                        // Si ha sido modificada la base de datos se informa
                        if (licDataDB.AppID != data.AppID) // 40 licencia app_id vs db app_id
                        {
                            // Each branch copies the database value into data, so a later AppPool
                            // call sends the database-side value for the mismatched field.
                            data.AppID = licDataDB.AppID;
                            _licStatus = LicenceStatus.LockedInvalidDBAppID;
                        }
                        else if (licDataDB.AppType != data.AppType)
                        {
                            data.AppType = licDataDB.AppType;
                            _licStatus = LicenceStatus.LockedInvalidAppType;
                        }
                        else if (licDataDB.AppVersion != data.AppVersion) //42
                        {
                            data.AppVersion = licDataDB.AppVersion;
                            _licStatus = LicenceStatus.LockedInvalidDBAppVersion;
                        }
                        else if (licDataDB.ClientName != data.ClientName) //43
                        {
                            data.ClientName = licDataDB.ClientName;
                            _licStatus = LicenceStatus.LockedInvalidDBClientName;
                        }
                        else if (licDataDB.Limits != data.Limits) //45
                        {
                            data.Limits = licDataDB.Limits;
                            _licStatus = LicenceStatus.LockedInvalidDBLimits;
                        }
                        else if (licDataDB.Deadline != data.Deadline) //46
                        {
                            // Deadlines compare as DateTime values, exact to the tick.
                            data.Deadline = licDataDB.Deadline;
                            _licStatus = LicenceStatus.LockedInvalidDBDeadLine;
                        }
                        else if (licDataDB.PoolTime != data.PoolTime) //47
                        {
                            // Both sides are in seconds, as LicenceData holds them.
                            data.PoolTime = licDataDB.PoolTime;
                            _licStatus = LicenceStatus.LockedInvalidDBPooltime;
                        }
                        else if (licDataDB.LicType != data.LicType) //48
                        {
                            data.LicType = licDataDB.LicType;
                            _licStatus = LicenceStatus.LockedInvalidDBLicType;
                        }
                        else if (licDataDB.UID != data.UID) //49
                        {
                            data.UID = licDataDB.UID;
                            _licStatus = LicenceStatus.LockedInvalidDBUID;
                        }

                    }
                }

                // En caso de no estar licenciado
                if (_licStatus == LicenceStatus.NotLicensed || _licStatus == LicenceStatus.NotLicensedExperimentalPeriod)
                {

                    // Si tenenmos un periodo experimental de prueba
                    if (data.ExperimentalPeriodEnds > DateTime.MinValue)
                    {
                        // Nos encontramos en periodo de prueba
                        if (DateTime.Now < data.ExperimentalPeriodEnds)
                        {
                            // Inside the period, judged against local time from DateTime.Now.
                            _licStatus = LicenceStatus.NotLicensedExperimentalPeriod;
                        }
                        else
                        {
                            // The period has ended, so the licence falls back to NotLicensed even
                            // if it was in the experimental period before.
                            _licStatus = LicenceStatus.NotLicensed;
                        }

                        // Runs at most once per thread run, and only when the licence's PoolTime
                        // is 0.
                        if (bIgnoreNotLicensedStatus && data.PoolTime == 0)
                        {
                            bIgnoreNotLicensedStatus = false;

                            // Forcing the old state makes a 90 result count as a change. For
                            // example, if the status is already 90 when the thread starts, 90 → 90
                            // would otherwise raise nothing.
                            nOldState = LicenceStatus.NotLicensed;
                        }
                    }
                }

                // Si el status anterior es diferente al nuevo calculado o existe delegado para leer en la db si la licencia ha sido modificada
                if (nOldState != _licStatus || (OnGetDBCurrentLicenceData != null && licStatusDB != _licStatus))
                {
                    // With no subscriber, neither the event nor AppPool runs, even when the status
                    // changed.
                    if (OnStateChanged != null)
                    {
                        bool bOK = false;

                        // Handlers run on this checking thread and delay the next check while they
                        // execute.
                        OnStateChanged(nOldState, _licStatus);

                        // AppPool is called only for a licence with a non-empty key, passing data
                        // with any database values copied in above. Its result is not used here.
                        if (data.LicenceKey.Length > 0)
                            AppPool(data, ref bOK);
                    }
                }

                // The next check comes no sooner than 30 seconds from here, so slow handlers push
                // later checks back.
                dtLastCheck = DateTime.Now;
            }

            // Lets a waiting Stop go on to DllStop.
            _bThreadRunning = false;
        }

        /// <summary>
        /// Returns the native result, or false if the call throws.
        /// </summary>
        internal bool Activate(string sAppId, string sClientName, string sHostUID, bool bUpgrade)
        {
            try
            {
                return CALM.DllActivate(sAppId, sClientName, sHostUID, bUpgrade);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.Activate: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns the native result, or false if the call throws; the exception is only traced.
        /// </summary>
        internal bool FileActivate(string sSourceFile)
        {
            try
            {
                return CALM.DllFileActivate(sSourceFile);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.FileActivate: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// On an exception sLocalUId keeps its old value. Otherwise it receives the buffer contents
        /// even when the native result is false.
        /// </summary>
        internal bool GetLocalUID(ref string sLocalUId)
        {
            bool bResult = false;

            try
            {
                // The 128-character capacity is all the room the native side gets for the
                // identifier.
                System.Text.StringBuilder sbLocalUID = new System.Text.StringBuilder(128);
                bResult = CALM.DllGetLocalUID(sbLocalUID);
                sLocalUId = sbLocalUID.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.GetLocalUID: " + ex.Message);

            }

            return bResult;
        }

        /// <summary>
        /// Queries the library directly and leaves _licStatus untouched. Undefined codes and
        /// exceptions both yield NotLicensed.
        /// </summary>
        internal LicenceStatus GetLicenceStatus()
        {
            LicenceStatus result = LicenceStatus.NotLicensed;

            try
            {
                int nResult = CALM.DllGetLicenceStatus();
                if (Enum.IsDefined(typeof(LicenceStatus), nResult))
                {
                    result = (LicenceStatus)nResult;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.GetLicenceStatus: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Fills licence from the native side. Any exception is traced and rethrown, so the caller
        /// gets no partial result, and DllGetLicence's bool is not checked.
        /// </summary>
        internal void GetLicence(out LicenceData licence)
        {
            licence = new LicenceData();
            IntPtr pLicInfo = IntPtr.Zero;
            LicenceInfo licInfo = new LicenceInfo();

            try
            {
                // The buffer is sized for the managed layout. StructureToPtr writes an empty
                // LicenceInfo into it (null string pointers, zero ints) so the native side starts
                // from a cleared block.
                int nSize = Marshal.SizeOf(licInfo);
                pLicInfo = Marshal.AllocHGlobal(nSize);
                Marshal.StructureToPtr(licInfo, pLicInfo, false);

                CALM.DllGetLicence(pLicInfo);

                // PtrToStructure copies the native strings into new managed strings, so the data
                // survives the buffer being freed below.
                licInfo = (LicenceInfo)Marshal.PtrToStructure(pLicInfo, typeof(LicenceInfo));
                LicenceInfoToLicence(licInfo, out licence);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.LoadLicence: " + ex.Message);
                throw ex;
            }
            finally
            {
                // Runs on success and on failure. FreeHGlobal releases only the block allocated
                // above.
                if (pLicInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLicInfo);
                }
            }
        }

        /// <summary>
        /// When the native load reports failure, this returns false and licence stays an empty
        /// LicenceData. Exceptions are traced and rethrown.
        /// </summary>
        internal bool LoadLicence(string sFilePath, out LicenceData licence)
        {
            licence = new LicenceData();

            IntPtr pLicInfo = IntPtr.Zero;
            LicenceInfo licInfo = new LicenceInfo();

            try
            {
                int nSize = Marshal.SizeOf(licInfo);
                pLicInfo = Marshal.AllocHGlobal(nSize);
                Marshal.StructureToPtr(licInfo, pLicInfo, false);

                if (!CALM.DllLoadLicence(sFilePath, pLicInfo))
                {
                    return false;
                }

                licInfo = (LicenceInfo)Marshal.PtrToStructure(pLicInfo, typeof(LicenceInfo));
                LicenceInfoToLicence(licInfo, out licence);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.LoadLicence: " + ex.Message);
                throw ex;
            }
            finally
            {
                if (pLicInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLicInfo);
                }
            }

            return true;
        }

        /// <summary>
        /// The conversion runs before the try, so an exception there, for example from a null
        /// licence, is not traced.
        /// </summary>
        internal bool SaveLicence(string sFilePath, LicenceData licence)
        {
            LicenceInfo licInfo;
            LicenceToLicenceInfo(licence, out licInfo);

            IntPtr pLicInfo = IntPtr.Zero;
            if (licInfo != null)
            {
                // StructureToPtr writes pointers to ANSI copies of the string fields into the
                // block for the native side to read.
                int nSize = Marshal.SizeOf(licInfo);
                pLicInfo = Marshal.AllocHGlobal(nSize);
                Marshal.StructureToPtr(licInfo, pLicInfo, false);
            }

            try
            {
                // Returns the native result. The finally block frees the buffer once the call
                // returns or throws.
                return CALM.DllSaveLicence(sFilePath, pLicInfo);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.SaveLicence: " + ex.Message);
                throw ex;
            }
            finally
            {
                if (pLicInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLicInfo);
                }
            }
        }

        /// <summary>
        /// Follows the same buffer-and-convert pattern as LoadLicence, passing the application
        /// identity along. It returns false with an empty licence if the native side refuses.
        /// </summary>
        internal bool GetAppLicense(string sAppType, string sInstalledVerion, string sAppId, string sClientName, bool bUpgrade, out LicenceData licence)
        {
            licence = new LicenceData();

            IntPtr pLicInfo = IntPtr.Zero;
            LicenceInfo licInfo = new LicenceInfo();

            try
            {
                int nSize = Marshal.SizeOf(licInfo);
                pLicInfo = Marshal.AllocHGlobal(nSize);
                Marshal.StructureToPtr(licInfo, pLicInfo, false);

                if (!CALM.DllGetAppLicense(sAppType, sInstalledVerion, sAppId, sClientName, bUpgrade, pLicInfo))
                {
                    return false;
                }

                licInfo = (LicenceInfo)Marshal.PtrToStructure(pLicInfo, typeof(LicenceInfo));
                LicenceInfoToLicence(licInfo, out licence);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.GetAppLicense: " + ex.Message);
                throw ex;
            }
            finally
            {
                if (pLicInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLicInfo);
                }
            }

            return true;
        }

        /// <summary>
        /// Converts licence to the native layout (deadline in days, pool time in milliseconds) and
        /// passes bOK by value.
        /// </summary>
        internal bool ValidateLicenseProcess(LicenceData licence, bool bOK)
        {
            LicenceInfo licInfo;
            LicenceToLicenceInfo(licence, out licInfo);

            IntPtr pLicInfo = IntPtr.Zero;
            if (licInfo != null)
            {
                int nSize = Marshal.SizeOf(licInfo);
                pLicInfo = Marshal.AllocHGlobal(nSize);
                Marshal.StructureToPtr(licInfo, pLicInfo, false);
            }

            try
            {
                return CALM.DllValidateLicenseProcess(pLicInfo, bOK);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.ValidateLicenseProcess: " + ex.Message);
                throw ex;
            }
            finally
            {
                if (pLicInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLicInfo);
                }
            }
        }

        /// <summary>
        /// DoWork calls this after reporting a state change. The native side may write bOK back
        /// through the reference.
        /// </summary>
        internal bool AppPool(LicenceData licence, ref bool bOK)
        {
            LicenceInfo licInfo;
            LicenceToLicenceInfo(licence, out licInfo);

            IntPtr pLicInfo = IntPtr.Zero;
            if (licInfo != null)
            {
                int nSize = Marshal.SizeOf(licInfo);
                pLicInfo = Marshal.AllocHGlobal(nSize);
                Marshal.StructureToPtr(licInfo, pLicInfo, false);
            }

            try
            {
                return CALM.DllAppPool(pLicInfo, ref bOK);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.AppPool: " + ex.Message);
                throw ex;
            }
            finally
            {
                if (pLicInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLicInfo);
                }
            }
        }

        /// <summary>
        /// Uses a 512-character buffer. Unlike the setters, it rethrows after tracing.
        /// </summary>
        internal string GetLastErrorText()
        {
            string sResult = "";
            try
            {
                System.Text.StringBuilder strText = new System.Text.StringBuilder(512);
                CALM.DllGetLastErrorText(strText);
                sResult = strText.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.GetLastErrorText: " + ex.Message);
                throw ex;
            }

            return sResult;
        }

        internal string GetTraceRX()
        {
            string sResult = "";
            try
            {
                // Capacity is 10 * 1024 = 10,240 characters.
                System.Text.StringBuilder strText = new System.Text.StringBuilder(10 * 1024);
                CALM.DllGetTraceRX(strText);
                sResult = strText.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.GetLastErrorText: " + ex.Message);
                throw ex;
            }

            return sResult;
        }

        internal string GetLocalHardwareSignature()
        {
            string sResult = "";
            try
            {
                // Uses a 512-character buffer, like GetLastErrorText.
                System.Text.StringBuilder strText = new System.Text.StringBuilder(512);
                CALM.DllGetLocalHardwareSignature(strText);
                sResult = strText.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("CALM.GetLocalHardwareSignature: " + ex.Message);
                throw ex;
            }

            return sResult;
        }

        /// <summary>
        /// Native day count n becomes DeadlineValid = n &gt; 0 and Deadline = epoch + n days. For
        /// example, 10 gives the epoch plus ten days, 0 gives DeadlineValid false with Deadline at
        /// the epoch, and a negative n gives a date before the epoch.
        /// </summary>
        private void LicenceInfoToLicence(LicenceInfo licInfo, out LicenceData licence)
        {
            licence = new LicenceData();
            licence.Raw = licInfo.Raw;
            licence.AppName = licInfo.AppName;
            licence.UID = licInfo.UID;
            licence.Type = licInfo.Type;
            licence.AppID = licInfo.AppID;
            licence.ClientName = licInfo.ClientName;
            licence.AppType = licInfo.AppType;
            licence.AppVersion = licInfo.AppVersion;
            licence.Limits = licInfo.Limits;
            licence.DeadlineValid = licInfo.Deadline > 0;
            licence.Deadline = new DateTime(2022, 1, 1) + new System.TimeSpan(licInfo.Deadline, 0, 0, 0);
            licence.LicenceKey = licInfo.LicenceKey;
            // Integer division truncates, so 90,500 ms becomes 90 s, and saving it back yields
            // 90,000 ms.
            licence.PoolTime = licInfo.PoolTime / 1000; // El pooltime está en milisegundos
            licence.LicType = licInfo.LicType;

            // For example, a duration of 30 sets the end 30 days after ExperimentalPeriodStarted,
            // keeping its time of day.
            if (_dtExperimentalPeriodStarted > DateTime.MinValue)
            {
                licence.ExperimentalPeriodEnds = _dtExperimentalPeriodStarted + new System.TimeSpan(_nExperimentalPeriodDuration, 0, 0, 0);
            }
            else
            {
                licence.ExperimentalPeriodEnds = DateTime.MinValue;

            }
        }

        /// <summary>
        /// Inverse of LicenceInfoToLicence, except for ExperimentalPeriodEnds, which has no native
        /// field.
        /// </summary>
        private void LicenceToLicenceInfo(LicenceData licence, out LicenceInfo licInfo)
        {
            licInfo = new LicenceInfo();
            licInfo.Raw = licence.Raw;
            licInfo.AppName = licence.AppName;
            licInfo.UID = licence.UID;
            licInfo.Type = licence.Type;
            licInfo.AppID = licence.AppID;
            licInfo.ClientName = licence.ClientName;
            licInfo.AppType = licence.AppType;
            licInfo.AppVersion = licence.AppVersion;
            licInfo.Limits = licence.Limits;

            if (licence.DeadlineValid)
            {
                // Convert.ToInt32 rounds TotalDays to the nearest whole number, with ties going to
                // the even one. The epoch plus 10.75 days gives 11, and plus 10.5 days gives 10.
                licInfo.Deadline = System.Convert.ToInt32((licence.Deadline - new System.DateTime(2022, 1, 1)).TotalDays);
            }
            else
            {
                // Zero marks "no deadline", matching the Deadline > 0 test on the way back.
                licInfo.Deadline = 0;
            }
            licInfo.LicenceKey = licence.LicenceKey;
            // Seconds to milliseconds, for example 90 → 90,000. Above 2,147,483 seconds the int
            // product wraps in the default unchecked context.
            licInfo.PoolTime = licence.PoolTime * 1000;
            licInfo.LicType = licence.LicType;
        }
    }
}
