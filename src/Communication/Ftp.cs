/*
 * Performs FTP operations through FtpWebRequest against the host in ServerIP: uploading one file,
 * downloading every file in a remote directory, and deleting files or whole directory trees. Paths
 * are normalized by GetHostPath and MakeUri (backslashes become slashes and edges are trimmed).
 * Every request carries the same credentials, binary mode, passive setting and non-persistent
 * connection. Uploads first create missing remote directories from the top down; downloads and
 * recursive deletes first parse a detailed listing to tell files from directories. Failed requests
 * are caught and reported as false, -1 or an empty list, with the server status and exception text
 * in errMsg.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;

namespace Calmefen.Common.Communication
{
    public class Ftp
    {
        private string m_ServerIP = "";
        private string m_UserID = "";
        private string m_Password = "";
        /// <summary>
        /// False means active mode for every request unless UsePassive is set.
        /// </summary>
        private bool m_UsePassive = false;
        public string ServerIP
        {
            set { m_ServerIP = value; }
            get { return m_ServerIP; }
        }
        public string UserID
        {
            set { m_UserID = value; }
            get { return m_UserID; }
        }
        public string Password
        {
            set { m_Password = value; }
            get { return m_Password; }
        }

        public bool UsePassive
        {
            set { m_UsePassive = value; }
            get { return m_UsePassive; }
        }

        public Ftp()
        {

        }

        public void ParseConfig(string fullPath, out string ip, out string path)
        {
            ip = "";
            path = "";
            string srcpath = fullPath.Replace(@"\", "/");
            if (srcpath.StartsWith("ftp://", true, null))
            {
                srcpath = srcpath.Substring("ftp://".Length);
            }

            // The count of 2 keeps any later slashes inside the path part.
            string[] s = srcpath.Split(new char[] { '/' }, 2);

            if (s.Length > 0)
            {
                ip = s[0];
                if (s.Length > 1)
                {
                    path = s[1].TrimEnd(new char[] { '/' });
                }
            }
        }

        /// <summary>
        /// Makes URI
        /// </summary>
        private string MakeUri(string directory, string filename)
        {
            directory = GetHostPath(directory);
            directory = directory.Trim(new char[] { '/' });
            filename = GetFilename(filename);
            string path;
            if (directory == "")
            {
                path = filename;
            }
            else
            {
                path = directory + "/" + filename;
            }

            return "ftp://" + m_ServerIP + "/" + path;
        }

        private string MakeUri(string path)
        {
            path = GetHostPath(path);
            path = path.Trim(new char[] { '/' });
            return "ftp://" + m_ServerIP + "/" + path;
        }

        private string GetHostPath(string path)
        {
            // Null or whitespace becomes ""; otherwise backslashes become slashes and surrounding
            // whitespace is trimmed, but leading and trailing slashes are kept.
            if (path == null || path.Trim() == "")
            {
                path = "";
            }
            else
            {
                path = path.Replace(@"\", "/");
            }
            return path.Trim();
        }

        private string GetDirectoryName(string path)
        {
            path = GetHostPath(path);
            // Examples: "a/b" gives "a", "/a" gives "/" (slash at index 0), and "a" gives "" (no
            // slash).
            int i = path.LastIndexOf('/');
            if (i > 0)
            {
                path = path.Substring(0, i);
            }
            else if (i == 0)
            {
                path = "/";
            }
            else
            {
                path = "";
            }
            return path;
        }

        private string GetFilename(string path)
        {
            path = GetHostPath(path);

            // The last segment, so "dir/f.txt" gives "f.txt" and "dir/" gives "".
            string[] paths = path.Split(new char[] { '/' });
            return paths[paths.Length - 1];
        }

        private string GetParentDirectory(string path)
        {
            path = GetHostPath(path);
            // Trimming first makes "a/b/" and "a/b" both give "a".
            path = path.TrimEnd(new char[] { '/' });
            return GetDirectoryName(path);
        }

        private string GetFtpMessage(FtpWebResponse response)
        {
            // A WebException without a server reply has a null Response, and that case yields "".
            if (response != null)
            {
                return string.Format("URI={0}, StateCode={1}, Desc={2}", new object[]{
                    (response.ResponseUri != null) ? response.ResponseUri.ToString() : "",
                    (response.StatusCode).ToString(),
                    (response.StatusDescription != null) ? response.StatusDescription : ""
                });
            }

            return "";
        }

        /// <summary>
        /// Uploads file
        /// </summary>
        public bool UploadFile(string filename, string remotePath, out string errMsg)
        {
            // The local file must exist. Its name, without the local directory, is appended to
            // remotePath on the server, and the remote directory chain is created first.
            errMsg = "";

            FileInfo fi = new FileInfo(filename);
            if (!fi.Exists)
            {
                errMsg = "Upload error, File not exist [" + fi.FullName + "]";
                return false;
            }

            //create directory
            if (!MakeRemoteDirectory(remotePath, out errMsg))
            {
                return false;
            }

            string uri = MakeUri(remotePath, fi.Name);
            WebRequest webRequest = WebRequest.Create(new Uri(uri));
            FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
            ftpWebRequest.Method = WebRequestMethods.Ftp.UploadFile;
            ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
            ftpWebRequest.UseBinary = true;
            ftpWebRequest.UsePassive = m_UsePassive;
            ftpWebRequest.KeepAlive = false;
            // Tells the server the total byte count up front; the loop below must write exactly
            // fi.Length bytes.
            ftpWebRequest.ContentLength = fi.Length;
            const int BufferSize = 10000000;
            // The buffer is the smaller of the file size and 10,000,000 bytes; a 25,000,000-byte
            // file goes out as 10,000,000, 10,000,000 and 5,000,000 byte writes.
            int buffSize = (int)(fi.Length > BufferSize ? BufferSize : fi.Length);
            byte[] contents = new byte[buffSize];
            int dataRead = 0;

            FileStream fs = fi.OpenRead();
            try
            {
                using (Stream rs = ftpWebRequest.GetRequestStream())
                {
                    while ((dataRead = fs.Read(contents, 0, buffSize)) > 0)
                    {
                        rs.Write(contents, 0, dataRead);
                    }
                }

                // Success is returned once every chunk is written and the request stream is
                // disposed.
                return true;
            }
            catch (WebException ex)
            {
                errMsg = "Upload error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
                return false;
            }
            catch (Exception ex)
            {
                string s = "Upload error, URI=" + uri + ", " + ex.ToString();
                // Keeps any text already in errMsg and adds this failure on a new line.
                errMsg = (errMsg.Length > 0) ? (errMsg + Environment.NewLine + s) : s;
                return false;
            }
            finally
            {
                // Closes the local file on every path, success included.
                fs.Close();
            }
        }

        /// <summary>
        /// Makes remote directory
        /// </summary>
        private bool MakeRemoteDirectory(string remotePath, out string errMsg)
        {
            // Recursive: for "a/b/c", if the existence check fails it first ensures "a/b", which
            // ensures "a", which reaches the empty base case, so directories are created from the
            // top down.
            errMsg = "";

            //判断目录是否已经存在
            if (remotePath == null || remotePath.Trim() == "" || remotePath.Trim() == "\\" || remotePath.Trim() == "/")
            {
                return true;
            }

            // Any failure of the listing, not only a missing directory, leads to a creation
            // attempt.
            if (ExistDirectory(remotePath, out errMsg))
            {
                return true;
            }

            //若不存在，则创建父目录
            if (!MakeRemoteDirectory(GetParentDirectory(remotePath), out errMsg))
            {
                return false;
            }

            //创建目录
            string uri = MakeUri(remotePath);
            WebRequest webRequest = WebRequest.Create(new Uri(uri));
            FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
            ftpWebRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
            ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
            ftpWebRequest.UseBinary = true;
            ftpWebRequest.UsePassive = m_UsePassive;
            ftpWebRequest.KeepAlive = false;
            try
            {
                // The directory counts as created if the server accepts MKD without error.
                FtpWebResponse ftpResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
                ftpResponse.Close();

                return true;
            }
            catch (WebException ex)
            {
                errMsg = "Make directory error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
            }
            catch (Exception ex)
            {
                errMsg = "Make directory error, URI=" + uri + ", " + ex.ToString();
            }
            return false;
        }

        /// <summary>
        /// isExisted
        /// </summary>
        private bool ExistDirectory(string remotePath, out string errMsg)
        {
            // The directory counts as existing if a name listing of it succeeds; any error,
            // whether a missing directory or a connection problem, returns false with errMsg set.
            errMsg = "";
            remotePath = GetHostPath(remotePath);

            if (remotePath == "" || remotePath == "/")
            {
                return true;
            }

            string uri = MakeUri(remotePath) + "/";
            WebRequest webRequest = WebRequest.Create(uri);
            FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
            ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectory;
            ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
            ftpWebRequest.UseBinary = true;
            ftpWebRequest.UsePassive = m_UsePassive;
            ftpWebRequest.KeepAlive = false;
            try
            {
                FtpWebResponse ftpResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
                ftpResponse.Close();

                return true;
            }
            catch (WebException ex)
            {
                errMsg = "Exist directory error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
            }
            catch (Exception ex)
            {
                errMsg = "Exist directory error, URI=" + uri + ", " + ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// Gets File Size
        /// </summary>
        private long GetFileSize(string remotePath, out string errMsg)
        {
            // Returns -1 for a blank path or a failed request; otherwise the size reported in the
            // SIZE reply's ContentLength.
            errMsg = "";

            if (remotePath == null || remotePath.Trim() == "")
            {
                return -1;
            }

            string uri = MakeUri(remotePath);
            WebRequest webRequest = WebRequest.Create(new Uri(uri));
            FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
            ftpWebRequest.Method = WebRequestMethods.Ftp.GetFileSize;
            ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
            ftpWebRequest.UseBinary = true;
            ftpWebRequest.UsePassive = m_UsePassive;
            ftpWebRequest.KeepAlive = false;
            try
            {
                FtpWebResponse ftpResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
                long size = ftpResponse.ContentLength;
                ftpResponse.Close();

                return size;
            }
            catch (WebException ex)
            {
                errMsg = "Get file size error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
            }
            catch (Exception ex)
            {
                errMsg = "Get file size error, URI=" + uri + ", " + ex.ToString();
            }

            return -1;
        }

        /// <summary>
        /// Splits a detailed listing line so that its last element is the whole name, spaces
        /// included: a Unix-style line has 8 fields before the name, a DOS-style line, which
        /// starts with the date, has 3.
        /// </summary>
        private static string[] SplitListingLine(string line)
        {
            return line.Split(new char[] { ' ' }, line.Length > 0 && char.IsDigit(line[0]) ? 4 : 9, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Gets files list
        /// </summary>
        private List<string> GetFileList(string remotePath, out string errMsg)
        {
            // One detailed listing of remotePath. Lines starting with "d" (Unix style) or
            // containing "<DIR>" (DOS style) are skipped as directories, and every other line adds
            // its final field as a file name.
            errMsg = "";
            List<string> files = new List<string>();
            string uri = MakeUri(remotePath, "");

            WebRequest webRequest = WebRequest.Create(new Uri(uri));
            FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
            ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
            ftpWebRequest.UseBinary = true;
            ftpWebRequest.UsePassive = m_UsePassive;
            ftpWebRequest.KeepAlive = false;

            try
            {
                WebResponse webResponse = ftpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
                string line = null;
                while ((line = streamReader.ReadLine()) != null)
                {
                    if (!line.StartsWith("d") && line.IndexOf("<DIR>") <= -1) //add filter
                    {
                        string[] ll = SplitListingLine(line);
                        // SplitListingLine caps the field count, so the last element is the whole
                        // name even if it contains spaces.
                        files.Add(ll[ll.Length - 1]);
                    }
                }
                streamReader.Close();
                webResponse.Close();
            }
            catch (WebException ex)
            {
                errMsg = "Get file list error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
                // Cleared so a listing that fails halfway returns no partial results.
                files.Clear();
            }
            catch (Exception ex)
            {
                errMsg = "Get file list error, URI=" + uri + ", " + ex.ToString();
                files.Clear();
            }

            return files;
        }

        private List<string> GetDirectoryList(string remotePath, out string errMsg)
        {
            // Mirror of GetFileList: keeps only the lines that the same test marks as directories.
            errMsg = "";
            List<string> dirs = new List<string>();
            string uri = MakeUri(remotePath, "");

            WebRequest webRequest = WebRequest.Create(new Uri(uri));
            FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
            ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
            ftpWebRequest.UseBinary = true;
            ftpWebRequest.UsePassive = m_UsePassive;
            ftpWebRequest.KeepAlive = false;

            try
            {
                WebResponse webResponse = ftpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
                string line = null;
                while ((line = streamReader.ReadLine()) != null)
                {
                    if (line.StartsWith("d") || line.IndexOf("<DIR>") > -1) //add filter
                    {
                        string[] ll = SplitListingLine(line);
                        dirs.Add(ll[ll.Length - 1]);
                    }
                }
                streamReader.Close();
                webResponse.Close();
            }
            catch (WebException ex)
            {
                errMsg = "Get directory list error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
                dirs.Clear();
            }
            catch (Exception ex)
            {
                errMsg = "Get directory list error, URI=" + uri + ", " + ex.ToString();
                dirs.Clear();
            }

            return dirs;
        }

        private void GetFileList(string remotePath, out string errMsg, out IList<string> fileList, out IList<string> directoryList)
        {
            // Sorts one listing into both lists with the same directory test, so DeleteDirectory
            // needs a single request per level. On failure, both lists are emptied.
            errMsg = "";
            fileList = new List<string>();
            directoryList = new List<string>();
            string uri = MakeUri(remotePath, "");

            WebRequest webRequest = WebRequest.Create(new Uri(uri));
            FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
            ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
            ftpWebRequest.UseBinary = true;
            ftpWebRequest.UsePassive = m_UsePassive;
            ftpWebRequest.KeepAlive = false;

            try
            {
                WebResponse webResponse = ftpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
                string line = null;
                while ((line = streamReader.ReadLine()) != null)
                {
                    string[] ll = SplitListingLine(line);
                    if (line.StartsWith("d") || line.IndexOf("<DIR>") > -1) //add filter
                    {
                        directoryList.Add(ll[ll.Length - 1]);
                    }
                    else
                    {
                        fileList.Add(ll[ll.Length - 1]);
                    }
                }
                streamReader.Close();
                webResponse.Close();
            }
            catch (WebException ex)
            {
                errMsg = "Get file list error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
                fileList.Clear();
                directoryList.Clear();
            }
            catch (Exception ex)
            {
                errMsg = "Get file list error, URI=" + uri + ", " + ex.ToString();
                fileList.Clear();
                directoryList.Clear();
            }

        }

        public bool DownloadFiles(string remotePath, string localPath, out string errMsg, Action<int> progressCallback = null)
        {
            // Only entries classified as files are downloaded; subdirectories are not descended
            // into.
            List<string> files = GetFileList(remotePath, out errMsg);
            if (files == null || files.Count == 0)
            {
                if (errMsg == "")
                {
                    errMsg = "Download error, No File";
                }
                return false;
            }

            // Continues past individual failures, collecting each message on its own line, and
            // returns false if any file failed.
            bool result = true;
            int done = 0;
            int total = files.Count;
            foreach (string file in files)
            {
                string msg;
                if (!DownloadFile(remotePath, localPath, file, out msg))
                {
                    result = false;
                    errMsg = errMsg + Environment.NewLine + msg;
                }
                if (progressCallback != null)
                {
                    done++;
                    // Integer percentage after each file; with 3 files the callback gets 33, 66
                    // and 100.
                    progressCallback(done * 100 / total);
                }
            }
            return result;
        }

        private bool DownloadFile(string remotePath, string localPath, string filename, out string errMsg)
        {
            // Saves remotePath/filename as localPath/filename, refusing names that would land
            // outside localPath before any request is sent.
            errMsg = "";
            string uri = MakeUri(remotePath, filename);
            try
            {
                string baseDir = Path.GetFullPath(string.IsNullOrEmpty(localPath) ? "." : localPath);
                FileInfo localFile = new FileInfo(Path.Combine(localPath, filename));
                // Guards against listing names with path parts; for example, filename "../x.txt"
                // with localPath "out" resolves outside the "out" directory and is rejected.
                if (!IsUnderDirectory(localFile.FullName, baseDir))
                {
                    errMsg = "Download error, Invalid file name [" + filename + "], URI=" + uri;
                    return false;
                }

                WebRequest webRequest = WebRequest.Create(new Uri(uri));
                FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
                ftpWebRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
                ftpWebRequest.UseBinary = true;
                ftpWebRequest.UsePassive = m_UsePassive;
                ftpWebRequest.KeepAlive = false;
                using (FtpWebResponse ftpResponse = (FtpWebResponse)ftpWebRequest.GetResponse())
                using (Stream responseStream = ftpResponse.GetResponseStream())
                {
                    const int BufferSize = 1024000;
                    int readCount = 0;
                    byte[] buffer = new byte[BufferSize];

                    // The local directory is created only after the server has answered, so a
                    // failed request leaves no new directory behind.
                    if (!Directory.Exists(localFile.DirectoryName))
                    {
                        Directory.CreateDirectory(localFile.DirectoryName);
                    }

                    // FileMode.Create overwrites an existing local file of the same name.
                    using (FileStream fs = new FileStream(localFile.FullName, FileMode.Create))
                    {
                        while ((readCount = responseStream.Read(buffer, 0, BufferSize)) > 0)
                        {
                            fs.Write(buffer, 0, readCount);
                        }
                    }
                }

                return true;
            }
            catch (WebException ex)
            {
                errMsg = "Download error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
            }
            catch (Exception ex)
            {
                errMsg = "Download error, URI=" + uri + ", " + ex.ToString();
            }

            return false;
        }

        private static bool IsUnderDirectory(string fullPath, string directory)
        {
            // The appended separator stops a sibling with the same prefix from matching, so
            // "/data/out2/f" is not under "/data/out". The comparison ignores case.
            string dir = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }

        #region deleteDir
        /// <summary>
        /// Deletes depth-first: subdirectories recursively, then files, then remotePath itself,
        /// stopping at the first failure. If the listing fails, both lists are empty and only the
        /// removal of remotePath itself is attempted.
        /// </summary>
        public bool DeleteDirectory(string remotePath, out string errMsg)
        {
            bool result = true;
            remotePath = GetHostPath(remotePath);
            remotePath = remotePath.TrimEnd(new char[] { '/' });
            IList<string> files, directorys;
            GetFileList(remotePath, out errMsg, out files, out directorys);
            foreach (string dir in directorys)
            {
                string msg;
                // The child path is built from the listed name, so recursion goes one level deeper
                // for each directory entry.
                if (!DeleteDirectory(remotePath + "/" + dir, out msg))
                {
                    result = false;
                    errMsg = errMsg + Environment.NewLine + msg;
                    return result;
                }
            }
            foreach (string file in files)
            {
                string msg;
                if (!DeleteFile(remotePath + "/" + file, out msg))
                {
                    result = false;
                    errMsg = errMsg + Environment.NewLine + msg;
                    return result;
                }
            }
            string ErrMsg;
            // Runs only after every subdirectory and file has been removed successfully.
            if (!_DeleteDirectory(remotePath, out ErrMsg))
            {
                result = false;
                errMsg = errMsg + Environment.NewLine + ErrMsg;
                return result;
            }
            return result;
        }

        public bool DeleteFile(string remotePath, out string errMsg)
        {
            errMsg = "";
            // remotePath is the full path of the file on the server, for example "a/b/f.txt".
            string uri = MakeUri(remotePath);
            try
            {
                WebRequest webRequest = WebRequest.Create(new Uri(uri));
                FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
                ftpWebRequest.Method = WebRequestMethods.Ftp.DeleteFile;
                ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
                ftpWebRequest.UseBinary = true;
                ftpWebRequest.UsePassive = m_UsePassive;
                ftpWebRequest.KeepAlive = false;
                FtpWebResponse ftpResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
                ftpResponse.Close();

                return true;
            }
            catch (WebException ex)
            {
                errMsg = "Delete file error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
            }
            catch (Exception ex)
            {
                errMsg = "Delete file error, URI=" + uri + ", " + ex.ToString();
            }

            return false;
        }

        private bool _DeleteDirectory(string remotePath, out string errMsg)
        {
            errMsg = "";
            // Removes only remotePath itself; clearing its contents first is done by
            // DeleteDirectory.
            string uri = MakeUri(remotePath);
            try
            {
                WebRequest webRequest = WebRequest.Create(new Uri(uri));
                FtpWebRequest ftpWebRequest = (FtpWebRequest)webRequest;
                ftpWebRequest.Method = WebRequestMethods.Ftp.RemoveDirectory;
                ftpWebRequest.Credentials = new NetworkCredential(m_UserID, m_Password);
                ftpWebRequest.UseBinary = true;
                ftpWebRequest.UsePassive = m_UsePassive;
                ftpWebRequest.KeepAlive = false;
                FtpWebResponse ftpResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
                ftpResponse.Close();

                return true;
            }
            catch (WebException ex)
            {
                errMsg = "Delete directory error, " + GetFtpMessage((FtpWebResponse)ex.Response) + ", " + uri + ", " + ex.ToString();
            }
            catch (Exception ex)
            {
                errMsg = "Delete directory error, URI=" + uri + ", " + ex.ToString();
            }
            return false;
        }
        #endregion
    }
}
