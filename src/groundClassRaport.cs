/*
 * Builds a ground class report through the native WebIntegraGroundClassReport call and returns the
 * produced file as bytes. GroundClassRaport turns the string inputs into EdiValueStc arrays and
 * packs subjects and clauses into unmanaged memory. It then makes the configured printer the
 * default, borrows a pooled WEB connection and has the native call write a file under the export
 * path. That file is read into m_vBuffer and deleted, and the finally block returns the
 * connection, frees memory and may release the shared thread semaphore. Compared with the export
 * it takes no type, scale or jew list, logs no printer status, and also reads the file on return
 * code 0x10.
 */
namespace GeoInfoVIntegra
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Carries inputs and results across the parameterless GroundClassRaport: fill the m_ fields
    /// first, then read m_vBuffer, m_ErrInfoStc and m_bWasException after it returns.
    /// </summary>
    public class groundClassRaport
    {
        public string[] m_idG5;
        public string[] m_owners;
        public Clause[] m_clauses;
        public int[] m_subjects;
        public int m_eFlags;
        /// <summary>
        /// Keeps its earlier value unless the native call returns 0 or 0x10 and names a file.
        /// </summary>
        public byte[] m_vBuffer;
        public string m_User;
        /// <summary>
        /// Filled in place by the native call through ref; replaced with code 1 and the exception
        /// text when a managed exception is caught.
        /// </summary>
        public IOSRCommon.IOSRFullErrorDataStc m_ErrInfoStc;
        public bool m_bWasException;

        /// <summary>
        /// Same argument layout as the export call, minus the type, scale and jew array.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore", EntryPoint="WebIntegraGroundClassReport")]
        private static extern int WebIntegraGroundClassReport([MarshalAs(UnmanagedType.I4)] IOSRCommon.IOSRConnectType iIdx, IntPtr pDB, IOSRCommon.EdiValueStc[] IdArr, [MarshalAs(UnmanagedType.I4)] int iNoId, IOSRCommon.EdiValueStc[] OwnerIdArr, [MarshalAs(UnmanagedType.I4)] int iOwnerNoId, [MarshalAs(UnmanagedType.I4)] int eFlags, IntPtr pSubjects, [MarshalAs(UnmanagedType.I4)] int iNosubjects, IntPtr pClauses, [MarshalAs(UnmanagedType.I4)] int iNoClauses, [MarshalAs(UnmanagedType.LPStr)] string csExportPath, [MarshalAs(UnmanagedType.LPStr)] string csPrinterName, [MarshalAs(UnmanagedType.LPStr)] string csUser, [MarshalAs(UnmanagedType.LPStr)] out string csFileName, ref IOSRCommon.IOSRFullErrorDataStc ErrInfo);
        [DllImport("winspool.drv", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool SetDefaultPrinter(string Name);

        public void GroundClassRaport()
        {
            // Value from 0 to 99 that marks every log line of this run.
            int iToken = new Random().Next(0, 100);
            int index = -1;
            // The debug level is read once, so every trace check in this run uses the level that
            // was in force when the run started.
            IOSRCommon.IOSRDebugLevel eDebugLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;
            GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.WARNING, "Poczatek GroundClassRaport", iToken);
            string csFileName = "";
            int iRetCode = 0;
            IntPtr pSubjects = IntPtr.Zero;
            IntPtr pClauses = IntPtr.Zero;
            try
            {
                string message = "User: " + this.m_User + "\n";
                message = message + "IdArr: ";
                IOSRCommon.EdiValueStc[] idArr = null;
                int i;
                if ((this.m_idG5 != null) && (this.m_idG5.Length > 0))
                {
                    message = message + this.m_idG5.Length + "\n";
                    Array.Resize<IOSRCommon.EdiValueStc>(ref idArr, this.m_idG5.Length);
                    for (i = 0; i < this.m_idG5.Length; i++)
                    {
                        idArr[i] = new IOSRCommon.EdiValueStc();
                        idArr[i].m_csValue = this.m_idG5[i];
                        if (eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            if (this.m_idG5[i] != null)
                            {
                                message = message + this.m_idG5[i] + "\n";
                            }
                            else
                            {
                                idArr[i].m_csValue = "";
                                message = message + "null\n";
                            }
                        }
                    }
                }
                else
                {
                    message = message + "pusta\n";
                }
                message = message + "\nSubjects: ";
                int iNoSubjects = 0;
                if ((this.m_subjects != null) && (this.m_subjects.Length > 0))
                {
                    message = message + this.m_subjects.Length + "\n";
                    iNoSubjects = this.m_subjects.Length;
                    // Four bytes per subject, written one after another; two subjects fill offsets
                    // 0 and 4 of an 8-byte block.
                    pSubjects = Marshal.AllocCoTaskMem(iNoSubjects * sizeof(int));
                    // The address is kept as a 64-bit long.
                    long iPtr = pSubjects.ToInt64();
                    for (i = 0; i < iNoSubjects; i++)
                    {
                        IntPtr pTmp = new IntPtr(iPtr);
                        // false: the block is freshly allocated, so there is no earlier structure
                        // in it to free first.
                        Marshal.StructureToPtr(this.m_subjects[i], pTmp, false);
                        iPtr += Marshal.SizeOf(this.m_subjects[i]);
                        if (eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            message = message + this.m_subjects[i] + "\n";
                        }
                    }
                }
                else
                {
                    message = message + "null\n";
                }
                message = message + "\nKlauzule: ";
                int iNoClauses = 0;
                if ((this.m_clauses != null) && (this.m_clauses.Length > 0))
                {
                    message = message + this.m_clauses.Length + "\n";
                    iNoClauses = this.m_clauses.Length;
                    // Holds the converted ClauseStc values; only its element type matters for the
                    // size taken from clauseArray[0].
                    ClauseStc[] clauseArray = new ClauseStc[iNoClauses];
                    pClauses = Marshal.AllocCoTaskMem(iNoClauses * Marshal.SizeOf(clauseArray[0]));
                    long iPtr = pClauses.ToInt64();
                    for (i = 0; i < iNoClauses; i++)
                    {
                        IntPtr pTmp = new IntPtr(iPtr);
                        clauseArray[i] = this.m_clauses[i].GetClauseStc();
                        // Clause i lands i times the ClauseStc size from the start of pClauses.
                        Marshal.StructureToPtr(clauseArray[i], pTmp, false);
                        iPtr += Marshal.SizeOf(clauseArray[i]);
                        if (eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            message = message + this.m_clauses[i] + "\n";
                        }
                    }
                }
                else
                {
                    message = message + "null\n";
                }
                IOSRCommon.EdiValueStc[] ownerIdArr = null;
                message = message + "Owners: ";
                if ((this.m_owners != null) && (this.m_owners.Length > 0))
                {
                    message = message + this.m_owners.Length + "\n";
                    Array.Resize<IOSRCommon.EdiValueStc>(ref ownerIdArr, this.m_owners.Length);
                    for (i = 0; i < this.m_owners.Length; i++)
                    {
                        ownerIdArr[i] = new IOSRCommon.EdiValueStc();
                        ownerIdArr[i].m_csValue = this.m_owners[i];
                        if (eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            message = message + ownerIdArr[i].ToString();
                        }
                    }
                }
                else
                {
                    message = message + "null\n";
                }
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.DEBUG, message, iToken);
                // A null array keeps its count at 0, so the native call gets null with count 0.
                int iNoId = 0;
                if (idArr != null)
                {
                    iNoId = idArr.Length;
                }
                int iOwnerNoId = 0;
                if (ownerIdArr != null)
                {
                    iOwnerNoId = ownerIdArr.Length;
                }
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Przed SetDefaultPrinter", iToken);
                // The configured printer is set as default and also passed to the native call by
                // name.
                SetDefaultPrinter(GlobalElements.g_MainConfig.m_DefaultPrinter);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Po SetDefaultPrinter", iToken);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Przed GetConnect", iToken);
                // index receives the pool slot through ref and is what the finally hands back.
                IntPtr connect = GlobalElements.g_ConnectPool.GetConnect(IOSRCommon.IOSRConnectType.WEB, true, ref index);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Po GetConnect", iToken);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Przed WebIntegraExportWrg", iToken);
                iRetCode = WebIntegraGroundClassReport(IOSRCommon.IOSRConnectType.WEB, connect, idArr, iNoId, ownerIdArr, iOwnerNoId, this.m_eFlags, pSubjects, iNoSubjects, pClauses, iNoClauses, GlobalElements.g_MainConfig.m_ExportPath, GlobalElements.g_MainConfig.m_DefaultPrinter, this.m_User, out csFileName, ref this.m_ErrInfoStc);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Po WebIntegraExportWrg", iToken);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.WARNING, this.m_ErrInfoStc, iToken);
                // Both 0 and 0x10 lead to reading the file; any other code leaves m_vBuffer
                // untouched and the details in m_ErrInfoStc.
                if ((iRetCode == 0) || (iRetCode == 0x10))
                {
                    if ((csFileName != null) && (csFileName != ""))
                    {
                        // m_ExportPath and the returned name are joined directly, so the
                        // configured path needs its trailing separator for the file to be found.
                        FileStream stream = new FileStream(GlobalElements.g_MainConfig.m_ExportPath + csFileName, FileMode.Open);
                        int capacity = (int) stream.Length;
                        BinaryReader reader = new BinaryReader(stream);
                        this.m_vBuffer = reader.ReadBytes(capacity);
                        reader.Close();
                        stream.Close();
                        // Deleting after the read leaves m_vBuffer as the only copy of the report.
                        File.Delete(GlobalElements.g_MainConfig.m_ExportPath + csFileName);
                    }
                }
            }
            catch (Exception exception)
            {
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.EXCEPTION, exception, iToken);
                this.m_ErrInfoStc.m_iRetCode = 1;
                this.m_ErrInfoStc.m_csMessage = exception.Message;
                this.m_ErrInfoStc.m_csStack = exception.StackTrace;
                this.m_bWasException = true;
            }
            finally
            {
                // Runs whether or not the native call happened: index may still be -1, and the
                // zero pointers are ignored by FreeCoTaskMem.
                GlobalElements.g_ConnectPool.ReleaseConnect(index);
                Marshal.FreeCoTaskMem(pSubjects);
                Marshal.FreeCoTaskMem(pClauses);
                try
                {
                    // Release happens only under auto release; an exception from it is logged and
                    // swallowed, so the final log line is still written.
                    if (GlobalElements.g_Thread.m_bThreadAutoRelease)
                    {
                        GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.DEBUG, "Przed g_ThreadSemaphore.Release", iToken);
                        GlobalElements.g_ThreadSemaphore.Release();
                    }
                }
                catch (Exception exception)
                {
                    GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.DEBUG, "g_ThreadSemaphore.Release Exception", iToken);
                    GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.DEBUG, exception, iToken);
                }
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.WARNING, "Koniec GroundClassRaport", iToken);
            }
        }
    }
}
