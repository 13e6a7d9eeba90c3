using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace IOSRCommon
{
  /// <summary>
  /// Appends one line per message (time, level, token, text) to the log file, when the message's
  /// level is at least eDebugLevel.
  /// </summary>
  public class IOSRLogger
  {
    public IOSRDebugLevel eDebugLevel;
    public string csFileName;

    public void WriteLog(IOSRDebugLevel eLevel, string csText, int iToken)
    {
      if (eLevel < eDebugLevel)
        return;
      string csLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + eLevel + " [" + iToken + "] " + csText + Environment.NewLine;
      lock (this)
      {
        File.AppendAllText(csFileName, csLine);
      }
    }

    public void WriteLog(IOSRDebugLevel eLevel, Exception e, int iToken)
    {
      WriteLog(eLevel, e.ToString(), iToken);
    }

    public void WriteLog(IOSRDebugLevel eLevel, IOSRFullErrorDataStc ErrInfo, int iToken)
    {
      WriteLog(eLevel, new IOSRFullErrorData(ErrInfo), iToken);
    }

    public void WriteLog(IOSRDebugLevel eLevel, IOSRFullErrorData ErrInfo, int iToken)
    {
      WriteLog(eLevel, ErrInfo.ToString(), iToken);
    }
  }

  /// <summary>
  /// The service's settings, read from the appSettings of web.config. The register's connect
  /// string is taken relative to the application's folder, the export folder and the log file
  /// relative to this machine's temp folder.
  /// </summary>
  public class IOSRMainConfig
  {
    public string m_ConnectString;
    public string m_ExportPath;
    public string m_DefaultPrinter;
    public int m_iConnectNo;
    public int m_iThreadNo;
    public IOSRLogger m_Logger = new IOSRLogger();

    public IOSRMainConfig(NameValueCollection Settings)
    {
      m_ConnectString = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings["ConnectString"]);
      m_ExportPath = Path.Combine(Path.GetTempPath(), Settings["ExportPath"]);
      m_DefaultPrinter = Settings["DefaultPrinter"];
      m_iConnectNo = int.Parse(Settings["ConnectNo"]);
      m_iThreadNo = int.Parse(Settings["ThreadNo"]);
      m_Logger.eDebugLevel = (IOSRDebugLevel) Enum.Parse(typeof(IOSRDebugLevel), Settings["DebugLevel"]);
      m_Logger.csFileName = Path.Combine(Path.GetTempPath(), Settings["LogFile"]);
      Directory.CreateDirectory(Path.GetDirectoryName(m_Logger.csFileName));
    }

    public string GetDiskList()
    {
      string csList = "Dyski:\n";
      foreach (DriveInfo Drive in DriveInfo.GetDrives())
        csList += Drive.Name + " " + Drive.DriveType + "\n";
      return(csList);
    }

    public void MapDrive()
    {
      MapDrive(false);
    }

    /// <summary>
    /// Brings the export folder into reach: on this host it is a local folder, created when it is
    /// missing, so there is nothing more to force.
    /// </summary>
    public void MapDrive(bool bForce)
    {
      Directory.CreateDirectory(m_ExportPath);
    }
  }

  /// <summary>
  /// Slots of register connections opened through the core. A slot is busy from GetConnect to
  /// ReleaseConnect; its connection stays open for the next caller.
  /// </summary>
  public class IOSRConnectPool
  {
    [DllImport("GeoInfoVIntegraCore")]
    private static extern int WebIntegraConnect([MarshalAs(UnmanagedType.LPStr)] string csConnect, ref IntPtr pDB, ref IOSRFullErrorDataStc ErrInfo);

    [DllImport("GeoInfoVIntegraCore")]
    private static extern void WebIntegraDisconnect(IntPtr pDB);

    private IOSRMainConfig m_Config;
    private IntPtr[] m_pDB;
    private bool[] m_bBusy;

    public IOSRConnectPool(IOSRMainConfig Config)
    {
      m_Config = Config;
      m_pDB = new IntPtr[Config.m_iConnectNo];
      m_bBusy = new bool[Config.m_iConnectNo];
    }

    public IntPtr GetConnect(IOSRConnectType eType, bool bWait, ref int iIndex)
    {
      return(GetConnect(eType, bWait, ref iIndex, false));
    }

    /// <summary>
    /// Takes a free slot (waiting for one when bWait) and hands its connection and index; with
    /// bTest the connection is opened anew, so that the register itself is reached. Throws
    /// CWebException when no connection can be had; the slot is then still held by the caller.
    /// </summary>
    public IntPtr GetConnect(IOSRConnectType eType, bool bWait, ref int iIndex, bool bTest)
    {
      lock (this)
      {
        int i;
        while ((i = Array.IndexOf(m_bBusy, false)) < 0)
        {
          if (!bWait)
            throw new CWebException("Brak wolnego połączenia z rejestrem.");
          Monitor.Wait(this);
        }
        m_bBusy[i] = true;
        iIndex = i;
      }
      Open(iIndex, bTest || eType == IOSRConnectType.CT_CREATE);
      return(m_pDB[iIndex]);
    }

    /// <summary>
    /// Opens the slot's connection when it has none, or anew with CT_CREATE. A failure is logged,
    /// not thrown: the next GetConnect tries again.
    /// </summary>
    public void ReInitConnect(int iIndex, IOSRConnectType eType)
    {
      try
      {
        Open(iIndex, eType == IOSRConnectType.CT_CREATE);
      }
      catch (Exception e)
      {
        m_Config.m_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iIndex);
      }
    }

    public void ReleaseConnect(int iIndex)
    {
      ReleaseConnect(iIndex, false);
    }

    /// <summary>
    /// Frees the slot; -1 (no slot taken) and a second release are let pass. With bTest the
    /// connection is closed too.
    /// </summary>
    public void ReleaseConnect(int iIndex, bool bTest)
    {
      if (iIndex < 0)
        return;
      lock (this)
      {
        if (bTest)
          Close(iIndex);
        m_bBusy[iIndex] = false;
        Monitor.PulseAll(this);
      }
    }

    private void Open(int iIndex, bool bAnew)
    {
      if (bAnew)
        Close(iIndex);
      if (m_pDB[iIndex] == IntPtr.Zero)
      {
        IOSRFullErrorDataStc ErrInfo = new IOSRFullErrorDataStc();
        IntPtr pDB = IntPtr.Zero;
        if (WebIntegraConnect(m_Config.m_ConnectString, ref pDB, ref ErrInfo) != 0)
          throw new CWebException(ErrInfo.m_csMessage);
        m_pDB[iIndex] = pDB;
      }
    }

    private void Close(int iIndex)
    {
      if (m_pDB[iIndex] != IntPtr.Zero)
        WebIntegraDisconnect(m_pDB[iIndex]);
      m_pDB[iIndex] = IntPtr.Zero;
    }
  }

  /// <summary>
  /// Runs one report job on a thread of its own. The caller holds the job semaphore and releases
  /// it after LockStart; the job releases it itself only when m_bThreadAutoRelease is set.
  /// </summary>
  public class IOSRThread
  {
    public bool m_bThreadAutoRelease;
    private Thread m_Thread;
    private IOSRLogger m_Logger;
    private int m_iToken;

    public IOSRThread(ThreadStart Start, ref IOSRLogger Logger, ref Semaphore ThreadSemaphore, int iToken, string csName)
    {
      m_Thread = new Thread(Start);
      m_Thread.Name = csName;
      m_Logger = Logger;
      m_iToken = iToken;
    }

    /// <summary>
    /// Starts the job and returns once it has finished.
    /// </summary>
    public void LockStart()
    {
      m_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Start " + m_Thread.Name, m_iToken);
      m_Thread.Start();
      m_Thread.Join();
      m_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Koniec " + m_Thread.Name, m_iToken);
    }
  }
}
