using System;
using System.IO;
using System.Runtime.InteropServices;

namespace foam_cswrapper
{
  public class CsFoamConnection : IDisposable 
  {
    #region Local Functions

#region Foam 32-bit calls
    [DllImport("foam", EntryPoint = "FoamListen")]
    private static extern IntPtr Foam32Listen(IntPtr pInterface, IntPtr pCB, IntPtr pArg, Int32 lFlags);
    [DllImport("foam64", EntryPoint = "FoamListen")]
    private static extern IntPtr Foam64Listen(IntPtr pInterface, IntPtr pCB, IntPtr pArg, Int32 lFlags);

    [DllImport("foam", EntryPoint = "FoamConnect")]
    private static extern IntPtr Foam32Connect(IntPtr pDest);
    [DllImport("foam64", EntryPoint = "FoamConnect")]
    private static extern IntPtr Foam64Connect(IntPtr pDest);

    [DllImport("foam", EntryPoint = "FoamConnectTcpTimeout")]
    private static extern IntPtr Foam32ConnectTcpTimeout(IntPtr pDest, UInt32 to_msec);
    [DllImport("foam64", EntryPoint = "FoamConnectTcpTimeout")]
    private static extern IntPtr Foam64ConnectTcpTimeout(IntPtr pDest, UInt32 to_msec);

    [DllImport("foam", EntryPoint = "FoamDisconnect")]
    private static extern Int32 Foam32Disconnect(IntPtr hCon);
    [DllImport("foam64", EntryPoint = "FoamDisconnect")]
    private static extern Int32 Foam64Disconnect(IntPtr hCon);

    [DllImport("foam", EntryPoint = "FoamClientBreak")]
    internal static extern Int32 Foam32ClientBreak(IntPtr hCon);
    [DllImport("foam64", EntryPoint = "FoamClientBreak")]
    private static extern Int32 Foam64ClientBreak(IntPtr hCon);

    [DllImport("foam", EntryPoint = "FoamGetLocalPort")]
    private static extern UInt16 Foam32GetLocalPort(IntPtr hCon);
    [DllImport("foam64", EntryPoint = "FoamGetLocalPort")]
    private static extern UInt16 Foam64GetLocalPort(IntPtr hCon);

    [DllImport("foam", EntryPoint = "FoamGetLocalName")]
    private static extern IntPtr Foam32GetLocalName(IntPtr hCon);
    [DllImport("foam64", EntryPoint = "FoamGetLocalName")]
    private static extern IntPtr Foam64GetLocalName(IntPtr hCon);

    [DllImport("foam", EntryPoint = "FoamReceive")]
    private static extern IntPtr Foam32Receive(IntPtr hCon);
    [DllImport("foam64", EntryPoint = "FoamReceive")]
    private static extern IntPtr Foam64Receive(IntPtr hCon);

    [DllImport("foam", EntryPoint = "FoamReceiveTimeout")]
    private static extern IntPtr Foam32ReceiveTimeout(IntPtr hCon, UInt32 ulSecs);
    [DllImport("foam64", EntryPoint = "FoamReceiveTimeout")]
    private static extern IntPtr Foam64ReceiveTimeout(IntPtr hCon, UInt32 ulSecs);

    [DllImport("foam", EntryPoint = "FoamSend")]
    private static extern Int32 Foam32Send(IntPtr hCon, IntPtr hData);
    [DllImport("foam64", EntryPoint = "FoamSend")]
    private static extern Int32 Foam64Send(IntPtr hCon, IntPtr hData);
#endregion

    static Boolean bIs64Initialized = false;
    static Boolean bIs64Bit = false;

    public static IntPtr NULLConnection = IntPtr.Zero;
    /// <summary>
    /// Picks between the "foam" and "foam64" imports from the pointer size, 4 bytes or 8. The
    /// result is computed once and cached. Each DllImport binds on its first call, so only the
    /// library that matches the process has to be present.
    /// </summary>
    static Boolean Is64Bit
    { 
      get {
        if (bIs64Initialized == false) 
        {
          bIs64Initialized = true;
          //determine 64-bit from sizeof pointer, works pretty well
          if (Marshal.SizeOf(typeof(IntPtr)) == 4)
          {
            bIs64Bit = false;
          }
          else if (Marshal.SizeOf(typeof(IntPtr)) == 8)
          {
            bIs64Bit = true;
          }
        }
        return bIs64Bit;
      }
	}

