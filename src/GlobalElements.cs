using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Threading;
using IOSRCommon;

namespace GeoInfoVIntegra
{
  /// <summary>
  /// The service's shared state, made from web.config's appSettings on first use: settings,
  /// logger, connection pool and the semaphore that caps concurrent report jobs.
  /// </summary>
  public class GlobalElements
  {
    public static IOSRMainConfig g_MainConfig = new IOSRMainConfig(ConfigurationManager.AppSettings);
    public static IOSRLogger g_Logger = g_MainConfig.m_Logger;
    public static IOSRConnectPool g_ConnectPool = new IOSRConnectPool(g_MainConfig);
    public static IOSRThread g_Thread;
    public static Semaphore g_ThreadSemaphore = new Semaphore(g_MainConfig.m_iThreadNo, g_MainConfig.m_iThreadNo);
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct ClauseStc
  {
    public int m_iSize;
    public int m_iStatus;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=2048)] public string m_csClause;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct GetClauseParamStc
  {
    public int m_iSize;
    public int m_iClauseNo;
    public IntPtr m_pClauseArr;
  }
}
