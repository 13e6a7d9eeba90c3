/*
 * Runs one export through the native GeoInfoVIntegraCore library and returns the produced file as
 * bytes. The caller fills the public input fields and then calls ExportWRG. ExportWRG copies the
 * string arrays into EdiValueStc arrays and packs subjects and clauses into unmanaged memory. It
 * then sets the configured default printer, borrows a WEB connection from the shared pool and
 * calls WebIntegraExportWrg. On success the named output file under the export path is read into
 * m_vBuffer and deleted. Errors come back in m_ErrInfoStc, either from the native call or set here
 * after a managed exception, and the finally block returns the connection, frees both blocks and
 * may release the shared thread semaphore.
 */
namespace GeoInfoVIntegra
{
    using System;
    using System.IO;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// ExportWRG takes no arguments and returns nothing, so inputs and results travel in these
    /// fields: set the m_ fields first, then read m_vBuffer, m_ErrInfoStc and m_bWasException after
    /// it returns.
    /// </summary>
    public class exportWrg
    {
        /// <summary>
        /// Passed unchanged to the native call as iType.
        /// </summary>
        public int m_iType;
        public string[] m_idG5;
        public string[] m_owners;
        public Clause[] m_clauses;
        public int[] m_subjects;
        /// <summary>
        /// Passed unchanged to the native call as eFlags.
        /// </summary>
        public int m_eFlags;
        /// <summary>
        /// Set only when the native call returns 0 and names a file; otherwise it keeps whatever it
        /// held before.
        /// </summary>
        public byte[] m_vBuffer;
        public string m_User;
        public string m_scale;
        /// <summary>
        /// Copied into EdiValueStc entries and passed as pJEW with its count; a null or empty array
        /// sends a null array and count 0.
        /// </summary>
        public string[] m_jew;
        /// <summary>
        /// Passed by ref, so the native call writes into this field directly; a caught managed
        /// exception overwrites it with code 1 and the exception text.
        /// </summary>
        public IOSRCommon.IOSRFullErrorDataStc m_ErrInfoStc;
        /// <summary>
        /// Only ever set to true here, after a caught exception; nothing in this class resets it.
        /// </summary>
        public bool m_bWasException;

        /// <summary>
        /// The EdiValueStc arrays are marshalled directly, while subjects and clauses go as raw
        /// unmanaged pointers with separate counts; the output file name comes back as an ANSI
        /// string.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore", EntryPoint="WebIntegraExportWrg")]
        private static extern int WebIntegraExportWrg([MarshalAs(UnmanagedType.I4)] IOSRCommon.IOSRConnectType iIdx, IntPtr pDB, [MarshalAs(UnmanagedType.I4)] int iType, IOSRCommon.EdiValueStc[] IdArr, [MarshalAs(UnmanagedType.I4)] int iNoId, IOSRCommon.EdiValueStc[] OwnerIdArr, [MarshalAs(UnmanagedType.I4)] int iOwnerNoId, [MarshalAs(UnmanagedType.I4)] int eFlags, IntPtr pSubjects, [MarshalAs(UnmanagedType.I4)] int iNosubjects, IntPtr pClauses, [MarshalAs(UnmanagedType.I4)] int iNoClauses, [MarshalAs(UnmanagedType.LPStr)] string csExportPath, [MarshalAs(UnmanagedType.LPStr)] string csPrinterName, [MarshalAs(UnmanagedType.LPStr)] string csUser, [MarshalAs(UnmanagedType.LPStr)] string csScale, IOSRCommon.EdiValueStc[] pJEW, [MarshalAs(UnmanagedType.I4)] int iNoJew, [MarshalAs(UnmanagedType.LPStr)] out string csFileName, ref IOSRCommon.IOSRFullErrorDataStc ErrInfo);
        /// <summary>
        /// Win32 call that makes the named printer the default; SetLastError lets a failure be read
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool SetDefaultPrinter(string Name);

        /// <summary>
        /// Queries WMI Win32_Printer and writes one DEBUG entry per installed printer with its
        /// default, local, network, status and offline values, tagged with the caller's token; it
        /// changes nothing.
        /// </summary>
        private void GetPrinterStatus(int iToken)
        {
            foreach (ManagementObject printer in new ManagementObjectSearcher("SELECT * FROM Win32_Printer").Get())
            {
                string name = printer["Name"].ToString().ToLower();
                string message = "Printer :" + name + "\n" + "Caption: " + printer["Caption"] + "\n" + "Default: " + printer["Default"] + "\n" + "Local: " + printer["Local"] + "\n" + "Network: " + printer["Network"] + "\n" + "PrinterStatus: " + printer["PrinterStatus"] + "\n" + "StatusInfo: " + printer["StatusInfo"] + "\n" + "WorkOffline: " + printer["WorkOffline"] + "\n";
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.DEBUG, message, iToken);
            }
        }