    internal static IntPtr FoamListen(IntPtr pInterface, IntPtr pCB, IntPtr pArg, Int32 lFlags)
    {
      if (Is64Bit) return Foam64Listen(pInterface, pCB, pArg, lFlags);
      else return Foam32Listen(pInterface, pCB, pArg, lFlags);
    }
    internal static IntPtr FoamConnect(IntPtr pDest)
    {
	  if (Is64Bit) return Foam64Connect(pDest);
	  else return Foam32Connect(pDest);
    }

    internal static IntPtr FoamConnectTcpTimeout(IntPtr pDest, UInt32 to_msec)
    {
	  if (Is64Bit) return Foam64ConnectTcpTimeout(pDest, to_msec);
	  else return Foam32ConnectTcpTimeout(pDest, to_msec);
    }

    internal static Int32 FoamDisconnect(IntPtr hCon)
    {
      if (Is64Bit) return Foam64Disconnect(hCon);
	  else return Foam32Disconnect(hCon);
    }
    internal static Int32 FoamClientBreak(IntPtr hCon)
    {
      if (Is64Bit) return Foam64ClientBreak(hCon);
      else return Foam32ClientBreak(hCon);
    }
    internal static UInt16 FoamGetLocalPort(IntPtr hCon)
    {
      if (bIs64Bit) return Foam64GetLocalPort(hCon);
      else return Foam32GetLocalPort(hCon);
    }
    internal static IntPtr FoamGetLocalName(IntPtr hCon)
    {
      if (bIs64Bit) return Foam64GetLocalName(hCon);
      else return Foam32GetLocalName(hCon);
    }

    internal static IntPtr FoamReceive(IntPtr hCon)
    {
      if (Is64Bit) return Foam64Receive(hCon);
      else return Foam32Receive(hCon);
    }
    internal static IntPtr FoamReceiveTimeout(IntPtr hCon, UInt32 ulSecs)
    {
      if (Is64Bit) return Foam64ReceiveTimeout(hCon, ulSecs);
      else return Foam32ReceiveTimeout(hCon, ulSecs);
    }
    internal static Int32 FoamSend(IntPtr hCon, IntPtr hData)
    {
      if (Is64Bit) return Foam64Send(hCon, hData);
      else return Foam32Send(hCon, hData);
    }

    #endregion

    #region Constructors and basic stuff
    public CsFoamConnection(IntPtr arg_hCon, Boolean arg_bAutoDisconnect)
    {
      m_hCon = arg_hCon;
      m_bAutoDisconnect = arg_bAutoDisconnect;
    }

    /// <summary>
    /// m_hCon stays zero until connectToServer or startListen succeeds.
    /// </summary>
    public CsFoamConnection(Boolean arg_bAutoDisconnect)
    {
      m_bAutoDisconnect = arg_bAutoDisconnect;
    }

    /// <summary>
    /// Connects immediately with auto-disconnect enabled. The constructor does not throw on
    /// failure, so callers must check isOk afterwards.
    /// </summary>
    public CsFoamConnection(String arg_sClientInterface)
    {
      m_hCon = IntPtr.Zero;
      m_bAutoDisconnect = true;
      connectToServer(arg_sClientInterface);
    }

    /// <summary>
    /// The finalizer goes through the same path, so an auto-disconnect wrapper that is never
    /// disposed still disconnects when it is collected.
    /// </summary>
    ~CsFoamConnection()
    {
      Dispose();
    }

    #region IDisposable Members
    private Boolean disposed = false;
    /// <summary>
    /// The disposed flag makes a repeated Dispose, or Dispose followed by the finalizer, a no-op,
    /// so the handle is disconnected at most once. The handle is disconnected only if this wrapper
    /// was created with auto-disconnect.
    /// </summary>
    public void Dispose()
    {
      //always ok to dispose
      if (disposed == false)
      {
        if (isOk() && m_bAutoDisconnect) FoamDisconnect(m_hCon);
        disposed = true;
      }
    }
    #endregion
    #endregion

    /// <summary>
    /// This flag controls display of FOAM/FEC error messages.
    /// </summary>
    public Boolean bDisplayErrors = false;
    internal Boolean m_bAutoDisconnect = false;

    internal IntPtr m_hCon = IntPtr.Zero;

    public UInt16 Port
    {
      get { return m_Port; }
    }
    internal UInt16 m_Port = 0;

