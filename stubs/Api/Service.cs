// Stand-in for the backup service and its client library (namespace Telmetra.Data.Api). It serves
// the store folder named by the environment variable TELMETRA_STORE, where
// <store>/<ID_MAC>/<ID_BACKUP>/ holds Telmetra.db, Security.tank and Files/<hash> (see BackupMaker).
// Session state lives in this process, keyed by token. Only the members the library calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Telmetra.Data.Api
{
    public class Machine
    {
        public int ID_MAC;
        public int OSMajor;
        public int OSMinor;
    }

    public class BackupSession
    {
        public int ID_BACKUP;
    }

    public class RestoreFile
    {
        public string Hash;
        public Int64 Size;
    }

    public class FilePart
    {
        public int Id;
        public string Hash;
        public int Part;
        public Int64 Size;
        public string Status;
    }

    public class GenericResponse
    {
        public string Status = "Ok";
        public string Error;
        public string ErrorMessage;
    }

    public class SessionStartResp : GenericResponse
    {
        public string Token;
        public string Session;
        public int Store;
    }

    public class CommandResp : GenericResponse
    {
        public int CommandId;
    }

    public class CommandStatusResp : GenericResponse
    {
        public string CommandStatus;
    }

    class SessionState
    {
        public string Folder;
        public List<RestoreFile> Added = new List<RestoreFile>();
        public Queue<FilePart> Prepared = new Queue<FilePart>();
        public Dictionary<int, FilePart> Parts = new Dictionary<int, FilePart>();
        public List<string> Commands = new List<string>();
    }

    public class RecoveryClient
    {
        internal static readonly Dictionary<string, SessionState> Sessions = new Dictionary<string, SessionState>();

        /// <summary>
        /// The flag is not used by the stand-in.
        /// </summary>
        public RecoveryClient(string userToken, bool flag)
        {
        }

        public SessionStartResp StartSession(int machineId, int backupId)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("TELMETRA_STORE") ?? "", machineId.ToString(), backupId.ToString());
            if (!File.Exists(Path.Combine(folder, "Telmetra.db")))
                return new SessionStartResp { Status = "Error", Error = "NotFound", ErrorMessage = String.Format("No backup {0} of machine {1} in the store", backupId, machineId) };

            string token = Guid.NewGuid().ToString("N");
            lock (Sessions)
                Sessions[token] = new SessionState { Folder = folder };
            return new SessionStartResp { Token = token, Session = Guid.NewGuid().ToString("N"), Store = 1 };
        }
    }

    public class RecoverySession
    {
        public const int PartSize = 1 << 20;
        public const int PartBatch = 50;

        private readonly string m_Token;

        public RecoverySession(string token)
        {
            m_Token = token;
        }

        /// <summary>
        /// Runs action on the session under its lock; a response with status "Error" for an
        /// unknown token.
        /// </summary>
        private T Call<T>(Func<SessionState, T> action) where T : GenericResponse, new()
        {
            SessionState session;
            lock (RecoveryClient.Sessions)
                RecoveryClient.Sessions.TryGetValue(m_Token, out session);
            if (session == null)
                return new T { Status = "Error", Error = "NoSession", ErrorMessage = "Unknown session token" };
            lock (session)
                return action(session);
        }

        public GenericResponse AddFileList(List<RestoreFile> files)
        {
            return Call(s => { s.Added.AddRange(files); return new GenericResponse(); });
        }

        /// <summary>
        /// StartSession and EndSession are executed at once; StartFiles prepares the parts of the
        /// files added so far and stays executing.
        /// </summary>
        public CommandResp SendCommand(string command)
        {
            return Call(s =>
            {
                if (command == "StartFiles")
                {
                    foreach (RestoreFile file in s.Added)
                        Prepare(s, file);
                    s.Added.Clear();
                    s.Commands.Add("Executing");
                }
                else if (command == "StartSession" || command == "EndSession")
                    s.Commands.Add("Executed");
                else
                    return new CommandResp { Status = "Error", Error = "UnknownCommand", ErrorMessage = command };
                return new CommandResp { CommandId = s.Commands.Count - 1 };
            });
        }

        private static void Prepare(SessionState s, RestoreFile file)
        {
            bool found = File.Exists(Path.Combine(s.Folder, "Files", file.Hash));
            int count = found ? (int)((file.Size + PartSize - 1) / PartSize) : 1;
            for (int i = 0; i < count; i++)
            {
                FilePart part = new FilePart { Id = s.Parts.Count, Hash = file.Hash, Part = i, Status = found ? "Ready" : "NotFound" };
                part.Size = found ? Math.Min(PartSize, file.Size - (Int64)i * PartSize) : file.Size;
                s.Parts[part.Id] = part;
                s.Prepared.Enqueue(part);
            }
        }

        public CommandStatusResp GetCommandStatus(int commandId)
        {
            return Call(s => commandId >= 0 && commandId < s.Commands.Count
                ? new CommandStatusResp { CommandStatus = s.Commands[commandId] }
                : new CommandStatusResp { Status = "Error", Error = "UnknownCommand", ErrorMessage = commandId.ToString() });
        }

        /// <summary>
        /// The next batch of prepared parts; each part is handed out once.
        /// </summary>
        public List<FilePart> GetPreparedParts()
        {
            List<FilePart> parts = new List<FilePart>();
            Call(s =>
            {
                while (s.Prepared.Count > 0 && parts.Count < PartBatch)
                    parts.Add(s.Prepared.Dequeue());
                return new GenericResponse();
            });
            return parts;
        }

        public GenericResponse DeleteFilePart(int partId)
        {
            return Call(s => { s.Parts.Remove(partId); return new GenericResponse(); });
        }

        public GenericResponse EndSession()
        {
            lock (RecoveryClient.Sessions)
                RecoveryClient.Sessions.Remove(m_Token);
            return new GenericResponse();
        }

        /// <summary>
        /// Copies the backup's security tank to path, reporting (total, done, percent) as it goes.
        /// </summary>
        public GenericResponse DownloadSecurityTank(string path, Action<long?, long, int> progress)
        {
            string folder = null;
            GenericResponse resp = Call(s => { folder = s.Folder; return new GenericResponse(); });
            if (resp.Status != "Ok")
                return resp;

            using (FileStream source = File.OpenRead(Path.Combine(folder, "Security.tank")))
            using (FileStream target = File.Create(path))
            {
                byte[] buffer = new byte[PartSize];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    progress(source.Length, target.Length, (int)(100 * target.Length / Math.Max(1, source.Length)));
                }
            }
            return resp;
        }

        /// <summary>
        /// Reads a part's bytes from the store; throws for a part the session does not hold.
        /// </summary>
        internal byte[] ReadPart(int partId)
        {
            byte[] bytes = null;
            Call(s =>
            {
                FilePart part = s.Parts[partId];
                using (FileStream source = File.OpenRead(Path.Combine(s.Folder, "Files", part.Hash)))
                {
                    bytes = new byte[part.Size];
                    source.Seek((Int64)part.Part * PartSize, SeekOrigin.Begin);
                    if (source.Read(bytes, 0, bytes.Length) != bytes.Length)
                        throw new IOException("Short part " + partId);
                }
                return new GenericResponse();
            });
            if (bytes == null)
                throw new IOException("No session for part " + partId);
            return bytes;
        }
    }

    /// <summary>
    /// Downloads one part to a path on a worker thread, then raises Completed with null or the
    /// error.
    /// </summary>
    public class PartDownloader
    {
        private readonly RecoverySession m_Session;
        private readonly FilePart m_Part;
        private readonly string m_Path;

        public event Action<object> Completed;

        public PartDownloader(RecoverySession session, FilePart part, string path)
        {
            m_Session = session;
            m_Part = part;
            m_Path = path;
        }

        public void Start()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                object error = null;
                try
                {
                    File.WriteAllBytes(m_Path, m_Session.ReadPart(m_Part.Id));
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                Action<object> completed = Completed;
                if (completed != null)
                    completed(error);
            });
        }
    }
}
