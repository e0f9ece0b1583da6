namespace ZalvoTix
{

    /// <summary>
    /// Enumeration for Desktop Connector COM api return code
    /// </summary>
    public enum ReturnCode
    {
        /// <summary>
        /// Desktop Connector failures keep their code through DesktopConnectorException.Code. None
        /// means no result was reached, for example DeleteFile on a path that was not found.
        /// </summary>
        Success = 0,

        // Errors related to DesktopConnector API
        DesktopConnectorApiRequiresUpdateError = 0x3E9,
        DesktopConnectorRequiresUpdateError = 0x3EA,
        DesktopConnectorForcedUpdateError = 0x3EB,
        /// <summary>
        /// This code and the next are the ones whose log messages are suppressed after their first
        /// notice.
        /// </summary>
        DesktopConnectorNotRunningError = 0x3EC,
        DesktopConnectorNotInstalledError = 0x3ED,
        DesktopConnectorHttpError = 0x3EE,
        DesktopConnectorApiError = 0x3EF,
        DesktopConnectorApiExpectedError = 0x3F0,

        //Error related to internal error
        InternalError = 0x7D1,
        InputParameterInvalid = 0x7D2,
        RegistryOperationError = 0x7D3,
        FailedOpenFileError = 0x7D4,
        ResourceNotFound = 0x7D5,

        //Api command error
        FailToDeleteFile = 0xBB9,
        FailToDownloadFolderOrFile = 0xBBA,
        FailToSyncFolderOrFile = 0xBBB,

        //None
        None = -1
    }

}