    public String IpAddress
    {
      get { return m_Ip; }
    }
    internal String m_Ip = null;

    #region Listener functions
    public delegate Int32 OnConnectDelegate(String sConn, Object oConn, Object pArg);

    /// <summary>
    /// The native side passes the connection string as a pointer to a pointer, hence the ref
    /// IntPtr.
    /// </summary>
    private delegate Int32 FOAM_ON_CONNECT(ref IntPtr szConn, IntPtr hCon, IntPtr pArg);

    // Callbacks handed to the native listener are kept alive here.
    private FOAM_ON_CONNECT m_delFoamOnConnect = null;
    private OnConnectDelegate m_delOnConnect = null;

    /// <summary>
    /// @eng Start a listener on the specified interface . 
    /// </summary>
    /// @par Usage
    /// \code
    ///   csFoamCon.startListen("localhost:6025", 
    ///		                   new CsFoamConnection.OnConnectDelegate(OnConnect));
    /// \endcode
    /// @param arg_sInterface client interface in form "host:port".
    /// @param arg_delOnConnect delegate of callback function that is to be called on 
    /// established connection by a client.
    /// @return Success (true)
    public Boolean startListen(String arg_sInterface, OnConnectDelegate arg_delOnConnect)
    {
      // Forwards to the full overload with a fixed pass-through object and flags value. Neither
      // the object nor the flags change which callback receives connections.
      return startListen(arg_sInterface, (Object)42, 4, arg_delOnConnect);
    }
    
    /// <summary>
    /// @eng Start a listener on the specified interface . 
    /// </summary>
    /// @par Usage
    /// \code
    ///   csFoamCon.startListen("localhost:6025", userObject, 4, 
    ///		                   new CsFoamConnection.OnConnectDelegate(OnConnect));
    /// \endcode
    /// @param arg_sInterface client interface in form "host:port".
    /// @param arg_p pass through parameter; it is not forwarded to the callback function.
    /// @param arg_lFlags could be client interface description constant passed to local system
    /// to determine the right interface to be used in case of more interfaces available.
    /// @param arg_delOnConnect delegate of callback function that is to be called on 
    /// established connection by a client.
    /// @return Success (true)
    public Boolean startListen(String arg_sInterface, Object arg_p, Int32 arg_lFlags, OnConnectDelegate arg_delOnConnect)
    {
      // Any existing handle is released before m_hCon is overwritten with the new listener handle.
      this.stopListen();
      try
      {
        IntPtr sInterface = Marshal.StringToHGlobalAnsi(arg_sInterface);

        FOAM_ON_CONNECT foamon = new FOAM_ON_CONNECT(OnFoamConnect_static);
        // The native listener stores this function pointer, so the delegate is kept in a field;
        // without that reference the garbage collector could reclaim it while the listener still
        // calls back into it.
        m_delFoamOnConnect = foamon;
        m_delOnConnect = arg_delOnConnect;
        IntPtr dOnCon = Marshal.GetFunctionPointerForDelegate(foamon);

        // The user's delegate travels to the native side as the raw pArg pointer and returns to
        // OnFoamConnect_static, where it is turned back into a delegate. It is kept alive only
        // through m_delOnConnect.
        IntPtr delOnConnect = Marshal.GetFunctionPointerForDelegate(arg_delOnConnect);

        m_hCon = FoamListen(sInterface, dOnCon, delOnConnect, arg_lFlags);
        
		// The ANSI copy of the interface string is freed right after FoamListen returns, so it is
		// valid only during that call.
		Marshal.FreeHGlobal(sInterface);

        if (this.isOk())
        {
          // Port and address are read only after a valid handle exists. After a failed call they
          // keep their previous values.
          m_Port = (UInt16)FoamGetLocalPort(m_hCon);
          IntPtr pszIP = FoamGetLocalName(m_hCon);
          m_Ip = Marshal.PtrToStringAnsi(pszIP);
        }
      }
      catch (Exception e)
      {
        // Exceptions from marshaling or the native call never propagate. They are passed to the
        // DisplayError hook only when bDisplayErrors is set, and the method then reports failure
        // through isOk.
        if (bDisplayErrors) CsFec.DisplayError(e);
      }
      return this.isOk();
    }

