/*
 * Carries out the individual steps of a restore run: partitioning the target disk, moving the
 * snapshot database into a config folder, opening a recovery session, creating folders,
 * downloading file parts and assembling them into files, applying stored security descriptors and
 * times, and writing boot files. Server commands go through SendCommand and WaitForCommandStatus
 * on m_RecSessionClient, which StartRecoverySession must create first. During
 * ReceiveAssembledFiles the calling thread downloads parts into the Downloads folder and records
 * them in the recovery database. Meanwhile a copy thread picks up ready files and calls CopyFile,
 * until a manual-reset event tells it to drain and stop. Security descriptors come from one
 * downloaded tank file, read through a native handle into one shared buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Telmetra.Data;
using Api = Telmetra.Data.Api;
using System.Diagnostics;

namespace Telmetra.Lib
{
    public partial class RestoreEngine
    {
        #region Methods

        #region Native Methods
        /// <summary>
        /// Returns 0 when the object is signaled; FileCopyThread passes a timeout so that this wait
        /// also paces its polling.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern unsafe uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

        /// <summary>
        /// Returns a bit mask of the drive letters that exist, with bit 0 for A:, bit 1 for B: and
        /// so on.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetLogicalDrives();

        /// <summary>
        /// Called with manual reset true and initial state false, so the event starts unsignaled
        /// and, once set, stays set for every later wait.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern unsafe void* CreateEventW(void* lpEventAttributes, bool bManualReset, bool bInitialState, void* lpName);

        [DllImport("kernel32.dll")]
        private static extern unsafe bool SetEvent(void* hEvent);

        [DllImport("kernel32.dll")]
        private static extern unsafe bool CloseHandle(void* hObject);

        /// <summary>
        /// Standard Win32 values for read access, shared reading and opening only a file that
        /// already exists; RetrieveSecurityBlocks uses them to open the tank.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 1;
        private const uint OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern unsafe void* CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, void* lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

        /// <summary>
        /// Move method 0 counts from the start of the file, so the offset passed is an absolute
        /// position.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern unsafe bool SetFilePointerEx(void* hFile, long liDistanceToMove, long* lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll")]
        private static extern unsafe bool ReadFile(void* hFile, byte* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, void* lpOverlapped);

        /// <summary>
        /// Owner, group and DACL; the SACL would need the security privilege.
        /// </summary>
        private const uint SECURITY_INFORMATION = 0x1 | 0x2 | 0x4;

        /// <summary>
        /// Applies a security descriptor held in native memory to a file or folder given by path.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern unsafe bool SetFileSecurityW(string lpFileName, uint SecurityInformation, byte* pSecurityDescriptor);
        #endregion

        #region Restore Preread Methods
        /// <summary>
        /// Partitions the first system disk through Diskpart.PrepareDisk, using the snapshot disks,
        /// the volume mapping and the drive letter 'B', the same letter SetupBootLoaders checks for
        /// and passes to bcdboot.
        /// </summary>
        int PrepareDisksAndVolumes()
        {
            // The value depends on the selected machine's OS version: 6.1 gives 128, 6.2 or higher
            // within major 6 gives 350, major 10 gives 350, and any other version keeps 100. For
            // example OSMajor 6 with OSMinor 3 yields 350.
            int systemReservedSize = 100;
            if (m_SelectedMachine.OSMajor == 6 && m_SelectedMachine.OSMinor == 1)
                systemReservedSize = 128;
            else if (m_SelectedMachine.OSMajor == 6 && m_SelectedMachine.OSMinor >= 2)
                systemReservedSize = 350;
            else if (m_SelectedMachine.OSMajor == 10)
                systemReservedSize = 350;

            // Only the first entry of m_SystemDisks is described and prepared; an empty list
            // throws here, outside the try block, and the exception reaches RestoreThreadMain.
            string message = String.Format("Preparing disk {0} {1} {2} - {3}",
                new object[] { m_SystemDisks[0].DiskNumber, m_SystemDisks[0].Make, m_SystemDisks[0].Model, m_SystemDisks[0].FormatedSize });

            RestoreEventArgs args = new RestoreEventArgs(message, ErrorCode.NoError);
            if (UpdateStatus != null)
                UpdateStatus(args);

            // Any exception from PrepareDisk is discarded. The status still reports the step as
            // done and the method returns 0, so RestoreThread carries on.
            try
            {
                Diskpart.PrepareDisk(m_SnashotDisks, m_SystemDisks[0], m_VolumeMapping, systemReservedSize, 'B');
            }
            catch (Exception)
            {
            }

            args = new RestoreEventArgs(message + " done", ErrorCode.NoError);
            if (UpdateStatus != null)
                UpdateStatus(args);

            return 0;
        }

        int InitializeConfiguration()
        {
            // Requires m_ConfigFolder to be set; any exception in these steps returns -1, and
            // RestoreThread then stops before the snapshot database is opened.
            try
            {
                string logFile = String.Format(@"{0}\Restore.log", m_ConfigFolder);
                // The logger is opened first so that every later step, here and on the worker
                // threads, can write to m_RestoreLog.
                m_RestoreLog = new Logger();
                m_RestoreLog.Open(logFile);
                m_RestoreLog.SetLevel(Logger.LogType.debug);
                m_RestoreLog.AutoFlush = true;
                m_RestoreLog.Info("Restore Started");

                string dbPath = String.Format(@"{0}\Telmetra.db", m_ConfigFolder);
                // File.Move throws when the destination exists, so an existing Telmetra.db is
                // deleted first.
                if (File.Exists(dbPath))
                    File.Delete(dbPath);

                m_RestoreLog.Info("Restore Started");
                m_RestoreLog.Info("Moving restore db from temporary location");
                // The downloaded snapshot database is moved, not copied, so it no longer exists at
                // m_SnapshotRecord.FileName afterwards. m_SnapshotDbPath then points at the moved
                // file, which RestoreThread and both worker threads open.
                File.Move(m_SnapshotRecord.FileName, dbPath);
                m_RestoreLog.Info("Restore db moved");

                m_RestoreLog.Info("Creating necessary config folders");
                m_SnapshotDbPath = dbPath;
                m_RecoveryDbPath = String.Format(@"{0}\Recovery.db", m_ConfigFolder);

                // The Security, Downloads and Asm folders are created only when missing.
                // RetrieveSecurityBlocks stores the tank under Security, and InspectAndAddPart and
                // CopyFile build part paths under Downloads.
                m_SecBlockFolder = String.Format(@"{0}\Security", m_ConfigFolder);
                if (!Directory.Exists(m_SecBlockFolder))
                    Directory.CreateDirectory(m_SecBlockFolder);

                m_DownloadsFolder = String.Format(@"{0}\Downloads", m_ConfigFolder);
                if (!Directory.Exists(m_DownloadsFolder))
                    Directory.CreateDirectory(m_DownloadsFolder);

                m_AsmFolder = String.Format(@"{0}\Asm", m_ConfigFolder);
                if (!Directory.Exists(m_AsmFolder))
                    Directory.CreateDirectory(m_AsmFolder);

                // The saved config records the machine, volume mapping, both database paths and
                // both disk lists in Telmetra.config, next to the database.
                m_RestoreConfig = new RestoreConfig();
                m_RestoreConfig.Machine = m_SelectedMachine;
                m_RestoreConfig.VolumeMapping = m_VolumeMapping;
                m_RestoreConfig.SnapshotDbPath = m_SnapshotDbPath;
                m_RestoreConfig.RecoveryDbPath = m_RecoveryDbPath;
                m_RestoreConfig.SnapshotDisks = m_SnashotDisks;
                m_RestoreConfig.SystemDisks = m_SystemDisks;

                string configPath = String.Format(@"{0}\Telmetra.config", m_ConfigFolder);
                m_RestoreConfig.Save(configPath);

                m_RestoreLog.Debug("InitializeConfiguration completed");
            }
            catch (Exception)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Gets a session token and store from the server, then blocks until the server reports the
        /// "StartSession" command as "Executed", or the wait fails.
        /// </summary>
        int StartRecoverySession()
        {
            m_RestoreLog.Info("Requesting recovery session from the server");
            // The client built from the user's token asks the server for a session on the selected
            // machine and backup.
            Api.RecoveryClient client = new Api.RecoveryClient(m_UserAuthToken, false);
            Api.SessionStartResp sessionStartResp = client.StartSession(m_SelectedMachine.ID_MAC, m_BackupSession.ID_BACKUP);

            // Any status other than the exact string "Ok" is a failure, and no session state is
            // stored then.
            if (sessionStartResp.Status != "Ok")
            {
                m_RestoreLog.Error("Could not aquire session auth token, Error={0}, Message={1}",
                    new object[] { sessionStartResp.Error, sessionStartResp.ErrorMessage });
                return -1;
            }

            // Token, session and store all come from the same response. m_RecSessionClient, built
            // from that token, carries every later server call: commands, status polls, part
            // downloads and the tank download. This step must therefore succeed before any of
            // them.
            m_RecoveryAuthToken = sessionStartResp.Token;
            m_SessionId = sessionStartResp.Session;
            m_StoreId = sessionStartResp.Store;
            m_RecSessionClient = new Api.RecoverySession(m_RecoveryAuthToken);

            m_RestoreLog.Info("Session authentication token acquired");

            string commandName = "StartSession";
            string waitStatus = "Executed";

            int cmdId = SendCommand(commandName);

            // A negative id short-circuits the test, so no wait is attempted for a command the
            // server did not accept.
            if ((cmdId < 0) || (WaitForCommandStatus(cmdId, waitStatus) < 0))
                return -1;

            return 0;
        }

        private int SendCommand(string command)
        {
            // Returns the server's command id, or -1 when the response status is not "Ok"; callers
            // treat any negative value as failure.
            m_RestoreLog.Debug("Sending command {0}", new object[] { command });
            Api.CommandResp resp = m_RecSessionClient.SendCommand(command);

            if (resp.Status != "Ok")
            {
                m_RestoreLog.Warn("Response status not good, Error={0}, Message={1}",
                    new object[] { resp.Error, resp.ErrorMessage });
                return -1;
            }

            return resp.CommandId;
        }

        /// <summary>
        /// Polls every 2 seconds and returns 0 once the command has waitStatus. A response that is
        /// not Ok, or a status other than that and "Executing", is a failed try; after more than
        /// 10 of them it returns -1.
        /// </summary>
        private int WaitForCommandStatus( int cmdId, string waitStatus)
        {
            m_RestoreLog.Info("WaitForCommandStatus {0} - ForStatus: {1}", new object[] {cmdId, waitStatus});

            Api.CommandStatusResp statusResp;
            // failedTries is never reset, so bad responses count in total, not in a row: ten bad
            // polls mixed in with good "Executing" polls still leave one more allowed.
            int failedTries = 0;

            while(true)
            {
                // The sleep comes before the first poll, so even a command that has already
                // finished costs at least 2 seconds.
                System.Threading.Thread.Sleep(2000);

                statusResp = m_RecSessionClient.GetCommandStatus(cmdId);
                if ((statusResp.Status == "Ok") && (statusResp.CommandStatus == waitStatus))
                    break;

                // An "Ok" response with status "Executing" is neither success nor a failed try, so
                // a command that stays Executing keeps this loop polling with no limit. Example:
                // if 11 polls each return a status that is neither the wanted one nor "Executing",
                // the wait ends on the 11th, after about 22 seconds.
                if (((statusResp.Status != "Ok") || (statusResp.CommandStatus != "Executing")) && (++failedTries > 10))
                {
                    m_RestoreLog.Warn("Command {0} status '{1}' is not '{2}', Error={3}, Message={4}",
                        new object[] { cmdId, statusResp.CommandStatus, waitStatus, statusResp.Error, statusResp.ErrorMessage });
                    return -1;
                }
            }

            m_RestoreLog.Info("Command status matched");
                 
            return 0;
        }

        private string GetCommandStatus(int cmdId)
        {

            // A single poll with no waiting. It returns the command's status when the response is
            // "Ok"; otherwise it logs and returns an empty string.
            Api.CommandStatusResp statusResp = m_RecSessionClient.GetCommandStatus(cmdId);

            if (statusResp.Status == "Ok")
                return statusResp.CommandStatus;
            else
                m_RestoreLog.Warn("GetCommandStatus not good, Error={0}, Message={1}",
                    new object[] { statusResp.Error, statusResp.ErrorMessage });

                
            return "";
        }

        private int SendAndWaitForCommand(string command, string waitStatus)
        {
            // Returns -1 if the command was not accepted; otherwise it returns the result of the
            // wait.
            int commandId = SendCommand(command);
            if (commandId < 0)
                return -1;

            return WaitForCommandStatus(commandId, waitStatus);
        }

        #endregion

        #region Part and File downloads submitting

        private int StartSubmitFileThread()
        {
            // start process in new thread, otherwise we top this thread
            FileSubmitThreadHandle = new Thread(new ThreadStart(this.SubmitFileThread));
            // SubmitFileThread runs alongside RetrieveSecurityBlocks and RestoreFolders, and
            // RestoreThread joins it before downloading starts. As a background thread, it does
            // not keep the process alive.
            FileSubmitThreadHandle.IsBackground = true;
            FileSubmitThreadHandle.Start();

            return 0;
        }
        #endregion
        #region File Restore Methods
        int RestoreFolders()
        {
            m_RestoreLog.Info("Restoring directory structure");

            string path;

            // The delegate is copied once, so the null check and the call below see the same value
            // even if a handler is removed meanwhile.
            RestoreEventDelegate callback = this.UpdateStatus;
            RestoreEventArgs args;

            // The total covers every volume before the first folder is reported.
            foreach (var volume in m_RestoreVolumes)
                m_TotalFolders += m_SnapshotDb.GetAllFolderNames(volume + "%").Count;

            foreach (var volume in m_RestoreVolumes)
            {

                // Creates each snapshot folder of this volume at its mapped location. A folder
                // that already exists also counts as created, and progress is reported after every
                // folder whether or not creation worked.
                string searchstr = volume;
                searchstr += "%";

                List<string> dirList = m_SnapshotDb.GetAllFolderNames(searchstr);
                if (dirList.Count == 0)
                    continue;

                foreach (var snapshotPath in dirList)
                {
                    // Folders on volumes with no entry in m_VolumeMapping are skipped without
                    // counting, so the final m_FoldersCreated can stay below m_TotalFolders.
                    path = MapFolderPath(snapshotPath);
                    if (path == null)
                        continue;

                    try
                    {
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);

                        m_FoldersCreated++;
                    }
                    catch (Exception ex)
                    {
                        m_RestoreLog.Warn("creating directory {0}, Exception {1}", new object[] { path, ex });
                    }

                    // m_TotalFolders is never zero here, because volumes with no folders were skipped
                    // above.
                    var prog = (m_FoldersCreated * 100d / m_TotalFolders);
                    
                    // With 40 folders on C: and 60 on D:, m_TotalFolders is 100. After the 25th
                    // folder of C:, the progress above is 25 and the message reads 25/100.
                    var message = String.Format("Restored folder {0:N0}/{1:N0} - {2}", m_FoldersCreated, m_TotalFolders, path);

                    args = new RestoreEventArgs("Restoring file system directory structure", ErrorCode.NoError, message, prog, null);
                    if (callback != null)
                        callback(args);

                }
            }
            m_RestoreLog.Info("Directory structure restored");

            return 0;
        }

        /// <summary>
        /// The local path of a snapshot folder, or null when its volume is not mapped.
        /// </summary>
        string MapFolderPath(string path)
        {
            // The first three characters form the key, such as "D:\". With "D:\" mapped to "F:\",
            // the snapshot path "D:\Users\Docs\" becomes "F:\Users\Docs\" here, and then
            // "F:\Users\Docs" below.
            string drive = path.Substring(0, 3);
            if (!m_VolumeMapping.ContainsKey(drive))
                return null;
            String volumePath = m_VolumeMapping[drive];
            path = String.Format(@"{0}{1}", volumePath, path.Substring(3));

            // strip last back slash if not root folder, throws exception
            if (path.EndsWith(@"\") && path.Length > 3)
            {
                // A root such as "F:\" is exactly three characters long, so it keeps its
                // backslash.
                path = path.Substring(0, path.Length - 1);
            }
            return path;
        }

        /// <summary>
        /// Copies the file described by record in restore DB, to all destinations waiting in the que
        /// </summary>
        /// <param name="file">A file record from restore DB</param>
        /// <param name="snapshotDb">Database of snapshot data</param>
        /// <returns>0 for success, negative number otherwise</returns>
        private int CopyFile(RestoreFile file, SnapshotDb snapshotDb)
        {
            string firstFilePath;
            string targetPath;
            List<SnpFile> targets;
            SnpFile target;
            FileStream firstFile = null;

            int i;
            string localPath;

            // Every snapshot entry with this hash is a destination. The first one receives the
            // assembled file and the rest are copied from it, so identical content is downloaded
            // only once.
            targets = snapshotDb.GetFilesWithHash(file.Hash);
            string drive;

            drive = targets[0].Path.Substring(0, 3);
            // A missing mapping for the first destination fails the whole file. A missing mapping
            // for a later destination, in the loop below, only skips that destination.
            if (!m_VolumeMapping.ContainsKey(drive))
            {
                this.m_FileCopyLog.Error("Volume mapping not found for {0}", new object[] { drive });
                return -1;
            }

            String volumePath = m_VolumeMapping[drive];
            
            localPath = String.Format(@"{0}{1}", volumePath, targets[0].Path.Substring(3));

            // A snapshot file's Path is its folder, so the folder is created here; the file can
            // then be written even when RestoreFolders did not create that folder.
            if (!Directory.Exists(localPath))
                Directory.CreateDirectory(localPath);

            firstFilePath = String.Format(@"{0}\{1}", localPath, targets[0].Name);
            // try to open first target file, assemble source based on parts
            try
            {
                // FileMode.CreateNew throws if the file already exists, so an existing file is
                // never overwritten; that case returns -1, and FileCopyThread then marks the file
                // Faulty.
                firstFile = File.Open(firstFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);

            }
            catch (Exception ex)
            {
                this.m_FileCopyLog.Error("Creating first file {0}, Error: {1}", new object[] { firstFilePath, ex });
                return -1;
            }


            // if size is zero, well finished, if no then need to assemble parts into this file
            if (file.Size > 0)
            {
                // assembling
                foreach (FilePart part in RecoveryDb.SharedDb.GetFileParts(file.Hash) )
                {
                    // take next part and assemble into first file
                    string partPath = String.Format(@"{0}\{1}_{2}.db", m_DownloadsFolder, file.Hash, part.PartNumber);

                    // Parts are appended in the order GetFileParts returns them. Each part path
                    // follows the Downloads\hash_part.db pattern that InspectAndAddPart registers
                    // for the downloader.
                    FileStream partStream = null;
                    try
                    {
                        partStream = File.OpenRead(partPath);
                        partStream.CopyTo(firstFile);
                    }
                    catch (Exception ex)
                    {
                        // A missing or unreadable part abandons the whole file. The partly built
                        // first file is closed and deleted, so no partial file remains.
                        this.m_FileCopyLog.Error("reading part file {0}, Error: {1}", new object[] { partPath, ex });
                        if (partStream != null)
                            partStream.Close();
                        firstFile.Close();
                        File.Delete(firstFilePath);
                        return -1;
                    }

                    partStream.Close();
                    
                    try
                    {
                        // Each part file is deleted once it has been appended. If the delete
                        // fails, this is only logged and the part's state is left unchanged.
                        File.Delete(partPath);
                        part.State = ItemState.Copied;
                    }
                    catch (Exception ex)
                    {
                        this.m_FileCopyLog.Warn("deleting part file {0}, Error: {1}", new object[] { partPath, ex });
                    }

                }

            }

            firstFile.Close(); // done with the first file

            // integrity check
            // to make sure file copied has been written out to disk
            FileInfo info;
            info = new FileInfo(firstFilePath);

            // The size check applies only to files that should have content; a zero-size file is
            // accepted as the empty file CreateNew made. Example: parts totalling 900 bytes for a
            // file recorded as 1000 bytes cause the result to be deleted and -1 returned.
            if (info.Length != file.Size && file.Size > 0 )
            {
                this.m_FileCopyLog.Error("assembled file size {0} and target file size {1} mismatch",
                    new object[] { info.Length, file.Size});
                File.Delete(firstFilePath);
                return -1;
            }
            
            // Every destination counts once. A hash with three destinations of 1,000 bytes adds 3
            // to m_FilesRestored and 3,000 to m_SizeRestored when all the copies succeed.
            m_FilesRestored ++;
            m_SizeRestored += file.Size;

            for (i = 1; i < targets.Count; i++)
            {

                target = targets[i];

                //mapped drive letter
                drive = target.Path.Substring(0, 3);
                if (!m_VolumeMapping.ContainsKey(drive))
                {
                    this.m_FileCopyLog.Error("Volume mapping not found for {0}", new object[] { drive });
                    continue;
                }

                volumePath = m_VolumeMapping[drive];

                // take mapped drive letter
                localPath = String.Format(@"{0}{1}", volumePath, target.Path.Substring(3));

                if (!Directory.Exists(localPath))
                    Directory.CreateDirectory(localPath);

                targetPath = String.Format(@"{0}\{1}", localPath, target.Name);

                try
                {
                    // File.Copy without overwrite throws if the destination exists, and that
                    // affects only this destination. RestoreFileSecurity reports failure through
                    // its return value, not an exception, so the counters still advance when only
                    // the security step fails.
                    File.Copy(firstFilePath, targetPath);

                    RestoreFileSecurity(target, targetPath);

                    m_FilesRestored++;
                    m_SizeRestored += file.Size;

                }
                catch (Exception ex)
                {
                    this.m_FileCopyLog.Error("copying to file {0}, Error: {1}", new object[] { targetPath, ex });
                }
            }

            file.State = ItemState.Copied;
            // The first destination gets its descriptor only after it has served as the source of
            // every copy.
            RestoreFileSecurity(targets[0], firstFilePath);

            return 0;
        }
        #endregion //File Restore Methods

        #region File Download Methods
        /// <summary>
        /// Inspect file part response
        /// Either adds a ready part to the recovery db or updates file state to faulty, if the part is not ready
        /// </summary>
        /// <param name="p">file part response, can be a success of failure</param>
        void InspectAndAddPart(Api.FilePart p)
        {
            // Only status "Ready" can be downloaded. The part is registered in the recovery
            // database together with the local path it will be downloaded to.
            if (p.Status == "Ready")
            {
                string path = String.Format(@"{0}\{1}_{2}.db", m_DownloadsFolder, p.Hash, p.Part);

                m_RecoveryDb.AddPart(p, path);
            }
            else
            {
                // file not found

                RestoreFile file = m_RecoveryDb.GetFileByHash(p.Hash);

                // If the recovery database knows the owning file, it becomes Faulty; the part is
                // also deleted on the server.
                if( file != null )
                    file.State = ItemState.Faulty;

                m_RecSessionClient.DeleteFilePart(p.Id);

                m_RestoreLog.Debug("part Status={0}, Size={1}, will not download it, affected files list below",
                    new object[] { p.Status, p.Size });
                // get affected files
                foreach (SnpFile source in m_SnapshotDb.GetFilesWithHash(Formaters.StringToHash(p.Hash)))
                {
                    // The format puts path and name first and the formatted size in brackets, so
                    // every snapshot file that shares the missing content is listed.
                    m_RestoreLog.Debug("{1}\\{2} [{0}]", new object[] { Formaters.FormatSize(source.Size), source.Path, source.Name });
                }

            }

        }

        /// <summary>
        /// Check if restore session is in a faulted state
        /// </summary>
        /// <param name="commandId">id of the 'StartFiles' command, the new one once it is sent again</param>
        /// <param name="failedTries">count of failed status checks</param>
        /// <returns>true if the assembly should stop</returns>
        bool ShouldStopAssembly(ref int commandId, ref int failedTries)
        {
            // This check depends on SubmitFileThread having added every file; RestoreThread joins
            // that thread before the download loop starts.
            if (m_RecoveryDb.GetFilesRemaining() <= 0)
            {
                // all file parts are copied, assembly is done, so we can stop at this level from monitoring the
                // status of the recovery session, it will most definetely timeout
                return true;
            }

            Api.CommandStatusResp status = m_RecSessionClient.GetCommandStatus(commandId);

            // A non-Ok response is only logged and does not count toward failedTries, so server
            // errors alone never stop the assembly.
            if (status.Status == "Ok")
            {
                if (status.CommandStatus != "Executing")
                {
                    // failedTries belongs to the caller and is never reset, so the 11th
                    // non-Executing status over the whole loop stops it, however far apart the
                    // failures are.
                    failedTries++;

                    if (failedTries > 10)
                    {
                        m_RestoreLog.Warn("Stopping restore process after {0} failed tries to server", new object[] { failedTries });
                        return true;
                    }

                    m_RestoreLog.Warn("Server command status '{0} is not as expected '{1}'",
                        new object[] { status.CommandStatus, "Executing" });

                    m_RestoreLog.Info("sending command 'StartFiles' again");
                    // If the resend fails, commandId keeps the old id and the wait watches the old
                    // command. The result of the wait is only logged, and false is returned either
                    // way.
                    int resentId = SendCommand("StartFiles");
                    if (resentId >= 0)
                        commandId = resentId;
                    if (WaitForCommandStatus(commandId, "Executing") == 0)
                        m_RestoreLog.Info("command 'StartFiles' worked");

                }
            }
            else
                m_RestoreLog.Warn("while checking command status 'StartFiles', Error={0}, Message={1}",
                    new object[] { status.Error, status.ErrorMessage });

            return false;

        }

        void OnSecTankDownloadProgress(long? totalBytes, long sizeDone, int prog)
        {
            string message;
            // totalBytes is null when the total size is unknown, and the message then shows only
            // the bytes so far; prog is passed through unchanged.
            if (totalBytes.HasValue)
                message = String.Format("Downloaded {0} of {1}", Formaters.FormatSize(sizeDone), Formaters.FormatSize(totalBytes.Value));
            else
                message = String.Format("Downloaded {0}", Formaters.FormatSize(sizeDone));

            RestoreEventArgs args = new RestoreEventArgs("Downloading file system security data", ErrorCode.NoError, message, prog, null);
            RestoreEventDelegate callback = this.UpdateStatus;
            if (callback != null)
                callback(args);
        }

        /// <summary>
        /// Records a downloaded part as received, or as faulty on an error.
        /// </summary>
        void OnDownloadCompleted(FilePart part, object error)
        {
            if (error != null)
                m_RestoreLog.Warn("downloading part {0} of {1}, Error: {2}", new object[] { part.PartNumber, part.Hash, error });

            // m_FilesDownloaded grows only when SetPartState returns true; Interlocked keeps the
            // increment exact if completions arrive on several threads.
            if (m_RecoveryDb.SetPartState(part, error == null ? ItemState.Received : ItemState.Faulty))
                Interlocked.Increment(ref m_FilesDownloaded);
        }

        /// <summary>
        /// Starts the file copy thread and the 'StartFiles' command, downloads the parts the server
        /// prepares until ShouldStopAssembly says stop, then lets the copy thread finish.
        /// </summary>
        unsafe int ReceiveAssembledFiles()
        {
            // The event is manual reset and starts unsignaled. FileCopyThread checks it every
            // second; once it is set, the thread finishes the files that are ready and exits.
            m_hFileCopierEvent = CreateEventW(null, true, false, null);
            m_Downloaders = new List<Api.PartDownloader>();

            // The copy thread starts before any part arrives and idles until the recovery database
            // reports files ready to copy.
            CopyThreadHandle = new Thread(new ThreadStart(this.FileCopyThreadMain));
            CopyThreadHandle.IsBackground = true;
            CopyThreadHandle.Start();
            m_CopyThreadState = CopyThreadState.Running;

            // If "StartFiles" is not accepted, the loop is skipped and the method goes straight to
            // stopping the copy thread.
            int commandId = SendCommand("StartFiles");
            if (commandId >= 0)
            {
                // The result of this wait is not checked; ShouldStopAssembly watches the command
                // from here on.
                WaitForCommandStatus(commandId, "Executing");

                int failedTries = 0;
                while (!ShouldStopAssembly(ref commandId, ref failedTries))
                {
                    List<Api.FilePart> parts = m_RecSessionClient.GetPreparedParts();
                    // Stored for GetDiags, which reports the size of the last batch.
                    m_LastRespPartCount = parts.Count;
                    foreach (Api.FilePart p in parts)
                    {
                        InspectAndAddPart(p);
                        if (p.Status != "Ready")
                            continue;

                        // Looks up, by part number, the recovery database record that
                        // InspectAndAddPart created, to get the local path and the object
                        // OnDownloadCompleted updates.
                        FilePart part = m_RecoveryDb.GetFileParts(p.Hash).Find(x => x.PartNumber == p.Part);
                        Api.PartDownloader downloader = new Api.PartDownloader(m_RecSessionClient, p, part.Path);
                        // The handler is attached before Start, so no completion can be missed.
                        // The state is set to Receiving before Start, so a fast completion is not
                        // overwritten by it.
                        downloader.Completed += error => OnDownloadCompleted(part, error);
                        m_Downloaders.Add(downloader);
                        m_RecoveryDb.SetPartState(part, ItemState.Receiving);
                        downloader.Start();
                    }

                    // The one-second pause applies only when the server has no parts ready, so
                    // full batches are fetched back to back.
                    if (parts.Count == 0)
                        Thread.Sleep(1000);
                }
            }

            // Setting the event lets the copy thread finish the files still ready and exit; Join
            // blocks until it has.
            SetEvent(m_hFileCopierEvent);
            CopyThreadHandle.Join();
            m_CopyThreadState = CopyThreadState.Stopped;

            // Only a failed first "StartFiles" gives -1. Stopping after too many failed status
            // checks still returns 0, because commandId is replaced only by a non-negative resent
            // id.
            return commandId < 0 ? -1 : 0;
        }

        #endregion
        #region Security Retrieval Methods

        /// <summary>
        /// Downloads the backup's security tank into m_SecBlockFolder and opens it as
        /// m_hSecBlocksTank. Returns a negative number on failure.
        /// </summary>
        unsafe int RetrieveSecurityBlocks()
        {
            string tankPath = String.Format(@"{0}\Security.tank", m_SecBlockFolder);
            m_RestoreLog.Info("Downloading security tank");

            Api.GenericResponse resp = m_RecSessionClient.DownloadSecurityTank(tankPath, OnSecTankDownloadProgress);
            if (resp.Status != "Ok")
            {
                m_RestoreLog.Error("Security tank download, Error={0}, Message={1}", new object[] { resp.Error, resp.ErrorMessage });
                return -1;
            }

            // (void*)-1 is INVALID_HANDLE_VALUE, the same marker m_hSecBlocksTank starts with and
            // shutdown checks. A successful handle stays open for every later ApplySecurityBlock
            // call, and only shutdown closes it; the return of -2 tells an open failure apart from
            // a download failure.
            m_hSecBlocksTank = CreateFileW(tankPath, GENERIC_READ, FILE_SHARE_READ, null, OPEN_EXISTING, 0, null);
            if (m_hSecBlocksTank == (void*)-1)
            {
                m_RestoreLog.Error("Opening security tank {0}", tankPath);
                return -2;
            }

            m_RestoreLog.Info("Security tank downloaded");
            return 0;
        }

        /// <summary>
        /// Reads an item's security descriptor from the tank into m_pSecBuffer and applies it to
        /// path. Failures are logged to m_FileCopyLog.
        /// </summary>
        unsafe int ApplySecurityBlock(Int64 offset, int length, string path)
        {
            uint read;
            // Each test runs only if the previous one passed. The length must be 1 to 0x100000,
            // the size of the buffer Initialize allocates. The tank is then positioned at the
            // absolute offset, exactly length bytes must be read, and the descriptor is applied.
            // Example: a length of 0 fails at once with a warning. All callers share m_pSecBuffer
            // and the tank's file position, so calls must not overlap. Calls from the copy thread
            // end before RestoreFolderMeta runs.
            if (length > 0 && length <= 0x100000
                && SetFilePointerEx(m_hSecBlocksTank, offset, null, 0)
                && ReadFile(m_hSecBlocksTank, m_pSecBuffer, (uint)length, &read, null) && read == length
                && SetFileSecurityW(path, SECURITY_INFORMATION, m_pSecBuffer))
                return 0;

            m_FileCopyLog.Warn("restoring security of {0}", path);
            return -1;
        }

        int RestoreFileSecurity(SnpFile file, string path)
        {
            // Uses the descriptor location stored with the snapshot file entry and returns 0 or
            // -1, as ApplySecurityBlock does.
            return ApplySecurityBlock(file.SecOffset, file.SecLength, path);
        }

        /// <summary>
        /// Applies a folder's stored security descriptor and times to its mapped path.
        /// </summary>
        int RestoreDirectorySecurity(PathRecord dir)
        {
            string path = MapFolderPath(dir.Path);
            if (path == null)
                return -1;

            // The times are set even when the descriptor fails, and a failure in either makes the
            // result -1.
            int result = ApplySecurityBlock(dir.SecOffset, dir.SecLength, path);
            try
            {
                // RestoreThread runs this after all files have been copied, because creating files
                // inside a folder would change its last write time again.
                Directory.SetCreationTimeUtc(path, dir.CreationTime);
                Directory.SetLastAccessTimeUtc(path, dir.LastAccessTime);
                Directory.SetLastWriteTimeUtc(path, dir.LastWriteTime);
            }
            catch (Exception ex)
            {
                m_FileCopyLog.Warn("restoring times of {0}, Error: {1}", new object[] { path, ex });
                result = -1;
            }
            return result;
        }

        int RestoreFolderMeta()
        {

            int i = 0;
            // RestoreFolders has counted the folders of every volume in m_TotalFolders.
            foreach (String volume in m_RestoreVolumes)
            {
                string searchstr = volume;
                searchstr += "%";
                // GetAllPaths returns full records with descriptor location and times. i keeps
                // counting across volumes, so the total continues from one volume to the next.
                List<PathRecord> allPaths = m_SnapshotDb.GetAllPaths(searchstr);
                foreach (PathRecord dirRec in allPaths)
                {
                    // The result is ignored, since failures are already logged. Every record
                    // advances the count, including records on unmapped volumes.
                    RestoreDirectorySecurity(dirRec);
                    i += 1;
                    String message = string.Format("Restore meta of {0:N0}/{1:N0} folders", i, m_TotalFolders);
                    // Example: with m_TotalFolders at 200, the 50th record gives 25.
                    var prog = 100.0 * i / m_TotalFolders;
                    RestoreEventArgs args = new RestoreEventArgs("Restoring folder metadata", ErrorCode.NoError, message, prog, null);
                    RestoreEventDelegate callback = this.UpdateStatus;
                    if (callback != null)
                        callback(args);

                }
            }

            return 0;
        }
        #endregion

        #region Boot Loaders
        private int SetupBootLoaders()
        {
            
            try
            {
                // Bit 1 of the mask is drive B:, the letter PrepareDisksAndVolumes gave to
                // Diskpart. Without that drive the step is skipped and 0 is returned.
                if ((GetLogicalDrives() & 2) != 0)
                {
                    Process proc;
                    // bcdboot copies boot files from C:\Windows to the partition at B:, and /f ALL
                    // writes them for both BIOS and UEFI firmware. The exit code is returned as
                    // is, and RestoreThread does not check it.
                    proc = Process.Start("bcdboot.exe", @"C:\Windows /s B: /f ALL");
                    proc.WaitForExit();

                    return proc.ExitCode;
                }

                return 0;

            }
            catch (Exception e)
            {
                m_RestoreLog.Error("while setting up boot loaders, Error {0}", new object[] { e });
            }

            // Reached only after an exception, such as Process.Start failing to find bcdboot.exe.
            return -1;
 
        }

        #endregion
        #endregion
    }
}
