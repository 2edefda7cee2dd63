/*
 * Exercises SFTP_Client against a live SSH server whose chroot maps onto a local directory, so
 * tests prepare and inspect server files directly under Data while the client addresses them as
 * "data/...". xUnit builds a new instance per test, so the constructor empties Data and the local
 * folder and connects, and Dispose disconnects. SentMessages captures whatever the client writes
 * to standard output for its SendMessage calls. Paused drives pausing by watching the target file
 * grow from another thread and then setting the client's pause flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Tests
{
    // Against the sshd that .ci/run starts: 127.0.0.1:2222, user sftptest chrooted to /srv/sftptest
    // (server path "data/x" is /srv/sftptest/data/x here). Local paths are relative, as the code expects.
    public class SftpClientTests : IDisposable
    {
        const string Data = "/srv/sftptest/data/";
        const string Local = "sftp_local/";
        /// <summary>
        /// Passed as the message id, so the captured output shows it as 1024.
        /// </summary>
        const int WM_USER = 0x0400;
        readonly SFTP_Client.SFTP_Client sftp = new SFTP_Client.SFTP_Client();
        /// <summary>
        /// Shared random source, so every test compares against freshly generated content.
        /// </summary>
        static readonly Random rnd = new Random();

        public SftpClientTests()
        {
            // Subdirectories are deleted recursively, since deleting a non-empty directory without
            // true throws.
            foreach (var e in new DirectoryInfo(Data).GetFileSystemInfos())
                if (e is DirectoryInfo d) d.Delete(true); else e.Delete();
            if (Directory.Exists(Local)) Directory.Delete(Local, true);
            Directory.CreateDirectory(Local);
            // Every test starts connected, and a failed login fails the test before its body runs.
            Assert.True(sftp.ConnectSFTPServ("127.0.0.1", "2222", "sftptest", "Sftp-test-1"));
        }

        public void Dispose() => sftp.DisconnectSFTPServ();

        static byte[] Bytes(int n) { var b = new byte[n]; rnd.NextBytes(b); return b; }

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int close(int fd);

        // What the user32 stand-in writes on standard output while a runs.
        static string SentMessages(Action a)
        {
            string file = Path.GetTempFileName();
            // Keeps a duplicate of descriptor 1 so the real standard output can be put back
            // afterwards.
            int saved = dup(1);
            using (var f = new FileStream(file, FileMode.Create))
            {
                // On Unix the FileStream handle is the file descriptor, so dup2 points descriptor
                // 1 at the temp file. Only writes that reach descriptor 1 are captured.
                dup2((int)f.SafeFileHandle.DangerousGetHandle(), 1);
                // The finally restores standard output even when an assertion inside a throws,
                // then closes the spare copy.
                try { a(); } finally { dup2(saved, 1); close(saved); }
            }
            // Read after the stream is disposed, so everything written is already in the file.
            return File.ReadAllText(file);
        }

        // Runs a transfer and, once its target file has some bytes, sets its pause flag until it returns.
        static bool Paused(Func<bool> transfer, Action pause, string target)
        {
            bool r = false;
            // The transfer runs on its own thread so this one can poll the target. r is read only
            // after Join has returned true, which makes the thread's write visible here.
            var t = new Thread(() => r = transfer());
            t.Start();
            // Join(1) waits at most a millisecond per round. pause may be called many times, and
            // is never called if the target stays empty until the transfer ends.
            while (!t.Join(1))
                if (File.Exists(target) && new FileInfo(target).Length > 0) pause();
            return r;
        }

        [Fact]
        public void ConnectsRefusesWrongPasswordAndDisconnects()
        {
            Assert.True(sftp.IsStillConnect_SFTP());
            Assert.True(sftp.DisconnectSFTPServ());
            Assert.False(sftp.IsStillConnect_SFTP());
            // A separate client tries the wrong password without an open session.
            Assert.False(new SFTP_Client.SFTP_Client().ConnectSFTPServ("127.0.0.1", "2222", "sftptest", "wrong"));
        }

        [Fact]
        public void UploadsIntoNewFolderInChunksOverwritesPausesAndReportsMissingFile()
        {
            byte[] small = Bytes(100000), big = Bytes(5000000);
            File.WriteAllBytes(Local + "small.bin", small);
            File.WriteAllBytes(Local + "big.bin", big);
            string sent = SentMessages(() =>
            {
                Assert.True(sftp.UpLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "small.bin", "data/small.bin"));
                Assert.True(sftp.UpLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "big.bin", "data/new/big.bin"));
                Assert.Equal(big, File.ReadAllBytes(Data + "new/big.bin"));
                // A leading slash resolves against the chroot root, so this lands in Data +
                // "abs/", another folder that does not exist yet.
                Assert.True(sftp.UpLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "small.bin", "/data/abs/small.bin"));
                // Writing 100,000 bytes over the 5,000,000-byte file checks that the old tail is
                // cut off. This is verified after the block by comparing the whole file to small.
                Assert.True(sftp.UpLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "small.bin", "data/new/big.bin"));
                // A missing local file makes the upload return false and send a message beginning
                // with the exception text checked below.
                Assert.False(sftp.UpLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "none.bin", "data/none.bin"));
            });
            Assert.Equal(small, File.ReadAllBytes(Data + "small.bin"));
            Assert.Equal(small, File.ReadAllBytes(Data + "new/big.bin"));
            Assert.Equal(small, File.ReadAllBytes(Data + "abs/small.bin"));
            // The trailing newline makes this match 1048576 exactly, not as the prefix of a longer
            // number.
            Assert.Contains("SendMessage 1024 0 1048576\n", sent);
            Assert.Contains("SendMessage 1024 0 Could not find file", sent);

            // A pause mid-transfer makes UpLoadFile return false and leaves a shorter partial file
            // on the server.
            Assert.False(Paused(() => sftp.UpLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "big.bin", "data/big2.bin"), () => sftp.SetPauseFlag(true), Data + "big2.bin"));
            Assert.True(new FileInfo(Data + "big2.bin").Length < big.Length);
        }

        [Fact]
        public void DownloadsIntoNewFolderInChunksOverwritesAndPauses()
        {
            byte[] small = Bytes(100000), big = Bytes(5000000);
            File.WriteAllBytes(Data + "small.bin", small);
            File.WriteAllBytes(Data + "big.bin", big);
            Assert.True(sftp.DownLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "small.bin", "data/small.bin"));
            // The local folder new/ does not exist yet, so DownLoadFile has to create it.
            Assert.True(sftp.DownLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "new/big.bin", "data/big.bin"));
            Assert.Equal(small, File.ReadAllBytes(Local + "small.bin"));
            Assert.Equal(big, File.ReadAllBytes(Local + "new/big.bin"));
            // Downloading the small file over the big local copy must leave exactly the 100,000
            // small bytes.
            Assert.True(sftp.DownLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "new/big.bin", "data/small.bin"));
            Assert.Equal(small, File.ReadAllBytes(Local + "new/big.bin"));

            Assert.False(Paused(() => sftp.DownLoadFile(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "big2.bin", "data/big.bin"), () => sftp.SetPauseFlag_D(true), Local + "big2.bin"));
            Assert.True(new FileInfo(Local + "big2.bin").Length < big.Length);
        }

        [Fact]
        public void DdxcUpResumesAfterPauseAndEndsWithDMS()
        {
            byte[] b = Bytes(20000000); // writes run ahead of the server: big enough to pause in the middle
            File.WriteAllBytes(Local + "up.bin", b);
            // The first call is paused partway through and returns false.
            Assert.False(Paused(() => sftp.ddxc_Up(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "up.bin", "data/up.bin"), () => sftp.SetPauseFlag(true), Data + "up.bin"));
            long cut = new FileInfo(Data + "up.bin").Length;
            // A length between 1 and one less than the source proves the pause hit mid-file, so
            // the next call has something to resume.
            Assert.InRange(cut, 1, b.Length - 1);
            // The same paths again continue from the bytes already on the server. The result is
            // the whole source followed by 'D', 'M', 'S'.
            Assert.True(sftp.ddxc_Up(IntPtr.Zero, WM_USER, IntPtr.Zero, Local + "up.bin", "data/up.bin"));
            Assert.Equal(b.Concat(new byte[] { (byte)'D', (byte)'M', (byte)'S' }), File.ReadAllBytes(Data + "up.bin"));
        }

        [Fact]
        public void DdxcDownResumesAfterPause()
        {
            // Here the server copy already ends with 'D', 'M', 'S', and the local result must
            // equal it byte for byte, marker included.
            byte[] b = Bytes(5000000).Concat(new byte[] { (byte)'D', (byte)'M', (byte)'S' }).ToArray();
            File.WriteAllBytes(Data + "down.bin", b);
            // ddxc_Down takes the server path before the local path, the reverse of DownLoadFile.
            Assert.False(Paused(() => sftp.ddxc_Down(IntPtr.Zero, WM_USER, IntPtr.Zero, "data/down.bin", Local + "down.bin"), () => sftp.SetPauseFlag_D(true), Local + "down.bin"));
            Assert.InRange(new FileInfo(Local + "down.bin").Length, 1, b.Length - 1);
            Assert.True(sftp.ddxc_Down(IntPtr.Zero, WM_USER, IntPtr.Zero, "data/down.bin", Local + "down.bin"));
            Assert.Equal(b, File.ReadAllBytes(Local + "down.bin"));
        }

        [Fact]
        public void ManagesFilesOnServer()
        {
            File.WriteAllBytes(Data + "a.bin", Bytes(1234));
            File.WriteAllBytes(Local + "l.bin", Bytes(4321));
            // IsFileExist_SFTP and IsFileExist_Local return the file size, and 0 for a missing
            // file.
            Assert.Equal(1234, sftp.IsFileExist_SFTP("data/a.bin"));
            Assert.Equal(0, sftp.IsFileExist_SFTP("data/none.bin"));
            Assert.Equal(4321, sftp.IsFileExist_Local(Local + "l.bin"));
            Assert.True(sftp.renameFile("data/a.bin", "data/b.bin"));
            Assert.True(File.Exists(Data + "b.bin") && !File.Exists(Data + "a.bin"));
            // The listing holds CRLF-separated names of the chroot root. Ordinal sorting makes the
            // check independent of the server's order.
            Assert.Equal(new[] { ".", "..", "data" }, sftp.GetFileList().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(sftp.deleteFile("data/b.bin"));
            Assert.False(File.Exists(Data + "b.bin"));
        }
    }
}