    /// <summary>
    /// Stops to listening on an interface. 
    /// </summary>
    /// <returns>Success (true)</returns>
    public Boolean stopListen()
    {
      if (this.isOk())
      {
        try
        {
          // State is cleared only when the native call reports a positive result. Otherwise the
          // handle, port and address stay as they were and false is returned.
          if (FoamDisconnect(m_hCon) > 0)
          {
            m_hCon = IntPtr.Zero;
            m_Port = 0;
            m_Ip = null;
            return true;
          }
        }
        catch (Exception e)
        {
          if (bDisplayErrors) CsFec.DisplayError(e);
        }
      }
      return false;
    }

    /// <summary>
    /// Runs on every client the listener accepts. arg_p is the function pointer built from the
    /// user's delegate in startListen, not the arg_p object given to startListen. The delegate's
    /// return value goes back to the native listener unchanged.
    /// </summary>
    private static Int32 OnFoamConnect_static(ref IntPtr arg_sConn, IntPtr arg_hCon, IntPtr arg_p)
    {
      // Each accepted client handle gets its own wrapper with auto-disconnect set, so disposing or
      // finalizing that wrapper disconnects the client.
      CsFoamConnection csCon = new CsFoamConnection(arg_hCon, true);
      String sConn = Marshal.PtrToStringAnsi(arg_sConn);
      OnConnectDelegate oConDel = (OnConnectDelegate)Marshal.GetDelegateForFunctionPointer(arg_p, typeof(OnConnectDelegate));
      // The third argument is always null here, so OnConnectDelegate handlers never see a
      // pass-through object.
      if(oConDel != null) return oConDel(sConn, csCon, null);
      return 0;
    }
    #endregion

    #region Connection functions
    /// <summary>
    /// Create a client TCP connection. 
    /// </summary>
    /// <param name="arg_sDestination">String in form "[server]:[port]". 
    /// The server may be a domain name or an IP address.</param>
    /// <returns>True on success</returns>
    public Boolean connectToServer(String arg_sDestination)
    {
      try
      {
         IntPtr pDest = Marshal.StringToHGlobalAnsi(arg_sDestination);
         m_hCon = FoamConnect(pDest);
         Marshal.FreeHGlobal(pDest);
         if (this.isOk()) 
         {
           m_Port = (UInt16)FoamGetLocalPort(m_hCon);
           IntPtr pszIP = FoamGetLocalName(m_hCon);
           m_Ip = Marshal.PtrToStringAnsi(pszIP);
         }
      }
      catch (Exception e)
      {
        if (bDisplayErrors) CsFec.DisplayError(e);
      }
      return this.isOk();
    }
    
    /// <summary>
    /// arg_uiTimeout is in milliseconds, the native to_msec. For example, 5000 waits up to 5
    /// seconds for the TCP connect.
    /// </summary>
    public Boolean connectToServer(String arg_sDestination, UInt32 arg_uiTimeout)
    {
        try
        {
            IntPtr pDest = Marshal.StringToHGlobalAnsi(arg_sDestination);
            m_hCon = FoamConnectTcpTimeout(pDest, arg_uiTimeout);
            Marshal.FreeHGlobal(pDest);
            if (this.isOk())
            {
                m_Port = (UInt16)FoamGetLocalPort(m_hCon);
                IntPtr pszIP = FoamGetLocalName(m_hCon);
                m_Ip = Marshal.PtrToStringAnsi(pszIP);
            }
        }
        catch (Exception e)
        {
            if (bDisplayErrors) CsFec.DisplayError(e);
        }
        return this.isOk();
    }

    /// <summary>
    /// Disconnects from a server.
    /// </summary>
    /// <returns>On success a <b>true</b> value will be returned.</returns>
    public Boolean disconnectFromServer()
    {
      if (this.isOk())
      {
        try
        {
          // Same rule as stopListen: the handle is kept unless the native disconnect returns a
          // positive value.
          if (FoamDisconnect(m_hCon) > 0)
          {
            m_hCon = IntPtr.Zero;
            m_Port = 0;
            m_Ip = null;
            return true;
          }
        }
        catch (Exception e)
        {
          if (bDisplayErrors) CsFec.DisplayError(e);
        }
      }
      return false;
    }

    /// <summary>
    /// Sends break request to FoamService if running.
    /// </summary>
    /// <returns>True if success</returns>
    public Boolean clientBreak()
    {
      if (this.isOk())
      {
        try
        {
          if (FoamClientBreak(m_hCon) > 0) return true;
        }
        catch (Exception e)
        {
          if (bDisplayErrors) CsFec.DisplayError(e);
        }
      }
      return false;
    }