        /// <summary>
        /// Managed exceptions from the try body become entries in m_ErrInfoStc. A
        /// ThreadAbortException has its own catch but is raised again by the runtime once that
        /// block ends, after which the finally still runs.
        /// </summary>
        public void ExportWRG()
        {
            // Random value from 0 to 99 that tags every log line of this run, so its entries can
            // be picked out when several runs log at once.
            int iToken = new Random().Next(0, 100);
            // Pool slot, filled by GetConnect through ref; it stays -1 if the try body fails
            // before GetConnect, and the finally passes it to ReleaseConnect either way.
            int index = -1;
            GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.WARNING, "Poczatek Thread ExportWRG", iToken);
            GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.DEBUG, GlobalElements.g_MainConfig.GetDiskList(), -1);
            string csFileName = "";
            int iRetCode = 0;
            // Both start as IntPtr.Zero so the finally can free them unconditionally, since
            // FreeCoTaskMem does nothing with a zero pointer.
            IntPtr pSubjects = IntPtr.Zero;
            IntPtr pClauses = IntPtr.Zero;
            try
            {
                // Builds one text describing all inputs, written once at DEBUG before the printer
                // and native steps; per-item values are added only when the configured level is
                // TRACE or lower.
                string message = "Type: " + this.m_iType + " User: " + this.m_User + " Scale: " + this.m_scale + "\n";
                message = message + "IdArr: ";
                IOSRCommon.EdiValueStc[] idArr = null;
                int i;
                // A null m_idG5 is treated like an empty one, as for the other inputs.
                if ((this.m_idG5 != null) && (this.m_idG5.Length > 0))
                {
                    message = message + this.m_idG5.Length + "\n";
                    // Array.Resize on a null reference allocates a new array of the given length,
                    // so idArr ends up exactly m_idG5.Length long.
                    Array.Resize<IOSRCommon.EdiValueStc>(ref idArr, this.m_idG5.Length);
                    for (i = 0; i < this.m_idG5.Length; i++)
                    {
                        idArr[i] = new IOSRCommon.EdiValueStc();
                        idArr[i].m_csValue = this.m_idG5[i];
                        if (GlobalElements.g_MainConfig.m_Logger.eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            message = message + this.m_idG5[i].ToString();
                        }
                    }
                }
                else
                {
                    message = message + "pusta\n";
                }
                int iNoSubjects = 0;
                message = message + "\nSubjects:\n";
                if ((this.m_subjects != null) && (this.m_subjects.Length > 0))
                {
                    message = message + this.m_subjects.Length + "\n";
                    iNoSubjects = this.m_subjects.Length;
                    // One 4-byte slot per subject: three subjects give a 12-byte block written at
                    // offsets 0, 4 and 8.
                    pSubjects = Marshal.AllocCoTaskMem(iNoSubjects * sizeof(int));
                    // The address is kept as a 64-bit long.
                    long iPtr = pSubjects.ToInt64();
                    for (i = 0; i < iNoSubjects; i++)
                    {
                        IntPtr pTmp = new IntPtr(iPtr);
                        // Copies the boxed int into its slot; false because the fresh block holds
                        // no earlier structure that would need freeing.
                        Marshal.StructureToPtr(this.m_subjects[i], pTmp, false);
                        iPtr += Marshal.SizeOf(this.m_subjects[i]);
                        if (GlobalElements.g_MainConfig.m_Logger.eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            message = message + this.m_subjects[i] + "\n";
                        }
                    }
                }
                else
                {
                    message = message + "null\n";
                }
                int iNoClauses = 0;
                message = message + "\nKlauzule: ";
                if ((this.m_clauses != null) && (this.m_clauses.Length > 0))
                {
                    message = message + this.m_clauses.Length + "\n";
                    iNoClauses = this.m_clauses.Length;
                    // Each Clause is converted to its ClauseStc form and the results are laid end
                    // to end, so clause i starts i times Marshal.SizeOf(ClauseStc) bytes into
                    // pClauses.
                    ClauseStc[] clauseArray = new ClauseStc[iNoClauses];
                    // clauseArray[0] is still a default value here, but Marshal.SizeOf depends
                    // only on its type, so it gives the per-clause size.
                    pClauses = Marshal.AllocCoTaskMem(iNoClauses * Marshal.SizeOf(clauseArray[0]));
                    long iPtr = pClauses.ToInt64();
                    for (i = 0; i < iNoClauses; i++)
                    {
                        IntPtr pTmp = new IntPtr(iPtr);
                        clauseArray[i] = this.m_clauses[i].GetClauseStc();
                        Marshal.StructureToPtr(clauseArray[i], pTmp, false);
                        iPtr += Marshal.SizeOf(clauseArray[i]);
                        if (GlobalElements.g_MainConfig.m_Logger.eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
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
                        if (GlobalElements.g_MainConfig.m_Logger.eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            message = message + ownerIdArr[i].m_csValue + "\n";
                        }
                    }
                }
                else
                {
                    message = message + "null\n";
                }
                IOSRCommon.EdiValueStc[] pJEW = null;
                message = message + "Jew: ";
                if ((this.m_jew != null) && (this.m_jew.Length > 0))
                {
                    message = message + this.m_jew.Length + "\n";
                    Array.Resize<IOSRCommon.EdiValueStc>(ref pJEW, this.m_jew.Length);
                    for (i = 0; i < this.m_jew.Length; i++)
                    {
                        pJEW[i] = new IOSRCommon.EdiValueStc();
                        pJEW[i].m_csValue = this.m_jew[i];
                        if (GlobalElements.g_MainConfig.m_Logger.eDebugLevel <= IOSRCommon.IOSRDebugLevel.TRACE)
                        {
                            message = message + pJEW[i].m_csValue + "\n";
                        }
                    }
                }
                else
                {
                    message = message + "null\n";
                }
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.DEBUG, message, iToken);
                // Each count stays 0 when its array is null, so the native side receives a null
                // array together with count 0.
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
                int iNoJew = 0;
                if (pJEW != null)
                {
                    iNoJew = pJEW.Length;
                }
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Przed SetDefaultPrinter", iToken);
                // The configured printer is made the default before the native call, and the same
                // name is also passed to that call as csPrinterName.
                SetDefaultPrinter(GlobalElements.g_MainConfig.m_DefaultPrinter);
                // Logging every printer right after the change shows in the log which one is now
                // flagged as default.
                this.GetPrinterStatus(iToken);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Po SetDefaultPrinter", iToken);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Przed GetConnect", iToken);
                // The pointer goes to the native call as pDB, and index records the slot that the
                // finally hands back.
                IntPtr connect = GlobalElements.g_ConnectPool.GetConnect(IOSRCommon.IOSRConnectType.WEB, true, ref index);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Po GetConnect", iToken);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Przed WebIntegraExportWrg", iToken);
                // m_ErrInfoStc is filled in place, and csFileName receives the name of the file
                // written under m_ExportPath.
                iRetCode = WebIntegraExportWrg(IOSRCommon.IOSRConnectType.WEB, connect, this.m_iType, idArr, iNoId, ownerIdArr, iOwnerNoId, this.m_eFlags, pSubjects, iNoSubjects, pClauses, iNoClauses, GlobalElements.g_MainConfig.m_ExportPath, GlobalElements.g_MainConfig.m_DefaultPrinter, this.m_User, this.m_scale, pJEW, iNoJew, out csFileName, ref this.m_ErrInfoStc);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.INFO, "Po WebIntegraExportWrg", iToken);
                // The error structure is logged whatever the return code.
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.WARNING, this.m_ErrInfoStc, iToken);
                // Only a zero return with a non-empty file name leads to reading; any other
                // outcome leaves m_vBuffer unchanged and the details in m_ErrInfoStc.
                if ((iRetCode == 0) && ((csFileName != null) && (csFileName != "")))
                {
                    // The path joins m_ExportPath and the file name with no separator, so
                    // m_ExportPath must end with one: exp\ plus a.bin gives exp\a.bin.
                    FileStream stream = new FileStream(GlobalElements.g_MainConfig.m_ExportPath + csFileName, FileMode.Open);
                    // Reading stream.Length bytes takes the whole file into m_vBuffer.
                    int capacity = (int) stream.Length;
                    BinaryReader reader = new BinaryReader(stream);
                    this.m_vBuffer = reader.ReadBytes(capacity);
                    reader.Close();
                    stream.Close();
                    // The file is deleted once read, so m_vBuffer holds the only copy.
                    File.Delete(GlobalElements.g_MainConfig.m_ExportPath + csFileName);
                }
            }
            catch (ThreadAbortException exception)
            {
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.EXCEPTION, "ThreadAbortException", iToken);
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.EXCEPTION, exception, iToken);
                // Code 1 and the exception text replace whatever the native call may have left in
                // the error structure.
                this.m_ErrInfoStc.m_iRetCode = 1;
                this.m_ErrInfoStc.m_csMessage = exception.Message;
                this.m_ErrInfoStc.m_csStack = exception.StackTrace;
                this.m_bWasException = true;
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
                // Runs on success and failure alike, handing the pooled connection back and
                // freeing both unmanaged blocks.
                GlobalElements.g_ConnectPool.ReleaseConnect(index);
                Marshal.FreeCoTaskMem(pSubjects);
                Marshal.FreeCoTaskMem(pClauses);
                try
                {
                    // The semaphore is released only when auto release is configured; an exception
                    // from Release is logged and swallowed, so the closing log line still runs.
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
                GlobalElements.g_Logger.WriteLog(IOSRCommon.IOSRDebugLevel.WARNING, "Koniec Thread ExportWRG", iToken);
            }
        }
    }
}
