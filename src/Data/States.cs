namespace Telmetra.Data
{
    public enum ErrorCode
    {
        NoError = 0
    }

    /// <summary>
    /// State of a file or part in the recovery database. Parts go from Waiting to Receiving and
    /// then Received, Copied or Faulty; a file is Done once all its parts are received.
    /// </summary>
    public enum ItemState
    {
        Waiting,
        Receiving,
        Received,
        Done,
        Copied,
        Faulty
    }

    public enum CopyThreadState
    {
        Stopped,
        Running
    }

    public enum RestoreThreadState
    {
        RestoringDiskLayout,
        InitializingConfiguration,
        StartingRestoreSession,
        RetrievingMetaData,
        WaitingForFileList,
        DownloadingAndAssembling,
        WaitingForServerToSubmit,
        RestoringFolderLastAccess,
        RestoringBootSector
    }
}