    /// <summary>
    /// Sends a data record to a server side. 
    /// </summary>
    /// <param name="arg_roDataUnit">The reference to a data record to be sent.</param>
    /// <returns>On success a <b>true</b> value will be returned</returns>
    public Boolean sendData(ref CsFoamDataUnit arg_roDataUnit)
    {
      // Nothing is sent unless both the connection is open and the data unit holds a record.
      if (this.isOk() && arg_roDataUnit.isData())
      {
        try
        {
          // FoamSend counts any nonzero return as success, while disconnect and break require a
          // positive value.
          if (FoamSend(m_hCon, arg_roDataUnit.getDataUnit()) != 0) 
          {
            return true;
          }
        }
        catch (Exception e)
        {
          if (bDisplayErrors) CsFec.DisplayError(e);
        }
      }
      return false;
    }

    /// <summary>
    /// Receives a data record from a client side. 
    /// </summary>
    /// <param name="arg_roDataUnit">The reference to a data record to be received.</param>
    /// <returns>On success a <b>true</b> value will be returned</returns>
    public Boolean receiveData(CsFoamDataUnit arg_roDataUnit)
    {
      if (this.isOk())
      {
        arg_roDataUnit.resetObject();
        arg_roDataUnit.AutoDelete = true;
        try
        {
          IntPtr hData = FoamReceive(m_hCon);
          arg_roDataUnit.setDataUnit(hData);

        }
        catch (Exception e)
        {
          if (bDisplayErrors) CsFec.DisplayError(e);
        }
        // As with receiveDataTimeout, the result is taken from the data unit, not from a native
        // return code.
        return arg_roDataUnit.isData();
      }
      return false;
    }

    /// <summary>
    /// The handler is created without auto-disconnect, so disposing it never closes arg_hCon. The
    /// caller stays responsible for the handle.
    /// </summary>
    public virtual CsFoamConnection createConnectionHandler(IntPtr arg_hCon)
    {
      return new CsFoamConnection(arg_hCon, false);
    }

    #endregion

    /// <summary>
    /// Timeout is in seconds, the native ulSecs, unlike connectToServer where it is in
    /// milliseconds. For example, 5 waits up to 5 seconds for a record.
    /// </summary>
    public Boolean receiveDataTimeout(ref CsFoamDataUnit arg_roDataUnit, UInt32 Timeout)
    {
      if (this.isOk())
      {
        // The data unit is reset and set to auto-delete before the received handle is attached, so
        // the received record's lifetime follows the data unit.
        arg_roDataUnit.resetObject();
        arg_roDataUnit.AutoDelete = true;
        try
        {
          arg_roDataUnit.setDataUnit(FoamReceiveTimeout(m_hCon, Timeout));
        }
        catch (Exception e)
        {
          if (bDisplayErrors) CsFec.DisplayError(e);
        }
        // Success is judged by whether the data unit now holds data, so a zero handle from a
        // timeout or failure gives false without an exception.
        return arg_roDataUnit.isData();
      }
      return false;
    }

    /// <summary>
    /// Check the object creation ok. 
    /// </summary>
    /// <returns>True on success</returns>
    public Boolean isOk()
    {
      // A zero handle means "not connected", and every operation checks this first. NULLConnection
      // holds the same zero value.
      if (m_hCon == IntPtr.Zero) return false;
      return true;
    }

    /// <summary>
    /// @eng Get connection handle
    /// @cz Zjisti hodnotu identifikatoru spojeni
    /// </summary>    
    /// <returns>@eng a @cz</returns>
    public IntPtr getConnection() { return m_hCon; }
  }

  public class CsFec
  {
    #region Local Functions

#region Fec 32-bit calls
    [DllImport("foam", EntryPoint = "FecGetErr")]
    private static extern FecErrInf Fec32GetErr();
    [DllImport("foam64", EntryPoint = "FecGetErr")]
    private static extern FecErrInf Fec64GetErr();

    [DllImport("foam", EntryPoint = "FecGetErrText")]
    private static extern IntPtr Fec32GetErrText(FecErrInf Error);
    [DllImport("foam64", EntryPoint = "FecGetErrText")]
    private static extern IntPtr Fec64GetErrText(FecErrInf Error);

    [DllImport("foam", EntryPoint = "FecGetErrMsg")]
    private static extern IntPtr Fec32GetErrMsg();
    [DllImport("foam64", EntryPoint = "FecGetErrMsg")]
    private static extern IntPtr Fec64GetErrMsg();
#endregion

