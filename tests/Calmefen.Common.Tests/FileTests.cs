/*
 * Checks FileCopy's tree, single-file and age-filtered copies, and ObjBackUp's serialization round
 * trips. Every test works in fresh temp folders. The Write helper back-dates each file's last
 * write time, which drives the age rules in CopyDirectoryNewFileOnly.
 */
using System;
using System.IO;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class FileCopyTests
    {
        /// <summary>
        /// Creates any missing parent folders so that nested names work, and sets the last write
        /// time `ageDays` before now.
        /// </summary>
        static string Write(string dir, string name, string text, double ageDays = 0)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-ageDays));
            return path;
        }

        [Fact]
        public void CopyDirectory_CopiesTheWholeTree()
        {
            var src = TestUtil.TempDir();
            // The destination does not exist yet, so the copy must create it.
            var dest = Path.Combine(TestUtil.TempDir(), "new");
            Write(src, "a.txt", "A");
            Write(src, Path.Combine("sub", "deeper", "b.txt"), "B");

            Assert.True(FileCopy.CopyDirectory(src, dest));

            Assert.Equal("A", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(dest, "sub", "deeper", "b.txt")));
        }

        [Fact]
        public void Copy_CopiesOneFileIntoANewFolder()
        {
            var src = Write(TestUtil.TempDir(), "one.txt", "1");
            var dest = Path.Combine(TestUtil.TempDir(), "target");

            // With a folder as destination, the file lands inside it under its own name.
            Assert.True(FileCopy.Copy(src, dest));

            Assert.Equal("1", File.ReadAllText(Path.Combine(dest, "one.txt")));
        }

        [Fact]
        public void EachCopy_ReturnsFalseForAMissingSource()
        {
            var missing = Path.Combine(TestUtil.TempDir(), "missing");
            var dest = Path.Combine(TestUtil.TempDir(), "dest");

            Assert.False(FileCopy.CopyDirectory(missing, dest));
            Assert.False(FileCopy.CopyDirectoryNewFileOnly(missing, dest));
            Assert.False(FileCopy.Copy(missing, dest));
            // A failed copy leaves no destination folder behind.
            Assert.False(Directory.Exists(dest));
        }

        [Fact]
        public void CopyDirectoryNewFileOnly_CopiesOnlyFilesWithinAge()
        {
            var src = TestUtil.TempDir();
            var dest = TestUtil.TempDir();
            Write(src, "new.txt", "new", 0);
            Write(src, "old.txt", "old", 10);
            Write(src, Path.Combine("sub", "new2.txt"), "new2", 0);

            // With an age limit of 1 day, the 0-day files are copied (including the one in a
            // subfolder) and the 10-day file is skipped.
            Assert.True(FileCopy.CopyDirectoryNewFileOnly(src, dest, 1));

            Assert.True(File.Exists(Path.Combine(dest, "new.txt")));
            Assert.False(File.Exists(Path.Combine(dest, "old.txt")));
            Assert.True(File.Exists(Path.Combine(dest, "sub", "new2.txt")));

            // A negative age copies every file.
            Assert.True(FileCopy.CopyDirectoryNewFileOnly(src, dest, -1));
            Assert.True(File.Exists(Path.Combine(dest, "old.txt")));
        }

        [Fact]
        public void CopyDirectoryNewFileOnly_KeepsNewerDestinationAndDeletesOldOnes()
        {
            var src = TestUtil.TempDir();
            var dest = TestUtil.TempDir();
            Write(src, "same.txt", "source", 2);
            Write(dest, "same.txt", "newer destination", 1);
            Write(dest, "stale.txt", "stale", 20);
            Write(dest, "fresh.txt", "fresh", 1);

            // The source copy of same.txt (2 days) is older than the destination copy (1 day), so
            // it is not overwritten. With 5 as the fourth argument, the 20-day destination file is
            // removed and the 1-day one stays.
            Assert.True(FileCopy.CopyDirectoryNewFileOnly(src, dest, -1, 5));

            Assert.Equal("newer destination", File.ReadAllText(Path.Combine(dest, "same.txt")));
            Assert.False(File.Exists(Path.Combine(dest, "stale.txt")));
            Assert.True(File.Exists(Path.Combine(dest, "fresh.txt")));
        }

        [Fact]
        public void CopyDirectoryNewFileOnly_OverwritesAnOlderDestination()
        {
            var src = TestUtil.TempDir();
            var dest = TestUtil.TempDir();
            Write(src, "same.txt", "source", 1);
            Write(dest, "same.txt", "older destination", 3);

            // With default arguments, a source file (1 day) newer than its destination copy (3
            // days) replaces it.
            Assert.True(FileCopy.CopyDirectoryNewFileOnly(src, dest));

            Assert.Equal("source", File.ReadAllText(Path.Combine(dest, "same.txt")));
        }

        [Fact]
        public void CopyDirectoryNewFileOnly_SkipsSubfoldersWhenAsked()
        {
            var src = TestUtil.TempDir();
            var dest = TestUtil.TempDir();
            Write(src, "top.txt", "top");
            Write(src, Path.Combine("sub", "inner.txt"), "inner");

            // Passing false as the fifth argument copies only the top level, and no subfolder is
            // created.
            Assert.True(FileCopy.CopyDirectoryNewFileOnly(src, dest, -1, 0, false));

            Assert.True(File.Exists(Path.Combine(dest, "top.txt")));
            Assert.False(Directory.Exists(Path.Combine(dest, "sub")));
        }
    }

    public class ObjBackUpTests
    {
        /// <summary>
        /// The attribute marks Sample for runtime serialization, which both round trips below rely
        /// on.
        /// </summary>
        [Serializable]
        public class Sample
        {
            public string Name;
            public int[] Values;
        }

        [Fact]
        public void SaveData_ThenReadData_GivesTheObjectBack()
        {
            var path = Path.Combine(TestUtil.TempDir(), "backup.bin");

            ObjBackUp.SaveData(new Sample { Name = "axis", Values = new[] { 1, 2, 3 } }, path);
            var back = (Sample)ObjBackUp.ReadData(path);

            Assert.Equal("axis", back.Name);
            Assert.Equal(new[] { 1, 2, 3 }, back.Values);
            // Reading a file that does not exist gives null instead of throwing.
            Assert.Null(ObjBackUp.ReadData(path + ".missing"));
        }

        [Fact]
        public void ObjectToByteArray_RoundTripsThroughByteArrayToObject()
        {
            var bytes = ObjBackUp.ObjectToByteArray(new Sample { Name = "plc", Values = new[] { 7 } });
            var back = (Sample)ObjBackUp.ByteArrayToObject(bytes);

            Assert.Equal("plc", back.Name);
            Assert.Equal(new[] { 7 }, back.Values);
            // A null object serializes to null rather than to an empty array.
            Assert.Null(ObjBackUp.ObjectToByteArray(null));
        }
    }
}
