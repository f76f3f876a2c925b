/*
 * Converts a FOAM data unit tree into Lua source that defines a table named config, and then hands
 * that text out as windows-1250 bytes. SaveFoamAsLua walks one unit's elements with the wrapper's
 * cursor and writes each one as name = value. The name is a type prefix plus the element name, and
 * elements with several members become 1-based Lua tables. Nested units are written by recursing
 * with a higher level. All output goes through Flush into one static StringBuilder, which only the
 * level-0 call creates and wraps in config = { ... }, so luaBytes needs a top-level SaveFoamAsLua
 * call first.
 */
using System.Globalization;
using System.Text;

namespace ZendaBex
{
    /// <summary>
    /// Holds no instance state. The builder is static, so every instance and every recursive call
    /// writes into the same buffer, and each new level-0 conversion replaces the text of the
    /// previous one.
    /// </summary>
    class Cfg2Lua
    {
        /// <summary>
        /// Stays null until the first level-0 SaveFoamAsLua call, which creates it with a capacity
        /// of 1,000,000 chars; Flush is the only writer.
        /// </summary>
        private static StringBuilder luaStringBuilder;

        /// <summary>
        /// Makes a value fit between Lua double quotes. Backslash, double quote and single quote
        /// get a backslash in front, and CR and LF become the two-character escapes \r and \n.
        /// Backslashes are handled first because the later steps insert backslashes that must not
        /// be doubled again: a"b\ becomes a"b\\ and then a\"b\\. Quoting first would give a\\"b\\,
        /// which ends the Lua string early.
        /// </summary>
        private static string EscapeCharacters(string s0)
        {
            // Must do the backslash first!
            string s1 = s0.Replace(@"\", @"\\");
            string s2 = s1.Replace(@"""", @"\""");
            string ret = s2.Replace(@"'", @"\'").Replace("\r", @"\r").Replace("\n", @"\n");
            return ret;
        }

        /// <summary>
        /// Every piece of output passes through string.Format, even text with no arguments, so
        /// literal braces must be doubled: "config = {{\n" appends config = { and a newline, and
        /// "}}" appends }. A single unpaired brace makes string.Format throw FormatException.
        /// Arguments that are not already strings are formatted with the current culture, which is
        /// why the float and double branches convert their values themselves.
        /// </summary>
        private static void Flush(string format, params object[] args)
        {
            luaStringBuilder.Append(string.Format(format, args));
        }

        /// <summary>
        /// Encodes the whole buffer with code page 1250, and characters that code page cannot hold
        /// are swapped for the encoding's replacement character rather than causing an exception.
        /// luaStringBuilder only exists after a level-0 SaveFoamAsLua call, so calling this method
        /// first throws NullReferenceException.
        /// </summary>
        public byte[] luaBytes()
        {
            // all strings are in windows-1250
            // UTF16 (a.k.a. unicode, which strings are internally in .net) has to be converted to this codepage prior to files write.
            byte[] retval = Encoding.GetEncoding(1250).GetBytes(luaStringBuilder.ToString());
            return retval;
        }

        /********************************************************************

         Source FOAM structure:

         +o.  Tables
         |  +o. FOAM_TABLE
         |  `o----o. FOAM_ELEMENT_TYPE 
         |      `o. FOAM_ELEMENT      

         +o. Nested tables
         |  +o. FOAM_TABLE
         |  `o----o. FOAM_ELEMENT
         |      `o... Another FOAM_TABLE-FOAM_ELEMENT pair
         |
         `o. Invalid char filler_1 = 0x0, filler_2 = 0x0

         *********************************************************************/

        public int SaveFoamAsLua(foam_cswrapper.CsFoamDataUnit hData, int iLevel)
        {
            // Reset on each call, so every table, nested ones included, separates its own elements
            // with ",\n" and gets no comma after its last element. The method returns -1 for a
            // null unit, hands back at once the first non-zero result of a nested call, and
            // otherwise returns 0. iLevel is the nesting depth: 0 starts a new buffer and adds the
            // config wrapper, while deeper calls only append elements indented by iLevel+1 tabs.
            bool bFirstTableElement = true;

            foam_cswrapper.FOAM_DATA_TYPE dataType;
            string dataName = "";
            System.IntPtr pIterator = new System.IntPtr();
            // Member count of the current element. A count of 1 gives a scalar assignment, and any
            // other value, 0 included, gives a Lua table.
            int count = 0;
            int outCount = 0;

            // for string conversions
            string sWsChars;
            string sTlChars;

            // non-converted values
            bool bValue;
            char cValue;
            byte ucValue;
            short shValue;
            ushort ushValue;
            long liValue;
            ulong uliValue;
            float flValue;
            double dblValue;
            string sValue;

            // for nested structs
            foam_cswrapper.CsFoamDataUnit csChildDataUnit;
            int n;

            // Holds the result of the last nested call; it stays 0 unless a struct or data unit
            // member is written.
            int retVal = 0;

            // The null check comes before the level-0 setup, so a rejected call leaves the buffer
            // of an earlier conversion in place.
            if (hData == null)
            {
                return -1;
            }

            // Only the outermost call replaces the buffer and opens config. A nested call doing
            // the same would throw away the parent's text written so far.
            if (iLevel == 0)
            {
                luaStringBuilder = new StringBuilder("", 1000000);
                Flush("config = {{\n");
            }

            // getFirstElement and getNextElement share pIterator and dataName by ref. Each call
            // advances the same cursor until FoamTypeInvalid is returned.
            for (dataType = hData.getFirstElement(ref dataName, ref pIterator);
                 dataType != foam_cswrapper.FOAM_DATA_TYPE.FoamTypeInvalid;
                 dataType = hData.getNextElement(ref dataName, ref pIterator))
            {
                // The separator goes before every element but the first, so the last element of a
                // table gets no trailing comma.
                if (!bFirstTableElement)
                {
                    Flush(",\n");
                }

                // Indents by iLevel+1 tabs, one deeper than the table that holds the element; at
                // level 0 elements sit one tab inside config = {.
                for (int i = 0; i <= iLevel; i++)
                {
                    Flush("\t");
                }

                // Asked for by name, so the count belongs to the element the cursor has just
                // returned.
                count = hData.getMemberCount(dataName);

                switch (dataType)
                {
                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeBool:
                        // Example at level 0: a single true member named on gives a tab and then
                        // bool_on = true. With count 0 the loop below writes no entries, and the
                        // result is the header, a newline, the closing indentation and }.
                        if (count == 1)
                        {
                            bValue = hData.getBool(dataName, false, ref outCount);
                            Flush("bool_{0} = {1}", dataName, bValue ? "true" : "false");
                        }
                        else
                        {
                            Flush("bool{0} = {{", dataName);
                            // iLevel is raised only while the entries are written, so they get one
                            // more tab than the header, and it is lowered before the closing
                            // brace. It has to end where it started, because later elements and
                            // the level-0 close after the loop read it.
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                // The first entry starts on a new line after the opening brace,
                                // and each later one follows a comma.
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                // The index argument picks the member, while the Lua key is i+1
                                // because Lua arrays start at 1. At level 0, members true and
                                // false of f give boolf = {, then [1] = true and [2] = false on
                                // lines with two tabs each, then } after one tab.
                                bValue = hData.getBool(dataName, false, ref outCount, i);
                                Flush("[{0}] = {1}", i + 1, bValue ? "true" : "false");
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            // Through string.Format this writes a single }, at the same
                            // indentation as the header line.
                            Flush("}}");
                        }

                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeChar:
                        if (count == 1)
                        {
                            // getChar's result is cast to char and written as a one-character
                            // string.
                            cValue = (char)hData.getChar(dataName, ' ', ref outCount);

                            // The char is escaped before it is inserted into the quotes.
                            Flush("char_{0} = \"{1}\"", dataName, EscapeCharacters(cValue.ToString()));
                        }
                        else
                        {
                            Flush("char_{0} = {{", dataName);
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                cValue = (char)hData.getChar(dataName, ' ', ref outCount, i);
                                Flush("[{0}] = \"{1}\"", i + 1, EscapeCharacters(cValue.ToString()));
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeUChar:
                        if (count == 1)
                        {
                            // The value is cast to byte and passed as a number, so it is written
                            // as its decimal digits in quotes: 65 gives uchar_name = "65".
                            ucValue = (byte)hData.getChar(dataName, ' ', ref outCount);

                            Flush("uchar_{0} = \"{1}\"", dataName, ucValue);
                        }
                        else
                        {
                            Flush("uchar_{0} = {{", dataName);
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                ucValue = (byte)hData.getChar(dataName, ' ', ref outCount, i);
                                // Entries use the same form as the scalar, with the decimal value
                                // in quotes after the 1-based key.
                                Flush("[{0}] = \"{1}\"", i + 1, ucValue);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }

                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeShort:
                        if (count == 1)
                        {
                            shValue = hData.getShort(dataName, (short)0, ref outCount);
                            // A scalar short is written bare, e.g. short_n = -3.
                            Flush("short_{0} = {1}", dataName, shValue);
                        }
                        else
                        {
                            Flush("short_{0} = {{", dataName);
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                shValue = hData.getShort(dataName, (short)0, ref outCount, i);
                                // Each entry is written inside quotes, e.g. [1] = "-3", unlike the
                                // bare scalar above.
                                Flush("[{0}] = \"{1}\"", i + 1, shValue);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeUShort:
                        if (count == 1)
                        {
                            ushValue = hData.getUShort(dataName, (ushort)0, ref outCount);
                            // Scalar and entries are written as bare numbers, e.g. ushort_p = 8080
                            // or [2] = 8080.
                            Flush("ushort_{0} = {1}", dataName, ushValue);
                        }
                        else
                        {
                            Flush("ushort_{0} = {{", dataName);
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                ushValue = hData.getUShort(dataName, (ushort)0, ref outCount, i);
                                Flush("[{0}] = {1}", i + 1, ushValue);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeLong:
                        if (count == 1)
                        {
                            liValue = hData.getLong(dataName, 0, ref outCount);
                            // Written as bare decimal digits, e.g. long_t = -42.
                            Flush("long_{0} = {1}", dataName, liValue);
                        }
                        else
                        {
                            // Here iLevel is raised before the header rather than after, which
                            // changes nothing because the header line carries no indentation of
                            // its own.
                            iLevel++;
                            Flush("long{0} = {{", dataName);

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                liValue = hData.getLong(dataName, 0, ref outCount, i);
                                Flush("[{0}] = {1}", i + 1, liValue);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeULong:
                        if (count == 1)
                        {
                            uliValue = hData.getULong(dataName, 0, ref outCount);
                            // Written as bare decimal digits; the ulong variable is shared with
                            // the ULongLong branch.
                            Flush("ulong_{0} = {1}", dataName, uliValue);
                        }
                        else
                        {
                            iLevel++;
                            Flush("ulong_{0} = {{", dataName);

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                uliValue = hData.getULong(dataName, 0, ref outCount, i);
                                Flush("[{0}] = {1}", i + 1, uliValue);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeLongLong:
                        if (count == 1)
                        {
                            liValue = hData.getLongLong(dataName, 0, ref outCount);
                            // The 64-bit getter fills the same liValue variable as the long
                            // branch, and the name gets the prefix Int64_.
                            Flush("Int64_{0} = {1}", dataName, liValue);
                        }
                        else
                        {
                            iLevel++;
                            Flush("Int64_{0} = {{", dataName);

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                liValue = hData.getLongLong(dataName, 0, ref outCount, i);
                                Flush("[{0}] = {1}", i + 1, liValue);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeULongLong:
                        if (count == 1)
                        {
                            uliValue = hData.getULongLong(dataName, (ulong)0L, ref outCount);
                            // Written with the prefix UInt64_ as bare digits, e.g. UInt64_z =
                            // 18446744073709551615 for the largest ulong.
                            Flush("UInt64_{0} = {1}", dataName, uliValue);
                        }
                        else
                        {
                            iLevel++;
                            Flush("UInt64_{0} = {{", dataName);

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                uliValue = hData.getULongLong(dataName, (ulong)0L, ref outCount, i);
                                Flush("[{0}] = {1}", i + 1, uliValue);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeFloat:
                        if (count == 1)
                        {
                            flValue = hData.getFloat(dataName, 0, ref outCount);
                            // Floats and doubles are formatted with the invariant culture, so the
                            // decimal separator is always a point.
                            Flush("float_{0} = {1}", dataName, flValue.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            iLevel++;
                            Flush("float_{0} = {{", dataName);

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                flValue = hData.getFloat(dataName, 0, ref outCount, i);
                                // Entries get the same invariant formatting as the scalar, so 0.25
                                // is written as [1] = 0.25.
                                Flush("[{0}] = {1}", i + 1, flValue.ToString(CultureInfo.InvariantCulture));
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeDouble:
                        if (count == 1)
                        {
                            dblValue = hData.getDouble(dataName, 0, ref outCount);
                            // Invariant formatting keeps 2.5 from coming out as 2,5, which inside
                            // the table constructor Lua would read as two separate fields.
                            Flush("double_{0} = {1}", dataName, dblValue.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            iLevel++;
                            Flush("double_{0} = {{", dataName);

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                dblValue = hData.getDouble(dataName, 0, ref outCount, i);
                                Flush("[{0}] = {1}", i + 1, dblValue.ToString(CultureInfo.InvariantCulture));
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeString:
                        if (count == 1)
                        {
                            sValue = hData.getString(dataName, "", ref outCount);
                            // The escaped text goes between double quotes: a value C:\tmp "x" is
                            // written as string_name = "C:\\tmp \"x\"".
                            sWsChars = EscapeCharacters(sValue);

                            Flush("string_{0} = \"{1}\"", dataName, sWsChars);
                        }
                        else
                        {
                            iLevel++;
                            Flush("string_{0} = {{", dataName);

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                sValue = hData.getString(dataName, "", ref outCount, i);
                                // Each entry is escaped separately and written as [i+1] = "text".
                                sTlChars = EscapeCharacters(sValue);
                                Flush("[{0}] = \"{1}\"", i + 1, sTlChars);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeFile:
                        if (count == 1)
                        {
                            // File members are not converted. A Lua comment line comes first, then
                            // the next line is indented again so the assignment lines up with the
                            // other elements, and the member is written as nil.
                            Flush("-- unsupported type: 'file'\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("file_{0} = nil", dataName);
                        }
                        else
                        {
                            // The table form keeps the member count: it writes [1] = nil up to
                            // [count] = nil, so the keys still show how many members there were.
                            Flush("-- unsupported type: 'file'\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("file_{0} = {{", dataName);
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                Flush("[{0}] = nil", i + 1);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }

                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeStruct:
                    // Struct and data unit members are written the same way, by recursing into
                    // each sub-unit.
                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeDataUnit:
                        if (count == 1)
                        {
                            // A fresh wrapper object is handed to getSubUnit by ref to be filled.
                            // A false return writes nil instead of recursing.
                            csChildDataUnit = new foam_cswrapper.CsFoamDataUnit();
                            var bEmptyChild = hData.getSubUnit(dataName, 0, ref csChildDataUnit);
                            if (!bEmptyChild)
                            {
                                Flush("struct_{0} = nil", dataName);
                            }
                            else
                            {
                                Flush("struct_{0} = {{\n", dataName);

                                // The child call runs at iLevel+1, so it skips the config wrapper,
                                // indents its own elements by iLevel+2 tabs and starts its own
                                // comma sequence. A non-zero result is returned at once, leaving
                                // the buffer as far as it got and without the closing braces.
                                retVal = SaveFoamAsLua(csChildDataUnit, iLevel + 1);
                                if (retVal != 0)
                                {
                                    return retVal;
                                }

                                // The child writes no newline after its last element, so this line
                                // ends it and the brace closes at the element's own indentation.
                                // Example at level 0: struct s holding a true bool b gives
                                // struct_s = {, then bool_b = true after two tabs, then } after
                                // one tab.
                                Flush("\n");

                                for (int i = 0; i <= iLevel; i++)
                                {
                                    Flush("\t");
                                }

                                Flush("}}");
                            }
                        }
                        else
                        {
                            Flush("struct_{0} = {{", dataName);
                            // From here on iLevel is one higher, so each [n] = { entry sits one
                            // tab deeper than the header line.
                            iLevel++;

                            for (n = 0; n < count; n++)
                            {
                                if (n == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                // Each member gets its own wrapper, so data from the previous
                                // sub-unit is not carried into the next getSubUnit call.
                                csChildDataUnit = new foam_cswrapper.CsFoamDataUnit();
                                var bEmptyChild = hData.getSubUnit(dataName, n, ref csChildDataUnit);
                                if (!bEmptyChild)
                                {
                                    Flush("[{0}] = nil", n + 1);
                                }
                                else
                                {
                                    Flush("[{0}] = {{\n", n + 1);

                                    // iLevel is already raised here, so at level 0 the header sits
                                    // at one tab, [1] = { at two, the child's elements at three,
                                    // and the entry's } back at two.
                                    retVal = SaveFoamAsLua(csChildDataUnit, iLevel + 1);
                                    if (retVal != 0)
                                    {
                                        return retVal;
                                    }

                                    Flush("\n");

                                    for (int i = 0; i <= iLevel; i++)
                                    {
                                        Flush("\t");
                                    }

                                    Flush("}}");
                                }
                            }
                            // The newline is written before iLevel is lowered, the reverse of the
                            // other branches; it makes no difference because Flush does not read
                            // iLevel.
                            Flush("\n");
                            iLevel--;

                            for (int j = 0; j <= iLevel; j++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeBin:
                        if (count == 1)
                        {
                            // Binary members are handled like file members: a Lua comment line,
                            // indentation again, then bin_name = nil.
                            Flush("-- unsupported type: 'bin'\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("bin_{0} = nil", dataName);
                        }
                        else
                        {
                            Flush("-- unsupported type: 'bin'\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            // One nil entry per member keeps the keys 1 to count, just as the file
                            // branch does.
                            Flush("bin_{0} = {{", dataName);
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                Flush("[{0}] = nil", i + 1);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeStringCrypt:
                        if (count == 1)
                        {
                            // Members of this type are not converted either: a Lua comment line
                            // comes first, then scrypt_name = nil after fresh indentation.
                            Flush("-- unsupported type: 'scrypt'\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("scrypt_{0} = nil", dataName);
                        }
                        else
                        {
                            Flush("-- unsupported type: 'scrypt'\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("scrypt_{0} = {{", dataName);
                            iLevel++;

                            for (int i = 0; i < count; i++)
                            {
                                if (i == 0)
                                {
                                    Flush("\n");
                                }
                                else
                                {
                                    Flush(",\n");
                                }

                                for (int j = 0; j <= iLevel; j++)
                                {
                                    Flush("\t");
                                }

                                // Each member gets a nil entry keyed from 1, so the table form
                                // mirrors the file and bin branches.
                                Flush("[{0}] = nil", i + 1);
                            }

                            iLevel--;
                            Flush("\n");

                            for (int i = 0; i <= iLevel; i++)
                            {
                                Flush("\t");
                            }

                            Flush("}}");
                        }
                        break;

                    // This is unreachable, because the for-loop condition already stops at
                    // FoamTypeInvalid. It is listed only to complete the switch.
                    case foam_cswrapper.FOAM_DATA_TYPE.FoamTypeInvalid:
                        break;
                }

                // Cleared after the element is written, so every later element in this call is
                // preceded by a separator.
                bFirstTableElement = false;
            }

            // Only the outermost call closes config. By now iLevel is back at 0, because every
            // branch undoes its own increment. Example of the whole buffer: config = {, a tab and
            // bool_a = true, a comma line break, a tab and string_b = "x", then } and a blank
            // line.
            if (iLevel == 0)
            {
                Flush("\n}}\n\n");
            }

            // Reached once the cursor returns FoamTypeInvalid. A 0 from a nested call lets the
            // parent go on with its next element.
            return 0;
        }
    }
}