    static Boolean bIs64Initialized = false;
    static Boolean bIs64Bit = false;
    static Boolean Is64Bit
    {
      get
      {
        if (bIs64Initialized == false)
        {
          bIs64Initialized = true;
          //determine 64-bit from sizeof pointer, works pretty well
          if (Marshal.SizeOf(typeof(IntPtr)) == 4)
          {
            bIs64Bit = false;
          }
          else if (Marshal.SizeOf(typeof(IntPtr)) == 8)
          {
            bIs64Bit = true;
          }
        }
        return bIs64Bit;
      }
    }

    internal static FecErrInf FecGetErr()
    {
      if (Is64Bit) return Fec64GetErr();
      else return Fec32GetErr();
    }
    internal static IntPtr FecGetErrText(FecErrInf Error)
    {
      if (Is64Bit) return Fec64GetErrText(Error);
      else return Fec32GetErrText(Error);
    }
    internal static IntPtr FecGetErrMsg()
    {
      if (Is64Bit) return Fec64GetErrMsg();
      else return Fec32GetErrMsg();
    }
    #endregion

    #region Supporting methods
    /// <summary>
    /// Stores the text of the last native error in buf and also returns it.
    /// </summary>
    public static String GetErrorString(ref String buf)
    {
      IntPtr hText = FecGetErrText(FecGetErr());
      buf = Marshal.PtrToStringAnsi(hText);
      return buf;
    }

    /// <summary>
    /// Gets string representation of last error that occurred in FEC.
    /// </summary>
    /// <returns>The last Fec error message</returns>
    public static String GetErrorString()
    {
      IntPtr hText = FecGetErrMsg();
      String buf = Marshal.PtrToStringAnsi(hText);
      return buf;
    }

    /// <summary>
    /// Gets error string by given error number.
    /// </summary>
    /// <param name="arg_iErrorCode">FEC error code</param>
    /// <returns>Error string</returns>
    public static String GetErrorString(int arg_iErrorCode)
    {
      // Maps a code to its enum name. A code with no member comes back as its decimal number, for
      // example 12306 gives "FecFoamTimeout" and 99 gives "99".
      return ((FecErr)arg_iErrorCode).ToString();
    }

    /// <summary>
    /// Hook for displaying an error.
    /// Default implementation does nothing.
    /// </summary>
    public static void DisplayError(Exception LastError)
    {
    }

    /// <summary>
    /// Hook for displaying an error.
    /// Default implementation does nothing.
    /// </summary>
    /// <param name="sCaption">Caption for the error display</param>
    public static void DisplayError(Exception LastError, String sCaption)
    {
    }
    #endregion

