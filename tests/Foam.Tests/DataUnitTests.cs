/*
 * Checks CsFoamDataUnit as a tree of named, typed members. Members are set and read by name, by
 * dotted path into sub-units and by array index. They are also enumerated through a handle that
 * getFirst… starts and getNext… advances, copied between units, duplicated and parsed from text.
 * Reads take a default and an error ref, and they return the default when the member, index or
 * type does not match. Several tests also pin down how enumeration, removal and counting behave
 * when they interleave.
 */
using System;
using foam_cswrapper;
using Xunit;

namespace Foam.Tests
{
    /// <summary>Job 1: build, read and change a data unit.</summary>
    public class DataUnitTests
    {
        [Fact]
        public void BuildReadAndChangeAUnit()
        {
            using var unit = new CsFoamDataUnit(true);
            int err = 0;
            Assert.True(unit.setString("Name", "gate"));
            // Codecs gets entries at indices 0 and 3 only, leaving a gap at 1 and 2.
            Assert.True(unit.setULong("Codecs", 8, 0));
            Assert.True(unit.setULong("Codecs", 18, 3));
            // The sub-unit must exist before the dotted path Box.Enabled can be set inside it.
            unit.createSubUnit("Box", 0);
            Assert.True(unit.setBool("Box.Enabled", true));

            Assert.Equal("gate", unit.getString("Name", null, ref err));
            Assert.Equal(18u, unit.getULong("Codecs", 0, ref err, 3));
            Assert.True(unit.getBool("Box.Enabled", false, ref err));
            var box = new CsFoamDataUnit();
            Assert.True(unit.getSubUnit("Box", ref box));
            Assert.True(box.getBool("Enabled", false, ref err));

            // getMemberCount packs the array. Its two entries move from indices 0 and 3 to indices
            // 0 and 1, so the 18 read at index 3 above is read at index 1 afterwards.
            Assert.Equal(2, unit.getMemberCount("Codecs"));
            Assert.Equal(18u, unit.getULong("Codecs", 0, ref err, 1));
            Assert.True(unit.removeElement("Codecs", 0));
            Assert.Equal(1, unit.getMemberCount("Codecs"));

            string name = null;
            // The handle starts at NULLEnumHandle. getFirstElement fills the name and the handle,
            // getNextElement advances them, and FoamTypeInvalid marks the end. Members come back
            // in the order they were added: Name, Codecs, Box.
            nint en = CsFoamDataUnit.NULLEnumHandle;
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeString, unit.getFirstElement(ref name, ref en));
            Assert.Equal("Name", name);
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeULong, unit.getNextElement(ref name, ref en));
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeStruct, unit.getNextElement(ref name, ref en));
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeInvalid, unit.getNextElement(ref name, ref en));

            // DumpBuf renders the unit as text, and the sub-unit's member appears under its own
            // name, not under the dotted path.
            string dump = unit.DumpBuf();
            Assert.Contains("STRING Name: \"gate\" ;", dump);
            Assert.Contains("BOOL Enabled: 1 ;", dump);
        }

        [Fact]
        public void MissingMemberIndexOrWrongTypeGivesTheDefault()
        {
            using var u = new CsFoamDataUnit(true);
            // err starts at 1 to show that a miss sets it to 0 instead of leaving it unchanged. A
            // missing index and a wrong type both return the default with err 0.
            int err = 1;
            u.setLong("n", 5);
            Assert.Equal(-1, u.getLong("n", -1, ref err, 1));
            Assert.Equal(0, err);
            Assert.Equal(-1, u.getLong("none", -1, ref err));
            err = 1;
            Assert.Equal("d", u.getString("n", "d", ref err));
            Assert.Equal(0, err);
            // a set does not change the type of a present member
            Assert.False(u.setString("n", "x"));
            // The refused set leaves n a LONG.
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeLong, u.getElementType("n"));
            // With an int, GetErrorString gives the name of that error code. With a ref string, it
            // gives the text of the last error. With no argument, it gives a message that names
            // the member involved.
            Assert.Equal("FecFoamInvType", CsFec.GetErrorString((int)12297));
            string buf = null;
            Assert.Equal("Invalid type", CsFec.GetErrorString(ref buf));
            Assert.Contains("n", CsFec.GetErrorString());
        }

        [Fact]
        public void StringCryptArrayReadsUpToTheFirstGap()
        {
            using var u = new CsFoamDataUnit(true);
            int err = 0;
            // Indices 0, 1 and 3 are set, leaving 2 empty, so the array read stops after "b" and
            // sets err to a nonzero value. For a missing member, the given default array comes
            // back with err 0.
            u.setStringCrypt("sc", "a", 0); u.setStringCrypt("sc", "b", 1); u.setStringCrypt("sc", "d", 3);
            Assert.Equal(new[] { "a", "b" }, u.getStringCryptArray("sc", null, ref err));
            Assert.NotEqual(0, err);
            Assert.Equal(new[] { "x" }, u.getStringCryptArray("none", new[] { "x" }, ref err));
            Assert.Equal(0, err);
        }

        [Fact]
        public void ElementEnumerationSurvivesPackingAndRemoval()
        {
            // Cfg2Lua counts (packs) each member while it enumerates; SetOmGateBaseDialplan empties
            // a table by removing index 0 and packing until the count is used up.
            using var u = new CsFoamDataUnit(true);
            u.createSubUnit("CallProcTable", 0);
            u.createSubUnit("CallProcTable", 1);
            u.createSubUnit("CallProcTable", 2);
            u.setString("Name", "a");
            string name = null;
            nint en = CsFoamDataUnit.NULLEnumHandle;
            // Enumeration starts on CallProcTable and counts it. The loop below removes index 0
            // and counts after each removal. The handle must still reach Name afterwards.
            var t = u.getFirstElement(ref name, ref en);
            Assert.Equal(3, u.getMemberCount(name));
            int n = u.getMemberCount("CallProcTable");
            while (n-- > 0)
            {
                u.removeElement("CallProcTable", 0);
                u.getMemberCount("CallProcTable");
            }
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeString, u.getNextElement(ref name, ref en));
            Assert.Equal("Name", name);
            Assert.Equal(0, u.getMemberCount("CallProcTable"));
            // With every entry removed, the member no longer counts as set.
            Assert.False(u.isElementSet("CallProcTable"));
        }

        [Fact]
        public void IndexEnumerationAndIsElementSet()
        {
            using var u = new CsFoamDataUnit(true);
            // The third argument is the index, so a has entries only at 2 and 7. Index enumeration
            // therefore returns 2, then 7, then -1 as the end.
            u.setLong("a", 1, 2);
            u.setLong("a", 2, 7);
            nint en = CsFoamDataUnit.NULLEnumHandle;
            Assert.Equal(2, u.getFirstIndex("a", ref en));
            Assert.Equal(7, u.getNextIndex("a", ref en));
            Assert.Equal(-1, u.getNextIndex("a", ref en));
            Assert.True(u.isElementSet("a", 7));
            Assert.False(u.isElementSet("a", 3));
        }

        [Fact]
        public void CopyElementFromKeepsIndices()
        {
            using var src = new CsFoamDataUnit(true);
            using var dst = new CsFoamDataUnit(true);
            int err = 0;
            src.setLong("a", 10, 0);
            src.setLong("a", 30, 3);
            src.createSubUnit("S", 1);
            src.setString("Name", "n");
            dst.setString("a", "other type");
            // A using variable cannot be passed by ref, so the source goes through a plain local.
            var s = src;
            // A null name copies every member. This replaces dst's string a with the LONG entries
            // at indices 0 and 3, and it brings S only at index 1. getSubUnit with an index is
            // nonzero only where a sub-unit exists.
            Assert.True(dst.copyElementFrom(ref s, null));
            Assert.Equal(30, dst.getLong("a", 0, ref err, 3));
            Assert.Equal(10, dst.getLong("a", 0, ref err, 0));
            Assert.Equal(0, dst.getSubUnit("S", 0));
            Assert.NotEqual(0, dst.getSubUnit("S", 1));

            using var one = new CsFoamDataUnit(true);
            // A bracketed name copies just that entry, and it keeps its index 3.
            Assert.True(one.copyElementFrom(ref s, "a[3]"));
            Assert.Equal(30, one.getLong("a", 0, ref err, 3));
            Assert.False(one.isElementSet("a", 0));
        }

        [Fact]
        public void BracketTextThatIsNoNumberNamesNoMember()
        {
            using var src = new CsFoamDataUnit(true);
            using var dst = new CsFoamDataUnit(true);
            src.setLong("Chan", 5, 2);
            // Chan[x] has no numeric index, so it matches nothing in either the set check or the
            // copy.
            Assert.False(src.isElementSet("Chan[x]", -1));
            var s = src;
            Assert.False(dst.copyElementFrom(ref s, "Chan[x]"));
        }

        [Fact]
        public void DupAndBufferMakeIndependentUnits()
        {
            using var u = new CsFoamDataUnit(true);
            int err = 0;
            u.setString("s", "a \"quoted\"\nline");
            u.setBin("b", new byte[] { 0, 255 });
            // Copying through the constructor gives an independent unit, so the later change to u
            // leaves the escaped string in copy untouched.
            using var copy = new CsFoamDataUnit(u);
            u.setString("s", "changed");
            Assert.Equal("a \"quoted\"\nline", copy.getString("s", null, ref err));

            // The text after # is a comment, and [4] sets the index of the following value, so x
            // holds 1 at index 0 and 5 at index 4. A parse failure, such as a LONG given as "one",
            // returns 0.
            using var parsed = new CsFoamDataUnit(CsFoamDataUnit.createDataUnitFromBuffer(
                "( # hand-written\n LONG x: 1 [4] 5 ; STRUCT t: ( STRING y: \"z\" ; ) ; )"), true);
            Assert.Equal(5, parsed.getLong("x", 0, ref err, 4));
            Assert.Equal("z", parsed.getString("t.y", null, ref err));
            Assert.Equal(0, CsFoamDataUnit.createDataUnitFromBuffer("( LONG x: one ; )"));
        }
    }
}
