/*
 * Tests the XML serializer, the converter between the serializer and native data units, and
 * ParseXML. Nested fields use a struct entry whose value is a list of entries, and a native unit
 * reaches them by a dotted path such as "Box.On". Each test works in its own temporary folder,
 * which Dispose deletes. The ParseXML test also reads a hand-written layout and, with its flag
 * set, sends the parsed unit to a local listener that hands it back through a
 * TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using foam_cswrapper;
using Xunit;

namespace Foam.Tests
{
    /// <summary>Job 4: XML files, the converter and ParseXML.</summary>
    public class XmlTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets a fresh
        /// folder and Dispose removes it recursively afterwards.
        /// </summary>
        private readonly string m_sDir = Directory.CreateTempSubdirectory("foamxml").FullName;

        public void Dispose() { Directory.Delete(m_sDir, true); }

        [Fact]
        public void SerializerWritesAndReadsAFile()
        {
            var ser = new FOAMSerializer();
            ser.Connection = new SerFoamConn(SerFoamConn.FoamConnectionType.FILE, "/tmp/x", "");
            ser.Data.Add(new SerFoamData("Port", FOAM_DATA_TYPE.FoamTypeULong, 5060u, 2));
            string path = Path.Combine(m_sDir, "a.xml");
            ser.Write(path);
            // The stream is read as UTF-16, so ReadFromStream must accept what Write produced in
            // that encoding.
            using var reader = new StreamReader(path, System.Text.Encoding.Unicode);
            var back = ser.ReadFromStream(reader);
            Assert.Equal(SerFoamConn.FoamConnectionType.FILE, back.Connection.ConnType);
            Assert.Equal("Port", back.Data[0].Name);
            Assert.Equal(FOAM_DATA_TYPE.FoamTypeULong, back.Data[0].DataType);
            Assert.Equal(5060u, back.Data[0].Value);
            Assert.Equal(2, back.Data[0].Index);

            // the parameterless pair uses one fixed file in the current folder
            string cwd = Environment.CurrentDirectory;
            // Write() and Read() without a path use the process-wide current directory, so it is
            // pointed at the temp folder and always restored in finally, or other tests would run
            // in it.
            try
            {
                Environment.CurrentDirectory = m_sDir;
                ser.Write();
                Assert.Equal("Port", ser.Read().Data[0].Name);
            }
            finally { Environment.CurrentDirectory = cwd; }
        }

        [Fact]
        public void ConverterTurnsSerializerIntoUnitAndBack()
        {
            var ser = new FOAMSerializer();
            ser.Data.Add(new SerFoamData("Name", FOAM_DATA_TYPE.FoamTypeString, "gate", 0));
            ser.Data.Add(new SerFoamData("Codec", FOAM_DATA_TYPE.FoamTypeLong, 18, 1));
            var sub = new List<SerFoamData> { new SerFoamData("On", FOAM_DATA_TYPE.FoamTypeBool, true, 0) };
            ser.Data.Add(new SerFoamData("Box", FOAM_DATA_TYPE.FoamTypeStruct, sub, 0));
            var conv = new FoamConverter();

            // The last argument of getLong is the element index, so 1 matches the Index given to
            // "Codec"; the nested "On" entry is reached only as "Box.On".
            var unit = (CsFoamDataUnit)conv.ConvertTo(ser, typeof(CsFoamDataUnit));
            int err = 0;
            Assert.Equal("gate", unit.getString("Name", null, ref err));
            Assert.Equal(18, unit.getLong("Codec", 0, ref err, 1));
            Assert.True(unit.getBool("Box.On", false, ref err));

            // The reverse conversion must keep the entry order and index and rebuild the struct
            // value as a List<SerFoamData>.
            var back = (FOAMSerializer)conv.ConvertTo(unit, typeof(FOAMSerializer));
            Assert.Equal(3, back.Data.Count);
            Assert.Equal(18, back.Data[1].Value);
            Assert.Equal(1, back.Data[1].Index);
            var backSub = Assert.IsType<List<SerFoamData>>(back.Data[2].Value);
            Assert.Equal(true, backSub[0].Value);
        }

        [Fact]
        public void ConvertFromFillsANativeUnit()
        {
            var ser = new FOAMSerializer();
            ser.Data.Add(new SerFoamData("Codec", FOAM_DATA_TYPE.FoamTypeLong, 18, 1));
            // ConvertFrom accepts both a serializer and an existing unit; the second call yields a
            // separate unit with the same values, and both are disposed.
            using var unit = (CsFoamDataUnit)new FoamConverter().ConvertFrom(ser);
            int err = 0;
            Assert.Equal(18, unit.getLong("Codec", 0, ref err, 1));
            using var copy = (CsFoamDataUnit)new FoamConverter().ConvertFrom(unit);
            Assert.Equal(18, copy.getLong("Codec", 0, ref err, 1));
        }

        /// <summary>
        /// {0} is filled with the listener's port. The Box entry has no Value and carries its
        /// nested entry as a child element, and Gain's value uses a dot as the decimal mark.
        /// </summary>
        private const string Layout =
            "<?xml version=\"1.0\"?>\n" +
            "<FOAMSerializer xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n" +
            "  <Connection Type=\"tcp/\" Port=\"{0}\" Server=\"127.0.0.1\" />\n" +
            "  <Data>\n" +
            "    <anyType xsi:type=\"FoamData\"><Name>Name</Name><Type>12</Type><Value>gate</Value><Index>0</Index></anyType>\n" +
            "    <anyType xsi:type=\"FoamData\"><Name>Port</Name><Type>6</Type><Value>5060</Value><Index>2</Index></anyType>\n" +
            "    <anyType xsi:type=\"FoamData\"><Name>Gain</Name><Type>11</Type><Value>1.5</Value><Index>0</Index></anyType>\n" +
            "    <anyType xsi:type=\"FoamData\"><Name>Box</Name><Type>14</Type><Index>0</Index>\n" +
            "      <anyType xsi:type=\"FoamData\"><Name>On</Name><Type>1</Type><Value>True</Value><Index>0</Index></anyType>\n" +
            "    </anyType>\n" +
            "  </Data>\n" +
            "</FOAMSerializer>\n";

        [Fact]
        public async Task ParseXmlReadsItsLayoutAndSendsTheUnit()
        {
            // Carries the unit from the listener callback to the test, or null if receiveData
            // fails.
            var got = new TaskCompletionSource<CsFoamDataUnit>();
            using var lis = new CsFoamConnection(true);
            // Port 0 lets the system pick a free port, which lis.Port then reports for the layout.
            Assert.True(lis.startListen("127.0.0.1:0", (s, o, p) =>
            {
                var con = (CsFoamConnection)o;
                var u = new CsFoamDataUnit();
                got.SetResult(con.receiveData(u) ? u : null);
                con.Dispose();
                return 0;
            }));
            string path = Path.Combine(m_sDir, "send.xml");
            File.WriteAllText(path, string.Format(Layout, lis.Port));

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, so Gain coming back as 1.5 shows
            // ParseXML reads "1.5" without depending on the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            var unit = new FoamConverter().ParseXML(path, false);
            System.Globalization.CultureInfo.CurrentCulture = culture;
            int err = 0;
            Assert.Equal(1.5, unit.getDouble("Gain", 0, ref err));
            Assert.Equal("gate", unit.getString("Name", null, ref err));
            Assert.Equal(5060, unit.getLong("Port", 0, ref err, 2));
            Assert.True(unit.getBool("Box.On", false, ref err));
            // Nested entries exist only under their struct's path, not at the top level.
            Assert.False(unit.isElementSet("On"));

            // With true, the parsed unit is sent to the Connection given in the file; the wait
            // fails after five seconds if nothing arrives.
            new FoamConverter().ParseXML(path, true);
            var sent = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(5060, sent.getLong("Port", 0, ref err, 2));
            Assert.True(sent.getBool("Box.On", false, ref err));
        }
    }
}