    /// <summary>
    /// The values must match the native error codes, so members cannot be renumbered. Codes fall
    /// into blocks by base value, for example 4096 for general errors and 12288 for Foam connection
    /// errors. FecMax is one past the last code.
    /// </summary>
    internal enum FecErr
    {
      FecSuccess = 0, // Operation successful.
      FecAnsiErr = 1,
      FecWinErr = 2,
      FecSockErr = 3,
      FecSnfsErr = 4,
      FecNoMemory = 4096, // Unable to allocate memory.
      FecLogOpen = 4097, // Unable to open specified log
      FecBaseCfg = 4098,
      FecBaseDirUndefined = 4099, // BASE_DIR variable is undefined.
      FecHostUndefined = 4100,
      FecUidPortUndefined = 4101,
      FecCfgPortUndefined = 4102,
      FecNetworkError = 4103,
      FecInternalError = 4104,
      FecNotInitialized = 4105,
      FecAlreadyInitialized = 4106,
      FecInvArg = 4107,
      FecFileNotFound = 4108, //File not found in fecCopyFile.
      FecConversionError = 4109,
      FecTempError = 4110, //Temporary directory with job file name was not found
      FecMissingParameter = 4111, //Missing parameter of term.msg file
      FecWrongMsgType = 4112, //term.msg file is not of fecterm type
      FecFecLibErr = 8192,
      FecFoamInvConnType = 12288,
      FecFoamInvConnHandle = 12289,
      FecFoamConnClosed = 12290,
      FecFoamMoreData = 12291,
      FecFoamRemoteAbort = 12292,
      FecFoamEndOfTransmission = 12293,
      FecFoamInvChar = 12294,
      FecFoamInvArg = 12295,
      FecFoamInvData = 12296,
      FecFoamInvType = 12297,
      FecFoamWriteStream = 12298,
      FecFoamSyntaxErr = 12299,
      FecFoamEof = 12300,
      FecFoamSeekFailed = 12301,
      FecFoamBreakRequested = 12302, //break request from user
      FecFoamConnBroken = 12303,
      FecFoamMsgSize = 12304,
      FecFoamMsgType = 12305,
      FecFoamTimeout = 12306,
      FecLogInvArg = 12544,
      FecCfgNoCmd = 12800,
      FecCfgInvCmd = 12801,
      FecCfgNoName = 12802, //Key for set option is empty string
      FecCfgNoData = 12803, //Empty request data for set option
      FecCfgFileNotFound = 12804,
      FecCfgFileNotLocked = 12805,
      FecCfgFileCorrupt = 12806, //File format is wrong
      FecCfgFileCreate = 12807, //Failed to create a file
      FecCfgPathCreate = 12808, //Failed to create the directory path
      FecCfgFileLocked = 12809, //The server should not update the files
      FecCfgCreateLock = 12810,
      FecCfgLockNotHeld = 12811,
      FecCfgFileWrite = 12812, //Unable to write a file operation mode
      FecCfgFileUnexpected = 12813,
      FecCfgOpenDir = 12814,
      FecCfgEntryNotFound = 12815,
      FecCfgStopRequested = 12816,
      FecUidCfgFileAccess = 13056,
      FecCtrlInvConnType = 13312,
      FecCtrlInvMsgType = 13313,
      FecCtrlMissingPar = 13314,
      FecCtrlInvJobId = 13315,
      FecInitAgain = 14336,
      FecInitLoadLibrary = 14337,
      FecInitMapFunction = 14338,
      FecWsaSysNotReady = 14592,
      FecWsaNotSupported = 14593,
      FecWsaInProgress = 14594,
      FecWsaProcLim = 14595,
      FecWsaFault = 14596,
      FecDocNoSuchDocument = 14848,
      FecDocNoSuchFormat = 14849,
      FEC_ISDN_OK = 16384,
      FEC_ISDN_NO_MEM = 16385,
      FEC_ISDN_RENAME_ERROR = 16386,
      FEC_ISDN_BUG = 16387,
      FEC_ISDN_DCH_START_FAILED = 16388,
      FEC_ISDN_OPEN_CONFIG_FAILED = 16389,
      FEC_ISDN_OPEN_JOB_FAILED = 16390,
      FEC_ISDN_OPEN_STATUS_FAILED = 16391,
      FEC_ISDN_REOPENSTATUS_FAILED = 16392,
      FEC_ISDN_DCH_EXEC = 16393,
      FEC_ISDN_CANT_STAT_REQ_DIR = 16394,
      FEC_ISDN_REQ_IS_NO_DIR = 16395,
      FEC_ISDN_CANT_STAT_TMP_DIR = 16396,
      FEC_ISDN_TMP_IS_NO_DIR = 16397,
      FEC_ISDN_CANT_OPEN_REQ_DIR = 16398,
      FEC_ISDN_CANTCREATE = 16399,
      FEC_ISDN_NO_MSG = 16400, //ISDN server died
      FEC_ISDN_ILLEGAL_PARAM = 16401, //Bad ISDN server input parameter
      FEC_ISDN_DCH_DIED = 16402,
      FEC_ISDN_NO_PID = 16403,
      FEC_ISDN_SIGHUP = 16404,
      FEC_ISDN_NO_POLLFILE = 16405,
      FEC_ISDN_BCH_EXEC = 16406,
      FEC_ISDN_NORMAL_CALL_CLEARING = 16640,
      FEC_ISDN_ERR_GET_JOBPARAM_FAILED = 16641,
      FEC_ISDN_ERR_CRASH = 16642,
      FEC_ISDN_ERR_LOCAL_BUSY = 16643,
      FEC_ISDN_ERR_NETWORK_BUSY = 16644,
      FEC_ISDN_ERR_REMOTE_BUSY = 16645,
      FEC_ISDN_ERR_NO_ANSWER = 16646,
      FEC_ISDN_ERR_ILLEGAL_NUMBER = 16647,
      FEC_ISDN_ERR_NO_CALLED_PARTY = 16648,
      FEC_ISDN_ERR_CALL_LOST = 16649,
      FEC_ISDN_ERR_USER_ABORT = 16650,
      FEC_DCHAN_OPEN_CONFIG_FAILED = 16896,
      FEC_DCHAN_MDMINIT_FAILED = 16897,
      FEC_DCHAN_SIGHUP = 16898,
      FEC_DCHAN_SIGCHLD = 16899,
      FEC_FAX_END_OF_FAX = 17152,
      FEC_FAX_ERR_NO_MEM = 17153, // Memory allocation failed
      FEC_FAX_ERR_CRASH = 17154,
      FEC_FAX_ERR_PANIC = 17155,
      FEC_FAX_ERR_SEGV = 17156,
      FEC_FAX_ERR_ARGUMENTS = 17157, // Bad FAX server arguments
      FEC_FAX_ERR_OPEN_CONFIG_FAILED = 17158,
      FEC_FAX_ERR_OPEN_JOB_FAILED = 17159,
      FEC_FAX_ERR_OPEN_STATUS_FAILED = 17160,
      FEC_FAX_ERR_UNSUPPORTED_IMAGE_TYPE = 17161,
      FEC_FAX_ERR_OPEN_TX_IMAGE = 17162,
      FEC_FAX_ERR_OPEN_RX_IMAGE = 17163,
      FEC_FAX_ERR_NO_SERNUM = 17164, // CAPI serial number is missing
      FEC_FAX_ERR_NO_OEM_CODE = 17165,
      FEC_FAX_ERR_FILE_IO_ERROR = 17166,
      FEC_FAX_ERR_CODING_ERROR = 17167, // Cannot do MH, MR, MMR or alike
      FEC_FAX_ERR_NO_ANSWER = 17168, // Receiver does not answer
      FEC_FAX_ERR_NEG_CONFIRM = 17169, // Answer of Receiver is negative
      FEC_FAX_ERR_FTT_ONLY = 17170, // Receiver can do FTT only
      FEC_FAX_ERR_PPR_ONLY = 17171, // Receiver can do PPR only
      FEC_FAX_ERR_RETRY_ERROR = 17172, // Too many page retries
      FEC_FAX_ERR_DCN_RECEIVED = 17173, // Receiver sent DCN
      FEC_FAX_ERR_NO_MORE_RX_DATA = 17174, // Default Rx did not work
      FEC_FAX_ERR_BFT_INCOMPATIBLE = 17175, // Receiver cannot do BFT
      FEC_FAX_ERR_CANT_POLL = 17176, // Transmitter is not pollable
      FEC_FAX_ERR_T30_ERROR = 17177,
      FEC_FAX_ERR_DISCONNECT = 17178, // No complete page received
      FEC_FAX_ERR_TX_TIMEOUT = 17179,
      FEC_FAX_ERR_LAPI_ERROR = 17180, // General CAPI error
      FEC_FAX_ERR_G3_64K_FAILED = 17181,
      FecMax = 17182,
    }

