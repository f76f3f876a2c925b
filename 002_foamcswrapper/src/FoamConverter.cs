/*
 * Converts FOAM data between three forms: the native CsFoamDataUnit, the XML-serializable
 * FOAMSerializer (a list of SerFoamData entries), and an XML file whose path is passed as a
 * string. To go from unit to serializer, the code walks every element name with
 * getFirstElement/getNextElement and every array index with getFirstIndex/getNextIndex, recursing
 * into sub-units. To go from serializer to unit, it replays each entry through the typed setters.
 * String input is loaded as a file; ParseXML reads Connection elements into a destination string
 * and Data elements into a unit, and FoamIt can send the result.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;




using foam_cswrapper;

namespace foam_cswrapper
{
    /// <summary>
    /// The only field is static and read-only in practice, so each conversion builds its result
    /// from scratch and shares no state with other calls.
    /// </summary>
    public class FoamConverter : TypeConverter
    {
        #region FoamConverter basic methods
        /// <summary>
        /// Starting value for the enumeration handles passed by ref to getFirstElement and
        /// getFirstIndex; each walk copies it into a local, so the shown code never writes this
        /// field itself.
        /// </summary>
        private static nint NULLEnumHandle = IntPtr.Zero;


        /// <summary>
        /// Mirrors the three branches of ConvertFrom; any other source type is decided by the base
        /// TypeConverter.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(FOAMSerializer) ||
                sourceType == typeof(CsFoamDataUnit) ||
                sourceType == typeof(string))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// String is not listed as a target, yet ConvertTo still turns a string into a
        /// CsFoamDataUnit when asked, because that request arrives with destinationType
        /// CsFoamDataUnit, which this check accepts.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(CsFoamDataUnit) ||
                destinationType == typeof(FOAMSerializer)
                )
                return true;


            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Dispatch is by the runtime type of value; a null value matches no branch and falls
        /// through to base.ConvertFrom.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is FOAMSerializer && value != null)
            {
                // The unit created with the true argument starts empty and is filled in place by
                // EnumFoamSer through the ref parameter.
                CsFoamDataUnit oData = new CsFoamDataUnit(true);
                EnumFoamSer(value as FOAMSerializer, ref oData);
                return oData;
            }
            else if (value is CsFoamDataUnit && value != null)
            {
                // a copy of the unit, made through FoamDupDataUnit
                CsFoamDataUnit oData = new CsFoamDataUnit(value as CsFoamDataUnit);
                return oData;
            }
            else if (value is string && value != null)
            {
                // The string is treated as a path to an XML file, not as XML text, because
                // ParseXML hands it to XmlDocument.Load; false keeps the parsed unit local instead
                // of sending it to a connection.
                CsFoamDataUnit oData = ParseXML(value as string, false);
                return oData;
            }

            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Unlike ConvertFrom, this can also produce a FOAMSerializer from a CsFoamDataUnit,
        /// because it selects the branch by destinationType.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(CsFoamDataUnit) &&
                value != null &&
                value is FOAMSerializer
                )
            {
                CsFoamDataUnit oData = new CsFoamDataUnit(true);
                EnumFoamSer(value as FOAMSerializer, ref oData);
                return oData;
            }
            else if (destinationType == typeof(FOAMSerializer) &&
                     value != null &&
                     value is CsFoamDataUnit
                     )
            {
                // The new serializer starts with a default SerFoamConn and an empty Data list;
                // only Data gets filled, so Connection stays at its defaults.
                FOAMSerializer oFoamSer = new FOAMSerializer();
                EnumFoamDataUnit(value as CsFoamDataUnit, ref oFoamSer);
                return oFoamSer;
            }
            else if (destinationType == typeof(CsFoamDataUnit) &&
                     value != null &&
                     value is string
                     )
            {

                CsFoamDataUnit oData = ParseXML(value as string, false);
                return oData;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// No expandable sub-properties or standard value list is offered for these types.
        /// </summary>
        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return false;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return false;
        }
        #endregion FoamConverter basic methods

        #region FOAMSerializer Conversion
        /// <summary>
        /// Walks every top-level element of the unit by name, and for each one
        /// EnumFoamDataUnitArray appends one SerFoamData per index to arg_oFoamSer.Data. The loop
        /// ends when getNextElement returns FoamTypeInvalid. An exception stops the walk and goes
        /// to CsFec.DisplayError without being rethrown, so the serializer keeps whatever entries
        /// were added before it.
        /// </summary>
        private void EnumFoamDataUnit(CsFoamDataUnit arg_oData, ref FOAMSerializer arg_oFoamSer)
        {
            FOAM_DATA_TYPE oDataType;
            nint pEnumHandle = NULLEnumHandle;
            string sName = String.Empty;
            try
            {
                // sName is filled by reference with the current element's name, and that name is
                // what EnumFoamDataUnitArray enumerates indices for.
                oDataType = arg_oData.getFirstElement(ref sName, ref pEnumHandle);

                while (oDataType != FOAM_DATA_TYPE.FoamTypeInvalid)
                {
                    EnumFoamDataUnitArray(arg_oData, sName, oDataType, ref arg_oFoamSer);
                    oDataType = arg_oData.getNextElement(ref sName, ref pEnumHandle);
                }
            }
            catch (Exception ex)
            {
                CsFec.DisplayError(ex);
            }
        }

        /// <summary>
        /// Emits one SerFoamData per array index of the element arg_sName, all carrying arg_Type.
        /// Scalar types are read with their typed getter at that index. Struct and DataUnit are
        /// converted recursively, and the resulting List&lt;SerFoamData&gt; becomes the entry's
        /// Value. UChar, File and Bin produce an entry whose Value stays null.
        /// </summary>
        private void EnumFoamDataUnitArray(CsFoamDataUnit arg_oData, 
                                           string arg_sName, 
                                           FOAM_DATA_TYPE arg_Type, 
                                           ref FOAMSerializer arg_oFoamSer)
        {
            nint pEnumHandle = NULLEnumHandle;
            // Reused buffer for getSubUnit; each nested index overwrites it through the ref
            // argument before the recursive call reads it.
            CsFoamDataUnit oData = new CsFoamDataUnit();
            int iIndex;
            bool bValue = false;
            char cValue = '\0';
            short sValue;
            ushort usValue;
            string sValueString = null;
            int iValue = 0;
            uint uiValue = 0;
            long lValue = 0;
            ulong ulValue = 0;
            double dValue = 0.0;
            float fValue = 0.0f;
            nint pBin = IntPtr.Zero;
            string sName = arg_sName;
            int iErr = 0;


            try
            {

                // The index walk uses its own local handle, separate from the caller's element
                // handle; a negative index ends the loop, so an element with no indices adds no
                // entries.
                iIndex = arg_oData.getFirstIndex(sName, ref pEnumHandle);

                while (iIndex >= 0)
                {
                    // The entry starts with a null Value, which the switch may fill; it is added
                    // afterwards either way.
                    SerFoamData oFoamData = new SerFoamData(sName, arg_Type, null, iIndex);

                    switch (arg_Type)
                    {
                        case FOAM_DATA_TYPE.FoamTypeBool:
                            // Every scalar case follows the same pattern: read at iIndex with a
                            // fallback default, and copy into Value only when the returned iErr is
                            // nonzero.
                            bValue = arg_oData.getBool(sName, false, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = bValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeChar:
                            cValue = arg_oData.getChar(sName, '\0', ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = cValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeShort:
                            sValue = arg_oData.getShort(sName, 0, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = sValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeUShort:
                            usValue = arg_oData.getUShort(sName, 0, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = usValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLong:
                            // FoamTypeLong is read into a 32-bit int and FoamTypeLongLong into a
                            // 64-bit long, matching Convert.ToInt32 and Convert.ToInt64 on the way
                            // back in EnumSerFoamDataArray.
                            iValue = arg_oData.getLong(sName, 0, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = iValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULong:
                            uiValue = arg_oData.getULong(sName, 0, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = uiValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLongLong:
                            lValue = arg_oData.getLongLong(sName, 0, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = lValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULongLong:
                            ulValue = arg_oData.getULongLong(sName, 0, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = ulValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeFloat:
                            fValue = arg_oData.getFloat(sName, 0.0f, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = fValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeDouble:
                            dValue = arg_oData.getDouble(sName, 0.0, ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = dValue;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeString:
                            sValueString = arg_oData.getString(sName, "", ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = sValueString;
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeStringCrypt:
                            sValueString = arg_oData.getStringCrypt(sName, "", ref iErr, iIndex);
                            if (iErr != 0)
                            {
                                oFoamData.Value = sValueString;
                            }
                            break;
                        // These types are passed over and keep a null Value; EnumSerFoamDataArray
                        // skips null values, so such entries are not written back when converting
                        // to a unit.
                        case FOAM_DATA_TYPE.FoamTypeUChar:
                            break;
                        case FOAM_DATA_TYPE.FoamTypeFile:
                            break;
                        case FOAM_DATA_TYPE.FoamTypeBin:
                            break;
                        case FOAM_DATA_TYPE.FoamTypeStruct:
                        case FOAM_DATA_TYPE.FoamTypeDataUnit:
                            // A nested unit becomes a nested FOAMSerializer, and its Data list is
                            // stored as Value; EnumSerFoamDataArray later casts it back to
                            // List<SerFoamData>.
                            if (arg_oData.getSubUnit(sName, iIndex, ref oData))
                            {
                                FOAMSerializer oSubUnit = new FOAMSerializer();
                                EnumFoamDataUnit(oData, ref oSubUnit);
                                oFoamData.Value = oSubUnit.Data;
                            }
                            break;
                    }

                    // Added after the switch, so the entries follow the enumeration order, one per
                    // index.
                    arg_oFoamSer.Data.Add(oFoamData);

                    iIndex = arg_oData.getNextIndex(sName, ref pEnumHandle);
                }
            }
            catch (Exception ex)
            {
                CsFec.DisplayError(ex);
            }
        }

        /// <summary>
        /// Replays each SerFoamData into arg_oData in list order. Failures for a single entry are
        /// caught inside EnumSerFoamDataArray, so one bad entry does not stop the rest; this outer
        /// catch only sees errors from the iteration itself.
        /// </summary>
        private void EnumFoamSer(FOAMSerializer arg_oFoamSer, ref CsFoamDataUnit arg_oData)
        {
            string sName = String.Empty;
            try
            {
                foreach (SerFoamData oFoamData in arg_oFoamSer.Data)
                {
                    EnumSerFoamDataArray(oFoamData.Name,
                                         oFoamData.DataType,
                                         oFoamData.Index,
                                         oFoamData.Value,
                                         ref arg_oData);
                }
            }
            catch (Exception ex)
            {
                CsFec.DisplayError(ex);
            }
        }

        /// <summary>
        /// Writes one value under arg_sName at arg_iIndex, using the setter that matches arg_Type;
        /// negative indices and null values are skipped. Numbers go through Convert, so a boxed
        /// value of a different width still fits when in range. For example, a boxed int 70000 for
        /// FoamTypeShort makes Convert.ToInt16 throw OverflowException; the catch below reports it
        /// and that entry is not written.
        /// </summary>
        private void EnumSerFoamDataArray(string arg_sName,
                                          FOAM_DATA_TYPE arg_Type,
                                          int arg_iIndex,
                                          object arg_oValue,
                                          ref CsFoamDataUnit arg_oData)
        {
            CsFoamDataUnit oData = new CsFoamDataUnit();
            string sName = arg_sName;
            int iIndex = arg_iIndex;
            try
            {
                if (iIndex >= 0 && arg_oValue != null)
                {
                    switch (arg_Type)
                    {
                        case FOAM_DATA_TYPE.FoamTypeBool:
                            arg_oData.setBool(sName, Convert.ToBoolean(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeChar:
                            arg_oData.setChar(sName, Convert.ToChar(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeShort:
                            arg_oData.setShort(sName, Convert.ToInt16(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeUShort:
                            arg_oData.setUShort(sName, Convert.ToUInt16(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLong:
                            arg_oData.setLong(sName, Convert.ToInt32(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULong:
                            arg_oData.setULong(sName, Convert.ToUInt32(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLongLong:
                            arg_oData.setLongLong(sName, Convert.ToInt64(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULongLong:
                            arg_oData.setULongLong(sName, Convert.ToUInt64(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeFloat:
                            // Float takes a round trip through ToString and float.Parse, and both
                            // use the current culture.
                            arg_oData.setFloat(sName, float.Parse(arg_oValue.ToString()), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeDouble:
                            arg_oData.setDouble(sName, Convert.ToDouble(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeString:
                            arg_oData.setString(sName, Convert.ToString(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeStringCrypt:
                            arg_oData.setStringCrypt(sName, Convert.ToString(arg_oValue), iIndex);
                            break;
                        case FOAM_DATA_TYPE.FoamTypeUChar:
                            break;
                        case FOAM_DATA_TYPE.FoamTypeFile:
                            break;
                        case FOAM_DATA_TYPE.FoamTypeBin:
                            break;
                        case FOAM_DATA_TYPE.FoamTypeStruct:
                        case FOAM_DATA_TYPE.FoamTypeDataUnit:
                            // convert the serialized data back to a CsFoamDataUnit
                            CsFoamDataUnit oSubUnit = new CsFoamDataUnit(true);
                            // The stored Value must be the List<SerFoamData> that
                            // EnumFoamDataUnitArray produced, because the 'as' cast yields null
                            // for any other type.
                            EnumFoamSer(new FOAMSerializer() { Data = arg_oValue as System.Collections.Generic.List<SerFoamData> }, ref oSubUnit);
                            // Insertion happens only after the recursive fill has finished, so the
                            // sub-unit is complete when it is attached.
                            arg_oData.insertElementAsSubUnit(ref oSubUnit, sName, iIndex);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                CsFec.DisplayError(ex);
            }
        }
        #endregion FOAMSerializer Conversion

        #region XML Parsing
        /// <summary>
        /// Parses XML text into the type given by arg_eType and stores it at arg_iIndex. Null or
        /// empty text becomes false, '\0', zero or an empty string. Float and double parse with the
        /// invariant culture, so "1.5" reads the same on any machine, while the integer parsers use
        /// the current culture. Malformed text throws, and nothing in this method catches it. Types
        /// without a case are ignored.
        /// </summary>
        private void SetFoamData(FOAM_DATA_TYPE arg_eType, string arg_sName, string arg_sValue, int arg_iIndex, ref CsFoamDataUnit arg_oData)
        {
            if (arg_oData == null)
                return;

            switch (arg_eType)
            {
                case FOAM_DATA_TYPE.FoamTypeBool:
                    {
                        // Convert.ToBoolean accepts only "True" or "False" in any letter case,
                        // with surrounding spaces allowed, so "1" throws FormatException.
                        bool bValue = !string.IsNullOrEmpty(arg_sValue) ? Convert.ToBoolean(arg_sValue) : false;
                        arg_oData.setBool(arg_sName, bValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeChar:
                    {
                        // Only the first character is kept; "abc" stores 'a'.
                        char cValue = string.IsNullOrEmpty(arg_sValue) ? '\0' : (char)arg_sValue.ToCharArray()[0];
                        arg_oData.setChar(arg_sName, cValue, arg_iIndex);
                    }
                    break;

                case FOAM_DATA_TYPE.FoamTypeUChar:
                    break;
                case FOAM_DATA_TYPE.FoamTypeShort:
                    {
                        Int16 sValue = string.IsNullOrEmpty(arg_sValue) ? (Int16)0 : Int16.Parse(arg_sValue);
                        arg_oData.setShort(arg_sName, sValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeUShort:
                    {
                        UInt16 usValue = string.IsNullOrEmpty(arg_sValue) ? (UInt16)0 : UInt16.Parse(arg_sValue);
                        arg_oData.setUShort(arg_sName, usValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeLong:
                    {
                        int iValue = string.IsNullOrEmpty(arg_sValue) ? 0 : Convert.ToInt32(arg_sValue);
                        arg_oData.setLong(arg_sName, iValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeULong:
                    {
                        uint uiValue = string.IsNullOrEmpty(arg_sValue) ? (uint)0 : Convert.ToUInt32(arg_sValue);
                        arg_oData.setULong(arg_sName, uiValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeLongLong:
                    {
                        Int64 lValue = string.IsNullOrEmpty(arg_sValue) ? (Int64)0 : Convert.ToInt64(arg_sValue);
                        arg_oData.setLongLong(arg_sName, lValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeULongLong:
                    {
                        UInt64 ulValue = string.IsNullOrEmpty(arg_sValue) ? (UInt64)0 : Convert.ToUInt64(arg_sValue);
                        arg_oData.setULongLong(arg_sName, ulValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeFloat:
                    {
                        float fValue = string.IsNullOrEmpty(arg_sValue) ? 0.0f : float.Parse(arg_sValue, CultureInfo.InvariantCulture);
                        arg_oData.setFloat(arg_sName, fValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeDouble:
                    {
                        double dValue = string.IsNullOrEmpty(arg_sValue) ? 0.0 : Convert.ToDouble(arg_sValue, CultureInfo.InvariantCulture);
                        arg_oData.setDouble(arg_sName, dValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeString:
                    {
                        string sValue = string.IsNullOrEmpty(arg_sValue) ? "" : arg_sValue;
                        arg_oData.setString(arg_sName, sValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeStringCrypt:
                    {
                        string sValue = string.IsNullOrEmpty(arg_sValue) ? "" : arg_sValue;
                        arg_oData.setStringCrypt(arg_sName, sValue, arg_iIndex);
                    }
                    break;
                case FOAM_DATA_TYPE.FoamTypeInvalid:
                    break;

                case FOAM_DATA_TYPE.FoamTypeBinCrypt:
                    break;
                case FOAM_DATA_TYPE.FoamTypeMax:
                    break;
                default:
                    break;
            }
        }



        /// <param name="arg_xnXmlElem">XML Data</param>
        /// <param name="arg_oData">Foam Data</param>
        private void ParseXML2SubUnit(XmlDocument arg_xdXmlDoc, XmlElement arg_xnXmlElem, ref CsFoamDataUnit arg_oData)
        {
            // Walks arg_xnXmlElem and its following sibling elements as FoamData records, reading
            // the child elements Name, Type, Value and Index. A missing child defaults to an empty
            // name, type 0, an empty value or index 0. Type code 14 is parsed recursively into a
            // new sub-unit and inserted under that name and index; any other code goes to
            // SetFoamData. Each record is then descended into with the same target unit and marked
            // handled.
            while (arg_xnXmlElem != null)
            {
                // test if the node has been hadled already
                XmlNode xnHandled = arg_xnXmlElem.Attributes.GetNamedItem("handled");
                // The handled="1" marks persist in the in-memory XmlDocument for the rest of the
                // parse, so a node reached by two recursion paths is applied only once.
                if (xnHandled != null)
                {
                    if (xnHandled.Value == "1")
                    {
                        arg_xnXmlElem = arg_xnXmlElem.NextSibling as XmlElement;
                        continue;
                    }
                }

                // A null target is replaced by a fresh unit that the caller sees through ref; if
                // isData reports false, the whole walk stops and the remaining siblings are left
                // unparsed.
                if (arg_oData == null)
                    arg_oData = new CsFoamDataUnit(true);

                if (arg_oData.isData() == false)
                    return;

                XmlNode xnName = arg_xnXmlElem.SelectSingleNode("Name");
                string sName = xnName != null ? xnName.InnerText : string.Empty;

                XmlNode xnType = arg_xnXmlElem.SelectSingleNode("Type");
                // Convert.ToInt32 throws on non-numeric Type or Index text; nothing catches it on
                // the way up, so the exception reaches the caller of the public ParseXML.
                int iType = xnType != null ? Convert.ToInt32(xnType.InnerText) : 0;

                XmlNode xnValue = arg_xnXmlElem.SelectSingleNode("Value");
                string sValue = xnValue != null ? xnValue.InnerText : string.Empty;

                XmlNode xnIndex = arg_xnXmlElem.SelectSingleNode("Index");
                int iIndex = xnIndex != null ? Convert.ToInt32(xnIndex.InnerText) : 0;

                if (iType == 14)
                {
                    // we have a sub_unit which needs special treatment
                    CsFoamDataUnit oSubUnit = new CsFoamDataUnit(true);
                    // The nested walk starts at the record's first child; 'as XmlElement' gives
                    // null when that child is text or a comment, which ends the nested walk at
                    // once.
                    ParseXML2SubUnit(arg_xdXmlDoc, arg_xnXmlElem.FirstChild as XmlElement, ref oSubUnit);
                    // insert this element into our main data at the appropriate position
                    arg_oData.insertElementAsSubUnit(ref oSubUnit, sName, iIndex);
                }
                else
                {
                    SetFoamData((FOAM_DATA_TYPE)iType, sName, sValue, iIndex, ref arg_oData);
                }

                // jump into the child of the FoamData Element recursively
                ParseXML2SubUnit(arg_xdXmlDoc, (arg_xnXmlElem.FirstChild) as XmlElement, ref arg_oData);

                // after a successful parsing the node is handled until specified manually
                xnHandled = arg_xnXmlElem.Attributes.GetNamedItem("handled");
                // An existing handled attribute is reused, whatever its value; otherwise a new one
                // is created through the owning XmlDocument, because an attribute must belong to
                // the document of the element it is appended to.
                if (xnHandled != null)
                {
                    xnHandled.Value = "1";
                    arg_xnXmlElem.Attributes.SetNamedItem(xnHandled);
                }
                else
                {
                    XmlAttribute xaHandled = arg_xdXmlDoc.CreateAttribute("handled");
                    xaHandled.Value = "1";
                    arg_xnXmlElem.Attributes.Append(xaHandled);
                }

                arg_xnXmlElem = arg_xnXmlElem.NextSibling as XmlElement;
            }
        }

        /// <summary>
        /// Walks the children of a Data element. Only elements named anyType whose xsi:type is
        /// FoamData are read as records, in the same way ParseXML2SubUnit reads them. Every
        /// element, whether a record or not, is then descended into with ParseXML2SubUnit and
        /// marked handled.
        /// </summary>
        private void ParseXML2Data(XmlDocument arg_xdXmlDoc, XmlElement arg_xnXmlElem, ref CsFoamDataUnit arg_oData)
        {
            while (arg_xnXmlElem != null)
            {
                // test if the node has been hadled already
                XmlNode xnHandled = arg_xnXmlElem.Attributes.GetNamedItem("handled");
                if (xnHandled != null)
                {
                    if (xnHandled.Value == "1")
                    {
                        arg_xnXmlElem = arg_xnXmlElem.NextSibling as XmlElement;
                        continue;
                    }
                }


                // get the key word and the value for this node
                string sNode = arg_xnXmlElem.Name;

                // find out the type of this node
                XmlNode xnNodeType = arg_xnXmlElem.Attributes.GetNamedItem("xsi:type");
                // GetNamedItem matches the qualified name, so the attribute must be written with
                // the literal prefix xsi.
                string sType = xnNodeType != null ? xnNodeType.Value : "";

                // get the value
                string sValue = arg_xnXmlElem.Value;

                // we are dealing with a FOAMDATA element?

                if (sNode == "anyType" && sType == "FoamData")
                {
                    if (arg_oData == null)
                        arg_oData = new CsFoamDataUnit(true);

                    // Returning here abandons this record and all of its remaining siblings.
                    if (arg_oData.isData() == false)
                        return;

                    XmlNode xnName = arg_xnXmlElem.SelectSingleNode("Name");
                    string sName = xnName != null ? xnName.InnerText : string.Empty;

                    XmlNode xnType = arg_xnXmlElem.SelectSingleNode("Type");
                    int iType = xnType != null ? Convert.ToInt32(xnType.InnerText) : 0;

                    XmlNode xnValue = arg_xnXmlElem.SelectSingleNode("Value");
                    string sDataValue = xnValue != null ? xnValue.InnerText : string.Empty;

                    XmlNode xnIndex = arg_xnXmlElem.SelectSingleNode("Index");
                    int iIndex = xnIndex != null ? Convert.ToInt32(xnIndex.InnerText) : 0;


                    if (iType == 14)
                    {
                        // we have a sub_unit which needs special treatment
                        CsFoamDataUnit oSubUnit = new CsFoamDataUnit(true);
                        ParseXML2SubUnit(arg_xdXmlDoc, arg_xnXmlElem.FirstChild as XmlElement, ref oSubUnit);
                        // insert this element into our main data at the appropriate position
                        arg_oData.insertElementAsSubUnit(ref oSubUnit, sName, iIndex);
                    }
                    else
                    {
                        SetFoamData((FOAM_DATA_TYPE)iType, sName, sDataValue, iIndex, ref arg_oData);
                    }
                }
                // jump into the child of the FoamData Element recursively
                ParseXML2SubUnit(arg_xdXmlDoc, (arg_xnXmlElem.FirstChild) as XmlElement, ref arg_oData);


                // after a successful parsing the node is handled until specified manually
                xnHandled = arg_xnXmlElem.Attributes.GetNamedItem("handled");
                if (xnHandled != null)
                {
                    xnHandled.Value = "1";
                    arg_xnXmlElem.Attributes.SetNamedItem(xnHandled);
                }
                else
                {
                    XmlAttribute xaHandled = arg_xdXmlDoc.CreateAttribute("handled");
                    xaHandled.Value = "1";
                    arg_xnXmlElem.Attributes.Append(xaHandled);
                }

                arg_xnXmlElem = arg_xnXmlElem.NextSibling as XmlElement;
            }
        }


        /// <summary>
        /// Builds the destination from the Type, Port and Server attributes of a Connection
        /// element, with no separator between Type and Port. For example, Type="tcp/", Port="5000",
        /// Server="host" gives "tcp/5000/host". When Type is exactly "file/", the server part is
        /// dropped, so Port="out.dat" gives "file/out.dat". A missing attribute counts as empty. A
        /// null element leaves arg_sDestination unchanged.
        /// </summary>
        private string ParseXML2Connection(XmlElement arg_xnXmlElem, ref string arg_sDestination)
        {
            if (arg_xnXmlElem != null)
            {
                // test if this element is also of type FoamDataConnection
                XmlNode xnTypeAttrib = arg_xnXmlElem.Attributes.GetNamedItem("Type");
                string sType = xnTypeAttrib != null ? xnTypeAttrib.Value : "";

                XmlNode xnPort = arg_xnXmlElem.Attributes.GetNamedItem("Port");
                string sPort = xnPort != null ? xnPort.Value : "";

                XmlNode xnServer = arg_xnXmlElem.Attributes.GetNamedItem("Server");
                string sServer = xnServer != null ? xnServer.Value : "";


                arg_sDestination = sType;
                arg_sDestination += sPort;
                arg_sDestination += (sType == "file/" ? "" : "/" + sServer);
            }

            return arg_sDestination;
        }



        /// <param name="arg_xnXmlElem">XML Node containing FoamDataConnection.</param>
        private void ParseXML(XmlDocument arg_xdXmlDoc, XmlElement arg_xnXmlElem, ref string arg_sDestination, ref CsFoamDataUnit arg_oData)
        {
            // Walks the root's first child element and its siblings, and acts only on elements named
            // "Connection" or "Data". If several Connection elements appear, the last one sets the
            // destination.
            while (arg_xnXmlElem != null)
            {
                // get the key word and the value for this node
                string sNode = arg_xnXmlElem.Name;

                // find out the type of this node
                XmlNode xnNodeType = arg_xnXmlElem.Attributes.GetNamedItem("xsi:type");
                string sType = xnNodeType != null ? xnNodeType.Value : "";

                // get the value
                string sValue = arg_xnXmlElem.Value;

                // if it is a connection...
                if (sNode == "Connection")
                    ParseXML2Connection(arg_xnXmlElem, ref arg_sDestination);

                // if it is a FoamData element...
                if (sNode == "Data")
                {
                    // jump into the child of the FoamData Element recursively
                    ParseXML2Data(arg_xdXmlDoc, (arg_xnXmlElem.FirstChild) as XmlElement, ref arg_oData);
                }

                // 'as XmlElement' ends the walk at the first sibling that is not an element, such
                // as a comment.
                arg_xnXmlElem = arg_xnXmlElem.NextSibling as XmlElement;
            }
        }

        /// <summary>
        /// Opens a CsFoamConnection to the destination and, if the connection reports isOk and the
        /// unit holds data, sends the unit and then disconnects. The method returns nothing, so the
        /// caller of ParseXML gets the parsed unit whether or not it was sent.
        /// </summary>
        private void FoamIt(string arg_sDestination, ref CsFoamDataUnit arg_oData)
        {
            // create an instance to the foam connection
            CsFoamConnection oCon = new CsFoamConnection(arg_sDestination);

            // test if the Connection is up and running
            if (oCon.isOk())
            {
                if (oCon.isOk() && arg_oData.isData())
                {
                    // send the foamed data to the connection
                    if (oCon.sendData(ref arg_oData))
                    {
                    }
                    else
                    {
                    }

                    // remove the connection
                    if (oCon.disconnectFromServer())
                    {
                        oCon = null;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the XML file at arg_sXmlPath and parses it into a new unit. The unit is sent only
        /// when a Connection element produced a non-empty destination and
        /// arg_bSendDataUnitToConnection is true. Exceptions from loading or parsing, such as a
        /// missing file, malformed XML or bad numbers, are not caught here.
        /// </summary>
        public CsFoamDataUnit ParseXML(string arg_sXmlPath, bool arg_bSendDataUnitToConnection)
        {
            // Create a new XmlDocument
            XmlDocument xdXmlDoc = new XmlDocument();
            // With no resolver set, the document does not fetch external entities or DTDs that the
            // file references.
            xdXmlDoc.XmlResolver = null;

            // Load data
            xdXmlDoc.Load(arg_sXmlPath);

            // Set a pointer to the root node of the document
            XmlElement xnRoot = xdXmlDoc.DocumentElement;
            // Will be our main FOAM data
            CsFoamDataUnit oData = new CsFoamDataUnit(true);

            // Parse XML file for FOAM connection information and data
            string sDestination = null;
            // Parsing starts at the root's first child; if that child is not an element, nothing
            // is read and an empty unit is returned.
            ParseXML(xdXmlDoc, xnRoot.FirstChild as XmlElement, ref sDestination, ref oData);

            // Equivalent to: the destination is non-empty and sending was requested.
            if (!(String.IsNullOrEmpty(sDestination) || !arg_bSendDataUnitToConnection))
                FoamIt(sDestination, ref oData);

            return oData;
        }
        #endregion XML Parsing
    }
}
