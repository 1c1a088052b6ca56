/*
 * Runs Ftp operations against a live FTP server process and checks the outcome directly in the
 * server's root folder on disk. IClassFixture starts one server for the whole class. Each test
 * works under its own GUID-named remote folder, so tests cannot see each other's files. Every Ftp
 * call reports success as a bool and puts failure text in errMsg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Calmefen.Common.Communication;
using Xunit;

namespace Calmefen.Common.Tests
{
    /// <summary>A real FTP server (Debian's pyftpdlib) on 127.0.0.1 and a free port, with a temporary root.</summary>
    public sealed class FtpServerFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the root and port are ready for
        /// the command line.
        /// </summary>
        public readonly string Root = TestUtil.TempDir();
        public readonly int Port = TestUtil.FreePort();
        readonly Process process;

        public FtpServerFixture()
        {
            // The pyftpdlib options bind the server to loopback on the chosen port, allow writes
            // (-w), serve Root, and set one user and password.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d \"{1}\" -u tester -P secret", Port, Root))
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
            });
            // Reading the redirected streams asynchronously keeps their pipes from filling up and
            // stalling the server.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // The server counts as ready once its port accepts a TCP connection.
            TestUtil.WaitUntil(() =>
            {
                try { using (new TcpClient("127.0.0.1", Port)) return true; }
                catch (SocketException) { return false; }
            }, "the FTP server");
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit(10000);
        }
    }

    public class FtpTests : IClassFixture<FtpServerFixture>
    {
        readonly FtpServerFixture server;
        readonly Ftp ftp;

        public FtpTests(FtpServerFixture server)
        {
            this.server = server;
            // The port travels inside ServerIP as "host:port".
            ftp = new Ftp { ServerIP = "127.0.0.1:" + server.Port, UserID = "tester", Password = "secret", UsePassive = true };
        }

        /// <summary>
        /// Creates an empty, uniquely named folder directly in the server root and returns its
        /// relative name for use as a remote path.
        /// </summary>
        string RemoteDir()
        {
            var name = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(server.Root, name));
            return name;
        }

        [Fact]
        public void UploadFile_CreatesEachMissingFolderLevel()
        {
            var local = Path.Combine(TestUtil.TempDir(), "upload.bin");
            File.WriteAllBytes(local, new byte[] { 0, 1, 2, 255 });
            // None of these three levels exists on the server beforehand.
            var remote = Guid.NewGuid().ToString("N") + "/level1/level2";

            Assert.True(ftp.UploadFile(local, remote, out string errMsg), errMsg);

            // The file is stored under the remote path with its local name.
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(server.Root, remote, "upload.bin")));
        }

        [Fact]
        public void DownloadFiles_BringsEveryFileAndReportsProgress()
        {
            var remote = RemoteDir();
            File.WriteAllText(Path.Combine(server.Root, remote, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(server.Root, remote, "b c.txt"), "beta");
            var local = Path.Combine(TestUtil.TempDir(), "new");
            var progress = new List<int>();

            // The callback receives a running percentage after each file: 50 after the first of
            // two files and 100 after the second. A file name containing a space also transfers.
            Assert.True(ftp.DownloadFiles(remote, local, out string errMsg, progress.Add), errMsg);

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(local, "b c.txt")));
            Assert.Equal(new[] { 50, 100 }, progress);
        }

        [Fact]
        public void DeleteFileAndDeleteDirectory_RemoveWhatTheyName()
        {
            var remote = RemoteDir();
            File.WriteAllText(Path.Combine(server.Root, remote, "single.txt"), "x");
            Directory.CreateDirectory(Path.Combine(server.Root, remote, "tree", "sub dir"));
            File.WriteAllText(Path.Combine(server.Root, remote, "tree", "top.txt"), "t");
            File.WriteAllText(Path.Combine(server.Root, remote, "tree", "sub dir", "in ner.txt"), "i");

            Assert.True(ftp.DeleteFile(remote + "/single.txt", out string errMsg), errMsg);
            Assert.False(File.Exists(Path.Combine(server.Root, remote, "single.txt")));

            // The directory is removed with its nested subfolder and files, including names that
            // contain spaces.
            Assert.True(ftp.DeleteDirectory(remote + "/tree", out errMsg), errMsg);
            Assert.False(Directory.Exists(Path.Combine(server.Root, remote, "tree")));
        }

        [Fact]
        public void FailedTransfers_ReturnFalseWithAMessage()
        {
            var missing = Path.Combine(TestUtil.TempDir(), "missing.bin");
            Assert.False(ftp.UploadFile(missing, "x", out string errMsg));
            // When the local file is missing, the message names the local path.
            Assert.Contains(missing, errMsg);

            // The server refuses to store a file over a folder; the local file is closed again.
            var refused = Path.Combine(TestUtil.TempDir(), "taken");
            File.WriteAllText(refused, "r");
            var remote = RemoteDir();
            Directory.CreateDirectory(Path.Combine(server.Root, remote, "taken"));
            Assert.False(ftp.UploadFile(refused, remote, out errMsg));
            Assert.NotEqual("", errMsg);
            // Opening with FileShare.None throws if any handle to the file is still open, so this
            // line checks that the failed upload released it.
            using (File.Open(refused, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

            var local = TestUtil.TempDir();
            // Both an empty remote folder and a missing one count as failures.
            Assert.False(ftp.DownloadFiles(RemoteDir(), local, out errMsg));
            Assert.NotEqual("", errMsg);
            Assert.False(ftp.DownloadFiles("no_such_folder", local, out errMsg));
            Assert.NotEqual("", errMsg);

            // xUnit creates a new instance per test, so changing this password affects no other
            // test.
            ftp.Password = "wrong";
            File.WriteAllText(Path.Combine(server.Root, "guarded.txt"), "g");
            // With bad credentials the delete fails and the file stays on the server.
            Assert.False(ftp.DeleteFile("guarded.txt", out errMsg));
            Assert.NotEqual("", errMsg);
            Assert.True(File.Exists(Path.Combine(server.Root, "guarded.txt")));
        }

        [Fact]
        public void ParseConfig_SplitsHostAndPath()
        {
            ftp.ParseConfig("ftp://host/a/b/", out string ip, out string path);
            Assert.Equal("host", ip);
            Assert.Equal("a/b", path);

            // Backslashes are accepted too, and the path is returned with forward slashes.
            ftp.ParseConfig(@"backup-host\data\logs", out ip, out path);
            Assert.Equal("backup-host", ip);
            Assert.Equal("data/logs", path);
        }
    }
}