    /// <summary>
    /// This struct is passed by value to and from the native library, so its field order and sizes
    /// must stay in step with the native definition.
    /// </summary>
    internal struct FecErrInf
    {
      private FecErr code;
      private details detail;
      [StructLayout(LayoutKind.Explicit)]
      public struct details
      {
        [FieldOffset(0)]
        private Int32 ansi;
        [FieldOffset(0)]
        private Int32 snfs;
        [FieldOffset(0)]
        private UInt32 win;
      }
    };
  }

  /// <summary>
  /// Members after FoamTypeInvalid take consecutive values, so FoamTypeBool is 1 and FoamTypeString
  /// is 12. Inserting or reordering a member shifts every later value away from the native
  /// numbering. FoamTypeMax is one past the last real type.
  /// </summary>
  public enum FOAM_DATA_TYPE
  {       
    FoamTypeInvalid = 0,
    FoamTypeBool, 
    FoamTypeChar, 
    FoamTypeUChar, 
    FoamTypeShort,
    FoamTypeUShort, 
    FoamTypeLong, 
    FoamTypeULong,
    FoamTypeLongLong,
    FoamTypeULongLong,
    FoamTypeFloat, 
    FoamTypeDouble,
    FoamTypeString, 
    FoamTypeFile,
    FoamTypeStruct, 
    FoamTypeDataUnit,
    FoamTypeBin, 
    FoamTypeStringCrypt, 
    FoamTypeBinCrypt,
    FoamTypeMax
	}

}
