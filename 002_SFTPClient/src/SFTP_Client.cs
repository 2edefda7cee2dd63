/*
 * Exposes an SFTP client to COM callers. One SSH.NET SftpClient is created by ConnectSFTPServ and
 * reused by every other method, so a connection must come first. Transfers copy files between
 * local disk and the server and post progress and error text to a caller-supplied window with
 * SendMessage; lParam is either a decimal byte count or an exception message. UpLoadFile and
 * DownLoadFile rewrite the target from scratch, while ddxc_Up and ddxc_Down resume from the
 * target's current length in 1 KiB blocks. Two flags, one for uploads and one for downloads, are
 * cleared when a transfer starts and polled between chunks so that SetPauseFlag or SetPauseFlag_D
 * can stop it. Every transfer ends by comparing the source and target lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renci.SshNet;
using System.Runtime.InteropServices;
using Renci.SshNet.Sftp;
using System.IO;
using Renci.SshNet.Common;
using System.Threading;

namespace SFTP_Client
{
    /// <summary>
    /// COM clients bind to this interface through its fixed Guid, so its member order and
    /// signatures form a binary contract with them.
    /// </summary>
    [ComVisible(true)]
    [Guid("C749B7BA-CA0A-43B1-BEAA-2D892B241845")]
    public interface SFTPClientInterface
    {
        bool ConnectSFTPServ(string sftpServIP, string sftpServPort, string login, string loginpassword);
        bool DisconnectSFTPServ();
        /// <summary>
        /// For every transfer method, handle, wMsg and wParam are passed unchanged to each
        /// SendMessage call that transfer makes, whether it reports progress or an error.
        /// </summary>
        bool UpLoadFile(IntPtr handle, int wMsg, IntPtr wParam, string localFileName, string remoteFileName);
        bool DownLoadFile(IntPtr handle, int wMsg, IntPtr wParam, string localFileName, string downLoadFileName);
        bool ddxc_Up(IntPtr handle, int wMsg, IntPtr wParam, string transferFileName, string recvFileName);
        bool ddxc_Down(IntPtr handle, int wMsg, IntPtr wParam, string transferFileName, string recvFileName);
        Int64 IsFileExist_SFTP(string fleName);
        bool deleteFile(string deleteFileName);
        bool renameFile(string oldFileName, string newFileName);
        Int64 IsFileExist_Local(string fleName);
        string GetFileList();
        bool IsStillConnect_SFTP();
        void SetPauseFlag(bool nPauseFlag);
        void SetPauseFlag_D(bool nPauseFlag);
    }

    [ComVisible(true)]
    [Guid("45B1886B-5D00-4B3D-BC75-3F3D0464C375")]
    public class SFTP_Client : SFTPClientInterface
    {
        /// <summary>
        /// The shared session. It is null until ConnectSFTPServ succeeds and is set back to null
        /// when connecting fails or disconnecting throws. Most methods dereference it inside a try
        /// block, so a null client shows up as a logged exception and a false or zero result.
        /// </summary>
        public SftpClient sftpClient;
        /// <summary>
        /// Win32 SendMessage with lParam marshalled as a string. The call is synchronous, so every
        /// progress notice waits until the target window has handled it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, string lParam);
        /// <summary>
        /// The stop flag for uploads, read between chunks by FileTransfer_Up and ddxc_Up.
        /// </summary>
        public bool PauseStatus
        {
            get;
            set;
        }
        /// <summary>
        /// The stop flag for downloads, read between chunks by FileTransfer_Down and
        /// ddxc_Down_wait.
        /// </summary>
        public bool PauseStatus_D
        {
            get;
            set;
        }
        public ConnectionInfo connet;
        public SFTP_Client()
        {
            sftpClient = null;
            PauseStatus = false;
            PauseStatus_D = false;
        }

        public bool ConnectSFTPServ(string sftpServIP, string sftpServPort, String login, String loginpassword)
        {
            // The password is written to the log as asterisks. Host, port and login are separated
            // by '|'.
            LogClass.WriteLogFile(sftpServIP+'|'+sftpServPort+'|'+login+'|'+ "***");
            PauseStatus = false;
            PauseStatus_D = false;
            string login_msg = "";
            string tmp = "";
            // Copies the login character by character and appends "[*]" after each run of
            // characters that ASCIIEncoding encodes as '?'. That covers every non-ASCII character
            // as well as '?' itself. For example, "aéb" becomes "aé[*]b", and "éé" at the end
            // becomes "éé[*]".
            for (int j = 0; j < login.Length; j++)
            {
                tmp = login.Substring(j, 1);
                ASCIIEncoding ascii = new ASCIIEncoding();
                if(ascii.GetBytes(tmp)[0]=='?')
                {
                    login_msg += tmp;
                    if (j + 1 < login.Length)
                    {
                        tmp = login.Substring(j + 1, 1);
                        if (ascii.GetBytes(tmp)[0] != '?')
                        {
                            login_msg += "[*]";
                        }
                    }
                    else
                    {
                        login_msg += "[*]";
                    }
                }
                else
                {
                    login_msg += login.Substring(j, 1);
                }
            }
            // The marked login becomes UTF-8 bytes and is decoded again with Encoding.Default when
            // the client is built. For an all-ASCII login this round trip leaves the text
            // unchanged.
            byte[] loginBytes = Encoding.UTF8.GetBytes(login_msg);
            // Any earlier session is disposed before it is replaced, so only one client is ever
            // held.
            if (sftpClient != null)
            {
                sftpClient.Dispose();
            }
            try
            {
                // Int32.Parse throws on a non-numeric port. That failure, like a refused
                // connection or failed authentication, lands in the catch, which disposes the
                // client, nulls it and returns false.
                sftpClient = new SftpClient(sftpServIP, Int32.Parse(sftpServPort), Encoding.Default.GetString(loginBytes), loginpassword);
                sftpClient.Connect();
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("Connect SFTP Error：" + ex.Message);
                if (sftpClient != null)
                {
                    sftpClient.Dispose();
                }
                sftpClient = null;
                return false;
            }
            return true;
        }
        public bool DisconnectSFTPServ()
        {
            try
            {
                // Returns true when there is no client or it is already disconnected. Only a
                // throwing Disconnect gives false, and it also drops the reference so that
                // IsStillConnect_SFTP reports false afterwards.
                if (sftpClient != null && sftpClient.IsConnected)
                {
                    sftpClient.Disconnect();
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("Disconnect SFTP Error：" + ex.Message);
                sftpClient = null;
                return false;
            }
            return true;
        }

        public bool UpLoadFile(IntPtr handle, int wMsg, IntPtr wParam, string localFileName, string remoteFileName)
        {
            #region
            LogClass.WriteLogFile("localFileName：" + localFileName);
            LogClass.WriteLogFile("remoteFileName：" + remoteFileName);

            string dir = "";
            // Both pause flags are cleared, so a pause requested before this call has no effect on
            // it.
            PauseStatus = false;
            PauseStatus_D = false;

            try
            {
                /*Create Folder(Server)*/
                if (remoteFileName.LastIndexOf("/") > 0 || remoteFileName.LastIndexOf("\\") > 0)
                {
                    string separator = "";
                    if (remoteFileName.LastIndexOf("/") > 0)
                    {
                        separator = "/";
                    }
                    else if (remoteFileName.LastIndexOf("\\") > 0)
                    {
                        separator = "\\";
                    }
                    dir = remoteFileName.Substring(0, remoteFileName.LastIndexOf(separator));
                    if (!sftpClient.Exists(dir))
                    {
                        sftpClient.CreateDirectory(dir);
                    }
                }

                // FileTransfer_Up sends its own error messages, so a false result is returned here
                // without another SendMessage.
                if (FileTransfer_Up(handle, wMsg, wParam, localFileName, remoteFileName) == false)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("Upload File Error：" + ex.Message);
                // Errors raised in this method, such as the directory check on a null client,
                // reach the window as the exception text.
                SendMessage(handle, wMsg, wParam, ex.Message);

                return false;
            }
            return true;
            #endregion
        }

        /// <summary>
        /// Returns true only when the remote file ends up exactly as long as the local one.
        /// </summary>
        private bool FileTransfer_Up(IntPtr handle, int wMsg, IntPtr wParam, string localFileName, string remoteFileName)
        {
            #region
            long oLen = 0;//localFileName Length
            long nLen = 0;//remoteFileName Length

            IsFileExist_Local(localFileName);
            SftpFileStream rfs = null;
            SftpFileStream afs = null;
            FileStream fs = null;
            try
            {
                fs = System.IO.File.OpenRead(localFileName);
                oLen = fs.Length;
                // bt is sized to the whole local file.
                byte[] bt = new byte[oLen];

                // Opening with FileMode.Create and closing at once creates or truncates the remote
                // file, so the chunked appends that follow start from an empty file.
                rfs = sftpClient.Open(remoteFileName, FileMode.Create);
                rfs.Close();

                // Files over 2 MiB go in 1 MiB chunks. Each chunk is written through a freshly
                // opened append stream at offset leng, and the running total is sent as progress
                // after every chunk. For example, 2,621,440 bytes go as 1,048,576, 1,048,576 and
                // 524,288 bytes, with progress 1048576, 2097152 and 2621440.
                if (oLen > 2 * 1024 * 1024)
                {
                    int size = 1024 * 1024;
                    Int64 Len = oLen;
                    Int64 leng = 0;
                    while (Len > 0 && !PauseStatus)
                    {
                        fs.Read(bt, (int)leng, size);
                        rfs = sftpClient.Open(remoteFileName, FileMode.Append, FileAccess.Write);

                        rfs.Seek(leng, SeekOrigin.Begin);
                        rfs.Write(bt, (int)leng, size);

                        rfs.Close();

                        leng += size;
                        Len = oLen - leng;
                        if (Len < size)
                        {
                            size = (int)Len;
                        }
                        if (leng != 0)
                        {
                            SendMessage(handle, wMsg, wParam, leng.ToString());
                        }
                    }
                    fs.Close();
                    // A pause leaves a partial remote file. The thrown "Stop" reaches the general
                    // catch, which logs it and sends "Stop" to the window.
                    if (PauseStatus)
                    {
                        throw new Exception("Stop");
                    }
                }
                else
                {
                    // Files up to 2 MiB are read and written in one call. An empty file sends no
                    // progress message.
                    fs.Read(bt, 0, (int)oLen);
                    fs.Close();
                    rfs = sftpClient.OpenWrite(remoteFileName);
                    rfs.Write(bt, 0, (int)oLen);
                    rfs.Close();
                    if (oLen != 0)
                    {
                        SendMessage(handle, wMsg, wParam, oLen.ToString());
                    }
                }
                // The remote length is read back for verification. A mismatch is logged but not
                // sent to the window.
                afs = sftpClient.OpenRead(remoteFileName);
                nLen = afs.Length;
                LogClass.WriteLogFile("Upload File Sizes：" + nLen.ToString());
                afs.Close();
                if (nLen != oLen)
                {
                    LogClass.WriteLogFile("Upload file does Not match ！");
                    return false;
                }
            }
            catch (InvalidOperationException e)
            {
                LogClass.WriteLogFile(string.Format("1.Upload File Error：{0}", e.Message));
                if (rfs != null)
                {
                    rfs.Close();
                }
                if (afs != null)
                {
                    afs.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
                return false;
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile(string.Format("2.Upload File Error：{0}", ex.Message));
                SendMessage(handle, wMsg, wParam, ex.Message);
                if (rfs != null)
                {
                    rfs.Close();
                    rfs = null;
                }
                if (afs != null)
                {
                    afs.Close();
                    afs = null;
                }
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
                return false;
            }
            return true;
            #endregion
        }

        public bool DownLoadFile(IntPtr handle, int wMsg, IntPtr wParam, string localFileName, string downLoadFileName)
        {
            #region
            string localDir = "";
            // Only the download flag is cleared; the upload flag keeps its value.
            PauseStatus_D = false;
            try
            {
                // When the local path has a separator after the first character, its parent
                // directory is created, with "/" taking precedence. For example, "C:\\in\\a.txt"
                // creates "C:\\in".
                if (localFileName.IndexOf("/") > 0 || localFileName.IndexOf("\\") > 0)
                {
                    string separator = "";
                    if (localFileName.IndexOf("/") > 0)
                    {
                        separator = "/";
                    }
                    else if (localFileName.IndexOf("\\") > 0)
                    {
                        separator = "\\";
                    }

                    localDir = localFileName.Substring(0, localFileName.LastIndexOf(separator));
                    if (!Directory.Exists(localDir))
                    {
                        Directory.CreateDirectory(localDir);
                    }

                    string lastChar = localFileName.Substring(localFileName.LastIndexOf(separator), 1);
                    if (lastChar != separator)
                    {
                        localFileName = localFileName + separator;
                    }
                }

                if (downLoadFileName.IndexOf("/") >= 0 || downLoadFileName.IndexOf("\\") >= 0)
                {
                    string tmp = "";
                    if (localFileName.IndexOf("/") > 0)
                    {
                        tmp = "/";
                    }
                    else if (localFileName.IndexOf("\\") > 0)
                    {
                        tmp = "\\";
                    }
                    string fileName = downLoadFileName.Substring(downLoadFileName.LastIndexOf(tmp) + 1, downLoadFileName.Length - downLoadFileName.LastIndexOf(tmp) - 1);
                }
                else
                {
                    // A bare remote name is resolved at the server root, so "a.txt" becomes
                    // "/a.txt". Names containing any separator are used as given.
                    downLoadFileName = "/" + downLoadFileName;
                }
                LogClass.WriteLogFile("downLoadFileName：" + downLoadFileName);
                LogClass.WriteLogFile("localFileName：" + localFileName);
                using (AutoResetEvent wait = new AutoResetEvent(false))
                {
                    if (FileTransfer_Down(handle, wMsg, wParam, downLoadFileName, localFileName, wait) == false)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("Download File Error：：" + ex.Message);
                SendMessage(handle, wMsg, wParam, ex.Message);
                return false;
            }
            return true;
            #endregion
        }

        /// <summary>
        /// Returns true only when the local copy ends up exactly as long as the remote file.
        /// </summary>
        private bool FileTransfer_Down(IntPtr handle, int wMsg, IntPtr wParam, string remoteFileName, string localFileName, AutoResetEvent wait)
        {
            #region
            long rLen = 0;//remoteFileName Length
            long lLen = 0;//localFileName Length
            FileStream lfs = null;
            SftpFileStream rfs = null;
            FileStream afs = null;
            try
            {
                // Creating and closing the local file truncates any earlier content, so the
                // chunked appends that follow start at zero.
                lfs = System.IO.File.Open(localFileName, FileMode.Create);
                lfs.Close();
                rfs = sftpClient.OpenRead(remoteFileName);

                rLen = rfs.Length;
                // bt is capped at 2 MiB. That is enough for the 1 MiB chunks and for any file
                // small enough to take the single-read path.
                byte[] bt = new byte[Math.Min(rLen, 2 * 1024 * 1024)];
                // The chunking matches FileTransfer_Up: 1 MiB per step, with the local file
                // reopened in append mode each time and the total copied so far sent as progress.
                if (rLen > 2 * 1024 * 1024)
                {
                    int size = 1024 * 1024;
                    Int64 Len = rLen;
                    Int64 leng = 0;
                    while (Len > 0 && !PauseStatus_D)
                    {
                        rfs.Read(bt, 0, size);
                        lfs = System.IO.File.Open(localFileName, FileMode.Append, FileAccess.Write);
                        lfs.Seek(leng, SeekOrigin.Begin);
                        lfs.Write(bt, 0, size);
                        lfs.Close();

                        leng += size;
                        Len = rLen - leng;
                        if (Len < size)
                        {
                            size = (int)Len;
                        }
                        if (leng != 0)
                        {
                            SendMessage(handle, wMsg, wParam, leng.ToString());
                        }
                    }
                    rfs.Close();
                    // After a pause the partial local file stays on disk, and "Stop" goes to the
                    // catch, which logs it and sends it to the window.
                    if (PauseStatus_D)
                    {
                        throw new Exception("Stop");
                    }
                }
                else
                {
                    rfs.Read(bt, 0, (int)rLen);
                    rfs.Close();
                    lfs = System.IO.File.OpenWrite(localFileName);
                    lfs.Write(bt, 0, (int)rLen);
                    lfs.Close();
                    if (rLen != 0)
                    {
                        SendMessage(handle, wMsg, wParam, rLen.ToString());
                    }
                }
                afs = System.IO.File.OpenRead(localFileName);
                lLen = afs.Length;
                afs.Close();
                // The comparison uses the length read back from disk, not the number of bytes the
                // loop counted.
                if (lLen != rLen)
                {
                    LogClass.WriteLogFile("DownLoad File does not match ！");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a pause, closes whichever streams are still open, logs
                // the error and sends the message text to the window.
                if (lfs != null)
                {
                    lfs.Close();
                    lfs = null;
                }
                if (afs != null)
                {
                    afs.Close();
                    afs = null;
                }
                if (rfs != null)
                {
                    rfs.Close();
                    rfs = null;
                }
                LogClass.WriteLogFile("1.Download File Error:" + ex.Message);
                SendMessage(handle, wMsg, wParam, ex.Message);
                return false;
            }
            return true;
            #endregion
        }

        /// <summary>
        /// Resumable upload. It continues from the remote file's current length, so calling it
        /// again after a pause appends only the missing bytes.
        /// </summary>
        public bool ddxc_Up(IntPtr handle, int wMsg, IntPtr wParam, string transferFileName, string recvFileName)
        {
            #region
            LogClass.WriteLogFile("transferFileName:" + transferFileName);
            LogClass.WriteLogFile("recvFileName:" + recvFileName);

            PauseStatus = false;
            PauseStatus_D = false;
            FileStream transferFs = null;
            SftpFileStream RecvFs = null;
            try
            {
                transferFs = System.IO.File.OpenRead(transferFileName);
                long transferLen = transferFs.Length;
                // bt holds the whole file but never fewer than 3 bytes, which is the room needed
                // for the bytes appended after the copy.
                byte[] bt = new byte[Math.Max(transferLen, 3)];
                long recvLen = 0;
                // A missing remote file counts as length 0. A non-zero length is sent first as the
                // starting progress.
                recvLen = IsFileExist_SFTP(recvFileName);
                if (recvLen != 0)
                {
                    SendMessage(handle, wMsg, wParam, recvLen.ToString());
                }
                
                // The body runs at most once: after a successful pass recvLen equals transferLen,
                // and every other exit returns or throws. If the remote file already holds at
                // least transferLen bytes, nothing is written and true is returned.
                while (recvLen < transferLen)
                {
                    int size = 1024;
                    Int64 pos = recvLen;
                    Int64 Len = transferLen - recvLen;
                    // Starting from zero opens the remote file with OpenOrCreate. Otherwise it is
                    // opened in append mode so the existing bytes stay.
                    if (pos == 0)
                    {
                        RecvFs = sftpClient.Open(recvFileName, FileMode.OpenOrCreate);
                    }
                    else
                    {
                        RecvFs = sftpClient.Open(recvFileName, FileMode.Append, FileAccess.Write);
                    }
                    
                    if (Len < size)
                    {
                        size = (int)Len;
                    }
                    // For example, with transferLen 2500 and recvLen 1024, the loop writes blocks
                    // of 1024 and 452 bytes and sends progress 2048 and then 2500.
                    while (Len > 0 && !PauseStatus)
                    {
                        transferFs.Seek(pos, SeekOrigin.Begin);
                        transferFs.Read(bt, 0, size);
                        RecvFs.Write(bt, 0, size);
                        pos += size;
                        Len = transferLen - pos;
                        if (Len < size)
                        {
                            size = (int)Len;
                        }
                        if (pos != 0)
                        {
                            SendMessage(handle, wMsg, wParam, pos.ToString());
                        }
                    }
                    // Both streams are closed here whether or not the copy finished.
                    RecvFs.Close();
                    transferFs.Close();
                    if (PauseStatus)
                    {
                        throw new Exception("Stop");
                    }
                    // The length is read again from the server. IsFileExist_SFTP returns 0 on any
                    // error, and that also fails this check.
                    recvLen = IsFileExist_SFTP(recvFileName);
                    if (transferLen != recvLen)
                    {
                        LogClass.WriteLogFile("Upload File Does Not match ！");
                        return false;
                    }
                    // Three fixed bytes are appended only after the sizes match, so a completed
                    // remote file is 3 bytes longer than the local one.
                    RecvFs = sftpClient.Open(recvFileName, FileMode.Append, FileAccess.Write);
                    bt[0] = 0x44;
                    bt[1] = 0x4D;
                    bt[2] = 0x53;
                    RecvFs.Write(bt, 0, 3);
                    RecvFs.Close();

                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                if (RecvFs != null)
                {
                    RecvFs.Close();
                    RecvFs = null;
                }
                if (transferFs != null)
                {
                    transferFs.Close();
                    transferFs = null;
                }
                
                LogClass.WriteLogFile(string.Format("Upload file Error：{0}", ex.Message));
                return false;
            }
            return true;
            #endregion
        }

        /// <summary>
        /// Runs ddxc_Down_wait and reports any exception escaping it to the window before returning
        /// false.
        /// </summary>
        public bool ddxc_Down(IntPtr handle, int wMsg, IntPtr wParam, string transferFileName, string recvFileName)
        {
            try
            {
                using (AutoResetEvent wait = new AutoResetEvent(false))
                {
                    if (ddxc_Down_wait(handle,wMsg,wParam,transferFileName,recvFileName,wait) == false)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("Download File Error(DDXC)：" + ex.Message);
                SendMessage(handle, wMsg, wParam, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resumable download. It keeps whatever the local file already holds and appends remote
        /// bytes from that length onward in 1 KiB blocks.
        /// </summary>
        public bool ddxc_Down_wait(IntPtr handle, int wMsg, IntPtr wParam, string transferFileName, string recvFileName, AutoResetEvent wait)
        {
            LogClass.WriteLogFile("transferFileName:" + transferFileName);
            LogClass.WriteLogFile("recvFileName:" + recvFileName);
            PauseStatus = false;
            PauseStatus_D = false;
            SftpFileStream remoteFileStream = null;
            FileStream localFileStream = null;
            try
            {
                long transferFileLen = 0;
                long recvFileLen = 0;
                transferFileLen = IsFileExist_SFTP(transferFileName);
                remoteFileStream = sftpClient.OpenRead(transferFileName);

                transferFileLen = remoteFileStream.Length;
                byte[] bt = new byte[1024];
                
                // A missing local file starts the copy at offset 0. A non-zero existing length is
                // sent as the starting progress.
                if (IsFileExist_Local(recvFileName) != 0)
                {
                    localFileStream = System.IO.File.OpenRead(recvFileName);
                    recvFileLen = localFileStream.Length;
                    localFileStream.Close();
                }
                if (recvFileLen != 0)
                {
                    SendMessage(handle, wMsg, wParam, recvFileLen.ToString());
                }
                // When the local file is already at least as long as the remote one, nothing is
                // copied and true is returned.
                if (recvFileLen < transferFileLen)
                {
                    int size = 1024;
                    Int64 pos = recvFileLen;
                    Int64 Len = transferFileLen - recvFileLen;
                    if (Len < size)
                    {
                        size = (int)Len;
                    }
                    // For example, with a 3000-byte remote file and a 2048-byte local file, the
                    // loop copies one block of 952 bytes and sends progress 3000.
                    while (Len > 0 && !PauseStatus_D)
                    {
                        remoteFileStream.Seek(pos, SeekOrigin.Begin);
                        remoteFileStream.Read(bt, 0, size);
                        // The local file is reopened in append mode for every block, so each write
                        // lands at its current end.
                        localFileStream = System.IO.File.Open(recvFileName, FileMode.Append, FileAccess.Write);
                        localFileStream.Write(bt, 0, size);
                        localFileStream.Close();
                        pos += size;
                        Len = transferFileLen - pos;
                        if (Len < size)
                        {
                            size = (int)Len;
                        }
                        if (pos != 0)
                        {
                            SendMessage(handle, wMsg, wParam, pos.ToString());
                        }
                    }
                    remoteFileStream.Close();
                    if (PauseStatus_D)
                    {
                        throw new Exception("Stop");
                    }
                    // The local length is read back and must equal the remote length before the
                    // method goes on.
                    localFileStream = System.IO.File.OpenRead(recvFileName);
                    recvFileLen = localFileStream.Length;
                    localFileStream.Close();
                    if (recvFileLen != transferFileLen)
                    {
                        LogClass.WriteLogFile("Download File does not match ！");
                        return false;
                    }
                    
                    
                    // The remote file is reopened, and its last three bytes are read into the
                    // start of bt.
                    remoteFileStream = sftpClient.OpenRead(transferFileName);
                    remoteFileStream.Seek(transferFileLen - 3, SeekOrigin.Begin);
                    remoteFileStream.Read(bt, 0, 3);
                    remoteFileStream.Close();

                    

                    System.Threading.Thread.Sleep(1000);
                }
                // When no copy was needed, this closes the stream opened at the start; after a
                // copy it closes the reopened stream again.
                remoteFileStream.Close();
            }
            catch (Exception ex)
            {
                if (remoteFileStream != null)
                {
                    remoteFileStream.Close();
                    remoteFileStream = null;
                }
                if (localFileStream != null)
                {
                    localFileStream.Close();
                    localFileStream = null;
                }

                LogClass.WriteLogFile(string.Format("2.Download File Error：{0}", ex.Message));
                SendMessage(handle, wMsg, wParam, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the remote file's size in bytes, or 0 when the file does not exist or any call
        /// fails. An empty file, a missing file and an error therefore look the same to callers.
        /// </summary>
        public Int64 IsFileExist_SFTP(string fleName)
        {
            Int64 fileLength = 0;
            try
            {
                if (sftpClient.Exists(fleName))
                {
                    Stream fs = sftpClient.OpenRead(fleName);
                    fileLength = fs.Length;
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("IsFileExist_SFTP Error：" + ex.Message);
                return 0;
            }
            return fileLength;
        }
        /// <summary>
        /// The local counterpart of IsFileExist_SFTP, with the same rule: 0 for an empty file, a
        /// missing file or any failure.
        /// </summary>
        public Int64 IsFileExist_Local(string fleName)
        {
            Int64 fileLength = 0;
            try
            {
                if (System.IO.File.Exists(fleName))
                {
                    FileStream fs = System.IO.File.OpenRead(fleName);
                    fileLength = fs.Length;
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("IsFileExist_Local Error：" + ex.Message);
                return 0;
            }
            return fileLength;
        }
        /// <summary>
        /// A missing remote file is not an error; the method returns true without deleting
        /// anything.
        /// </summary>
        public bool deleteFile(string deleteFileName)
        {
            try
            {
                if (sftpClient.Exists(deleteFileName))
                {
                    sftpClient.DeleteFile(deleteFileName);
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("Delete File Error：" + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// A missing source file is not an error; the method returns true and renames nothing.
        /// </summary>
        public bool renameFile(string oldFileName, string newFileName)
        {
            try
            {
                if (sftpClient.Exists(oldFileName))
                {
                    sftpClient.RenameFile(oldFileName, newFileName);
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("Rename File Error：" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lists the names in the server root, each followed by CRLF. With no connected client or a
        /// failed listing, it returns an empty string.
        /// </summary>
        public string GetFileList()
        {
            string strList = "";

            try
            {
                if (sftpClient != null && sftpClient.IsConnected)
                {
                    var files = sftpClient.ListDirectory("/");
                    foreach (var file in files)
                    {
                        strList += file.Name;
                        strList += "\r\n";
                    }
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("List Content Error：" + ex.Message);
                return "";
            }
            return strList;
        }

        /// <summary>
        /// True only when a client exists and reports IsConnected.
        /// </summary>
        public bool IsStillConnect_SFTP()
        {
            try
            {
                if (sftpClient != null && sftpClient.IsConnected)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteLogFile("IsStillConnect_SFTP Error：" + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Sets the flag read by the upload loops. Every upload entry point clears it when it
        /// starts, so it only stops a transfer that is already running.
        /// </summary>
        public void SetPauseFlag(bool nPauseFlag)
        {
            PauseStatus = nPauseFlag;
        }

        /// <summary>
        /// Sets the flag read by the download loops. Every transfer entry point clears it when it
        /// starts, so it only stops a download that is already running.
        /// </summary>
        public void SetPauseFlag_D(bool nPauseFlag)
        {
            PauseStatus_D = nPauseFlag;
        }
    }
    
}
