/*
 * Saves CsFoamDataUnit contents with writeData and loads them into a fresh unit with readData. The
 * tests check that every member type, extreme values and text needing escapes survive the round
 * trip. They also check that a file member copies bytes in and out, and that missing, empty or
 * malformed files make readData fail. Each test instance gets its own temporary directory, which
 * Dispose deletes with its contents.
 */
using System;
using System.IO;
using foam_cswrapper;
using Xunit;

namespace Foam.Tests
{
    /// <summary>Job 2: save a unit to a file and read it back.</summary>
    public class FileTests : IDisposable
    {
        private readonly string m_sDir = Directory.CreateTempSubdirectory("foamtest").FullName;

        public void Dispose() { Directory.Delete(m_sDir, true); }

        [Fact]
        public void WriteDataThenReadData()
        {
            string path = Path.Combine(m_sDir, "config.cfg");
            // The file already has other content, so the passing round trip shows that writeData
            // replaces it.
            File.WriteAllText(path, "left from before");
            int err = 0;
            using (var u = new CsFoamDataUnit(true))
            {
                u.setBool("b", true); u.setChar("c", 'q'); u.setUChar("uc", 7); u.setShort("s", -2);
                // Extremes such as long.MinValue, ulong.MaxValue and 1e-300 check that the text
                // form keeps full range and precision.
                u.setUShort("us", 2); u.setLong("l", -5, 3); u.setULong("ul", 5); u.setLongLong("ll", long.MinValue);
                u.setULongLong("ull", ulong.MaxValue); u.setFloat("f", 0.1f); u.setDouble("d", 1e-300);
                // The string mixes non-ASCII letters, quotes, parentheses, a semicolon, a tab and
                // #, all of which the written text must escape. The empty crypt string and empty
                // crypt binary cover empty values.
                u.setString("GateParams.Name", "Grüße \"x\" ( ; )\t#"); u.setStringCrypt("sc", "");
                u.setBin("bin", new byte[] { 1, 2, 255 }); u.setBinCrypt("bc", new byte[0]);
                // Only index 2 of T is created, so index 0 must still be absent after reading.
                u.createSubUnit("T", 2);
                Assert.True(u.writeData(path));
            }
            using var r = new CsFoamDataUnit(true);
            Assert.True(r.readData(path));
            Assert.True(r.getBool("b", false, ref err));
            Assert.Equal('q', r.getChar("c", ' ', ref err));
            Assert.Equal(7, r.getUChar("uc", 0, ref err));
            Assert.Equal(-2, r.getShort("s", 0, ref err));
            Assert.Equal(2, r.getUShort("us", 0, ref err));
            Assert.Equal(-5, r.getLong("l", 0, ref err, 3));
            Assert.Equal(5u, r.getULong("ul", 0, ref err));
            Assert.Equal(long.MinValue, r.getLongLong("ll", 0, ref err));
            Assert.Equal(ulong.MaxValue, r.getULongLong("ull", 0, ref err));
            Assert.Equal(0.1f, r.getFloat("f", 0, ref err));
            Assert.Equal(1e-300, r.getDouble("d", 0, ref err));
            Assert.Equal("Grüße \"x\" ( ; )\t#", r.getString("GateParams.Name", null, ref err));
            Assert.Equal("", r.getStringCrypt("sc", null, ref err));
            // The binary members are checked only by their type.
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeBin, r.getElementType("bin"));
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeBinCrypt, r.getElementType("bc"));
            Assert.NotEqual(0, r.getSubUnit("T", 2));
            Assert.Equal(0, r.getSubUnit("T", 0));
        }

        [Fact]
        public void SubnormalValuesReadBackAnOverflowDoesNot()
        {
            string path = Path.Combine(m_sDir, "tiny.cfg");
            int err = 0;
            using (var u = new CsFoamDataUnit(true))
            {
                // 1e-40f lies below float's normal range, and double.Epsilon is the smallest
                // positive double. Both must read back equal, while the 1e999 written below
                // exceeds double and makes readData fail.
                u.setFloat("f", 1e-40f); u.setDouble("d", double.Epsilon);
                Assert.True(u.writeData(path));
            }
            using var r = new CsFoamDataUnit(true);
            Assert.True(r.readData(path));
            Assert.Equal(1e-40f, r.getFloat("f", 0, ref err));
            Assert.Equal(double.Epsilon, r.getDouble("d", 0, ref err));
            File.WriteAllText(path, "( DOUBLE d: 1e999 ; )");
            Assert.False(r.readData(path));
        }

        [Fact]
        public void FileMemberRoundTrips()
        {
            string src = Path.Combine(m_sDir, "in.bin"), dst = Path.Combine(m_sDir, "out.bin");
            File.WriteAllBytes(src, new byte[] { 0, 10, 200 });
            int err = 0;
            using var u = new CsFoamDataUnit(true);
            // setFile stores a file's bytes in the unit, and getFile writes them to another path.
            // For a missing file, setFile returns false.
            Assert.True(u.setFile("doc", src));
            Assert.True(u.getFile("doc", dst, ref err));
            Assert.Equal(new byte[] { 0, 10, 200 }, File.ReadAllBytes(dst));
            Assert.False(u.setFile("doc2", Path.Combine(m_sDir, "missing")));
        }

        [Fact]
        public void ReadDataFailsOnMissingEmptyOrBrokenFiles()
        {
            using var r = new CsFoamDataUnit(true);
            Assert.False(r.readData(Path.Combine(m_sDir, "missing.cfg")));
            string path = Path.Combine(m_sDir, "bad.cfg");
            // An empty file and an unclosed parenthesis both fail. A leading # comment with
            // positional values mixed with a [5] index parses, and it gives DChannel three
            // entries.
            File.WriteAllText(path, "");
            Assert.False(r.readData(path));
            File.WriteAllText(path, "( LONG x: 1 ;");
            Assert.False(r.readData(path));
            File.WriteAllText(path, "# by hand\n( STRUCT Box: ( ULONG DChannel: 1 2 [5] 7 ; ) ; )\n");
            Assert.True(r.readData(path));
            Assert.Equal(3, r.getMemberCount("Box.DChannel"));
        }
    }
}
