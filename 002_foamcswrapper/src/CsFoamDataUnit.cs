/*
 * Wraps a native library of named, indexed data elements held behind opaque handles in a
 * disposable C# object. Every native entry point is imported twice, from "foam" and "foam64", and
 * a small internal wrapper picks one by the process pointer size cached in Is64Bit. Most public
 * getters and setters copy the member name to a temporary ANSI buffer, call the native function on
 * m_hData, free the buffer, and turn a zero native status into a default value or false. Whether
 * m_hData is freed depends on m_bAutodelete: resetObject, and through it Dispose, setDataUnit,
 * createDataUnit and dupDataUnit, free the handle only when that flag is set. Enumeration, dumping
 * and copyElementFrom walk members with a ref enumerator handle that starts at NULLEnumHandle and
 * is passed back unchanged on each later call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace foam_cswrapper
{
    public class CsFoamDataUnit : IDisposable
    {
        /// <summary>
        /// Zero handle meaning "no data unit". Every array-select call in this class passes the
        /// real handle followed by this value in the params list. The methods that return handles
        /// give it back when nothing was created or found.
        /// </summary>
        public static nint NULLDataUnit = 0;
        /// <summary>
        /// Starting value for the ref enumerator handles passed to FoamGetFirstElement and
        /// FoamGetFirstIndex. Each enumeration loop in this class sets its local enumerator to this
        /// value before the first call.
        /// </summary>
        public static nint NULLEnumHandle = 0;
        /// <summary>
        /// Holds the text of the last DumpBuf run. DumpBuf returns it even when there is no handle,
        /// so it is null until a dump with data has happened.
        /// </summary>
        private string m_buf;

        /// <summary>
        /// Cache for Is64Bit. bIs64Initialized records that the pointer size has been measured, and
        /// bIs64Bit holds the answer. Both are static, so one measurement serves every instance and
        /// every import wrapper.
        /// </summary>
        static bool bIs64Initialized = false;
        static bool bIs64Bit = false;

        // 2.2.5394.32592, C#, use static variable for 64bit detection
        #region Bitness
        static bool Is64Bit
        {
            get
            {
                // Measures only on first use. Marshal.SizeOf(IntPtr) is 4 in a 32-bit process and
                // 8 in a 64-bit one. Any other size leaves bIs64Bit false, which routes all calls
                // to the "foam" library.
                if (!bIs64Initialized)
                {
                    bIs64Initialized = true;

                    if (System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) == 4)
                    {
                        bIs64Bit = false;
                    }
                    else if (System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) == 8)
                    {
                        bIs64Bit = true;
                    }
                }

                return bIs64Bit;
            }
        }
        #endregion

        #region DLL functions
        #region C-Style-Wrapper Functions
        /// <summary>
        /// Each native function is imported under two managed names bound to the same entry point,
        /// one in "foam" and one in "foam64". P/Invoke loads a library on the first call of an
        /// import, so only the library that matches the process bitness is loaded; the other import
        /// is never called.
        /// </summary>
        [DllImport("foam", EntryPoint = "FoamDupDataUnit")]
        extern private static nint Foam32DupDataUnit(nint hOrig);
        [DllImport("foam64", EntryPoint = "FoamDupDataUnit")]
        extern private static nint Foam64DupDataUnit(nint hOrig);
        /// <summary>
        /// Returns a new handle duplicated from hOrig. dupDataUnit stores it and sets
        /// m_bAutodelete, so the copy is freed by its own wrapper and not through the source's.
        /// </summary>
        internal static nint FoamDupDataUnit(nint hOrig)
        {
            if (Is64Bit)
                return Foam64DupDataUnit(hOrig);
            return Foam32DupDataUnit(hOrig);
        }

        [DllImport("foam", EntryPoint = "FoamCreateDataUnit")]
        extern private static nint Foam32CreateDataUnit();
        [DllImport("foam64", EntryPoint = "FoamCreateDataUnit")]
        extern private static nint Foam64CreateDataUnit();
        /// <summary>
        /// Returns a fresh unit handle. createDataUnit keeps it, marks it as owned, and treats a
        /// zero result as failure.
        /// </summary>
        internal static nint FoamCreateDataUnit()
        {
            if (Is64Bit)
                return Foam64CreateDataUnit();
            return Foam32CreateDataUnit();
        }

        [DllImport("foam", EntryPoint = "FoamFreeDataUnit")]
        extern private static void Foam32FreeDataUnit(nint hData);
        [DllImport("foam64", EntryPoint = "FoamFreeDataUnit")]
        extern private static void Foam64FreeDataUnit(nint hData);
        /// <summary>
        /// Releases a unit handle. Only resetObject calls it, and only when the wrapper has
        /// m_bAutodelete set. Borrowed handles held with AutoDelete false never reach it through
        /// this class.
        /// </summary>
        internal static void FoamFreeDataUnit(nint hData)
        {
            if (Is64Bit)
            {
                Foam64FreeDataUnit(hData);
            }
            else
            {
                Foam32FreeDataUnit(hData);
            }
        }

        [DllImport("foam", EntryPoint = "FoamRead")]
        extern private static nint Foam32Read(System.IO.Stream pStream);
        [DllImport("foam64", EntryPoint = "FoamRead")]
        extern private static nint Foam64Read(System.IO.Stream pStream);
        internal static IntPtr FoamRead(System.IO.Stream pStream)
        {
            if (Is64Bit)
                return Foam64Read(pStream);
            return Foam32Read(pStream);
        }

        [DllImport("foam", EntryPoint = "FoamReadBuffer")]
        extern private static nint Foam32ReadBuffer(nint pStream);
        [DllImport("foam64", EntryPoint = "FoamReadBuffer")]
        extern private static nint Foam64ReadBuffer(nint pStream);
        /// <summary>
        /// Receives an unmanaged ANSI copy of a string and returns a unit handle, or zero.
        /// createDataUnitFromBuffer is the only caller, and it frees the buffer after the call.
        /// </summary>
        internal static nint FoamReadBuffer(nint pStream)
        {
            if (Is64Bit)
                return Foam64ReadBuffer(pStream);
            return Foam32ReadBuffer(pStream);
        }

        [DllImport("foam", EntryPoint = "FoamWrite")]
        extern private static Int32 Foam32Write(System.IO.Stream pStream, nint hData);
        [DllImport("foam64", EntryPoint = "FoamWrite")]
        extern private static Int32 Foam64Write(System.IO.Stream pStream, nint hData);
        internal static Int32 FoamWrite(System.IO.Stream pStream, nint hData)
        {
            if (Is64Bit)
                return Foam64Write(pStream, hData);
            return Foam32Write(pStream, hData);
        }

        [DllImport("foam", EntryPoint = "FoamRemove")]
        extern private static Int32 Foam32Remove(nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamRemove")]
        extern private static Int32 Foam64Remove(nint pName, Int32 nIndex, nint hData);
        /// <summary>
        /// Removes the element pName at nIndex from hData. removeElement treats a nonzero result as
        /// success. copyElementFrom calls it with index -1 when a member holds another type than
        /// the source member.
        /// </summary>
        internal static int FoamRemove(nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64Remove(pName, nIndex, hData);
            return Foam32Remove(pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamCreateSubUnit")]
        extern private static nint Foam32CreateSubUnit(nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamCreateSubUnit")]
        extern private static nint Foam64CreateSubUnit(nint pName, Int32 nIndex, nint hData);
        /// <summary>
        /// Returns the handle of a sub-unit made under pName at nIndex inside hData. createSubUnit
        /// hands this handle back raw, with no wrapper and no ownership.
        /// </summary>
        internal static nint FoamCreateSubUnit(nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64CreateSubUnit(pName, nIndex, hData);
            return Foam32CreateSubUnit(pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamInsertAsSubUnit")]
        extern private static nint Foam32InsertAsSubUnit(nint pName, Int32 nIndex, nint hDest, nint hAdd);
        [DllImport("foam64", EntryPoint = "FoamInsertAsSubUnit")]
        extern private static nint Foam64InsertAsSubUnit(nint pName, Int32 nIndex, nint hDest, nint hAdd);
        /// <summary>
        /// Places hAdd under pName at nIndex in hDest and returns a handle. insertElementAsSubUnit
        /// points the inserted wrapper at that returned handle, and a zero result counts as
        /// failure.
        /// </summary>
        internal static nint FoamInsertAsSubUnit(nint pName, int nIndex, nint hDest, nint hAdd)
        {
            if (Is64Bit)
                return Foam64InsertAsSubUnit(pName, nIndex, hDest, hAdd);
            else
                return Foam32InsertAsSubUnit(pName, nIndex, hDest, hAdd);
        }

        [DllImport("foam", EntryPoint = "FoamSelectBool")]
        extern private static Int32 Foam32SelectBool(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectBool")]
        extern private static Int32 Foam64SelectBool(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// The params array is marshalled as a pointer to a block of handles, not as C varargs.
        /// pDest receives a 4-byte integer that getBool reads as true when nonzero.
        /// </summary>
        internal static int FoamSelectBool(ref Int32 pDest, nint /*String*/ pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64SelectBool(ref pDest, pName, nIndex, dataunits);
            return Foam32SelectBool(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamArraySelectBool")]
        extern private static Int32 Foam32ArraySelectBool(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectBool")]
        extern private static Int32 Foam64ArraySelectBool(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectBool(ref Int32 pDest, nint /*String*/ pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectBool(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectBool(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectChar")]
        extern private static Int32 Foam32SelectChar(ref nint pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectChar")]
        extern private static Int32 Foam64SelectChar(ref nint pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamSelectChar(ref nint pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64SelectChar(ref pDest, pName, nIndex, dataunits);
            return Foam32SelectChar(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectUChar")]
        extern private static Int32 Foam32SelectUChar(ref byte pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectUChar")]
        extern private static Int32 Foam64SelectUChar(ref byte pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// pDest is a single byte. getUChar returns it as is, and the dump routines print it as a
        /// number from 0 to 255.
        /// </summary>
        internal static int FoamSelectUChar(ref byte pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64SelectUChar(ref pDest, pName, nIndex, dataunits);
            return Foam32SelectUChar(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamArraySelectChar")]
        extern private static Int32 Foam32ArraySelectChar(ref nint pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectChar")]
        extern private static Int32 Foam64ArraySelectChar(ref nint pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// The char selects write a pointer to characters into pDest rather than a char value.
        /// getChar keeps the first character of that ANSI text, and the dump routines print the
        /// whole text.
        /// </summary>
        internal static int FoamArraySelectChar(ref nint pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectChar(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectChar(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamArraySelectUChar")]
        extern private static Int32 Foam32ArraySelectUChar(ref byte pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectUChar")]
        extern private static Int32 Foam64ArraySelectUChar(ref byte pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectUChar(ref byte pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectUChar(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectUChar(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectShort")]
        extern private static Int32 Foam32SelectShort(ref Int16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectShort")]
        extern private static Int32 Foam64SelectShort(ref Int16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectShort")]
        extern private static Int32 Foam32ArraySelectShort(ref Int16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectShort")]
        extern private static Int32 Foam64ArraySelectShort(ref Int16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// Array variants take an explicit element index. The getters pass the caller's index, 0 by
        /// default, and the dump routines pass each index reported by FoamGetFirstIndex and
        /// FoamGetNextIndex.
        /// </summary>
        internal static int FoamArraySelectShort(ref Int16 pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectShort(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectShort(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectUShort")]
        extern private static Int32 Foam32SelectUShort(ref UInt16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectUShort")]
        extern private static Int32 Foam64SelectUShort(ref UInt16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectUShort")]
        extern private static Int32 Foam32ArraySelectUShort(ref UInt16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectUShort")]
        extern private static Int32 Foam64ArraySelectUShort(ref UInt16 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectUShort(ref UInt16 pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectUShort(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectUShort(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectLong", CharSet = CharSet.Ansi)]
        extern private static Int32 Foam32SelectLong(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectLong", CharSet = CharSet.Ansi)]
        extern private static Int32 Foam64SelectLong(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectLong", CharSet = CharSet.Ansi)]
        extern private static Int32 Foam32ArraySelectLong(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectLong", CharSet = CharSet.Ansi)]
        extern private static Int32 Foam64ArraySelectLong(ref Int32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectLong(ref Int32 pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectLong(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectLong(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectULong")]
        extern private static Int32 Foam32SelectULong(ref UInt32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectULong")]
        extern private static Int32 Foam64SelectULong(ref UInt32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectULong")]
        extern private static Int32 Foam32ArraySelectULong(ref UInt32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectULong")]
        extern private static Int32 Foam64ArraySelectULong(ref UInt32 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectULong(ref UInt32 pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectULong(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectULong(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectLongLong")]
        extern private static Int32 Foam32SelectLongLong(ref Int64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectLongLong")]
        extern private static Int32 Foam64SelectLongLong(ref Int64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectLongLong")]
        extern private static Int32 Foam32ArraySelectLongLong(ref Int64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectLongLong")]
        extern private static Int32 Foam64ArraySelectLongLong(ref Int64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectLongLong(ref Int64 pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectLongLong(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectLongLong(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectULongLong")]
        extern private static Int32 Foam32SelectULongLong(ref UInt64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectULongLong")]
        extern private static Int32 Foam64SelectULongLong(ref UInt64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectULongLong")]
        extern private static Int32 Foam32ArraySelectULongLong(ref UInt64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectULongLong")]
        extern private static Int32 Foam64ArraySelectULongLong(ref UInt64 pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectULongLong(ref UInt64 pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectULongLong(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectULongLong(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectFloat")]
        extern private static Int32 Foam32SelectFloat(ref float pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectFloat")]
        extern private static Int32 Foam64SelectFloat(ref float pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectFloat")]
        extern private static Int32 Foam32ArraySelectFloat(ref float pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectFloat")]
        extern private static Int32 Foam64ArraySelectFloat(ref float pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// The float and double values are passed by reference as 4-byte and 8-byte IEEE values
        /// into variables of the matching C# type.
        /// </summary>
        internal static int FoamArraySelectFloat(ref float pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectFloat(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectFloat(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectDouble")]
        extern private static Int32 Foam32SelectDouble(ref double pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectDouble")]
        extern private static Int32 Foam64SelectDouble(ref double pDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectDouble")]
        extern private static Int32 Foam32ArraySelectDouble(ref double pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectDouble")]
        extern private static Int32 Foam64ArraySelectDouble(ref double pDest, nint pName, Int32 nIndex, params nint[] dataunits);
        internal static int FoamArraySelectDouble(ref double pDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectDouble(ref pDest, pName, nIndex, dataunits);
            return Foam32ArraySelectDouble(ref pDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectString")]
        extern private static Int32 Foam32SelectString(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectString")]
        extern private static Int32 Foam64SelectString(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamSelectStringCrypt")]
        extern private static Int32 Foam32SelectStringCrypt(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectStringCrypt")]
        extern private static Int32 Foam64SelectStringCrypt(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectString")]
        extern private static Int32 Foam32ArraySelectString(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectString")]
        extern private static Int32 Foam64ArraySelectString(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// ppDest receives a pointer to ANSI text. The callers here copy it with PtrToStringAnsi
        /// and free nothing.
        /// </summary>
        internal static int FoamArraySelectString(ref nint ppDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectString(ref ppDest, pName, nIndex, dataunits);
            return Foam32ArraySelectString(ref ppDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamArraySelectStringCrypt")]
        extern private static Int32 Foam32ArraySelectStringCrypt(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectStringCrypt")]
        extern private static Int32 Foam64ArraySelectStringCrypt(ref nint ppDest, nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// Has the same calling shape as FoamArraySelectString. The dump routines use it for
        /// members whose type is FoamTypeStringCrypt, and getStringCrypt uses it for every read.
        /// </summary>
        internal static int FoamArraySelectStringCrypt(ref nint ppDest, nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectStringCrypt(ref ppDest, pName, nIndex, dataunits);
            return Foam32ArraySelectStringCrypt(ref ppDest, pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamSelectSubUnit")]
        extern private static nint Foam32SelectSubUnit(nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamSelectSubUnit")]
        extern private static nint Foam64SelectSubUnit(nint pName, Int32 nIndex, params nint[] dataunits);

        [DllImport("foam", EntryPoint = "FoamArraySelectSubUnit")]
        extern private static nint Foam32ArraySelectSubUnit(nint pName, Int32 nIndex, params nint[] dataunits);
        [DllImport("foam64", EntryPoint = "FoamArraySelectSubUnit")]
        extern private static nint Foam64ArraySelectSubUnit(nint pName, Int32 nIndex, params nint[] dataunits);
        /// <summary>
        /// Returns a handle to an existing sub-unit, or zero. The caller gets no ownership, and
        /// getSubUnit clears AutoDelete on the wrapper it fills so that Dispose does not free the
        /// handle.
        /// </summary>
        internal static nint FoamArraySelectSubUnit(nint pName, int nIndex, params nint[] dataunits)
        {
            if (Is64Bit)
                return Foam64ArraySelectSubUnit(pName, nIndex, dataunits);
            return Foam32ArraySelectSubUnit(pName, nIndex, dataunits);
        }

        [DllImport("foam", EntryPoint = "FoamGetFirstElement")]
        extern private static FOAM_DATA_TYPE Foam32GetFirstElement(nint hData, ref nint ppMemberName, ref nint pEnum);
        [DllImport("foam64", EntryPoint = "FoamGetFirstElement")]
        extern private static FOAM_DATA_TYPE Foam64GetFirstElement(nint hData, ref nint ppMemberName, ref nint pEnum);
        /// <summary>
        /// Starts a walk over the members of hData. It returns the first member's type, writes a
        /// pointer to the member's ANSI name into ppMemberName, and writes enumerator state into
        /// pEnum. Every member loop in this class ends on FoamTypeInvalid.
        /// </summary>
        internal static FOAM_DATA_TYPE FoamGetFirstElement(nint hData, ref nint ppMemberName, ref nint pEnum)
        {
            if (Is64Bit)
                return Foam64GetFirstElement(hData, ref ppMemberName, ref pEnum);
            return Foam32GetFirstElement(hData, ref ppMemberName, ref pEnum);
        }

        [DllImport("foam", EntryPoint = "FoamGetNextElement")]
        extern private static FOAM_DATA_TYPE Foam32GetNextElement(ref nint ppMemberName, ref nint pEnum);
        [DllImport("foam64", EntryPoint = "FoamGetNextElement")]
        extern private static FOAM_DATA_TYPE Foam64GetNextElement(ref nint ppMemberName, ref nint pEnum);
        /// <summary>
        /// Continues the member walk using only pEnum, which must be the value the previous call
        /// left there. The unit handle is not passed again.
        /// </summary>
        internal static FOAM_DATA_TYPE FoamGetNextElement(ref nint ppMemberName, ref nint pEnum)
        {
            if (Is64Bit)
                return Foam64GetNextElement(ref ppMemberName, ref pEnum);
            return Foam32GetNextElement(ref ppMemberName, ref pEnum);
        }

        [DllImport("foam", EntryPoint = "FoamGetFirstIndex")]
        extern private static Int32 Foam32GetFirstIndex(nint hData, nint pName, ref nint pEnum);
        [DllImport("foam64", EntryPoint = "FoamGetFirstIndex")]
        extern private static Int32 Foam64GetFirstIndex(nint hData, nint pName, ref nint pEnum);
        /// <summary>
        /// Starts a walk over the indices set for member pName in hData. The loops here stop on a
        /// negative result, and the public getFirstIndex and getNextIndex turn failures into -1.
        /// </summary>
        internal static int FoamGetFirstIndex(nint hData, nint pName, ref nint pEnum)
        {
            if (Is64Bit)
                return Foam64GetFirstIndex(hData, pName, ref pEnum);
            return Foam32GetFirstIndex(hData, pName, ref pEnum);
        }

        [DllImport("foam", EntryPoint = "FoamGetNextIndex")]
        extern private static Int32 Foam32GetNextIndex(ref nint pEnum);
        [DllImport("foam64", EntryPoint = "FoamGetNextIndex")]
        extern private static Int32 Foam64GetNextIndex(ref nint pEnum);
        /// <summary>
        /// Advances the index walk held in pEnum. The member name and unit were fixed by the
        /// FoamGetFirstIndex call that filled pEnum.
        /// </summary>
        internal static int FoamGetNextIndex(ref nint pEnum)
        {
            if (Is64Bit)
                return Foam64GetNextIndex(ref pEnum);
            return Foam32GetNextIndex(ref pEnum);
        }

        [DllImport("foam", EntryPoint = "FoamGetElementType")]
        extern private static FOAM_DATA_TYPE Foam32GetElementType(nint hData, nint pName);
        [DllImport("foam64", EntryPoint = "FoamGetElementType")]
        extern private static FOAM_DATA_TYPE Foam64GetElementType(nint hData, nint pName);
        /// <summary>
        /// Returns the stored type of member pName. The public getElementType returns
        /// FoamTypeInvalid in its place when there is no handle or a call throws.
        /// </summary>
        internal static FOAM_DATA_TYPE FoamGetElementType(nint hData, nint pName)
        {
            if (Is64Bit)
                return Foam64GetElementType(hData, pName);
            return Foam32GetElementType(hData, pName);
        }

        [DllImport("foam", EntryPoint = "FoamSetBool")]
        extern private static Int32 Foam32SetBool(bool Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetBool")]
        extern private static Int32 Foam64SetBool(bool Src, nint pName, Int32 nIndex, nint hData);
        /// <summary>
        /// The bool Src uses the default P/Invoke rule and is marshalled as a 4-byte Win32 BOOL, 1
        /// for true and 0 for false.
        /// </summary>
        internal static int FoamSetBool(bool Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetBool(Src, pName, nIndex, hData);
            return Foam32SetBool(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetChar")]
        extern private static Int32 Foam32SetChar(char Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetChar")]
        extern private static Int32 Foam64SetChar(char Src, nint pName, Int32 nIndex, nint hData);
        /// <summary>
        /// The import sets no CharSet, so the default Ansi applies. The UTF-16 char is converted to
        /// a single ANSI byte before the call, and characters outside the code page can be
        /// replaced.
        /// </summary>
        internal static int FoamSetChar(char Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetChar(Src, pName, nIndex, hData);
            return Foam32SetChar(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetUChar")]
        extern private static Int32 Foam32SetUChar(byte Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetUChar")]
        extern private static Int32 Foam64SetUChar(byte Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetUChar(byte Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetUChar(Src, pName, nIndex, hData);
            return Foam32SetUChar(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetShort")]
        extern private static Int32 Foam32SetShort(Int16 Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetShort")]
        extern private static Int32 Foam64SetShort(Int16 Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetShort(Int16 Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetShort(Src, pName, nIndex, hData);
            return Foam32SetShort(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetUShort")]
        extern private static Int32 Foam32SetUShort(UInt16 Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetUShort")]
        extern private static Int32 Foam64SetUShort(UInt16 Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetUShort(UInt16 Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetUShort(Src, pName, nIndex, hData);
            return Foam32SetUShort(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetLong")]
        extern private static Int32 Foam32SetLong(Int32 Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetLong")]
        extern private static Int32 Foam64SetLong(Int32 Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetLong(Int32 Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetLong(Src, pName, nIndex, hData);
            return Foam32SetLong(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetULong")]
        extern private static Int32 Foam32SetULong(UInt32 Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetULong")]
        extern private static Int32 Foam64SetULong(UInt32 Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetULong(UInt32 Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetULong(Src, pName, nIndex, hData);
            return Foam32SetULong(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetLongLong")]
        extern private static Int32 Foam32SetLongLong(Int64 Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetLongLong")]
        extern private static Int32 Foam64SetLongLong(Int64 Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetLongLong(Int64 Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetLongLong(Src, pName, nIndex, hData);
            return Foam32SetLongLong(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetULongLong")]
        extern private static Int32 Foam32SetULongLong(UInt64 Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetULongLong")]
        extern private static Int32 Foam64SetULongLong(UInt64 Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetULongLong(UInt64 Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetULongLong(Src, pName, nIndex, hData);
            return Foam32SetULongLong(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetFloat")]
        extern private static Int32 Foam32SetFloat(float Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetFloat")]
        extern private static Int32 Foam64SetFloat(float Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetFloat(float Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetFloat(Src, pName, nIndex, hData);
            return Foam32SetFloat(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetDouble")]
        extern private static Int32 Foam32SetDouble(double Src, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetDouble")]
        extern private static Int32 Foam64SetDouble(double Src, nint pName, Int32 nIndex, nint hData);
        internal static int FoamSetDouble(double Src, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetDouble(Src, pName, nIndex, hData);
            return Foam32SetDouble(Src, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetString")]
        extern private static Int32 Foam32SetString(nint pSrc, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetString")]
        extern private static Int32 Foam64SetString(nint pSrc, nint pName, Int32 nIndex, nint hData);
        /// <summary>
        /// pSrc must be an unmanaged ANSI buffer. setString never passes zero here, because it
        /// sends "\0" in place of a null or empty value.
        /// </summary>
        internal static Int32 FoamSetString(nint pSrc, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetString(pSrc, pName, nIndex, hData);
            return Foam32SetString(pSrc, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetStringCrypt")]
        extern private static Int32 Foam32SetStringCrypt(nint pSrc, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetStringCrypt")]
        extern private static Int32 Foam64SetStringCrypt(nint pSrc, nint pName, Int32 nIndex, nint hData);
        internal static Int32 FoamSetStringCrypt(nint pSrc, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetStringCrypt(pSrc, pName, nIndex, hData);
            return Foam32SetStringCrypt(pSrc, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetBin")]
        extern private static Int32 Foam32SetBin(byte[] pSrc, Int32 lenSrc, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetBin")]
        extern private static Int32 Foam64SetBin(byte[] pSrc, Int32 lenSrc, nint pName, Int32 nIndex, nint hData);
        /// <summary>
        /// The managed byte array is marshalled as a pointer to its bytes, and lenSrc gives the
        /// count. setBin always passes bindata.Length.
        /// </summary>
        internal static Int32 FoamSetBin(byte[] pSrc, Int32 lenSrc, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetBin(pSrc, lenSrc, pName, nIndex, hData);
            return Foam32SetBin(pSrc, lenSrc, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSetBinCrypt")]
        extern private static Int32 Foam32SetBinCrypt(byte[] pSrc, Int32 lenSrc, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetBinCrypt")]
        extern private static Int32 Foam64SetBinCrypt(byte[] pSrc, Int32 lenSrc, nint pName, Int32 nIndex, nint hData);
        internal static Int32 FoamSetBinCrypt(byte[] pSrc, Int32 lenSrc, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetBinCrypt(pSrc, lenSrc, pName, nIndex, hData);
            return Foam32SetBinCrypt(pSrc, lenSrc, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamPackArray")]
        extern private static Int32 Foam32PackArray(nint hData, nint pName);
        [DllImport("foam64", EntryPoint = "FoamPackArray")]
        extern private static Int32 Foam64PackArray(nint hData, nint pName);
        /// <summary>
        /// getMemberCount returns this result as a member's element count. setStringArray and
        /// setStringArrayCrypt also call it before they rewrite an array.
        /// </summary>
        internal static Int32 FoamPackArray(nint hData, nint pName)
        {
            if (Is64Bit)
                return Foam64PackArray(hData, pName);
            return Foam32PackArray(hData, pName);
        }

        [DllImport("foam", EntryPoint = "FoamSetFileByName")]
        extern private static Int32 Foam32SetFileByName(nint pPath, nint pName, Int32 nIndex, nint hData);
        [DllImport("foam64", EntryPoint = "FoamSetFileByName")]
        extern private static Int32 Foam64SetFileByName(nint pPath, nint pName, Int32 nIndex, nint hData);
        /// <summary>
        /// pPath carries the caller's file name and pName the member, both as unmanaged ANSI
        /// buffers made by setFile.
        /// </summary>
        internal static Int32 FoamSetFileByName(nint pPath, nint pName, int nIndex, nint hData)
        {
            if (Is64Bit)
                return Foam64SetFileByName(pPath, pName, nIndex, hData);
            return Foam32SetFileByName(pPath, pName, nIndex, hData);
        }

        [DllImport("foam", EntryPoint = "FoamSelectFileByName")]
        extern private static Int32 Foam32SelectFileByName(nint /*String*/  pPath, nint pName, Int32 nIndex, params nint[] pData);
        [DllImport("foam64", EntryPoint = "FoamSelectFileByName")]
        extern private static Int32 Foam64SelectFileByName(nint /*String*/  pPath, nint pName, Int32 nIndex, params nint[] pData);
        /// <summary>
        /// getFile passes its file name and member name here. It ends the handle list with
        /// NULLDataUnit, like every other select call in this class.
        /// </summary>
        internal static Int32 FoamSelectFileByName(nint /*String*/ pPath, nint pName, int nIndex, params nint[] pData)
        {
            if (Is64Bit)
                return Foam64SelectFileByName(pPath, pName, nIndex, pData);
            return Foam32SelectFileByName(pPath, pName, nIndex, pData);
        }

        [DllImport("foam", EntryPoint = "FoamArraySelectFileByName")]
        extern private static Int32 Foam32ArraySelectFileByName(nint/*String*/ pPath, nint pName, Int32 nIndex, params nint[] pData);
        [DllImport("foam64", EntryPoint = "FoamArraySelectFileByName")]
        extern private static Int32 Foam64ArraySelectFileByName(nint/*String*/ pPath, nint pName, Int32 nIndex, params nint[] pData);
        internal static Int32 FoamArraySelectFileByName(nint/*String*/ pPath, nint pName, int nIndex, params nint[] pData)
        {
            if (Is64Bit)
                return Foam64ArraySelectFileByName(pPath, pName, nIndex, pData);
            return Foam32ArraySelectFileByName(pPath, pName, nIndex, pData);
        }
        #endregion
        #endregion

        #region attributes
        /// <summary>
        /// Set by the first Dispose. Later calls, including the one from the finalizer, then do
        /// nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// When this is false, exceptions caught in the instance methods are dropped silently. Only
        /// the return value then shows the failure: a default, false, -1 or a zero handle.
        /// </summary>
        private bool m_bDisplayErrors = false;
        public bool DisplayErrors { get { return m_bDisplayErrors; } set { m_bDisplayErrors = value; } }

        private bool m_bAutodelete = false;
        /// <summary>
        /// Setting AutoDelete true on a wrapper around a borrowed handle makes Dispose, or the next
        /// setDataUnit, free that handle. getSubUnit sets it false after filling a target.
        /// </summary>
        public bool AutoDelete { get { return m_bAutodelete; } set { m_bAutodelete = value; } }

        /// <summary>
        /// Native unit handle. Zero means the wrapper holds nothing, and isData() tests exactly
        /// this.
        /// </summary>
        private nint m_hData = System.IntPtr.Zero;
        /// <summary>
        /// Returns the same value as getDataUnit(). Reading it does not transfer ownership.
        /// </summary>
        public nint Data { get { return m_hData; } }
        #endregion

        #region constructor & destructor
        /// <summary>
        /// Builds an empty, non-owning wrapper without any native call.
        /// </summary>
        public CsFoamDataUnit()
        {
            m_bAutodelete = false;
            unsetDataUnit();
        }

        /// <summary>
        /// createDataUnit sets m_bAutodelete to true when it gets a handle. A wrapper built with
        /// true therefore owns and frees its new unit, and one built with false stays empty and
        /// non-owning.
        /// </summary>
        public CsFoamDataUnit(bool arg_bCreateDataUnit)
        {
            m_bAutodelete = false;
            unsetDataUnit();
            if (arg_bCreateDataUnit)
                createDataUnit();
        }

        /// <summary>
        /// arg_bAutoDelete is assigned after createDataUnit, so the caller's value wins over the
        /// true that createDataUnit sets. For example, (true, false) creates a unit that Dispose
        /// will not free.
        /// </summary>
        public CsFoamDataUnit(bool arg_bCreateDataUnit, bool arg_bAutoDelete)
        {
            unsetDataUnit();
            if (arg_bCreateDataUnit)
                createDataUnit();
            m_bAutodelete = arg_bAutoDelete;
        }

        /// <summary>
        /// Wraps an existing handle without taking ownership. writeData and copyElementFrom use
        /// this form for handles they must not free.
        /// </summary>
        public CsFoamDataUnit(nint arg_oSrcData)
        {
            m_bAutodelete = false;
            m_hData = arg_oSrcData;
        }

        /// <summary>
        /// Wraps an existing handle and frees it on Dispose when arg_bAutodelete is true, for
        /// example a handle returned by createDataUnitFromBuffer.
        /// </summary>
        public CsFoamDataUnit(nint arg_oSrcData, bool arg_bAutodelete)
        {
            m_bAutodelete = arg_bAutodelete;
            m_hData = arg_oSrcData;
        }

        /// <summary>
        /// Copies through FoamDupDataUnit, and the new wrapper owns its duplicate. If the source
        /// holds no handle, the new wrapper stays empty.
        /// </summary>
        public CsFoamDataUnit(CsFoamDataUnit arg_oSourceDataUnit)
        {
            m_bAutodelete = false;
            unsetDataUnit();
            dupDataUnit(arg_oSourceDataUnit);
        }

        /// <summary>
        /// Runs Dispose, so an owning wrapper that was never disposed frees its handle when the
        /// garbage collector finalizes it.
        /// </summary>
        ~CsFoamDataUnit()
        {
            Dispose();
        }
        #endregion

        #region public interface
        /// <summary>
        /// Frees m_hData only when this wrapper owns it. A non-owning wrapper just marks itself
        /// disposed and leaves the handle as it is.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                if (m_bAutodelete)
                    resetObject();
                disposed = true;
            }
        }

        public bool isData()
        {
            return m_hData != System.IntPtr.Zero;
        }
        /// <summary>
        /// Applies the same zero test to raw handles returned by the static methods and by the
        /// methods that return handles.
        /// </summary>
        public static bool isData(nint arg_hData)
        {
            return arg_hData != System.IntPtr.Zero;
        }
        public bool isElementSet(string arg_sMemberName)
        {
            return isElementSet(arg_sMemberName, 0);
        }
        /// <summary>
        /// Resolves a name such as "a[2]" through getCorrectMemberName, then walks the member's
        /// indices with getFirstIndex and getNextIndex until it meets the wanted index or -1. The
        /// bracket text is read only when arg_iIndex is -1. isElementSet("a[2]", -1) checks index
        /// 2, while isElementSet("a[2]") passes 0 and checks index 0 of "a".
        /// </summary>
        public bool isElementSet(string arg_sMemberName, Int32 arg_iIndex)
        {
            Int32 iIndex = arg_iIndex;
            string arg_sTruncMemberName;
            if ((arg_sTruncMemberName = getCorrectMemberName(arg_sMemberName, arg_iIndex, ref iIndex)) != null)
            {
                // An index of -1 at this point means no index was given: the name had no brackets
                // and -1 was passed. It is checked as index 0.
                if (iIndex == -1) iIndex = 0;
                nint enumDummy = NULLEnumHandle;
                Int32 iTestIndex = getFirstIndex(arg_sTruncMemberName, ref enumDummy);
                // The loop ends on -1 (no more indices, no handle, or an exception) or on a match.
                // iIndex is never -1 here, so running off the end returns false.
                while (iTestIndex != -1 && iTestIndex != iIndex)
                {
                    iTestIndex = getNextIndex(arg_sTruncMemberName, ref enumDummy);
                }
                if (arg_sTruncMemberName != arg_sMemberName)
                    arg_sTruncMemberName = null;
                return (iTestIndex == iIndex);
            }
            return false;
        }

        /// <summary>
        /// Writes the unit to the console as a list in parentheses, one line per member indented
        /// four spaces. Nested units are indented further by EnumArray and EnumDataUnit. Nothing is
        /// written when the wrapper holds no handle.
        /// </summary>
        public void Dump()
        {
            if (isData())
            {
                System.Console.WriteLine("(\n");
                EnumDataUnit(m_hData, 1);
                System.Console.WriteLine(")\n");
            }
        }

        /// <summary>
        /// Builds the same layout as Dump into m_buf, with \r\n line ends, and returns it. With no
        /// handle it returns m_buf unchanged, which is null before the first dump with data.
        /// </summary>
        public string DumpBuf()
        {
            if (isData())
            {
                m_buf = "(\r\n";
                EnumDataUnitBuf(ref m_buf, m_hData, 1);
                m_buf += ")\r\n";
            }
            return m_buf;
        }

        /// <summary>
        /// Prints one member: the indent, a type label and the name, then the value at every set
        /// index on the same line, ending with ';'. Struct and DataUnit members recurse through
        /// EnumDataUnit at indent + 1, so EnumArray and EnumDataUnit call each other once per
        /// nesting level. Because this method is static, exceptions go to CsFec.DisplayError
        /// whatever the DisplayErrors setting.
        /// </summary>
        internal static void EnumArray(nint arg_hData, string arg_sName, FOAM_DATA_TYPE arg_Type, Int32 arg_iIndent)
        {
            // One scratch variable per element type. Each select writes into the variable that
            // matches arg_Type, and that variable is reused for every index.
            nint         pEnum = NULLEnumHandle;
            Int32       i, iSpace;
            string      sElementTypeName;
            Int32       iBool = 0;
            String      pChar = null;
            Int16       iShort = 0;
            UInt16      iUShort = 0;
            Int32       iLong = 0;
            UInt32      iULong = 0;
            Int64       i64Long = 0;
            UInt64      iu64Long = 0;
            double      dDouble = 0.0;
            float       fFloat = (float)0.0;
            byte        pUChar = 0;
            nint        ppString = System.IntPtr.Zero;

            // The name is marshalled once and reused for every select in the loop. It is freed
            // after the catch, so a caught exception inside the try does not skip the FreeHGlobal.
            nint        psArrayName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);

            // FoamTypeDataUnit has no label case here and prints as ?????, although its elements
            // are dumped like structs below. EnumArrayBuf labels it DATAUNIT.
            switch (arg_Type)
            {
                case FOAM_DATA_TYPE.FoamTypeBool: sElementTypeName = "BOOL"; break;
                case FOAM_DATA_TYPE.FoamTypeChar: sElementTypeName = "CHAR"; break;
                case FOAM_DATA_TYPE.FoamTypeUChar: sElementTypeName = "UCHAR"; break;
                case FOAM_DATA_TYPE.FoamTypeShort: sElementTypeName = "SHORT"; break;
                case FOAM_DATA_TYPE.FoamTypeUShort: sElementTypeName = "USHORT"; break;
                case FOAM_DATA_TYPE.FoamTypeLong: sElementTypeName = "LONG"; break;
                case FOAM_DATA_TYPE.FoamTypeULong: sElementTypeName = "ULONG"; break;
                case FOAM_DATA_TYPE.FoamTypeLongLong: sElementTypeName = "LONGLONG"; break;
                case FOAM_DATA_TYPE.FoamTypeULongLong: sElementTypeName = "ULONGLONG"; break;
                case FOAM_DATA_TYPE.FoamTypeFloat: sElementTypeName = "FLOAT"; break;
                case FOAM_DATA_TYPE.FoamTypeDouble: sElementTypeName = "DOUBLE"; break;
                case FOAM_DATA_TYPE.FoamTypeString: sElementTypeName = "STRING"; break;
                case FOAM_DATA_TYPE.FoamTypeStringCrypt: sElementTypeName = "STRINGCRYPT"; break;
                case FOAM_DATA_TYPE.FoamTypeFile: sElementTypeName = "FILE"; break;
                case FOAM_DATA_TYPE.FoamTypeBin: sElementTypeName = "BINARY"; break;
                case FOAM_DATA_TYPE.FoamTypeStruct: sElementTypeName = "STRUCT"; break;
                default: sElementTypeName = "?????"; break;
            }

            // The indent is four spaces per level: level 1 gives 4 spaces and level 2 gives 8.
            for (i = 0; i < arg_iIndent * 4; i++) System.Console.Write(' ');
            System.Console.Write("{0} {1}: ", sElementTypeName, arg_sName);

            try
            {
                // pEnum starts at NULLEnumHandle and carries the index walk between
                // FoamGetFirstIndex and FoamGetNextIndex. A negative index ends the loop.
                i = FoamGetFirstIndex(arg_hData, psArrayName, ref pEnum);
                while (i >= 0)
                {
                    switch (arg_Type)
                    {
                        case FOAM_DATA_TYPE.FoamTypeBool:
                            // A select status of zero means no value, so that index prints nothing
                            // and the walk goes on. iBool is an Int32, so the stored truth value
                            // prints as its number, for example 1.
                            if (FoamArraySelectBool(ref iBool, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", iBool.ToString().ToUpper());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeChar:
                            // ppString is shared across indices. Each successful select overwrites
                            // it, and it is read only after a nonzero status.
                            if (FoamArraySelectChar(ref ppString, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppString);
                                System.Console.Write("{0} ", pChar);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeUChar:
                            // The unsigned byte prints as its number: a stored 65 prints 65, not
                            // A.
                            if (FoamArraySelectUChar(ref pUChar, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = pUChar.ToString();
                                System.Console.Write("{0} ", pChar);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeShort:
                            if (FoamArraySelectShort(ref iShort, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", iShort.ToString());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeUShort:
                            if (FoamArraySelectUShort(ref iUShort, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", iUShort.ToString());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLong:
                            if (FoamArraySelectLong(ref iLong, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", iLong.ToString());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULong:
                            if (FoamArraySelectULong(ref iULong, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", iULong.ToString());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLongLong:
                            if (FoamArraySelectLongLong(ref i64Long, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", i64Long.ToString());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULongLong:
                            if (FoamArraySelectULongLong(ref iu64Long, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", iu64Long.ToString());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeFloat:
                            if (FoamArraySelectFloat(ref fFloat, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", fFloat);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeDouble:
                            if (FoamArraySelectDouble(ref dDouble, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                System.Console.Write("{0} ", dDouble.ToString());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeString:
                            if (FoamArraySelectString(ref ppString, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppString);
                                System.Console.Write("\"{0}\" ", pChar);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeStringCrypt:
                            if (FoamArraySelectStringCrypt(ref ppString, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppString);
                                System.Console.Write("\"{0}\" ", pChar);
                            }
                            break;
                        // File and binary members print only their label and name, because no
                        // values are selected for them.
                        case FOAM_DATA_TYPE.FoamTypeFile:
                        case FOAM_DATA_TYPE.FoamTypeBin:
                            break;

                        // Each sub-unit is printed between "( " and ")". Indices above 0 first get
                        // (indent * 4 + 4) spaces, which is 8 spaces at indent 1, and the closing
                        // ")" always gets that indent on its own line.
                        case FOAM_DATA_TYPE.FoamTypeStruct:
                        case FOAM_DATA_TYPE.FoamTypeDataUnit:
                            if (i > 0)
                                for (iSpace = 0; iSpace < arg_iIndent * 4 + 4; iSpace++) System.Console.Write(' ');
                            System.Console.Write("( ");
                            // The sub-unit handle is borrowed for printing and is not freed. A
                            // zero handle prints an empty pair of parentheses.
                            nint hSubUnit = FoamArraySelectSubUnit(psArrayName, i, arg_hData, NULLDataUnit);
                            if (isData(hSubUnit))
                            {
                                EnumDataUnit(hSubUnit, arg_iIndent + 1);
                            }
                            for (iSpace = 0; iSpace < arg_iIndent * 4 + 4; iSpace++) System.Console.Write(' ');
                            System.Console.WriteLine(')');
                            break;
                    }
                    i = FoamGetNextIndex(ref pEnum);
                }
                // Ends the member's line. When a native call throws mid-walk, the catch below
                // skips this, and the line is left without ';'.
                System.Console.WriteLine(';');
            }
            catch (Exception e) { CsFec.DisplayError(e); }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(psArrayName);
        }

        /// <summary>
        /// String-building twin of EnumArray. It appends to arg_sBuf instead of writing to the
        /// console and hands the grown text back through the ref parameter at the end. DataUnit
        /// gets the DATAUNIT label, and nested units are framed by ( and ) on separate lines at the
        /// member's own indent, where EnumArray uses indent + 4.
        /// </summary>
        internal static void EnumArrayBuf(ref string arg_sBuf, nint arg_hData, string arg_sName, FOAM_DATA_TYPE arg_Type, Int32 arg_iIndent)
        {
            nint         pEnum = NULLEnumHandle;
            Int32       i, iSpace;
            string      sElementTypeName;
            Int32       iBool = 0;
            String      pChar = null;
            Int16       iShort = 0;
            UInt16      iUShort = 0;
            Int32       iLong = 0;
            UInt32      iULong = 0;
            Int64       i64Long = 0;
            UInt64      iu64Long = 0;
            double      dDouble = 0.0;
            float       fFloat = (float)0.0;
            byte        pUChar = 0;
            nint        ppString = System.IntPtr.Zero;

            nint        psArrayName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);

            // Starting the builder from arg_sBuf makes every call append. EnumDataUnitBuf relies
            // on this to collect all members of one unit in a single string.
            System.Text.StringBuilder sb = new StringBuilder(arg_sBuf);

            switch (arg_Type)
            {
                case FOAM_DATA_TYPE.FoamTypeBool: sElementTypeName = "BOOL"; break;
                case FOAM_DATA_TYPE.FoamTypeChar: sElementTypeName = "CHAR"; break;
                case FOAM_DATA_TYPE.FoamTypeUChar: sElementTypeName = "UCHAR"; break;
                case FOAM_DATA_TYPE.FoamTypeShort: sElementTypeName = "SHORT"; break;
                case FOAM_DATA_TYPE.FoamTypeUShort: sElementTypeName = "USHORT"; break;
                case FOAM_DATA_TYPE.FoamTypeLong: sElementTypeName = "LONG"; break;
                case FOAM_DATA_TYPE.FoamTypeULong: sElementTypeName = "ULONG"; break;
                case FOAM_DATA_TYPE.FoamTypeLongLong: sElementTypeName = "LONGLONG"; break;
                case FOAM_DATA_TYPE.FoamTypeULongLong: sElementTypeName = "ULONGLONG"; break;
                case FOAM_DATA_TYPE.FoamTypeFloat: sElementTypeName = "FLOAT"; break;
                case FOAM_DATA_TYPE.FoamTypeDouble: sElementTypeName = "DOUBLE"; break;
                case FOAM_DATA_TYPE.FoamTypeString: sElementTypeName = "STRING"; break;
                case FOAM_DATA_TYPE.FoamTypeStringCrypt: sElementTypeName = "STRINGCRYPT"; break;
                case FOAM_DATA_TYPE.FoamTypeFile: sElementTypeName = "FILE"; break;
                case FOAM_DATA_TYPE.FoamTypeBin: sElementTypeName = "BINARY"; break;
                case FOAM_DATA_TYPE.FoamTypeStruct: sElementTypeName = "STRUCT"; break;
                case FOAM_DATA_TYPE.FoamTypeDataUnit: sElementTypeName = "DATAUNIT"; break;
                default: sElementTypeName = "?????"; break;
            }

            for (i = 0; i < arg_iIndent * 4; i++) sb.Append(" ");
            sb.AppendFormat("{0} {1}: ", sElementTypeName, arg_sName);

            try
            {
                // Uses the same index walk as EnumArray. AppendFormat formats with the current
                // culture, so a double 1.5 can appear as 1,5 under a culture that uses a decimal
                // comma.
                i = FoamGetFirstIndex(arg_hData, psArrayName, ref pEnum);
                while (i >= 0)
                {
                    switch (arg_Type)
                    {
                        case FOAM_DATA_TYPE.FoamTypeBool:
                            if (FoamArraySelectBool(ref iBool, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", iBool.ToString().ToUpper());
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeChar:
                            if (FoamArraySelectChar(ref ppString, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppString);
                                sb.AppendFormat("{0} ", pChar);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeUChar:
                            if (FoamArraySelectUChar(ref pUChar, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = pUChar.ToString();
                                sb.AppendFormat("{0} ", pChar);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeShort:
                            if (FoamArraySelectShort(ref iShort, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", iShort);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeUShort:
                            if (FoamArraySelectUShort(ref iUShort, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", iUShort);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLong:
                            if (FoamArraySelectLong(ref iLong, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", iLong);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULong:
                            if (FoamArraySelectULong(ref iULong, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", iULong);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeLongLong:
                            if (FoamArraySelectLongLong(ref i64Long, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", i64Long);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeULongLong:
                            if (FoamArraySelectULongLong(ref iu64Long, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", iu64Long);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeFloat:
                            if (FoamArraySelectFloat(ref fFloat, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", fFloat);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeDouble:
                            if (FoamArraySelectDouble(ref dDouble, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                sb.AppendFormat("{0} ", dDouble);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeString:
                            if (FoamArraySelectString(ref ppString, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppString);
                                sb.AppendFormat("\"{0}\" ", pChar);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeStringCrypt:
                            if (FoamArraySelectStringCrypt(ref ppString, psArrayName, i, arg_hData, NULLDataUnit) > 0)
                            {
                                pChar = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppString);
                                sb.AppendFormat("\"{0}\" ", pChar);
                            }
                            break;
                        case FOAM_DATA_TYPE.FoamTypeFile:
                        case FOAM_DATA_TYPE.FoamTypeBin:
                            break;

                        case FOAM_DATA_TYPE.FoamTypeStruct:
                        case FOAM_DATA_TYPE.FoamTypeDataUnit:
                            {
                                // Nested layout: a line break, the member's own indent and "(",
                                // another line break, the sub-unit's members at indent + 1, then
                                // the indent and ")". Tracing indent 1 with STRUCT s holding LONG
                                // x = 5 gives "    STRUCT s: ", then "    (", then "        LONG
                                // x: 5 ;", then "    )", which the closing ';' below turns into "
                                // );".
                                sb.AppendLine();
                                for (iSpace = 0; iSpace < arg_iIndent * 4; iSpace++) sb.Append(" ");
                                sb.Append("(");
                                sb.AppendLine();

                                nint hSubUnit = FoamArraySelectSubUnit(psArrayName, i, arg_hData, NULLDataUnit);
                                if (isData(hSubUnit))
                                {
                                    // The nested text is built in its own buffer that starts
                                    // empty. This way the recursive call does not copy the text
                                    // gathered so far into itself.
                                    string sTmpBuf = string.Empty;
                                    EnumDataUnitBuf(ref sTmpBuf, hSubUnit, arg_iIndent + 1);

                                    sb.Append(sTmpBuf);
                                }

                                for (iSpace = 0; iSpace < arg_iIndent * 4; iSpace++) sb.Append(" ");
                                sb.Append(")");
                                break;
                            }
                    }
                    i = FoamGetNextIndex(ref pEnum);
                }
                // ";" and a line end close the member, so a nested unit's closing line reads ");".
                sb.Append(";");
                sb.AppendLine();
            }
            catch (Exception e) { CsFec.DisplayError(e); }

            // The name buffer is freed and the text copied back even after a caught exception.
            // arg_sBuf then holds the partial text.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(psArrayName);
            arg_sBuf = sb.ToString();
        }

        /// <summary>
        /// Walks every member of arg_hData with FoamGetFirstElement and FoamGetNextElement and
        /// prints each one through EnumArray at the given indent. The walk stops at
        /// FoamTypeInvalid. Being public and static, it accepts any raw handle, including borrowed
        /// sub-unit handles.
        /// </summary>
        public static void EnumDataUnit(nint arg_hData, Int32 arg_iIndent)
        {
            FOAM_DATA_TYPE t;
            nint pEnum = NULLEnumHandle;
            nint psTmp = System.IntPtr.Zero;
            try
            {
                // pEnum is local and starts at NULLEnumHandle, so every call begins a new walk
                // from the first member.
                t = FoamGetFirstElement(arg_hData, ref psTmp, ref pEnum);
                while (t != FOAM_DATA_TYPE.FoamTypeInvalid)
                {
                    // psTmp points at the member name in native memory. It is copied into a
                    // managed string before the next call overwrites psTmp.
                    string sTmp = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(psTmp);
                    EnumArray(arg_hData, sTmp, t, arg_iIndent);
                    t = FoamGetNextElement(ref psTmp, ref pEnum);
                }
            }
            catch (Exception e) { CsFec.DisplayError(e); }
        }

        /// <summary>
        /// Walks members the same way as EnumDataUnit and appends each one through EnumArrayBuf. If
        /// the walk itself throws, the whole buffer, including text from earlier members and from
        /// the caller, is replaced by CsFec.GetErrorString(). Exceptions inside EnumArrayBuf are
        /// caught there and do not reach this catch.
        /// </summary>
        public static void EnumDataUnitBuf(ref string arg_sBuf, nint arg_hData, Int32 arg_iIndent)
        {
            FOAM_DATA_TYPE t;
            nint pEnum = NULLEnumHandle;
            nint psTmp = System.IntPtr.Zero;
            try
            {
                t = FoamGetFirstElement(arg_hData, ref psTmp, ref pEnum);
                while (t != FOAM_DATA_TYPE.FoamTypeInvalid)
                {
                    string sTmp = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(psTmp);
                    EnumArrayBuf(ref arg_sBuf, arg_hData, sTmp, t, arg_iIndent);
                    t = FoamGetNextElement(ref psTmp, ref pEnum);
                }
            }
            catch
            {
                arg_sBuf = CsFec.GetErrorString();
            }
        }

        /// <summary>
        /// Returns the handle without transferring ownership. The wrapper still frees it later if
        /// AutoDelete is set.
        /// </summary>
        public nint getDataUnit()
        {
            return m_hData;
        }

        public bool getSubUnit(string arg_sName, ref CsFoamDataUnit arg_roTargetDataUnit)
        {
            return getSubUnit(arg_sName, 0, ref arg_roTargetDataUnit);
        }
        /// <summary>
        /// Points arg_roTargetDataUnit at the sub-unit arg_sName[arg_iIndex] of this unit.
        /// setDataUnit first runs resetObject on the target, so a target that owned a unit frees it
        /// here. AutoDelete is then cleared so the target never frees the borrowed sub-unit. When
        /// nothing is found, the target is left empty and false is returned.
        /// </summary>
        public bool getSubUnit(string arg_sName, Int32 arg_iIndex, ref CsFoamDataUnit arg_roTargetDataUnit)
        {
            if (isData())
            {
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    arg_roTargetDataUnit.setDataUnit(FoamArraySelectSubUnit(Name, arg_iIndex, m_hData, NULLDataUnit));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    if (arg_roTargetDataUnit.isData())
                    {
                        arg_roTargetDataUnit.AutoDelete = false;
                        return true;
                    }
                    else
                        return false;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            }
            return false;
        }

        public nint getSubUnit(string arg_sName)
        {
            return getSubUnit(arg_sName, 0);
        }
        /// <summary>
        /// Raw-handle form: returns the sub-unit handle or NULLDataUnit, with no wrapper and no
        /// ownership. copyElementFrom wraps the result with the non-owning constructor.
        /// </summary>
        public nint getSubUnit(string arg_sName, Int32 arg_iIndex)
        {
            if (isData())
            {
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    nint hSubUnit = FoamArraySelectSubUnit(Name, arg_iIndex, m_hData, NULLDataUnit);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return hSubUnit;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            }
            return NULLDataUnit;
        }

        /// <summary>
        /// Overloads without an index use index 0. This holds for every getter, setter and element
        /// method below that has such an overload, except copyElementFrom, which uses -1.
        /// </summary>
        public bool getBool(string arg_sName, bool arg_bDefault, ref Int32 arg_piErrStore)
        {
            return getBool(arg_sName, arg_bDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads index arg_iIndex of a bool member. arg_piErrStore receives the native status and
        /// is the only success signal. With no handle the default comes back and arg_piErrStore
        /// stays as the caller set it. The other scalar getters below follow the same pattern.
        /// </summary>
        public bool getBool(string arg_sName, bool arg_bDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_bDefault;
            Int32 pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectBool(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            // The status decides, not pStorage. A stored false with status 1 returns false, and
            // status 0 returns arg_bDefault.
            if (arg_piErrStore == 0) return arg_bDefault;
            return (pStorage != 0);
        }

        public char getChar(string arg_sName, char arg_cDefault, ref Int32 arg_piErrStore)
        {
            return getChar(arg_sName, arg_cDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// The native call gives a pointer to text, not a char, and the first character of that
        /// ANSI string is returned. A zero pointer makes PtrToStringAnsi return null, and then the
        /// default is used even though the status was nonzero.
        /// </summary>
        public char getChar(string arg_sName, char arg_cDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_cDefault;
            nint pStorage = System.IntPtr.Zero;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectChar(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_cDefault;
            string sTmp = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pStorage);
            if (sTmp != null)
                return sTmp.ToCharArray()[0];
            return arg_cDefault;
        }

        public byte getUChar(string arg_sName, byte arg_cDefault, ref Int32 arg_piErrStore)
        {
            return getUChar(arg_sName, arg_cDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Follows the getBool pattern for an unsigned byte. pStorage starts at 0, is filled by
        /// FoamArraySelectUChar, and is returned only when the status is nonzero.
        /// </summary>
        public byte getUChar(string arg_sName, byte arg_cDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_cDefault;
            byte pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectUChar(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_cDefault;
            byte b = pStorage;
            bool c = true;
            return (c) ? b : arg_cDefault;
        }

        public Int16 getShort(string arg_sName, Int16 arg_wDefault, ref Int32 arg_piErrStore)
        {
            return getShort(arg_sName, arg_wDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads a 16-bit signed value with the getBool pattern. Status 0 gives arg_wDefault;
        /// otherwise pStorage is returned as written.
        /// </summary>
        public Int16 getShort(string arg_sName, Int16 arg_wDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_wDefault;
            Int16 pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectShort(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_wDefault;
            return pStorage;
        }

        public UInt16 getUShort(string arg_sName, UInt16 arg_wDefault, ref Int32 arg_piErrStore)
        {
            return getUShort(arg_sName, arg_wDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads a 16-bit unsigned value with the same pattern. Status 0 gives arg_wDefault.
        /// </summary>
        public UInt16 getUShort(string arg_sName, UInt16 arg_wDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_wDefault;
            UInt16 pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectUShort(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_wDefault;
            return pStorage;
        }

        public Int32 getLong(string arg_sName, Int32 arg_lDefault, ref Int32 arg_piErrStore)
        {
            return getLong(arg_sName, arg_lDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads the value as an Int32, the type the FoamArraySelectLong import declares. Status 0
        /// gives arg_lDefault.
        /// </summary>
        public Int32 getLong(string arg_sName, Int32 arg_lDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_lDefault;
            Int32 pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectLong(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_lDefault;
            return pStorage;
        }

        public UInt32 getULong(string arg_sName, UInt32 arg_lDefault, ref Int32 arg_piErrStore)
        {
            return getULong(arg_sName, arg_lDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads the value as a UInt32 through FoamArraySelectULong. Status 0 gives arg_lDefault.
        /// </summary>
        public UInt32 getULong(string arg_sName, UInt32 arg_lDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_lDefault;
            UInt32 pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectULong(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_lDefault;
            return pStorage;
        }

        public Int64 getLongLong(string arg_sName, Int64 arg_llDefault, ref Int32 arg_piErrStore)
        {
            return getLongLong(arg_sName, arg_llDefault, ref arg_piErrStore, 0);
        }

        /// <summary>
        /// Reads the value as an Int64 through FoamArraySelectLongLong. Status 0 gives
        /// arg_llDefault.
        /// </summary>
        public Int64 getLongLong(string arg_sName, Int64 arg_llDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_llDefault;
            Int64 pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectLongLong(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_llDefault;
            return pStorage;
        }

        public UInt64 getULongLong(string arg_sName, UInt64 arg_llDefault, ref Int32 arg_piErrStore)
        {
            return getULongLong(arg_sName, arg_llDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads the value as a UInt64 through FoamArraySelectULongLong. Status 0 gives
        /// arg_llDefault.
        /// </summary>
        public UInt64 getULongLong(string arg_sName, UInt64 arg_llDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_llDefault;
            UInt64 pStorage = 0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectULongLong(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_llDefault;
            return pStorage;
        }

        public float getFloat(string arg_sName, float arg_fDefault, ref Int32 arg_piErrStore)
        {
            return getFloat(arg_sName, arg_fDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads a 4-byte float through FoamArraySelectFloat. Status 0 gives arg_fDefault.
        /// </summary>
        public float getFloat(string arg_sName, float arg_fDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_fDefault;
            float pStorage = (float)0.0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectFloat(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_fDefault;
            return pStorage;
        }

        public double getDouble(string arg_sName, double arg_dDefault, ref Int32 arg_piErrStore)
        {
            return getDouble(arg_sName, arg_dDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Reads an 8-byte double through FoamArraySelectDouble. Status 0 gives arg_dDefault.
        /// </summary>
        public double getDouble(string arg_sName, double arg_dDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_dDefault;
            double pStorage = 0.0;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectDouble(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_dDefault;
            return pStorage;
        }

        public string getString(string arg_sName, string arg_sDefault, ref Int32 arg_piErrStore)
        {
            return getString(arg_sName, arg_sDefault, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Returns the native text copied into a managed string. Only the status is checked before
        /// the copy, so a nonzero status with a zero pointer returns null rather than arg_sDefault.
        /// </summary>
        public string getString(string arg_sName, string arg_sDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_sDefault;
            nint pStorage = System.IntPtr.Zero;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectString(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_sDefault;
            string psTmp = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pStorage);

            return psTmp;
        }

        /// <summary>
        /// Collects indices 0, 1, 2 and so on until the first select that returns zero, so the
        /// result stops at the first unset index. With values at 0, 1 and 3 it returns two strings.
        /// arg_piErrStore ends as the last nonzero status, or 0 when index 0 already fails, in
        /// which case arg_sDefault is returned.
        /// </summary>
        public String[] getStringArray(string arg_sName, string[] arg_sDefault, ref Int32 arg_piErrStore)
        {
            if (!isData()) return arg_sDefault;
            String[] sTmpArr = null;
            try
            {
                int iIndex = 0;
                System.Collections.ArrayList alStringArray = new System.Collections.ArrayList();

                nint pStorage = System.IntPtr.Zero;
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                Int32 iRetval = 0;
                arg_piErrStore = 0;
                while ((iRetval = FoamArraySelectString(ref pStorage, Name, iIndex, m_hData, NULLDataUnit)) != 0)
                {
                    arg_piErrStore = iRetval;
                    string psTmp1 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pStorage);
                    alStringArray.Add(psTmp1);
                    iIndex += 1;
                    // Resets the pointer so each index starts its select from zero.
                    pStorage = System.IntPtr.Zero;
                }
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);

                if (iIndex > 0)
                {
                    sTmpArr = new string[alStringArray.Count];
                    sTmpArr = (string[]) alStringArray.ToArray(typeof(string));
                }
                else
                    return arg_sDefault;
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            return sTmpArr;
        }
        /// <summary>
        /// Sizes the result from getMemberCount first, then reads indices 0 to count - 1. Any index
        /// whose select returns zero makes the whole call return arg_sDefault, and so does a count
        /// of zero. With count 3 and values at 0, 1 and 2, the array holds all three.
        /// </summary>
        public String[] getStringArray2(string arg_sName, string[] arg_sDefault, ref Int32 arg_piErrStore)
        {
            if (!isData()) return arg_sDefault;
            String[] arr = null;
            try
            {
                arr = new String[getMemberCount(arg_sName)];
                Int32 iRetval = 0;
                arg_piErrStore = 0;
                for (int index = 0; index < arr.Length; index++)
                {
                    nint pStorage = System.IntPtr.Zero;
                    // Unlike getStringArray, which reuses one buffer, this method marshals and
                    // frees the name once per index.
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    iRetval = FoamArraySelectString(ref pStorage, Name, index, m_hData, NULLDataUnit);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    if (iRetval == 0)
                        return arg_sDefault;
                    arg_piErrStore = iRetval;
                    string psTmp1 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pStorage);
                    arr[index] = psTmp1;
                }
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arr.Length == 0)
                return arg_sDefault;
            return arr;
        }
        public string getStringCrypt(string arg_sName, string arg_sDefault, ref Int32 arg_piErrStore)
        {
            return getStringCrypt(arg_sName, arg_sDefault, ref arg_piErrStore, 0);
        }

        /// <summary>
        /// Same as getString, but reads through FoamArraySelectStringCrypt.
        /// </summary>
        public string getStringCrypt(string arg_sName, string arg_sDefault, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            if (!isData()) return arg_sDefault;
            nint pStorage = System.IntPtr.Zero;
            try
            {
                nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                arg_piErrStore = FoamArraySelectStringCrypt(ref pStorage, Name, arg_iIndex, m_hData, NULLDataUnit);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_sDefault;
            string psTmp = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pStorage);
            return psTmp;
        }

        /// <summary>
        /// Probes each index with getStringCrypt, putting the status in iTest with a null default,
        /// then reads it a second time to store the value and status. A null from the probe ends
        /// the loop, so the loop also stops at an element with a nonzero status and a zero pointer.
        /// Two native selects run per element. If arg_piErrStore is 0 at the end because nothing
        /// was read, arg_sDefault is returned.
        /// </summary>
        public String[] getStringCryptArray(string arg_sName, string[] arg_sDefault, ref Int32 arg_piErrStore)
        {
            if (!isData()) return arg_sDefault;
            String[] sTmpArr = null;
            try
            {
                int iIndex = 0, iTest = 0;
                System.Collections.ArrayList alStringArray = new System.Collections.ArrayList();
                arg_piErrStore = 0;
                while (getStringCrypt(arg_sName, null, ref iTest, iIndex) != null)
                {
                    alStringArray.Add(getStringCrypt(arg_sName, null, ref arg_piErrStore, iIndex));
                    iIndex += 1;
                };
                sTmpArr = new string[alStringArray.Count];
                sTmpArr = (string[])alStringArray.ToArray(typeof(string));
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_sDefault;
            return sTmpArr;
        }

        /// <summary>
        /// Reads count = getMemberCount(name) elements with getStringCrypt and a null default, so
        /// an unreadable index leaves null in its slot instead of aborting. arg_piErrStore keeps
        /// only the last element's status, and if that is zero, arg_sDefault replaces the whole
        /// array.
        /// </summary>
        public String[] getStringCryptArray2(string arg_sName, string[] arg_sDefault, ref Int32 arg_piErrStore)
        {
            if (!isData()) return arg_sDefault;
            String[] arSting = null;
            try
            {
                arSting = new string[getMemberCount(arg_sName)];
                for (int index = 0; index < arSting.Length; index++)
                    arSting[index] = getStringCrypt(arg_sName, null, ref arg_piErrStore, index);
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (arg_piErrStore == 0) return arg_sDefault;
            return arSting;
        }

        public bool getFile(string arg_sName, string arg_sFileName, ref Int32 arg_piErrStore)
        {
            return getFile(arg_sName, arg_sFileName, ref arg_piErrStore, 0);
        }
        /// <summary>
        /// Passes the file name and the member name as ANSI buffers to FoamArraySelectFileByName
        /// for index arg_iIndex. It returns whether the status was nonzero. arg_piErrStore is never
        /// written, and there is no try/catch, so a native or marshalling exception reaches the
        /// caller.
        /// </summary>
        public bool getFile(string arg_sName, string arg_sFileName, ref Int32 arg_piErrStore, Int32 arg_iIndex)
        {
            bool b = false;
            if (isData())
            {
                nint sTmpPath, sTmpName;
                sTmpPath = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sFileName);
                sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                int iRetval =  FoamArraySelectFileByName(sTmpPath, sTmpName, arg_iIndex, m_hData, NULLDataUnit);

                System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpPath);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);

                b = (0 != iRetval);
            }
            return b;
        }

        /// <summary>
        /// Public start of a member walk. The caller sets arg_pEnum to NULLEnumHandle first and
        /// passes the same variable to getNextElement. arg_sMemberName receives a managed copy of
        /// the name, and FoamTypeInvalid means no member, no handle or an exception.
        /// </summary>
        public FOAM_DATA_TYPE getFirstElement(ref string arg_sMemberName, ref nint arg_pEnum)
        {
            if (isData())
                try
                {
                    nint sTmpName = System.IntPtr.Zero;
                    FOAM_DATA_TYPE t = FoamGetFirstElement(m_hData, ref sTmpName, ref arg_pEnum);
                    // PtrToStringAnsi turns a zero name pointer into null, so arg_sMemberName is
                    // null when there is no member to report.
                    arg_sMemberName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi( sTmpName );
                    return t;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return FOAM_DATA_TYPE.FoamTypeInvalid;
        }

        /// <summary>
        /// Continues from arg_pNext. m_hData is only checked for being nonzero, because the native
        /// call works from the enumerator alone. copyElementFrom calls this until it gets
        /// FoamTypeInvalid.
        /// </summary>
        public FOAM_DATA_TYPE getNextElement(ref String arg_ppMemberName, ref nint arg_pNext)
        {
            if (isData())
                try
                {
                    nint sTmpName = System.IntPtr.Zero;
                    FOAM_DATA_TYPE t = FoamGetNextElement(ref sTmpName, ref arg_pNext);
                    arg_ppMemberName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi( sTmpName );
                    return t;
                }
                catch(Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return FOAM_DATA_TYPE.FoamTypeInvalid;
        }

        /// <summary>
        /// Returns the first index set for the member and fills arg_pNext for getNextIndex. -1
        /// means no index, no handle or an exception. isElementSet and copyElementFrom start their
        /// index walks here.
        /// </summary>
        public Int32 getFirstIndex(string arg_sMemberName, ref nint arg_pNext)
        {
            if (isData())
                try
                {
                    nint sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi( arg_sMemberName );
                    Int32 i = FoamGetFirstIndex(m_hData, sTmpName, ref arg_pNext);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);
                    return i;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return -1;
        }
        /// <summary>
        /// arg_sMemberName is not used, because getFirstIndex fixed the member and its state lives
        /// in arg_pNext. Returns -1 when the walk ends or a call fails.
        /// </summary>
        public Int32 getNextIndex(string arg_sMemberName, ref nint arg_pNext)
        {
            if (isData())
                try
                {
                    return FoamGetNextIndex(ref arg_pNext);
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return -1;
        }

        /// <summary>
        /// Returns the member's type, or FoamTypeInvalid with no handle or on an exception.
        /// copyElementFrom reads FoamTypeInvalid as "the member is not there".
        /// </summary>
        public FOAM_DATA_TYPE getElementType(string arg_sMemberName)
        {
            if (isData())
                try
                {
                    nint sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi( arg_sMemberName );
                    FOAM_DATA_TYPE t = FoamGetElementType(m_hData, sTmpName);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);
                    return t;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return FOAM_DATA_TYPE.FoamTypeInvalid;
        }

        internal static string getCorrectMemberName(string arg_sFuzzyMemberName, Int32 arg_iFuzzyIndex, ref Int32 arg_riCorrectIndexStorage)
        {
            // Splits an optional trailing [...] from a member name. It returns null for an empty
            // name, and for a name that ends in ']' without a '[' after its first character, e.g.
            // "[3]" or "a]". Any other name comes back unchanged, with arg_iFuzzyIndex stored in
            // arg_riCorrectIndexStorage. A null name throws on Length.
            // With arg_iFuzzyIndex -1 the index is the bracket text; one that is no number ("a[x]") gives null.
            if (arg_sFuzzyMemberName.Length > 0)
            {
                string sRetval = arg_sFuzzyMemberName;
                if(arg_sFuzzyMemberName.LastIndexOf(']') == arg_sFuzzyMemberName.Length - 1)
                {
                    if( arg_sFuzzyMemberName.LastIndexOf('[') >= 0)
                    {
                        int iTmeIndex;
                        if ((iTmeIndex = arg_sFuzzyMemberName.LastIndexOf('[')) > 0)
                        {
                            // Trace for "arr[12]" with index -1: '[' is at position 3, sRetval
                            // becomes "arr" plus '\0', and Substring(4, 7 - 3 - 2 = 2) gives "12",
                            // stored as index 12. With ("arr[12]", 3) the name is cut the same way
                            // but the index stays 3. The appended '\0' ends the ANSI buffer made
                            // from the name, so native code reads "arr", but the managed string no
                            // longer equals the input.
                            sRetval = arg_sFuzzyMemberName.Substring(0, iTmeIndex) + '\0';
                            if (arg_iFuzzyIndex == -1)
                            {
                                if (!Int32.TryParse(arg_sFuzzyMemberName.Substring(iTmeIndex + 1, arg_sFuzzyMemberName.Length - iTmeIndex - 2), out arg_iFuzzyIndex))
                                    return null;
                            }
                        }
                        else
                            return null;
                    }
                    else
                        return null;
                }
                arg_riCorrectIndexStorage = arg_iFuzzyIndex;
                return sRetval;
            }
            else
                return null;
        }

        /// <summary>
        /// Opens a CsFoamConnection on "file/" plus the name and sends the unit through it. The
        /// unit is passed in a new non-owning CsFoamDataUnit, so disposing that wrapper leaves
        /// m_hData alive. Returns the send result, or false when the connection is not ok.
        /// </summary>
        public bool writeData(string arg_sFileName)
        {
            bool b = false;
            if (isData() && arg_sFileName != null && arg_sFileName.Length > 0)
            {
                // An existing file is deleted only when this wrapper holds data and the name is
                // not empty.
                if (System.IO.File.Exists(arg_sFileName)) System.IO.File.Delete(arg_sFileName);
            }
            CsFoamConnection oCon = new CsFoamConnection("file/" + arg_sFileName);

            if (oCon.isOk())
            {
                // The extra wrapper is needed because sendData takes a CsFoamDataUnit by ref.
                // Passing this wrapper itself would expose its own fields to that call.
                CsFoamDataUnit a = new CsFoamDataUnit(m_hData);
                b = oCon.sendData(ref a);
                oCon.disconnectFromServer();
            }

            return b;
        }
        /// <summary>
        /// Returns FoamPackArray's result as the member's count, and 0 with no handle or on an
        /// exception. The native call runs every time, including the calls in setStringArray whose
        /// result is dropped.
        /// </summary>
        public Int32 getMemberCount(string arg_sMemberName)
        {
            if (isData())
                try
                {
                    nint sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sMemberName);
                    Int32 i = FoamPackArray(m_hData, sTmpName);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);
                    return i;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return 0;
        }
        #endregion

        #region Data modification and management
        /// <summary>
        /// resetObject runs first, so an owned earlier unit is freed before the new one replaces
        /// it. On success m_bAutodelete is set and this wrapper becomes the owner. On failure
        /// m_hData stays zero and the flag is unchanged.
        /// </summary>
        public bool createDataUnit()
        {
            resetObject();
            try
            {
                nint foamHandle = FoamCreateDataUnit();
                m_hData = foamHandle;
            }
            catch (Exception e)
            {
                if (DisplayErrors)
                    CsFec.DisplayError(e);
            }
            if (isData())
            {
                m_bAutodelete = true;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Frees the handle only when it is owned, but always zeroes it. m_bAutodelete is left as
        /// it was, so after setDataUnit an owning wrapper also owns the next handle it gets.
        /// getSubUnit and insertElementAsSubUnit clear AutoDelete so that borrowed handles are not
        /// freed.
        /// </summary>
        public void resetObject()
        {
            if (isData())
            {
                if (m_bAutodelete)
                {
                    try
                    {
                        FoamFreeDataUnit(m_hData);
                    }
                    catch (Exception e)
                    {
                        if (DisplayErrors)
                            CsFec.DisplayError(e);
                    }
                }
                unsetDataUnit();
            }
        }

        /// <summary>
        /// Releases the current handle as resetObject decides, then takes arg_oDataUnit under the
        /// existing m_bAutodelete value. Passing zero leaves the wrapper empty.
        /// </summary>
        public void setDataUnit(nint arg_oDataUnit)
        {
            resetObject();
            m_hData = arg_oDataUnit;
        }
        /// <summary>
        /// Drops the handle without freeing it. Constructors call this to start empty, and
        /// resetObject calls it after any free.
        /// </summary>
        public void unsetDataUnit()
        {
            m_hData = System.IntPtr.Zero;
        }

        public bool removeElement(string arg_sName)
        {
            return removeElement(arg_sName, 0);
        }
        /// <summary>
        /// Removes one index of a member. Returns true on a nonzero native status, and false with
        /// no handle or on an exception.
        /// </summary>
        public bool removeElement(string arg_sName, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamRemove(Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch(Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        /// <summary>
        /// Turns a string into a unit handle through FoamReadBuffer. Null or empty text returns
        /// NULLDataUnit without a native call, and so does any exception, with no error display.
        /// The handle comes back raw; wrapping it with CsFoamDataUnit(handle, true) lets Dispose
        /// free it.
        /// </summary>
        public static nint createDataUnitFromBuffer(string arg_sBuffer)
        {
            if (String.IsNullOrEmpty(arg_sBuffer))
                return NULLDataUnit;
            nint sTbb = NULLDataUnit;
            try
            {
                nint sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sBuffer);
                sTbb = FoamReadBuffer(sTmpName);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);
                return sTbb;
            }
            catch
            {
                sTbb = NULLDataUnit;
                return sTbb;
            }
        }

        public nint createSubUnit(string arg_sName)
        {
            return createSubUnit(arg_sName, 0);
        }
        /// <summary>
        /// Creates a sub-unit at name[index] and returns its handle raw, with no wrapper and no
        /// ownership. Returns NULLDataUnit with no handle or on an exception.
        /// </summary>
        public nint createSubUnit(string arg_sName, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    nint sTbb = FoamCreateSubUnit(sTmpName, arg_iIndex, m_hData);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);
                    return sTbb;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return NULLDataUnit;
        }

        public bool insertElementAsSubUnit(ref CsFoamDataUnit arg_roElement, string arg_sName)
        {
            return insertElementAsSubUnit(ref arg_roElement, arg_sName, 0);
        }

        /// <summary>
        /// Puts arg_roElement's unit under arg_sName[arg_iIndex] of this unit. Its AutoDelete is
        /// cleared first, so the setDataUnit below does not free the handle just passed to native
        /// code. Afterwards the element wrapper points at the returned handle without owning it.
        /// Returns false when either side holds no handle or the native result is zero.
        /// </summary>
        public bool insertElementAsSubUnit(ref CsFoamDataUnit arg_roElement, string arg_sName, Int32 arg_iIndex)
        {
            if (isData() && arg_roElement.isData())
            {
                arg_roElement.m_bAutodelete = false;
                try
                {
                    nint sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    nint hTmpUnit = FoamInsertAsSubUnit(sTmpName, arg_iIndex, m_hData, arg_roElement.getDataUnit());
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);
                    if (isData(hTmpUnit))
                    {
                        arg_roElement.setDataUnit(hTmpUnit);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            }
            return false;
        }

        /// <summary>
        /// Frees an owned current unit first, then duplicates the source's handle and owns the
        /// copy. An empty source leaves this wrapper empty and returns false, and the source
        /// wrapper is never changed.
        /// </summary>
        public bool dupDataUnit(CsFoamDataUnit arg_oSource)
        {
            resetObject();
            if (arg_oSource.isData())
            {
                try
                {
                    m_hData = FoamDupDataUnit(arg_oSource.getDataUnit());
                    if (isData())
                    {
                        m_bAutodelete = true;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            }
            return false;
        }
        #endregion

        #region Set functions
        public bool setBool(string arg_sName, bool arg_bValue)
        {
            return setBool(arg_sName, arg_bValue, 0);
        }
        /// <summary>
        /// Writes the value at index arg_iIndex. This setter and the scalar setters below return
        /// true on a nonzero native status, and false with no handle or on a caught exception.
        /// </summary>
        public bool setBool(string arg_sName, bool arg_bValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetBool(arg_bValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setChar(string arg_sName, char arg_cValue)
        {
            return setChar(arg_sName, arg_cValue, 0);
        }
        /// <summary>
        /// The char goes through the Ansi marshalling of FoamSetChar, so one byte reaches native
        /// code.
        /// </summary>
        public bool setChar(string arg_sName, char arg_cValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetChar(arg_cValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setUChar(string arg_sName, byte arg_cValue)
        {
            return setUChar(arg_sName, arg_cValue, 0);
        }
        public bool setUChar(string arg_sName, byte arg_cValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetUChar(arg_cValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setShort(string arg_sName, Int16 arg_wValue)
        {
            return setShort(arg_sName, arg_wValue, 0);
        }
        public bool setShort(string arg_sName, Int16 arg_wValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetShort(arg_wValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setUShort(string arg_sName, UInt16 arg_wValue)
        {
            return setUShort(arg_sName, arg_wValue, 0);
        }
        public bool setUShort(string arg_sName, UInt16 arg_wValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetUShort(arg_wValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setLong(string arg_sName, Int32 arg_lValue)
        {
            return setLong(arg_sName, arg_lValue, 0);
        }
        public bool setLong(string arg_sName, Int32 arg_lValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetLong(arg_lValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setULong(string arg_sName, UInt32 arg_lValue)
        {
            return setULong(arg_sName, arg_lValue, 0);
        }
        public bool setULong(string arg_sName, UInt32 arg_lValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetULong(arg_lValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setLongLong(string arg_sName, Int64 arg_llValue)
        {
            return setLongLong(arg_sName, arg_llValue, 0);
        }
        public bool setLongLong(string arg_sName, Int64 arg_llValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetLongLong(arg_llValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setULongLong(string arg_sName, UInt64 arg_llValue)
        {
            return setULongLong(arg_sName, arg_llValue, 0);
        }
        public bool setULongLong(string arg_sName, UInt64 arg_llValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetULongLong(arg_llValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setFloat(string arg_sName, float arg_fValue)
        {
            return setFloat(arg_sName, arg_fValue, 0);
        }
        public bool setFloat(string arg_sName, float arg_fValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetFloat(arg_fValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setDouble(string arg_sName, double arg_dValue)
        {
            return setDouble(arg_sName, arg_dValue, 0);
        }
        public bool setDouble(string arg_sName, double arg_dValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetDouble(arg_dValue, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setString(string arg_sName, string arg_sValue)
        {
            return setString(arg_sName, arg_sValue, 0);
        }

        /// <summary>
        /// Null and empty values are both sent as "\0". StringToHGlobalAnsi(null) would give a zero
        /// pointer, while "\0" gives a buffer whose first byte ends the C string, so native code
        /// gets a valid empty string.
        /// </summary>
        public bool setString(string arg_sName, string arg_sValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Value = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(String.IsNullOrEmpty( arg_sValue ) ? "\0" : arg_sValue);
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetString(Value, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Value);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }

            return false;
        }
        /// <summary>
        /// Replaces a string array. It removes indices 0 to count - 1 as reported by
        /// getMemberCount, calls getMemberCount again without using the result, then writes the
        /// non-null values at consecutive indices: {"a", null, "b"} becomes index 0 "a" and index 1
        /// "b". Only the last setString result is returned. A null array returns false before
        /// anything is removed; an empty one clears and returns true.
        /// </summary>
        public bool setStringArray(string arg_sName, string[] arg_sValues)
        {
            int iIndex = 0;
            bool bRetval = true;
            if (arg_sValues == null)
                return false;

            int iElementCount = getMemberCount(arg_sName);
            for (iIndex = 0; iIndex < iElementCount; iIndex++)
                removeElement(arg_sName, iIndex);

            getMemberCount(arg_sName);
            iIndex = 0;
            foreach (string pzChars in arg_sValues)
            {
                if (pzChars != null)
                    bRetval = setString(arg_sName, pzChars, iIndex++);
            }
            return bRetval;
        }

        /// <summary>
        /// params form of setStringArray: setStringArray2(name, "a", "b") passes the same array as
        /// setStringArray(name, new[] { "a", "b" }).
        /// </summary>
        public bool setStringArray2(string arg_sName, params string[] arg_sValues)
        {
            return setStringArray(arg_sName, arg_sValues);
        }
        public bool setStringCrypt(string arg_sName, string arg_sValue)
        {
            return setStringCrypt(arg_sName, arg_sValue, 0);
        }
        /// <summary>
        /// Same handling as setString, through FoamSetStringCrypt. Null or empty values are sent as
        /// "\0".
        /// </summary>
        public bool setStringCrypt(string arg_sName, string arg_sValue, Int32 arg_iIndex)
        {
            if (isData())
                try
                {
                    nint Value = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(String.IsNullOrEmpty( arg_sValue ) ? "\0" : arg_sValue);
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetStringCrypt(Value, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Value);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        /// <summary>
        /// Crypt twin of setStringArray, with the same removal, the same skipping of nulls and the
        /// same return of only the last result.
        /// </summary>
        public bool setStringArrayCrypt(string arg_sName, string[] arg_sValues)
        {
            int iIndex = 0;
            bool bRetval = true;
            if (arg_sValues == null)
                return false;

            int iElementCount = getMemberCount(arg_sName);
            for (iIndex = 0; iIndex < iElementCount; iIndex++)
                removeElement(arg_sName, iIndex);

            getMemberCount(arg_sName);
            iIndex = 0;
            foreach (string pzChars in arg_sValues)
            {
                if (pzChars != null)
                    bRetval = setStringCrypt(arg_sName, pzChars, iIndex++);
            }
            return bRetval;
        }
        public bool setStringArray2Crypt(string arg_sName, params string[] arg_sValues)
        {
            return setStringArrayCrypt(arg_sName, arg_sValues);
        }
        public bool setBin(string arg_sName, byte[] bindata)
        {
            return setBin(arg_sName, bindata, 0);
        }
        /// <summary>
        /// Sends the whole array with its Length as the byte count. A null array returns false, and
        /// an empty one is sent with length 0.
        /// </summary>
        public bool setBin(string arg_sName, byte[] bindata, Int32 arg_iIndex)
        {
            Int32 lenSrc;
            if (isData())
                try
                {
                    if (bindata == null)
                        return false;
                    lenSrc = bindata.Length;
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetBin(bindata, lenSrc, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setBinCrypt(string arg_sName, byte[] bindata)
        {
            return setBinCrypt(arg_sName, bindata, 0);
        }

        /// <summary>
        /// Same as setBin, through FoamSetBinCrypt. A null array returns false.
        /// </summary>
        public bool setBinCrypt(string arg_sName, byte[] bindata, Int32 arg_iIndex)
        {
            Int32 lenSrc;
            if (isData())
                try
                {
                    if (bindata == null)
                        return false;
                    lenSrc = bindata.Length;
                    nint Name = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);
                    bool b = (0 != FoamSetBinCrypt(bindata, lenSrc, Name, arg_iIndex, m_hData));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Name);
                    return b;
                }
                catch (Exception e)
                {
                    if (DisplayErrors)
                        CsFec.DisplayError(e);
                }
            return false;
        }

        public bool setFile(string arg_sName, string arg_sFileName)
        {
            return setFile(arg_sName, arg_sFileName, 0);
        }
        /// <summary>
        /// Passes the file name and member name to FoamSetFileByName and returns whether the status
        /// was nonzero. Like getFile it has no try/catch, so exceptions reach the caller. With no
        /// handle it returns false at once.
        /// </summary>
        public bool setFile(string arg_sName, string arg_sFileName, Int32 arg_iIndex)
        {
            if (!isData()) return false;
            nint sTmpPath = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sFileName);
            nint sTmpName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(arg_sName);

            bool b = (0 != FoamSetFileByName(sTmpPath, sTmpName, arg_iIndex, m_hData));

            System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpPath);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(sTmpName);
            return b;
        }

        /// <summary>
        /// Index -1 means every index, unless the name carries [n], which getCorrectMemberName
        /// turns into that single index.
        /// </summary>
        public bool copyElementFrom(ref CsFoamDataUnit arg_roSource, string arg_sMemberName)
        {
            return copyElementFrom(ref arg_roSource, arg_sMemberName, -1);
        }
        /// <summary>
        /// Copies members from arg_roSource into this unit. A null name copies every source member
        /// in turn and stops at the first failure. Otherwise copyElementFrom(src, "v") copies all
        /// indices of v, and copyElementFrom(src, "v[2]") copies only index 2. A destination member
        /// of another type is removed first, and structs are merged recursively. False means the
        /// member is missing in the source, its type has no case, or a nested copy failed.
        /// </summary>
        public bool copyElementFrom(ref CsFoamDataUnit arg_roSource, string arg_sMemberName, Int32 arg_iIndex)
        {
            if (arg_sMemberName == null)
            {
                string sMatchedMemberName = null;
                nint pEnum = NULLEnumHandle;
                FOAM_DATA_TYPE t = arg_roSource.getFirstElement(ref sMatchedMemberName, ref pEnum);
                while (t != FOAM_DATA_TYPE.FoamTypeInvalid)
                {
                    // Recurses with index -1, so each member is copied at all its indices.
                    if (!copyElementFrom(ref arg_roSource, sMatchedMemberName))
                        return false;
                    t = arg_roSource.getNextElement(ref sMatchedMemberName, ref pEnum);
                }
                return true;
            }
            else
            {
                Int32 iCorrectIndex = arg_iIndex;
                string sTrunctMemberName;
                if ((sTrunctMemberName = getCorrectMemberName(arg_sMemberName, iCorrectIndex, ref iCorrectIndex)) != null)
                {
                    // A member missing from the source (FoamTypeInvalid) makes the method return
                    // false without touching this unit.
                    FOAM_DATA_TYPE t1 = arg_roSource.getElementType(sTrunctMemberName);
                    if (t1 != FOAM_DATA_TYPE.FoamTypeInvalid)
                    {
                        bool b = true;
                        FOAM_DATA_TYPE t2 = getElementType(sTrunctMemberName);
                        if (t2 != FOAM_DATA_TYPE.FoamTypeInvalid)
                        {
                            // A type clash is cleared by removeElement with index -1 before any
                            // value is written. A member of the same type is overwritten index by
                            // index instead.
                            if (t2 != t1)
                            {
                                removeElement(sTrunctMemberName, -1);
                            }
                        }
                        // All-indices path: each source index is copied by a recursive call with
                        // that index. The walk stops at the first failed index, and b carries the
                        // result out.
                        if (iCorrectIndex == -1)
                        {
                            nint pEnum = NULLEnumHandle;
                            Int32 idx = arg_roSource.getFirstIndex(sTrunctMemberName, ref pEnum);
                            while ((idx != -1) && b)
                            {
                                b = copyElementFrom(ref arg_roSource, sTrunctMemberName, idx);
                                idx = arg_roSource.getNextIndex(sTrunctMemberName, ref pEnum);
                            }
                        }
                        else
                        {
                            // The single-index path reads with a neutral default (false, ' ', 0,
                            // 0.0 or null) and writes the result at the same index. Neither the
                            // read status nor the setter's result is checked, so b stays true
                            // here, and a failed read writes the default.
                            Int32 piInternalStore = 0;
                            switch (t1)
                            {
                                case FOAM_DATA_TYPE.FoamTypeBool:
                                    {
                                        setBool(sTrunctMemberName, arg_roSource.getBool(sTrunctMemberName, false, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeChar:
                                    {
                                        setChar(sTrunctMemberName, arg_roSource.getChar(sTrunctMemberName, ' ', ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeShort:
                                    {
                                        setShort(sTrunctMemberName, arg_roSource.getShort(sTrunctMemberName, 0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeUShort:
                                    {
                                        setUShort(sTrunctMemberName, arg_roSource.getUShort(sTrunctMemberName, 0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeLong:
                                    {
                                        setLong(sTrunctMemberName, arg_roSource.getLong(sTrunctMemberName, 0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeULong:
                                    {
                                        setULong(sTrunctMemberName, arg_roSource.getULong(sTrunctMemberName, 0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeLongLong:
                                    {
                                        setLongLong(sTrunctMemberName, arg_roSource.getLongLong(sTrunctMemberName, 0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeULongLong:
                                    {
                                        setULongLong(sTrunctMemberName, arg_roSource.getULongLong(sTrunctMemberName, 0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeFloat:
                                    {
                                        setFloat(sTrunctMemberName, arg_roSource.getFloat(sTrunctMemberName, (float)0.0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeDouble:
                                    {
                                        setDouble(sTrunctMemberName, arg_roSource.getDouble(sTrunctMemberName, 0.0, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                case FOAM_DATA_TYPE.FoamTypeString:
                                    {
                                        setString(sTrunctMemberName, arg_roSource.getString(sTrunctMemberName, null, ref piInternalStore, iCorrectIndex), iCorrectIndex);
                                        break;
                                    }
                                // The source sub-unit handle is borrowed through non-owning
                                // wrappers. If this unit has no sub-unit at that place, the
                                // source's sub-unit handle itself goes to insertElementAsSubUnit.
                                // Otherwise each member of the source sub-unit is merged into the
                                // existing one with copyElementFrom(..., -1), stopping at the
                                // first failure.
                                case FOAM_DATA_TYPE.FoamTypeStruct:
                                    {
                                        CsFoamDataUnit oSrc = new CsFoamDataUnit(arg_roSource.getSubUnit(sTrunctMemberName, iCorrectIndex));
                                        if (oSrc.isData())
                                        {
                                            CsFoamDataUnit oDest = new CsFoamDataUnit( getSubUnit(sTrunctMemberName, iCorrectIndex) );
                                            if( ! oDest.isData() )
                                            {
                                                insertElementAsSubUnit(ref oSrc, sTrunctMemberName, iCorrectIndex);
                                            }
                                            else
                                            {

                                                nint pEnum = NULLEnumHandle;
                                                string pzName = null;
                                                FOAM_DATA_TYPE t = oSrc.getFirstElement(ref pzName,ref pEnum);
                                                while((t != FOAM_DATA_TYPE.FoamTypeInvalid) && b)
                                                {
                                                    b = oDest.copyElementFrom(ref oSrc, pzName , -1 );
                                                    t = oSrc.getNextElement(ref pzName, ref pEnum );
                                                }
                                            }
                                        }
                                        else
                                            b = false;
                                        break;
                                    }
                                // Types without a case, such as FoamTypeUChar,
                                // FoamTypeStringCrypt, FoamTypeFile, FoamTypeBin and
                                // FoamTypeDataUnit, make a single-index copy return false.
                                default:
                                    b = false;
                                    break;
                            }
                        }
                        if (sTrunctMemberName != arg_sMemberName)
                            sTrunctMemberName = null;

                        return b;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false for a null or empty name, or for a file that does not exist. Otherwise it
        /// opens a CsFoamConnection on "file/" plus the name and returns what receiveData(this)
        /// reports. Nothing is read when the connection is not ok.
        /// </summary>
        public bool readData(string arg_sFileName)
        {
            bool b = false;
            if (arg_sFileName != null && arg_sFileName.Length > 0)
            {
                if (!System.IO.File.Exists(arg_sFileName))
                    return false;
                CsFoamConnection oCon = new CsFoamConnection("file/" + arg_sFileName);
                if (oCon.isOk())
                {
                    b = oCon.receiveData(this);
                    oCon.disconnectFromServer();
                }
            }
            return b;
        }
        #endregion
    }
}
