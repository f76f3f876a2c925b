/*
 * Defines the XML-serializable model of FOAM data that FoamConverter uses. SerFoamConn holds
 * connection settings, SerFoamData holds one named, typed and indexed value, and FOAMSerializer
 * groups one connection with a list of values. The enum-typed properties are hidden from
 * XmlSerializer and exposed instead through string XmlType properties that map each enum to fixed
 * text and back, so the XML carries words such as "STRUCT" or "udp/". FOAMSerializer reads and
 * writes the whole graph with XmlSerializer over UTF-16 streams, by default using
 * foamserialize.xml in the current directory.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Xml;
using System.Xml.Serialization;

using System.IO;



namespace foam_cswrapper
{
    #region FoamConnection serialization class
    [Serializable]
    public class SerFoamConn
    {
        public enum FoamConnectionType
        {
            TCP = 0,
            UDP,
            FILE,
            SNFS
        }

        private SerFoamConn.FoamConnectionType m_fctConnectionType;
        private string m_sPort, m_sServer;

        /// <summary>
        /// Maps each connection type to its prefix text; a value outside the enum falls back to
        /// "tcp/".
        /// </summary>
        public string SerializeConnType(SerFoamConn.FoamConnectionType arg_fctType)
        {
            switch (arg_fctType)
            {
                case FoamConnectionType.FILE: return "file/";
                case FoamConnectionType.SNFS: return "snfs/";
                case FoamConnectionType.UDP: return "udp/";
                case FoamConnectionType.TCP: return "tcp/";
            }
            return "tcp/";
        }


        /// <summary>
        /// A case-insensitive prefix test, so "File/" and "UDP" both match; anything else,
        /// including "tcp", becomes TCP. A null argument throws NullReferenceException at ToLower.
        /// </summary>
        public SerFoamConn.FoamConnectionType DeserializeConnType(string arg_sType)
        {
            if (arg_sType.ToLower().StartsWith("file")) return SerFoamConn.FoamConnectionType.FILE;
            if (arg_sType.ToLower().StartsWith("snfs")) return SerFoamConn.FoamConnectionType.SNFS;
            if (arg_sType.ToLower().StartsWith("udp")) return SerFoamConn.FoamConnectionType.UDP;
            return SerFoamConn.FoamConnectionType.TCP; 
        }




        /// <summary>
        /// XmlSerializer skips ConnType and stores XmlType in a ConnType element instead, so a
        /// round trip goes UDP to "udp/" and back to UDP.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public SerFoamConn.FoamConnectionType ConnType { get { return m_fctConnectionType; } set { m_fctConnectionType = value; } }
        [System.Xml.Serialization.XmlElement("ConnType")]
        public string XmlType { get { return SerializeConnType(ConnType); } set { ConnType = DeserializeConnType(value); } }


        public string Port { get { return m_sPort; } set { m_sPort = value; } }


        public string Server { get { return m_sServer; } set { m_sServer = value; } }



        /// <summary>
        /// XmlSerializer needs a parameterless constructor; the type stays TCP, the enum's zero
        /// value, and both strings stay null.
        /// </summary>
        public SerFoamConn()
        {
        }

        public SerFoamConn(FoamConnectionType arg_fctType, string arg_sPort, string arg_sServer)
        {
            m_fctConnectionType = arg_fctType;
            m_sPort = arg_sPort;
            m_sServer = arg_sServer;
        }


        /// <summary>
        /// Joins the type prefix, the port and the server with slashes, for display.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}/{1}/{2}", 
                                 SerializeConnType(ConnType), 
                                 Port, 
                                 Server);
        }
    }
    #endregion FoamConnection serialization class



    #region FoamData serialization class
    [Serializable]
    public class SerFoamData
    {
        private string m_sName;
        private FOAM_DATA_TYPE m_fdtFoamType;
        private object m_objValue;
        private int m_iArrayIndex;
        public string Name { get { return m_sName; } set { m_sName = value; } }
        
        /// <summary>
        /// The setter works on the numeric value: anything above 19, such as (FOAM_DATA_TYPE)25, is
        /// stored as FoamTypeInvalid. The constructors assign the field directly and bypass this
        /// check.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public FOAM_DATA_TYPE DataType { get { return m_fdtFoamType; } set { m_fdtFoamType = (int) value > 19 ? FOAM_DATA_TYPE.FoamTypeInvalid : value; } }

        /// <summary>
        /// The XML DataType element holds the text from SerializeDataType; on reading, the text
        /// goes through DeserializeDataType and then the DataType setter.
        /// </summary>
        [System.Xml.Serialization.XmlElement("DataType")]
        public string XmlType { get { return SerializeDataType(DataType); } set { DataType = DeserializeDataType(value); } }

        /// <summary>
        /// Struct and DataUnit both serialize as "STRUCT", and DeserializeDataType maps "STRUCT"
        /// only to DataUnit, so a Struct entry comes back as DataUnit; FoamConverter handles the
        /// two in the same case. Any type without a case here serializes as "UNKNOWN".
        /// </summary>
        public string SerializeDataType(FOAM_DATA_TYPE arg_fdType)
        {
            switch (arg_fdType)
            {
                case FOAM_DATA_TYPE.FoamTypeBool: return "BOOL";
                case FOAM_DATA_TYPE.FoamTypeChar: return "CHAR";
                case FOAM_DATA_TYPE.FoamTypeShort: return "SHORT";
                case FOAM_DATA_TYPE.FoamTypeUShort: return "USHORT";
                case FOAM_DATA_TYPE.FoamTypeLong: return "LONG";
                case FOAM_DATA_TYPE.FoamTypeULong: return "ULONG";
                case FOAM_DATA_TYPE.FoamTypeLongLong: return "LONGLONG";
                case FOAM_DATA_TYPE.FoamTypeULongLong: return "ULONGLONG";
                case FOAM_DATA_TYPE.FoamTypeFloat: return "FLOAT";
                case FOAM_DATA_TYPE.FoamTypeDouble: return "DOUBLE";
                case FOAM_DATA_TYPE.FoamTypeString: return "STRING";
                case FOAM_DATA_TYPE.FoamTypeStringCrypt: return "STRINGCRYPT";
                case FOAM_DATA_TYPE.FoamTypeUChar: return "UCHAR";
                case FOAM_DATA_TYPE.FoamTypeFile: return "FILE";
                case FOAM_DATA_TYPE.FoamTypeBin: return "BIN";
                case FOAM_DATA_TYPE.FoamTypeStruct: return "STRUCT";
                case FOAM_DATA_TYPE.FoamTypeDataUnit: return "STRUCT";
            }
            return "UNKNOWN";
        }

        /// <summary>
        /// Matching is exact and case-sensitive; "UNKNOWN", "bool" or any other text becomes
        /// FoamTypeInvalid.
        /// </summary>
        public FOAM_DATA_TYPE DeserializeDataType(string arg_sType)
        {
            switch (arg_sType)
            {
                case "BOOL": return FOAM_DATA_TYPE.FoamTypeBool;
                case "CHAR": return FOAM_DATA_TYPE.FoamTypeChar;
                case "SHORT": return FOAM_DATA_TYPE.FoamTypeShort;
                case "USHORT": return FOAM_DATA_TYPE.FoamTypeUShort;
                case "LONG": return FOAM_DATA_TYPE.FoamTypeLong;
                case "ULONG": return FOAM_DATA_TYPE.FoamTypeULong;
                case "LONGLONG": return FOAM_DATA_TYPE.FoamTypeLongLong;
                case "ULONGLONG": return FOAM_DATA_TYPE.FoamTypeULongLong;
                case "FLOAT": return FOAM_DATA_TYPE.FoamTypeFloat;
                case "DOUBLE": return FOAM_DATA_TYPE.FoamTypeDouble;
                case "STRING": return FOAM_DATA_TYPE.FoamTypeString;
                case "STRINGCRYPT": return FOAM_DATA_TYPE.FoamTypeStringCrypt;
                case "UCHAR": return FOAM_DATA_TYPE.FoamTypeUChar;
                case "FILE": return FOAM_DATA_TYPE.FoamTypeFile;
                case "BIN": return FOAM_DATA_TYPE.FoamTypeBin;
                case "STRUCT": return FOAM_DATA_TYPE.FoamTypeDataUnit;
            }
            return FOAM_DATA_TYPE.FoamTypeInvalid;
        }

        /// <summary>
        /// Typed as object; FoamConverter stores a scalar here, or a List&lt;SerFoamData&gt; for a
        /// nested unit.
        /// </summary>
        public object Value { get { return m_objValue; } set { m_objValue = value; } }
        
        /// <summary>
        /// Array index within the named element; FoamConverter skips entries with a negative index
        /// when it writes them back into a unit.
        /// </summary>
        public int Index { get { return m_iArrayIndex; } set { m_iArrayIndex = value; } }


        public SerFoamData()
        {
        }

        public SerFoamData(string arg_sName, FOAM_DATA_TYPE arg_fdtType, object arg_objValue, int arg_iIndex)
        {
            m_sName = arg_sName;
            m_fdtFoamType = arg_fdtType;
            m_objValue = arg_objValue;
            m_iArrayIndex = arg_iIndex;
        }

        /// <summary>
        /// Shorthand for the four-argument constructor with index 0.
        /// </summary>
        public SerFoamData(string arg_sName, FOAM_DATA_TYPE arg_fdtType, object arg_objValue)
        {
            m_sName = arg_sName;
            m_fdtFoamType = arg_fdtType;
            m_objValue = arg_objValue;
            m_iArrayIndex = 0;
        }

        /// <summary>
        /// For example, a FoamTypeLong entry named count at index 2 with value 7 prints "LONG
        /// count[2]=7".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} {1}[{2}]={3}",
                                 SerializeDataType(DataType),
                                 Name,
                                 Index,
                                 Value);
        }
    }
    #endregion FoamData serialization class



    #region FOAMSerializer class
    /// <summary>
    /// XmlInclude registers SerFoamData and SerFoamConn as known types for the XmlSerializer built
    /// from this class.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(SerFoamData))]
    [XmlInclude(typeof(SerFoamConn))]
    public class FOAMSerializer
    {
        private SerFoamConn m_oFoamConn;
        private List<SerFoamData> m_arlFoamData;

        public SerFoamConn Connection { get { return m_oFoamConn; } set { m_oFoamConn = value; } }

        public List<SerFoamData> Data { get { return m_arlFoamData; } set { m_arlFoamData = value; } }

        /// <summary>
        /// Both members start non-null, so FoamConverter can call Data.Add on a fresh instance
        /// without further setup.
        /// </summary>
        public FOAMSerializer()
        {
            m_oFoamConn = new SerFoamConn();
            m_arlFoamData = new List<SerFoamData>();
        }

        /// <summary>
        /// This reads the fixed file "foamserialize.xml" as UTF-16 (Encoding.Unicode), the file the
        /// parameterless Write writes.
        /// </summary>
        public FOAMSerializer Read()
        {
            StreamReader oReader = new StreamReader("foamserialize.xml", Encoding.Unicode);
            FOAMSerializer oObj = ReadFromStream(oReader);
            oReader.Close();
            return oObj;
        }

        /// <summary>
        /// Returns a new deserialized instance rather than filling this one; the current instance
        /// only supplies the type for the XmlSerializer.
        /// </summary>
        public FOAMSerializer ReadFromStream(StreamReader reader)
        {
            if (reader == null) return null;
            XmlSerializer s = new XmlSerializer(this.GetType());
            FOAMSerializer oObj = (FOAMSerializer)s.Deserialize(reader);
            return oObj;
        }

        /// <summary>
        /// Writes to foamserialize.xml in the current directory, which is the file Read loads.
        /// </summary>
        public void Write()
        {
            Write("foamserialize.xml");
        }

        public void Write(string arg_sTargetFile)
        {
            // false overwrites any existing file; Encoding.Unicode matches the encoding Read
            // expects.
            StreamWriter oWriter = new StreamWriter(arg_sTargetFile, false, Encoding.Unicode);
            WriteToStream(oWriter);
            oWriter.Close();
        }

        /// <summary>
        /// Serializes this instance, including Connection and every Data entry; a null writer makes
        /// the call return without writing.
        /// </summary>
        public void WriteToStream(StreamWriter writer)
        {
            if (writer == null) return;
            XmlSerializer s = new XmlSerializer(this.GetType());
            s.Serialize(writer, this);
        }
    }
    #endregion FOAMSerializer class
}
