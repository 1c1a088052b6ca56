/*
 * Static helpers that copy files and directory trees with File.Copy, overwriting existing targets
 * and creating destination folders as needed. CopyDirectoryNewFileOnly adds a filter on write
 * dates and can prune old files from the destination, CopyDirectory copies a whole tree, and Copy
 * copies one file. Each returns false only when its source is missing, and I/O errors are not
 * caught.
 */
using System;
using System.IO;

namespace Calmefen.Common
{
    public class FileCopy
    {
        /// <summary>
        /// Copies files from srcDir whose write date falls within the last age days, or all files
        /// when age is negative. When delAge is positive, it then deletes destination files older
        /// than delAge days.
        /// </summary>
        public static bool CopyDirectoryNewFileOnly(string srcDir, string destDir, int age = -1, int delAge = 0, bool includeSubDir = true)
        {
            if (!Directory.Exists(srcDir))
            {
                return false;
            }

            //至存先資料夾如果不存åœ¨
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            
            //copy檔案
            string fileName, destFile;
            string[] files = Directory.GetFiles(srcDir);
            foreach (string file in files)
            {
                FileInfo info = new FileInfo(file);   
                // With age 1, a file written yesterday passes because yesterday plus one day is
                // today; a file from two days ago gives yesterday, which is before today, and is
                // skipped. With age 0, only files written today pass.
                DateTime LastWriteTime = info.LastWriteTime;
                //判斷修改日期是å¦é€šéŽè¨­å®šå¤©æ•¸ï¼Œ<0 == è¡¨ç¤ºä¸éŽæ¿¾æª”案
                if (LastWriteTime.Date.AddDays(age) >= DateTime.Now.Date || age < 0)
                {
                    fileName = Path.GetFileName(file);
                    destFile = Path.Combine(destDir, fileName);
                    //檢查至å­˜æª”案是å¦å­˜åœ¨
                    if (File.Exists(destFile))
                    {
                        FileInfo destInfo = new FileInfo(destFile);
                        // Skips the copy only when the existing target was written later; an equal
                        // write time still copies.
                        if (LastWriteTime < destInfo.LastWriteTime)
                        {
                            //如果來æºæª”案較修改過的話ï¼Œå‰‡ææ之
                            continue;
                        }
                    }
                    File.Copy(file, destFile, true);
                    Console.WriteLine(string.Format("Copy {0} to {1}", file, destDir));
                }
            }

            //刪除檔案
            if (delAge > 0)
            {
                // Pruning covers every file at this level of destDir, including ones not from
                // srcDir. For example, with delAge 7, a file dated eight days ago is deleted and
                // one dated seven days ago is kept. Because this runs after copying, a file just
                // copied with an older write date can be removed again.
                files = Directory.GetFiles(destDir);
                foreach (string file in files)
                {
                    DateTime LastWriteTime = File.GetLastWriteTime(file);
                    //判斷修改日期是å¦é€šéŽè¨­å®šå¤©æ•¸
                    if (LastWriteTime.Date.AddDays(delAge) < DateTime.Now.Date)
                    {
                        File.Delete(file);
                        Console.WriteLine(string.Format("Delete File: {0}", file));
                    }
                }
            }

            if (includeSubDir)
            {
                string[] subDirs = Directory.GetDirectories(srcDir);
                foreach (string subDir in subDirs)
                {
                    // The recursive call passes age and delAge but leaves includeSubDir at its
                    // default of true, so all deeper levels are walked.
                    string dirName = Path.Combine(destDir, Path.GetFileName(subDir));
                    //遞ç回存
                    CopyDirectoryNewFileOnly(subDir, dirName, age, delAge);
                }
            }

            return true;
        }

        public static bool CopyDirectory(string srcDir, string destDir)
        {
            if (!Directory.Exists(srcDir))
            {
                return false;
            }

            //至存先資料夾如果不存åœ¨
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            
            //copy檔案
            string fileName, destFile;
            string[] files = Directory.GetFiles(srcDir);
            foreach (string file in files)
            {
                fileName = Path.GetFileName(file);
                destFile = Path.Combine(destDir, fileName);
                File.Copy(file, destFile, true);
            }

            // Recurses into every subdirectory, creating each matching target folder on entry.
            string[] subDirs = Directory.GetDirectories(srcDir);
            foreach (string subDir in subDirs)
            {
                string dirName = Path.Combine(destDir, Path.GetFileName(subDir));
                //遞ç回存
                CopyDirectory(subDir, dirName);
            }

            return true;
        }

        public static bool Copy(string srcFile, string destDir)
        {
            if (!File.Exists(srcFile))
            {
                return false;
            }

            //至存先資料夾如果不存åœ¨
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            //copy檔案
            string fileName = Path.GetFileName(srcFile);
            string destFile = Path.Combine(destDir, fileName);
            File.Copy(srcFile, destFile, true);
            return true;
        }
    }
}
