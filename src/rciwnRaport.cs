/*
 * Prepares the arguments for the native WebIntegraRciwnRaport call from fields the caller sets,
 * runs it on a pooled Integra connection and loads the file it names into m_vBuffer. The caller
 * fills m_idG5 and m_subjects, calls RciwnRaport, and then reads m_vBuffer, m_ErrInfoStc and
 * m_bWasException. Failures are recorded in m_ErrInfoStc rather than thrown. The finally block
 * returns the connection, frees the unmanaged subject list and, when auto release is configured,
 * releases the global thread semaphore.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.IO;
using System.Runtime.InteropServices;
using IOSRCommon;

namespace GeoInfoVIntegra
{
    public class rciwnRaport
    {
        /// <summary>
        /// Ids arrive as an array, and subjects as a raw pointer to consecutive ints plus their
        /// count. The produced file name and error details come back through the out and ref
        /// parameters.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore")]
        private static extern int WebIntegraRciwnRaport(
          [MarshalAs(UnmanagedType.I4)] IOSRCommon.IOSRConnectType iIdx,
          IntPtr pDB,
          IOSRCommon.EdiValueStc[] IdArr,
          [MarshalAs(UnmanagedType.I4)] int iNoId,
          IntPtr pSubjects,
          [MarshalAs(UnmanagedType.I4)] int iNosubjects,
          [MarshalAs(UnmanagedType.LPStr)] string csExportPath,
          [MarshalAs(UnmanagedType.LPStr)] string csPrinterName,
          [MarshalAs(UnmanagedType.LPStr)] out string csFileName,
          ref IOSRFullErrorDataStc ErrInfo);

        public string[] m_idG5;
        public byte[] m_vBuffer;
        public int[] m_subjects;
        public IOSRFullErrorDataStc m_ErrInfoStc;
        /// <summary>
        /// Set only in the catch block and not cleared at the start of a run.
        /// </summary>
        public bool m_bWasException;

        public void RciwnRaport()
        {

          Random rand = new Random();
          // A number from 0 to 99 that tags this run's log lines; two runs may draw the same
          // number.
          int tID = rand.Next(0, 100);
          // Stays -1 unless GetConnect assigns a connection, and the finally block passes it to
          // ReleaseConnect in either case.
          int iCon = -1;
          GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Poczatek RciwnRaport", tID);

          string csFileName = "";
          int iRetInt;
          IntPtr subjPtr = IntPtr.Zero;

          IOSRDebugLevel iRegLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;

          try
          {
            string csMessage = "IdArr: ";
            IOSRCommon.EdiValueStc[] idArr = null;
            if(m_idG5 != null && m_idG5.Length > 0)
            {
              csMessage = csMessage + m_idG5.Length + "\n";
              System.Array.Resize( ref idArr, m_idG5.Length );
              for(int i=0; i < m_idG5.Length; i++)
              {
                idArr[i] = new IOSRCommon.EdiValueStc();
                idArr[i].m_csValue = m_idG5[i];
                // Individual ids and subjects are logged only when the configured level compares
                // at or below DEBUG_LEVEL_HIGH; otherwise only the counts are logged.
                if(iRegLevel <= IOSRDebugLevel.DEBUG_LEVEL_HIGH)
                {
                  csMessage = csMessage + m_idG5[i] + "\n";
                }
              }
            }
            else
            {
              csMessage += "pusta\n";
            }

            int iNoSubjects=0;
            csMessage += "Subjects: ";
            if(m_subjects != null)
            {
              csMessage = csMessage + m_subjects.Length + "\n";

              iNoSubjects = m_subjects.Length;
              // Writes the subjects one int at a time, 4 bytes apart. A null array leaves the
              // pointer zero and the count 0.
              subjPtr = Marshal.AllocCoTaskMem(iNoSubjects * sizeof(int));
              long subjAddr = subjPtr.ToInt64();
              for(int i=0;i<iNoSubjects;i++)
              {
                IntPtr subjTmpPtr = new IntPtr(subjAddr);
                Marshal.StructureToPtr(m_subjects[i], subjTmpPtr, false);
                subjAddr += Marshal.SizeOf(m_subjects[i]);

                if(iRegLevel <= IOSRDebugLevel.DEBUG_LEVEL_HIGH)
                {
                  csMessage = csMessage + m_subjects[i] + "\n";
                }
              }
            }
            else
            {
              csMessage += "pusta\n";
            }
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_LOW, csMessage, tID);


            int iNoIds=0;
            if(idArr != null)
            {
              iNoIds = idArr.Length;
            }


            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Przed SetDefaultPrinter", tID);
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Po SetDefaultPrinter", tID);

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Przed GetConnect", tID);
            IntPtr pDB = GlobalElements.g_ConnectPool.GetConnect(IOSRConnectType.CONNECT_TYPE_INTEGRA, true, ref iCon);
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Po GetConnect", tID);


            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Przed WebIntegraRciwnRaport", tID);
            iRetInt = WebIntegraRciwnRaport(IOSRConnectType.CONNECT_TYPE_INTEGRA, pDB, idArr, iNoIds, subjPtr, iNoSubjects, GlobalElements.g_MainConfig.m_ExportPath, GlobalElements.g_MainConfig.m_DefaultPrinter, out csFileName, ref m_ErrInfoStc);
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Po WebIntegraRciwnRaport", tID);

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_NORMAL, m_ErrInfoStc, tID);

            // The file is read only when the native call returned 0 and named a file; otherwise
            // m_vBuffer keeps its earlier value.
            if(iRetInt == 0 && csFileName != null && csFileName != "" )
            {
              // The export path and file name are joined directly, so the configured path must end
              // with a separator. The file is deleted after it is read.
              FileStream sourceFile = new FileStream(GlobalElements.g_MainConfig.m_ExportPath + csFileName, FileMode.Open);
              int iFileLen = (int) sourceFile.Length;
              BinaryReader readBinary = new BinaryReader(sourceFile);
              m_vBuffer = readBinary.ReadBytes(iFileLen);
              readBinary.Close();
              sourceFile.Close();
              System.IO.File.Delete(GlobalElements.g_MainConfig.m_ExportPath + csFileName);
            }
            
          }
          catch(Exception e)
          {
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_HIGH, e, tID);
            m_ErrInfoStc.m_iRetCode = (int) IOSRReturn.IOSR_GENERAL_ERROR;
            m_ErrInfoStc.m_csMessage = e.Message;
            m_ErrInfoStc.m_csStack = e.StackTrace;
            m_bWasException = true;
          }
          finally
          {
            GlobalElements.g_ConnectPool.ReleaseConnect(iCon);
            // FreeCoTaskMem ignores a zero pointer, so this has no effect when no subjects were
            // given.
            Marshal.FreeCoTaskMem(subjPtr);

            // Errors from releasing the semaphore are logged here and do not leave RciwnRaport.
            try
            {
              if(GlobalElements.g_Thread.m_bThreadAutoRelease)
              {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_LOW, "Przed g_ThreadSemaphore.Release",tID);
                GlobalElements.g_ThreadSemaphore.Release();
              }
            }
            catch(Exception e)
            {
              GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_LOW, "g_ThreadSemaphore.Release Exception",tID);
              GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_LOW, e, tID);
            }
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.DEBUG_LEVEL_MEDIUM, "Koniec RciwnRaport", tID);
          }
        }
    }
}
