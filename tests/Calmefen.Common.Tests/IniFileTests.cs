/*
 * Checks IniFile reading and writing against real files. The exact file text is compared so that
 * the write format stays fixed: "\n" line endings, "key=value" with no spaces around "=", new
 * sections appended at the end, and untouched lines left as they were.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void WriteValue_ThenReadValue_RoundTripsThroughANewFile()
        {
            var path = Path.Combine(TestUtil.TempDir(), "settings.ini");
            var ini = new IniFile(path);

            // WriteValue returns nonzero when it succeeds, here while creating a file that did not
            // exist.
            Assert.NotEqual(0, ini.WriteValue("Plc", "Port", "5000"));
            ini.WriteValue("Plc", "Ip", "127.0.0.1");
            ini.WriteValue("Plc", "Port", "6000");
            ini.WriteValue("Log", "Days", "30");

            Assert.Equal("6000", ini.ReadValue("Plc", "Port"));
            // Section and key lookups ignore case.
            Assert.Equal("127.0.0.1", ini.ReadValue("plc", "IP"));
            Assert.Equal("30", ini.ReadValue("Log", "Days"));
            // A missing key or section reads as an empty string, not null.
            Assert.Equal("", ini.ReadValue("Plc", "Missing"));
            Assert.Equal("", ini.ReadValue("Nowhere", "Port"));
            // Rewriting Port keeps its original position, and the new Log section goes after Plc.
            Assert.Equal("[Plc]\nPort=6000\nIp=127.0.0.1\n[Log]\nDays=30\n", File.ReadAllText(path));
        }

        [Fact]
        public void WriteValue_KeepsCommentsAndAddsKeysAtTheEndOfTheirSection()
        {
            var path = Path.Combine(TestUtil.TempDir(), "keep.ini");
            File.WriteAllText(path, "; head\n[A]\nx = 1\n\n[B]\ny=2");
            var ini = new IniFile(path);

            ini.WriteValue("A", "z", "3");
            ini.WriteValue("B", "y", "4");

            // The new key z goes after A's last key and before the blank line. y is replaced in
            // place, the spacing in "x = 1" is kept, and no final newline is added.
            Assert.Equal("; head\n[A]\nx = 1\nz=3\n\n[B]\ny=4", File.ReadAllText(path));
            Assert.Equal("1", ini.ReadValue("A", "x"));
            Assert.Equal("3", ini.ReadValue("A", "z"));
        }

        [Fact]
        public void ReadValue_CutsLongValuesToMaxLength()
        {
            var path = Path.Combine(TestUtil.TempDir(), "long.ini");
            File.WriteAllText(path, "[S]\nk=abcdefghij\n");

            // The maximum length includes one slot beyond the text, so 5 returns the first 4
            // characters.
            Assert.Equal("abcd", new IniFile(path).ReadValue("S", "k", 5));
        }

        [Fact]
        public void GetKeysAndKeyValueList_SkipCommentsAndTrimBlanks()
        {
            var path = Path.Combine(TestUtil.TempDir(), "hand.ini");
            // Lines starting with ";" or "//" are comments and blank lines are ignored. Keys and
            // values are trimmed, and only the first "=" splits a line, so "a=b=c" stays whole.
            File.WriteAllText(path,
                "[Other]\nq=0\n" +
                "[Main]\n; a comment\n// another = comment\n  Name =  Axis 1  \n\nUrl = a=b=c\n" +
                "[Next]\nr=1\n");
            var ini = new IniFile(path);

            Assert.Equal(new[] { "Name", "Url" }, ini.GetKeys("Main"));
            Assert.Equal(new[]
            {
                new KeyValuePair<string, string>("Name", "Axis 1"),
                new KeyValuePair<string, string>("Url", "a=b=c"),
            }, ini.GetKeyValueList("Main"));
            // An unknown section yields an empty list.
            Assert.Empty(ini.GetKeys("Missing"));
        }
    }
}
