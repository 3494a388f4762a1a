/*
 * Holds the state of one restore run and drives it. RunRestore starts a background thread that
 * calls the steps in order, advances m_RestoreThreadState, raises UpdateStatus along the way, and
 * returns early when a checked step fails. Initialize must run first to create the volume mapping
 * and the native security buffer; shutdown releases that buffer and the native handles. Two more
 * threads share the public counters and databases: SubmitFileThread queues files with the server
 * and the recovery database, and FileCopyThread assembles and copies ready files until told to
 * stop. GetDiags and UpdateRecoveryProgress turn the counters into speed, progress and time-left
 * figures for callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.IO;
using Telmetra.Data;
using Api = Telmetra.Data.Api;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Telmetra.Lib
{
    public partial class RestoreEngine : System.IDisposable
    {
        /// <summary>
        /// None of these fields is set anywhere shown here, so they must hold values before
        /// RunRestore. The token authorizes StartSession, and the machine and backup session supply
        /// its identifiers.
        /// </summary>
        public String m_UserAuthToken = null;
        public Api.Machine m_SelectedMachine = null;
        public Api.BackupSession m_BackupSession = null;
        /// <summary>
        /// Holds every part downloader started in ReceiveAssembledFiles.
        /// </summary>
        public List<Api.PartDownloader> m_Downloaders = null;
        public SnapshotRecord m_SnapshotRecord = null;
        /// <summary>
        /// The snapshot disk list feeds PrepareDisk, and the config folder choice reads the first
        /// volume of its first disk.
        /// </summary>
        public List<Disk> m_SnashotDisks = null;
        public List<BasicDisk> m_SystemDisks = null;
        /// <summary>
        /// Volume names used in the database searches; each gets a "%" appended before it is passed
        /// to the query methods.
        /// </summary>
        public List<string> m_RestoreVolumes = null;

        // general statistics
        public Int64 m_TotalFolders = 0;
        public Int64 m_FoldersCreated = 0;
        public Int64 m_TotalFiles = 0;
        /// <summary>
        /// m_FilesRestored and m_SizeRestored advance once per destination in CopyFile, so shared
        /// content counts once per copy. m_TotalFiles and m_TotalSize come from InitStats.
        /// </summary>
        public Int64 m_FilesRestored = 0;
        public Int64 m_TotalSize = 0;
        public Int64 m_SizeRestored = 0;

        /// <summary>
        /// The download targets count each distinct hash once and are set in SubmitFileThread.
        /// m_FilesDownloaded is raised with Interlocked from OnDownloadCompleted.
        /// </summary>
        public Int64 m_FilesToDownload = 0;
        public Int64 m_FilesDownloaded = 0;
        public Int64 m_SizeToDownload = 0;
        public Int64 m_SizeDownloaded = 0;
        /// <summary>
        /// Previous totals that UpdateRecoveryProgress keeps so it can turn running totals into
        /// per-interval deltas.
        /// </summary>
        public Int64 m_LastDownloadSize = 0;
        public Int64 m_LastCopiedSize = 0;
        public int m_LastRespPartCount = 0;

        public DateTime m_LastDownloadTime;
        /// <summary>
        /// Created in InitStats; each holds at most 31 bytes-per-second samples.
        /// </summary>
        public Queue<double> m_DownloadSpeed;
        public Queue<double> m_RestoreSpeed;

        /// <summary>
        /// Created in the constructor; GetDiags keeps the last 50 time-left estimates here, in
        /// seconds.
        /// </summary>
        public Queue<double> m_TimeLeftQueue;

        // final part restore state
        public ItemStats m_LastPartStats;
        public ItemStats m_LastFileStats;
        public Int64 m_CorruptFiles = 0;
        public Int64 m_CorruptSize = 0;
        public int m_TotalSecBlocks = 0;

        /// <summary>
        /// RestoreThread joins FileSubmitThreadHandle before downloading, and ReceiveAssembledFiles
        /// joins CopyThreadHandle.
        /// </summary>
        public System.Threading.Thread FileSubmitThreadHandle = null;
        public System.Threading.Thread RestoreThreadHandle = null;
        public System.Threading.Thread CopyThreadHandle = null;

        public CopyThreadState m_CopyThreadState;
        public RestoreThreadState m_RestoreThreadState;

        public String m_RecoveryAuthToken = null;
        public String m_SnapshotDbPath = null;
        public String m_RecoveryDbPath = null;
        public SnapshotDb m_SnapshotDb = null;
        public RecoveryDb m_RecoveryDb = null;
        public Api.RecoverySession m_RecSessionClient = null;
        public string m_ConfigFolder;
        public string m_SecBlockFolder;
        public string m_FilesFolder;
        public string m_DownloadsFolder;
        public string m_AsmFolder;
        public string m_SessionId;
        public int m_StoreId;
        public RestoreConfig m_RestoreConfig;
        /// <summary>
        /// Keys are three-character snapshot roots such as "C:\", and each value is the local root
        /// that key maps to. Initialize creates the dictionary.
        /// </summary>
        public Dictionary<string, string> m_VolumeMapping = null;
        /// <summary>
        /// DateTime.MinValue means not started. UpdateRecoveryProgress does nothing until
        /// RestoreThread sets m_StartTime, and GetDiags reads m_AssemblyStartTime the same way to
        /// pick its estimate.
        /// </summary>
        public DateTime m_StartTime = DateTime.MinValue;
        public DateTime m_AssemblyStartTime = DateTime.MinValue;
        /// <summary>
        /// Manual-reset stop event for the copy thread; it stays null until ReceiveAssembledFiles
        /// creates it.
        /// </summary>
        public unsafe void* m_hFileCopierEvent = null;
        /// <summary>
        /// (void*)-1 means no tank handle is open; it matches the failure value of CreateFileW.
        /// </summary>
        public unsafe void* m_hSecBlocksTank = (void*)-1;
        /// <summary>
        /// Native buffer of 0x100000 bytes from Initialize, shared by every ApplySecurityBlock
        /// call.
        /// </summary>
        public unsafe byte* m_pSecBuffer = null;
        // log files
        public Logger m_FileCopyLog = null; // logs the file copy thread
        public Logger m_FileAsmbLog = null; // logs the file assembly thread, if exists
        public Logger m_RestoreLog = null; // log starts and finishes restoring process
        // user callback delegate
        public event RestoreEventDelegate UpdateStatus;
        /// <summary>
        /// Raised only from RestoreThreadMain, and only after a run has passed the boot step.
        /// </summary>
        public event RestoreCompletedDelegate RestoreCompleted;

        public RestoreEngine()
        {
            // Only the time-left queue is created here; Initialize and InitStats create the other
            // collections.
            m_TimeLeftQueue = new Queue<double>();
        }

        void OnDispose()
        {
            shutdown();
        }

        ~RestoreEngine()
        {
            // The finalizer and Dispose both end in shutdown, which releases only native memory
            // and handles.
            shutdown();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                OnDispose();
            else
                shutdown();
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is skipped, because shutdown has already
            // run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the security buffer and closes the native handles; safe to call more than once.
        /// </summary>
        unsafe void shutdown()
        {
            // Each resource is reset to its empty marker right after release, so a second call
            // finds nothing to free.
            if (m_pSecBuffer != null)
                Marshal.FreeHGlobal((IntPtr)m_pSecBuffer);
            m_pSecBuffer = null;

            if (m_hSecBlocksTank != (void*)-1)
                CloseHandle(m_hSecBlocksTank);
            m_hSecBlocksTank = (void*)-1;

            if (m_hFileCopierEvent != null)
                CloseHandle(m_hFileCopierEvent);
            m_hFileCopierEvent = null;
        }

        public static string GetEngineVersion()
        {
            return "2.2.4.220";
        }

        #region Restore Worker Thread
        /// <summary>
        /// The thread body started by RunRestore. RestoreCompleted is raised only when the restore
        /// ran to its end, the boot step included.
        /// </summary>
        public void RestoreThreadMain()
        {
            try
            {
                /*
                 * An exception here would end the whole process, so it is caught and logged.
                 */
                RestoreThread();
            }
            catch (Exception ex)
            {
                // m_RestoreLog is null if the failure came before InitializeConfiguration, and the
                // exception is then recorded nowhere.
                if (m_RestoreLog != null)
                    m_RestoreLog.Error("MAIN - RestoreThread\n{0}", ex);
                return;
            }

            // Early returns in RestoreThread leave the state at the failing step, so no completion
            // is raised. For example, a failed StartRecoverySession leaves the state at
            // StartingRestoreSession.
            if (m_RestoreThreadState == RestoreThreadState.RestoringBootSector)
                raise_RestoreCompleted(new RestoreEventArgs("Restore completed", ErrorCode.NoError));
        }

        public void RestoreThread()
        {
            RestoreEventArgs args;

            // Setting m_StartTime first enables UpdateRecoveryProgress and starts the clock
            // GetDiags uses.
            m_StartTime = DateTime.Now;

            args = new RestoreEventArgs("Preparing disk drive(s)", "");
            if (UpdateStatus != null)
                UpdateStatus(args);

            m_RestoreThreadState = RestoreThreadState.RestoringDiskLayout;
            // PrepareDisksAndVolumes has no path that returns a negative value, so this check
            // never stops the run; an exception from it ends the thread instead.
            int error = PrepareDisksAndVolumes();
            if (error < 0)
                return;

            try
            {
                // The config folder goes on the restored target of the first snapshot volume. With
                // a mapping of "C:\" to "E:\" this gives "E:\Telmetra.Recovery". Without a mapping
                // it falls back to C:.
                string tempMp = m_SnashotDisks[0].Volumes[0].MountPoint;
                if ((!String.IsNullOrEmpty(tempMp)) && m_VolumeMapping.ContainsKey(tempMp))
                    m_ConfigFolder = String.Format(@"{0}Telmetra.Recovery", m_VolumeMapping[tempMp]);
                else
                    m_ConfigFolder = @"C:\Telmetra.Recovery";
                // Failures here are swallowed. InitializeConfiguration would then fail when it
                // moves the database into the missing folder, and the run stops.
                Directory.CreateDirectory(m_ConfigFolder);
                DirectoryInfo dirInfo = new DirectoryInfo(m_ConfigFolder);
                // Assigning Attributes replaces the whole attribute set with Hidden.
                dirInfo.Attributes = FileAttributes.Hidden;
            }
            catch (Exception)
            {
            }

            args = new RestoreEventArgs("Preparing restore configuration", "please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);

            m_RestoreThreadState = RestoreThreadState.InitializingConfiguration;
            if (InitializeConfiguration() < 0)
                return;

            // Opened from the location that InitializeConfiguration stored in m_SnapshotDbPath.
            m_SnapshotDb = new SnapshotDb();

            if (m_SnapshotDb.Open(m_SnapshotDbPath) < 0)
            {
                m_RestoreLog.Error("Failed to open snapshot database");
                return;
            }

            // The same shared recovery database instance serves this thread and both worker
            // threads.
            m_RecoveryDb = RecoveryDb.SharedDb;
            // InitStats reads its totals through m_SnapshotDb, so it must follow the Open above.
            InitStats();

            args = new RestoreEventArgs("Starting Restore Process", "this process can take few minutes, please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);

            m_RestoreThreadState = RestoreThreadState.StartingRestoreSession;
            if (StartRecoverySession() < 0)
                return;

            args = new RestoreEventArgs("Retrieving file system meta data", "please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);

            m_RestoreThreadState = RestoreThreadState.RetrievingMetaData;
            // The submit thread reads m_RecoveryAuthToken and m_RecoveryDb, and both are set by
            // this point.
            StartSubmitFileThread();

            if (RetrieveSecurityBlocks() < 0)
            {
                m_RestoreLog.Error("While RetrieveSecurityBlocks");
                return;
            }

            // restore folders is blocking until all folders are created
            args = new RestoreEventArgs("Restoring file system directory structure", "please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);
            // The result is not checked; CopyFile creates any folder that is still missing.
            RestoreFolders();

            args = new RestoreEventArgs("Preparing list of files to restore", "please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);
            m_RestoreThreadState = RestoreThreadState.WaitingForFileList;

            // Joining here puts every file in the recovery database before ReceiveAssembledFiles
            // starts, so its check for remaining files cannot end the loop early.
            FileSubmitThreadHandle.Join();

            args = new RestoreEventArgs("Downloading & restoring your files", "please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);
            // Set just before the download loop, this makes GetDiags base its estimate on assembly
            // time.
            m_AssemblyStartTime = DateTime.Now;

            m_RestoreThreadState = RestoreThreadState.DownloadingAndAssembling;
            if (ReceiveAssembledFiles() < 0)
                return;

            // wait until all file submits done at the backend and session can be ended
            m_RestoreThreadState = RestoreThreadState.WaitingForServerToSubmit;
            // The result is ignored. This blocks until the server reports "Executed" or the wait
            // fails, and the session is ended below either way.
            SendAndWaitForCommand("EndSession", "Executed");
            //Wait 1 sec

            System.Threading.Thread.Sleep(1000);
            m_RecSessionClient.EndSession();

            bool closeFileCopyLog = false;
            // FileCopyThreadMain sets m_FileCopyLog to null when the copy thread ends, but
            // ApplySecurityBlock logs to it during RestoreFolderMeta. It is therefore pointed at
            // the restore log for that step and cleared again afterwards.
            if (m_FileCopyLog == null)
            {
                m_FileCopyLog = m_RestoreLog;
                closeFileCopyLog = true;
            }

            args = new RestoreEventArgs("Restoring directory metadata", "please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);

            m_RestoreThreadState = RestoreThreadState.RestoringFolderLastAccess;
            // Runs after the copy thread has exited, so it is the only user of the shared security
            // buffer and tank handle.
            RestoreFolderMeta();

            args = new RestoreEventArgs("Setting up boot configuration", "Preparing boot configuration records, please wait");
            if (UpdateStatus != null)
                UpdateStatus(args);
            m_RestoreThreadState = RestoreThreadState.RestoringBootSector;
            // The bcdboot exit code is not checked; reaching this state is what lets
            // RestoreThreadMain raise RestoreCompleted.
            SetupBootLoaders();

            if (closeFileCopyLog)
                m_FileCopyLog = null;

            m_RestoreLog.Info("Restore completed");


            // The restore log is closed only here, at the end of a full run; early returns leave
            // it open.
            m_RestoreLog.Close();

        }

        #endregion

        #region Assembly and File Copy Thread
        public unsafe void FileCopyThread()
        {

            // safety net for the very baggy db driver
            SnapshotDb snDb = new SnapshotDb();
            // The thread uses its own SnapshotDb instance and passes it to CopyFile, rather than
            // sharing m_SnapshotDb with the restore thread.
            snDb.Open(m_SnapshotDbPath);

            m_FileCopyLog.Info("FileCopyThread Started");
                      
            // done is set before the batch is processed, so files ready when the event is seen are
            // still copied. The loop also keeps going after the signal until GetReadyToCopyFiles
            // comes back empty.
            bool done = false;
            
            do
            {
                /*
                 * WaitForSingleObject, with time out, returns when event is signaled or time out expires.
                 * Return value indicates which ocurred first (does NOT change event state)
                 */
                // check only stop event
                if (WaitForSingleObject(m_hFileCopierEvent, 1000) == 0)
                {
                    // A return of 0 (WAIT_OBJECT_0) means the event is signaled. Until then, the
                    // 1-second timeout makes this wait the poll interval.
                    m_FileCopyLog.Info("Stop event triggered");
                    done = true;
                }

                foreach (RestoreFile file in RecoveryDb.SharedDb.GetReadyToCopyFiles() )
                {
                    // CopyFile already sets Copied on success; any non-zero result marks the file
                    // Faulty.
                    if (CopyFile(file, snDb) == 0)
                    {
                        file.State = ItemState.Copied;
                    }
                    else
                        file.State = ItemState.Faulty;
                }

            } while (!done || (RecoveryDb.SharedDb.GetReadyToCopyFiles().Count>0) );

            snDb.Close();
            // Dispose is called only if this SnapshotDb implements IDisposable.
            IDisposable disposableDb = snDb as IDisposable;
            if (disposableDb != null)
                disposableDb.Dispose();

            m_FileCopyLog.Info("FileCopyThread Finishing");
        }

        public void FileCopyThreadMain()
        {
            // m_ConfigFolder must already be set; the copy log is written beside Restore.log.
            string logFile = String.Format(@"{0}\FileCopy.log", m_ConfigFolder );
            m_FileCopyLog = new Logger();
            m_FileCopyLog.Open(logFile);
            m_FileCopyLog.SetLevel(Logger.LogType.debug);
            
            try
            {
                /*
                 * If an exception is thrown, this would fail the entire process, including main thread
                 * Use try catch to mitigate this
                 */

               FileCopyThread();
            }
            catch (Exception ex)
            {
                m_FileCopyLog.Error("MAIN - FileCopyThread\n{0}", ex);
            }
            
            m_FileCopyLog.Info("FileCopyThread Finished");
            // The summary reads counters shared with the other threads. "Dedupe Gain" is total
            // files minus m_FilesDownloaded, and the copied size adds m_SizeDownloaded to
            // m_SizeRestored.
            m_FileCopyLog.Info("Assembled Files Processed {0:N0} - {1}", m_TotalFiles, Formaters.FormatSize(m_TotalSize));
            m_FileCopyLog.Info("Files Copied {0:N0} - {1}", m_FilesRestored, Formaters.FormatSize(m_SizeDownloaded + m_SizeRestored) );
            m_FileCopyLog.Info("File Dedupe Gain {0:N0} - {1}", (m_TotalFiles - m_FilesDownloaded), Formaters.FormatSize(m_SizeRestored) );
            
            try
            {
                m_FileCopyLog.Close();
                m_FileCopyLog.Dispose();
                // Clearing m_FileCopyLog is what tells RestoreThread to point it at the restore
                // log for RestoreFolderMeta.
                m_FileCopyLog = null;
            }
            catch (Exception)
            {
            	//nop
            }
        }
            
        #endregion

        #region File Retrieval
        public void SubmitFileThread()
        {
            SnapshotDb snDb = new SnapshotDb();
            // safety net for the very baggy db driver
            snDb.Open(m_SnapshotDbPath);

            // Uses its own RecoverySession and SnapshotDb, both built from state the restore
            // thread set earlier.
            Api.RecoverySession recClient = new Api.RecoverySession(m_RecoveryAuthToken);
            RestoreFile file;
            Api.GenericResponse resp;

            m_RestoreLog.Info("File request submit thread started");

            m_FilesToDownload = 0;
            m_SizeToDownload = 0;

            Dictionary<string, Api.RestoreFile> fileDict = new Dictionary<string, Api.RestoreFile>();

            foreach (var volume in m_RestoreVolumes)
            {
                string searchstr = volume;
                searchstr += "%";
                foreach (Api.RestoreFile zeroFileRec in snDb.GetZeroSizedFilesInPath(searchstr))
                {
                    // Zero-size files are added as Done and are never submitted, because they have
                    // no content to download.
                    file = m_RecoveryDb.AddFile(zeroFileRec.Hash, zeroFileRec.Size);
                    file.State = ItemState.Done;
                }
                foreach (Api.RestoreFile nzFileRec in snDb.GetFilesInPath(searchstr))
                {

                    // Every non-empty file is added to the recovery database, but fileDict keeps
                    // one entry per hash, so shared content is requested and counted once.
                    // Example: three files sharing a 500-byte hash add 1 to m_FilesToDownload and
                    // 500 to m_SizeToDownload.
                    m_RecoveryDb.AddFile(nzFileRec.Hash, nzFileRec.Size);

                    if (!fileDict.ContainsKey(nzFileRec.Hash))
                    {
                        fileDict[nzFileRec.Hash] = nzFileRec;
                        m_SizeToDownload += nzFileRec.Size;
                        m_FilesToDownload++;
                    }

                }
            }

            Int64 submitted = 0;
            foreach (List<Api.RestoreFile> fileList in ApiHelper.SplitList(fileDict))
            {
                // Each batch from ApiHelper.SplitList gets up to three attempts, 500 ms apart. A
                // batch that still fails is skipped and left out of submitted, and the thread
                // moves on.
                int tries = 0;
                do
                {
                    resp = recClient.AddFileList(fileList);
                    if (resp.Status == "Ok")
                        break;

                    m_RestoreLog.Warn("File add response, Status={0}, Error={1}, Message={2}",
                        new object[] {resp.Status, resp.Error, resp.ErrorMessage});
                    System.Threading.Thread.Sleep(500);
                    tries++;
                }
                while (tries < 3);

                if( resp.Status != "Ok" )
                    continue;

                submitted += fileList.Count;
            }
            snDb.Close();

            IDisposable disposable = recClient as IDisposable;
            if (disposable != null)
                disposable.Dispose();
            disposable = snDb as IDisposable;
            if (disposable != null)
                disposable.Dispose();

            m_RestoreLog.Debug("{0} file requests submitted", submitted);
            m_RestoreLog.Info("{0} files of [{1}] will be downloaded", m_FilesToDownload, Formaters.FormatSize(m_SizeToDownload));
            m_RestoreLog.Info("File request submit thread finished");
        }
        #endregion

        #region Public init methods
        public unsafe int Initialize()
        {
            // Must run before RunRestore, because every step reads the mapping. The buffer size
            // 0x100000 is the upper bound ApplySecurityBlock checks, and shutdown frees the
            // buffer.
            m_VolumeMapping = new Dictionary<string, string>();
            m_pSecBuffer = (byte*)Marshal.AllocHGlobal(0x100000).ToPointer();
            return 0;
        }

        public int RunRestore()
        {
            // start process in new thread, otherwise we top this thread
            RestoreThreadHandle = new Thread(new ThreadStart(this.RestoreThreadMain));
            // RunRestore returns 0 at once, and results arrive through UpdateStatus and
            // RestoreCompleted. As a background thread, the run ends with the process.
            RestoreThreadHandle.IsBackground = true;
            RestoreThreadHandle.Name = "RestoreEngine";
            RestoreThreadHandle.Start();

            return 0;
        }
        #endregion


        #region Public update and diagnostic methods

        public Diags GetDiags()
        {
            ItemStats partStats = m_RecoveryDb.GetPartStats();
            ItemStats fileStats = m_RecoveryDb.GetFileStats();

            // The latest stats are also kept for later reads.
            m_LastPartStats = partStats;
            m_LastFileStats = fileStats;

            Diags diags = new Diags();

            diags.ActiveDownloads = partStats.Receiving;
            diags.DownloadSpeed = Formaters.FormatSpeed(m_DownloadSpeed);

            diags.PartsTotal = partStats.Total;
            diags.PartsRemaining = partStats.Remaining;
            diags.PartsReceived = partStats.Received;
            diags.PartsFaulty = partStats.Faulty;
            diags.PartsCopied = partStats.Copied;

            diags.FilesTotal = fileStats.Total;
            diags.FilesRemaining = fileStats.Remaining;
            diags.FilesCopied = fileStats.Copied;
            diags.FilesNotFound = fileStats.Faulty;
            diags.FilesReceived = fileStats.Received;
            diags.FilesReceiving = fileStats.Receiving;
            
            diags.LastRespPartCount = m_LastRespPartCount;
            TimeSpan spent = DateTime.Now - m_StartTime;
            diags.TimeSpent = spent;
            // An estimate is made only after 10 seconds and once something has been downloaded;
            // this also keeps sizeDone above zero in the divisions below.
            if ((diags.TimeSpent.TotalSeconds > 10) && (m_SizeDownloaded > 0))
            {

                double milliLeft;
                long sizeDone;
                if (m_AssemblyStartTime == DateTime.MinValue)
                {
                    // assembly thread has not started yet
                    sizeDone = m_SizeDownloaded;
                    // Elapsed time is scaled by remaining bytes over downloaded bytes, computed in
                    // double. Example: 20 s elapsed with 100 MB of 400 MB downloaded gives 20,000
                    // × 300 / 100 = 60,000 ms.
                    milliLeft = diags.TimeSpent.TotalMilliseconds * (m_SizeToDownload - sizeDone) / sizeDone;
                }
                else
                {
                    // take into consideration not downloaded parts still to be assembled
                    TimeSpan asmSpent = DateTime.Now - m_AssemblyStartTime;
                    sizeDone = m_SizeDownloaded;
                    milliLeft = asmSpent.TotalMilliseconds * (m_SizeToDownload - sizeDone) / sizeDone;

                }
               

                // 20 seconds is added to every estimate before it is queued, so the 60,000 ms
                // example enters the queue as 80 s.
                m_TimeLeftQueue.Enqueue((milliLeft / 1000) + 20);

                // take the last 50 records to calculate time left, 
                // this will flatten 'saw' like time left graph
                if (m_TimeLeftQueue.Count > 50)
                    m_TimeLeftQueue.Dequeue();

                // Averaging up to 50 queued values smooths the estimate; nothing shown clears the
                // queue during a run.
                double left = m_TimeLeftQueue.Average();

                TimeSpan leftTs = TimeSpan.FromSeconds(left);

                diags.TimeLeft = leftTs;
            }
            else
            {
                // Until an estimate can be made, the time left shows as zero.
                TimeSpan leftTs = TimeSpan.FromSeconds(0);
                diags.TimeLeft = leftTs;
            }
            
            return diags;
        }
        public void UpdateRecoveryProgress()
        {
            RestoreEventArgs args;
            String message = null;
            Diags diags = null;

            args = null;

            if (m_StartTime == DateTime.MinValue)
            {
                //no args no callback
                return;
            }

            try
            {

                // Seconds since the previous call; the speed samples are bytes per second over
                // that interval. Example: 5 MB more after 2.5 s enqueues 2 MB/s.
                double downloadElapsed = (DateTime.Now - m_LastDownloadTime).TotalMilliseconds / 1000;
                if (downloadElapsed > 0)
                {

                    m_LastDownloadTime = DateTime.Now;

                    Int64 sizeDownloaded = m_RecoveryDb.SizeReceived();

                    m_SizeDownloaded = sizeDownloaded;

                    Int64 sizeDownDelta = sizeDownloaded - m_LastDownloadSize;
                    m_LastDownloadSize = sizeDownloaded;

                    // Dequeuing at more than 30 before enqueuing keeps at most 31 samples.
                    if (m_DownloadSpeed.Count > 30)
                        m_DownloadSpeed.Dequeue();

                    m_DownloadSpeed.Enqueue(sizeDownDelta / downloadElapsed);

                    // m_SizeRestored is written by the copy thread; it is read once here, so the
                    // delta and the stored last value agree.
                    Int64 sizeCopied = m_SizeRestored;

                    Int64 sizeRestoreDelta = sizeCopied - m_LastCopiedSize;
                    m_LastCopiedSize = sizeCopied;

                    if (m_RestoreSpeed.Count > 30)
                        m_RestoreSpeed.Dequeue();

                    m_RestoreSpeed.Enqueue(sizeRestoreDelta / downloadElapsed);

                }

                // calculated progress value
                double progress = (double)m_SizeRestored / m_TotalSize * 100;
                
                // Progress is restored bytes over total bytes. With m_TotalSize at zero, the
                // double division yields NaN or infinity rather than throwing.
                message = String.Format("Restored {0:N0}/{1:N0} files {2}/{3} @ {4}",
                    new object[] { m_FilesRestored, m_TotalFiles, Formaters.FormatSize(m_SizeRestored), Formaters.FormatSize(m_TotalSize), 
                                    Formaters.FormatSpeed(m_RestoreSpeed) });

                // GetDiags throws while m_RecoveryDb is still null, and the catch below then drops
                // this update.
                diags = GetDiags();

                args = new RestoreEventArgs("Downloading and restoring your files", ErrorCode.NoError, message, progress, diags);
                raise_UpdateStatus(args);
            }
            catch (Exception)
            {
             // that was harmless
            }
            
        }
        #endregion

        protected void raise_UpdateStatus(RestoreEventArgs args)
        {
            if (UpdateStatus != null)
                UpdateStatus(args);
        }

        protected void raise_RestoreCompleted(RestoreEventArgs args)
        {
            if (RestoreCompleted != null)
                RestoreCompleted(args);
        }

        #region File System Stats Gather Methods
        void InitStats()
        {
            m_TotalFolders = 0;
            m_FoldersCreated = 0;

            m_TotalFiles = 0;
            m_TotalSize = 0;
            m_FilesToDownload = 0;
            m_FilesDownloaded = 0;
            m_SizeToDownload = 0;
            m_SizeDownloaded = 0;
            m_FilesRestored = 0;
            m_SizeRestored = 0;
            m_CorruptFiles = 0;
            m_CorruptSize = 0;
            m_TotalSecBlocks = 0;

            m_LastDownloadSize = 0;
            m_LastCopiedSize = 0;

            m_LastDownloadTime = DateTime.Now;
            // The speed queues are replaced, dropping any older samples, and m_LastDownloadTime
            // starts the first interval afresh.
            m_DownloadSpeed = new Queue<double>();
            m_RestoreSpeed = new Queue<double>();

            foreach (var volume in m_RestoreVolumes)
            {

                string searchstr = volume;
                searchstr += "%";

                var fileInfo = m_SnapshotDb.GetFilesAndSizes(searchstr);
                // The result is read as a count at index 0 and a size at index 1; a result with
                // fewer than two values adds nothing. Example: volumes returning [10, 4000] and
                // [5, 1000] give 15 files and 5000 bytes.
                if (fileInfo.Count > 1)
                {
                    m_TotalFiles = fileInfo[0] + m_TotalFiles;
                    m_TotalSize = fileInfo[1] + m_TotalSize;

                }
            }
        }
        #endregion
    }
}
