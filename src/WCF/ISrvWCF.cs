/*
 * Declares the duplex WCF contract between clients and the service: clients invoke operations on
 * ISrvWCF, and the service can push notifications back through ISrvWCFCallBack. Every operation
 * except WGetFile returns CommunicationResult as a call status and hands its data back through out
 * parameters, which WCF carries in the reply message. Callback delivery is tied to a client guid
 * given to WSubscribeCallBacks, and the same guid is passed to WKeepAlive and
 * WUnsubscribeCallBacks. Calls that change or command entities take the acting User, while queries
 * take a filter string and return lists.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.ServiceModel.Description;
using Belvofen.Nornerex.Utils;

namespace Belvofen.Nornerex.FenriZo.WCF
    {
    /// <summary>
    /// CallbackContract makes this a duplex contract, so it needs a binding that supports
    /// callbacks, such as NetTcpBinding or WSDualHttpBinding; BasicHttpBinding cannot host it.
    /// </summary>
    [ServiceContract(CallbackContract= typeof(ISrvWCFCallBack))]
    interface ISrvWCF
        {
        #region Main services
        [OperationContract]
        CommunicationResult WServiceControlStop(bool bRestart);
        /// <summary>
        /// The guid identifies this client's callback registration and is reused by
        /// WUnsubscribeCallBacks and WKeepAlive, so a client keeps the same value for its whole
        /// session.
        /// </summary>
        [OperationContract]
        CommunicationResult WSubscribeCallBacks(string guid);
        [OperationContract]
        CommunicationResult WUnsubscribeCallBacks(string guid);
        [OperationContract]
        CommunicationResult WKeepAlive(string guid);
        /// <summary>
        /// Versions travel both ways in one call: the client sends its own and receives the minimum
        /// client version and the server's version, with bOK carrying the verdict separately from
        /// the CommunicationResult.
        /// </summary>
        [OperationContract]
        CommunicationResult WVersionCheck(string sClientVersion, out string sMinClientVersion, 
                                                                               out string sServerVersion,
                                                                               out bool bOK);
        [OperationContract]
        CommunicationResult WGetSerialPorts(out List<string> list);
        /// <summary>
        /// Returns a bare Stream because under WCF streamed transfer the Stream must be the whole
        /// message body, leaving no room for a status value or out parameters.
        /// </summary>
        [OperationContract]
        Stream WGetFile(string sPath);
        /// <summary>
        /// Sends the target name ahead of the upload, because WPutFile's single Stream parameter
        /// leaves no room for it; the two calls depend on being made in this order.
        /// </summary>
        [OperationContract]
        CommunicationResult WPutFileName(string sFileName);
        /// <summary>
        /// With buffered transfer the whole file is held in memory and capped by the binding's
        /// maximum received message size, 65536 bytes by default; streamed transfer avoids that
        /// buffering.
        /// </summary>
        [OperationContract]
        CommunicationResult WPutFile(Stream fs);
        /// <summary>
        /// nRet keeps the operation's own result code apart from the call status; sFileName comes
        /// out here but goes in for WRestoreSystem.
        /// </summary>
        [OperationContract]
        CommunicationResult WBackupSystem(out string sFileName, out int nRet, User user);
        [OperationContract]
        CommunicationResult WRestoreSystem(string sFileName, out int nRet, User user);
        [OperationContract]
        CommunicationResult WFactoryResetSystem(int nOptions, out int nRet, User user);
        #endregion

        #region License
        /// <summary>
        /// Licence types come from the CALM namespace; RemoteClientInfo describes the caller, as it
        /// also does for login and logout.
        /// </summary>
        [OperationContract]
        CommunicationResult WLicenceCurrentStatus(RemoteClientInfo ri, out CALM.LicenceStatus status, out CALM.LicenceData licence);
        [OperationContract]
        CommunicationResult WLicenceGetHostUID(out string sHostUID);
        [OperationContract]
        CommunicationResult WLicenceActivate(string sAppId, string sClientName, string sHostUID, bool bUpgrade, 
                                             out bool bResult, out string sLastError);
        [OperationContract]
        CommunicationResult WLicenceFileActivate(string sFile, out bool bResult, out string sLastError);
        #endregion

        #region Drupal WebClient
        /// <summary>
        /// sSqlFilter is passed through as text, so its syntax is whatever the service builds its
        /// query with; the WQuery methods below follow the same pattern.
        /// </summary>
        [OperationContract]
        CommunicationResult WQueryAuthorizedClient(string sSqlFilter, out List<AuthorizedClient> list);
        [OperationContract]
        CommunicationResult WDeleteAuthorizedClient(AuthorizedClient obj, User user);
        #endregion

        #region AppTouch
        #region ControlCommands
        /// <summary>
        /// Each command returns two results, CommunicationResult for the call and bOK for the
        /// command's own outcome, so a caller checks both.
        /// </summary>
        [OperationContract]
        CommunicationResult WSystemCentralCommand(SystemCentral sc, SystemCentralCmd cmd, User user, out bool bOK);
        [OperationContract]
        CommunicationResult WSysDeviceCommand(SysDevice dev, SysDeviceCmd cmd, User user, out bool bOK);
        [OperationContract]
        CommunicationResult WSysDeviceEnable(SysDevice dev, bool bEnable, User user, out bool bOK);
        [OperationContract]
        CommunicationResult WSysDevGroupCommand(SysDevGroup dev, SysDeviceCmd cmd, User user, out bool bOK);
        [OperationContract]
        CommunicationResult WSysAreaCommand(SysArea area, SysDeviceCmd cmd, User user, out bool bOK);
        #endregion

        #region GetStatus

        /// <summary>
        /// Status reads come in single forms taking an id and list forms narrowed by parent ids,
        /// such as nRefSystemCentral and nRefSysDevGroup for devices.
        /// </summary>
        [OperationContract]
        CommunicationResult WGetSysDeviceStatus(long nId, out SysDeviceExt sdx);
        [OperationContract]
        CommunicationResult WGetSysDevicesStatus(long nRefSystemCentral, long nRefSysDevGroup, out List<SysDeviceExt> list);
        [OperationContract]
        CommunicationResult WGetSysDevGroupStatus(long nId, out SysDevGroup sd);
        [OperationContract]
        CommunicationResult WGetSysAreaStatus(long nId, out SysArea sa);
        [OperationContract]
        CommunicationResult WGetSysAreasStatus(out List<SysArea> list);
        [OperationContract]
        CommunicationResult WGetSysDevGroupsStatus(long nRefSystemCentral, out List<SysDevGroup> list);
        [OperationContract]
        CommunicationResult WGetSystemCentralStatus(long nId, out SystemCentral sc);
        [OperationContract]
        CommunicationResult WGetSystemsCentralStatus(out List<SystemCentral> list);
        [OperationContract]
        CommunicationResult WGetSystemCentralLedStatus(long nId, out SystemCentralLedStatus status);
        #endregion // GetStatus
        #endregion // AppTouch

        #region Query Methods for entities
        [OperationContract]
        CommunicationResult WGetActiveSysEvents(bool bAlarm, bool bTechnical, bool bFault, out List<SysEvent> list);
        [OperationContract]
        CommunicationResult WGetDisabledSysDevices(out List<SysDevice> list);
        /// <summary>
        /// nYear and nMonth select the period alongside the filter.
        /// </summary>
        [OperationContract]
        CommunicationResult WQuerySysEvent(int nYear, int nMonth, string sSqlFilter, out List<SysEvent> list);
        [OperationContract]
        CommunicationResult WQuerySysDevice(string sSqlFilter, out List<SysDevice> list);
        [OperationContract]
        CommunicationResult WQuerySysDevGroup(string sSqlFilter, out List<SysDevGroup> list);
        [OperationContract]
        CommunicationResult WQuerySysArea(string sSqlFilter, out List<SysArea> list);
        [OperationContract]
        CommunicationResult WQuerySysNode(string sSqlFilter, out List<SysNode> list);
        [OperationContract]
        CommunicationResult WQuerySystemCentral(string sSqlFilter, out List<SystemCentral> list);
        [OperationContract]
        CommunicationResult WQueryMapLocal(string sSqlFilter, out List<MapLocal> list);
        [OperationContract]
        CommunicationResult WQueryMapIcon(string sSqlFilter, out List<MapIcon> list);
        [OperationContract]
        CommunicationResult WQueryUser(string sSqlFilter, out List<User> list);
        #endregion

        #region Operational Actions
        /// <summary>
        /// On success the User record, including its AccessLevel, comes back through the out
        /// parameter; it has the same type as the user argument of the mutating calls below.
        /// </summary>
        [OperationContract]
        CommunicationResult WUserLogin(string sUser, string sPassword, RemoteClientInfo ri, out User user);
        [OperationContract]
        CommunicationResult WUserLogout(string sUser, RemoteClientInfo ri);
        [OperationContract]
        CommunicationResult WLoadSystemCentral(SystemCentral sc);
        [OperationContract]
        CommunicationResult WUnloadSystemCentral(SystemCentral sc);
        [OperationContract]
        CommunicationResult WLoadSysDevice(SysDevice sc);
        [OperationContract]
        CommunicationResult WUnloadSysDevice(SysDevice sc);
        #endregion

        #region Insert/Update/Delete Methods for entities
        /// <summary>
        /// Insert methods hand back the new record's id through nId, and every mutating call
        /// carries the acting User.
        /// </summary>
        [OperationContract]
        CommunicationResult WInsertSysEvent(SysEvent obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateSysEvent(SysEvent obj, User user);
        [OperationContract]
        CommunicationResult WInsertSystemCentral(SystemCentral obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateSystemCentral(SystemCentral obj, User user);
        [OperationContract]
        CommunicationResult WDeleteSystemCentral(SystemCentral obj, User user);
        [OperationContract]
        CommunicationResult WInsertSysDevice(SysDevice obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateSysDevice(SysDevice obj, User user);
        [OperationContract]
        CommunicationResult WDeleteSysDevice(SysDevice obj, User user);
        [OperationContract]
        CommunicationResult WInsertMapLocal(MapLocal obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateMapLocal(MapLocal obj, User user);
        [OperationContract]
        CommunicationResult WDeleteMapLocal(MapLocal obj, User user);
        [OperationContract]
        CommunicationResult WInsertMapIcon(MapIcon obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateMapIcon(MapIcon obj, User user);
        [OperationContract]
        CommunicationResult WDeleteMapIcon(MapIcon obj, User user);
        [OperationContract]
        CommunicationResult WInsertUser(User obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateUser(User obj, User user);
        [OperationContract]
        CommunicationResult WDeleteUser(User obj, User user);
        [OperationContract]
        CommunicationResult WInsertSysDevGroup(SysDevGroup obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateSysDevGroup(SysDevGroup obj, User user);
        [OperationContract]
        CommunicationResult WDeleteSysDevGroup(SysDevGroup obj, User user);
        [OperationContract]
        CommunicationResult WInsertSysArea(SysArea obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateSysArea(SysArea obj, User user);
        [OperationContract]
        CommunicationResult WDeleteSysArea(SysArea obj, User user);
        [OperationContract]
        CommunicationResult WInsertSysNode(SysNode obj, out long nId, User user);
        [OperationContract]
        CommunicationResult WUpdateSysNode(SysNode obj, User user);
        [OperationContract]
        CommunicationResult WDeleteSysNode(SysNode obj, User user);
        #endregion
        }

    /// <summary>
    /// Service-to-client contract; one-way operations must return void, so the service does not
    /// wait on clients and gets no result back from them.
    /// </summary>
    interface ISrvWCFCallBack
        {
        [OperationContract(IsOneWay = true)]
        void WCBNewSysEvent(SysEvent evt); 
        [OperationContract(IsOneWay = true)]
        void WCBResetSystemCentral(SystemCentral sc); 
        }
    }
