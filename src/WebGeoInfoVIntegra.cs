/*
 * Exposes parcel owner, subject, clause, data and report queries that forward to the native
 * GeoInfoVIntegraCore library and turn its results into managed arrays. Most lookup methods map
 * the drive, take a pooled database connection, call the native function, and read the returned
 * unmanaged memory record by record. They then free that memory and release the connection in
 * finally. On an exception they log it, return an error object with code 1 and reinitialize the
 * pooled connection. The three report methods instead fill a job object, wait for a slot on the
 * shared GlobalElements semaphore, run the job through IOSRThread and read its buffer and error
 * data afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections;

using IOSRCommon;

namespace GeoInfoVIntegra
{
	/// <summary>
	/// Declares no fields. Every method works through locals and the shared GlobalElements logger,
	/// configuration, connection pool, thread slot and semaphore. Calls on separate instances
	/// therefore still compete for the same pool and the same semaphore.
	/// </summary>
	public class WebGeoInfoVIntegra
    {
        /// <summary>
        /// Native owner lookup for one parcel id. The subject filter goes in as a raw block of
        /// iNoSubject ints. A block of iSize attribute records comes back through pOwnersArr, and
        /// GetOwner frees that block with Marshal.FreeCoTaskMem after copying it.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore")]
        private static extern int WebIntegraGetOwners([MarshalAs(UnmanagedType.I4)]IOSRConnectType iIdx,
                                                        System.IntPtr pDB,
                                                        [MarshalAs(UnmanagedType.LPStr)]string Id,
                                                        System.IntPtr pSubjects,
                                                        [MarshalAs(UnmanagedType.I4)]int iNoSubject,
                                                        ref System.IntPtr pOwnersArr,
                                                        [MarshalAs(UnmanagedType.I4)]ref int iSize,
                                                        ref IOSRFullErrorDataStc ErrInfo);

        /// <summary>
        /// Native subject listing. It returns iSize EdiSubjectStc records laid out in one block at
        /// pSubjects, and GetSubjects reads that block and then frees it.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore")]
        private static extern int WebIntegraGetSubjects([MarshalAs(UnmanagedType.I4)]IOSRConnectType iIdx,
                                                        System.IntPtr pDB,
                                                        ref System.IntPtr pSubjects,
                                                        [MarshalAs(UnmanagedType.I4)]ref int iSize,
                                                        ref IOSRFullErrorDataStc ErrInfo);

        /// <summary>
        /// Native clause lookup. It returns a pointer to a single GetClauseParamStc record in
        /// pClause, and GetClause frees that pointer in its finally block on every path.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore")]
        private static extern int WebGetClause([MarshalAs(UnmanagedType.I4)]IOSRConnectType iIdx, 
                                                IntPtr pDB, 
                                                ref System.IntPtr pClause, 
                                                ref IOSRFullErrorDataStc ErrInfo);

        /// <summary>
        /// Takes the filter and metadata as flattened attribute arrays, each with two counts, and
        /// returns a flat block of attribute records. The managed wrapper below passes the flat
        /// element count into iInSize and iMetaSize, and the record count into iInRecSize and
        /// iMetaRecSize.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore")]
        private static extern int WebGetDataIntegra([MarshalAs(UnmanagedType.I4)]IOSRConnectType iIdx, System.IntPtr pDB, EdiNetAttributeStc[] inData, int iInSize, int iInRecSize, EdiNetAttributeStc[] metaData, int iMetaSize, int iMetaRecSize, ref System.IntPtr outData, ref int iOutSize, ref int iOutRecSize, ref IOSRFullErrorDataStc ErrInfo);

        /// <summary>
        /// Strings are marshaled as ANSI C strings. Description and additional-data records go in
        /// as caller-allocated blocks with their counts. Data records and point records come back
        /// as two separate blocks, counted in iNoData and iNoPoint, and iStatus receives a code
        /// that the caller passes on unchanged.
        /// </summary>
        [DllImport("GeoInfoVIntegraCore")]
        private static extern int WebIntegraDataExt([MarshalAs(UnmanagedType.I4)]IOSRConnectType iIdx, 
                                                    IntPtr pDB, 
                                                    [MarshalAs(UnmanagedType.LPStr), In] string Code, 
                                                    [MarshalAs(UnmanagedType.LPStr), In] string Identifier, 
                                                    IntPtr pDescArr,
                                                    [MarshalAs(UnmanagedType.I4), In] int iNoDesc, 
                                                    IntPtr pAddDataArr,
                                                    [MarshalAs(UnmanagedType.I4), In] int iNoAddData, 
                                                    [MarshalAs(UnmanagedType.I4)] ref int iStatus,
                                                    ref System.IntPtr p2DataArr,
                                                    [MarshalAs(UnmanagedType.I4)] ref int iNoData, 
                                                    ref System.IntPtr p2PointArr, 
                                                    [MarshalAs(UnmanagedType.I4)] ref int iNoPoint, 
                                                    ref IOSRFullErrorDataStc ErrInfo);


        /// <summary>
        /// Zwraca listę właścicieli dla wybranych działek
        /// </summary>
        /// <param name="csIdArr">[IN] Identyfikatory działek</param>
        /// <param name="Subjects">[IN] Lista podmiotów do zwrócenia - puste - wszystkie</param>
        /// <param name="Owners">[OUT] Lista właścicieli</param>
        public IOSRFullErrorData GetOwner(string[] csIdArr,
                                          int[] Subjects,
                                          out AllotmentOwners[] Owners)
        {
            // The value from 0 to 99 is passed to every WriteLog of this call. Two concurrent
            // calls can draw the same number, so the tag groups lines but does not identify a
            // request uniquely.
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek GetOwner ##########", iLogIndex);
            // The disk list from the configuration is logged on every call, using index -1 instead
            // of this call's tag.
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, GlobalElements.g_MainConfig.GetDiskList(), -1);
            int iHandler = 0;
            // The same connection type is used both to take the pooled connection and as the first
            // argument of each native call.
            IOSRConnectType iIdx = IOSRConnectType.CT_READ_WRITE;

            IntPtr pSubjTmp = IntPtr.Zero;
            int iSbjSize = 0, iRetCode = 0;
            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            // Per-item detail is appended to log messages only when the configured level is at or
            // below debugFULL. Counts and 'pusta' markers are built at every level.
            IOSRDebugLevel eDebugLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;
            string csMessage = "Lista Id Działek: ";
            Owners = null;
            int i;

            if (csIdArr != null)
            {
                csMessage += csIdArr.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (i = 0; i < csIdArr.Length; i++)
                        csMessage += csIdArr[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);

            csMessage = "Lista Podmiotów: ";
            // Subjects are copied into unmanaged memory as packed 32-bit ints, because the native
            // call takes a raw pointer plus a count. For example, three subjects get a 12-byte
            // block written at offsets 0, 4 and 8. With Subjects null, pSubjTmp stays IntPtr.Zero
            // and iSbjSize stays 0, and that pair is what the native call receives.
            if (Subjects != null)
            {
                csMessage += Subjects.Length.ToString() + "\n";
                iSbjSize = Subjects.Length;
                pSubjTmp = Marshal.AllocCoTaskMem(iSbjSize * sizeof(int));
                // Addresses are carried as a 64-bit long and rebuilt with new IntPtr.
                long iPtr = pSubjTmp.ToInt64();
                for (int j = 0; j < iSbjSize; j++)
                {
                    IntPtr pTmp = new IntPtr(iPtr);
                    // Marshal.SizeOf of the boxed int is 4, matching the sizeof(int) used for the
                    // allocation. The pointer therefore ends exactly at the end of the block after
                    // the last write.
                    Marshal.StructureToPtr(Subjects[j], pTmp, false);
                    iPtr += Marshal.SizeOf(Subjects[j]);
                    if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                        csMessage += Subjects[j] + "\n";
                }
            }
            else
                csMessage += "pusta\n";
            
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);

            // The subject block allocated above is freed in finally, so it is returned whether the
            // loop finishes, returns early or throws.
            try
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed GetConnect", iLogIndex);
                // The drive is mapped before a connection is requested. Every method here that
                // uses the pool calls MapDrive first.
                GlobalElements.g_MainConfig.MapDrive();
                // iHandler identifies the pooled slot. It must reach ReleaseConnect in finally and
                // ReInitConnect on failure. If GetConnect throws, iHandler is still 0 when those
                // calls run.
                System.IntPtr pDB = GlobalElements.g_ConnectPool.GetConnect(iIdx, true, ref iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po GetConnect", iLogIndex);
                // There is one result entry per input id, in input order. An entry is still
                // created when its lookup fails or returns no records, but then OwnerList is not
                // assigned here.
                Array.Resize(ref Owners, csIdArr.Length);
                csMessage = "";
                for (i = 0; i < csIdArr.Length; i++)
                {
                    Owners[i] = new AllotmentOwners();
                    Owners[i].Id = csIdArr[i];
                    int iSize = 0;
                    IntPtr pOwnersArr = IntPtr.Zero;

                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "idDziałki '" + csIdArr[i], iLogIndex);

                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed WebIntegraGetOwners", iLogIndex);

                    // ErrInfoStc is reused for every id, so the error data returned at the end
                    // comes from the last id's call. A non-zero code for an earlier id does not
                    // stop the loop and shows only in the log.
                    iRetCode = WebIntegraGetOwners(iIdx, pDB, csIdArr[i], pSubjTmp, iSbjSize, ref pOwnersArr, ref iSize, ref ErrInfoStc);

                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po WebIntegraGetOwners", iLogIndex);
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, ErrInfoStc, iLogIndex);

                    if (iRetCode == 0 && iSize > 0)
                    {
                        // Each owner takes three consecutive records: surname, first name,
                        // identifier. For example, iSize 6 gives iNoWlc 2, with owner 0 built from
                        // records 0 to 2 and owner 1 from records 3 to 5.
                        int iNoWlc = iSize / 3;
                        Owner[] OwnerList = new Owner[iNoWlc];
                        long iPtr = pOwnersArr.ToInt64();
                        EdiNetAttribute[] EdiNetAtrArr = null;
                        Array.Resize(ref EdiNetAtrArr, iSize);
                        for (int j = 0; j < iSize; j++)
                        {
                            EdiNetAttributeStc EdiNetAtrStc;
                            EdiNetAtrStc = (EdiNetAttributeStc)Marshal.PtrToStructure(new IntPtr(iPtr), typeof(EdiNetAttributeStc));
                            EdiNetAtrArr[j] = new EdiNetAttribute(EdiNetAtrStc);
                            // The pointer moves by each record's own m_iSize field rather than by
                            // Marshal.SizeOf. The stride is therefore whatever length the native
                            // side stores in each record.
                            iPtr += EdiNetAtrStc.m_iSize;
                        }
                        // The unmanaged block is freed once every record has been copied into an
                        // EdiNetAttribute. The grouping below reads only these managed copies.
                        Marshal.FreeCoTaskMem(pOwnersArr);

                        int iOwnIndex = -1;
                        csMessage += "Lista właścicieli " + csIdArr[i] + ":\n";
                        // j is increased by one in the loop header and by two in the body, so it
                        // visits 0, 3, 6 and so on. iOwnIndex counts the owners placed in
                        // OwnerList.
                        for (int j = 0; j < EdiNetAtrArr.Length; j++)
                        {
                            iOwnIndex++;
                            Owner OwnerTmp = new Owner();
                            OwnerTmp.Nazwisko = EdiNetAtrArr[j].csValue;
                            OwnerTmp.Imie = EdiNetAtrArr[j + 1].csValue;
                            OwnerTmp.Identifier = EdiNetAtrArr[j + 2].csValue;
                            OwnerList[iOwnIndex] = OwnerTmp;
                            j += 2;
                            if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                                csMessage += OwnerTmp.ToString();
                        }
                        Owners[i].OwnerList = OwnerList;
                    }
                }
                // The owner text for all ids is collected across the loop and written as one log
                // entry.
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
                return new IOSRFullErrorData(ErrInfoStc);
            }
            catch (Exception e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_CREATE);
                return ErrInfo;
            }
            finally
            {
                GlobalElements.g_ConnectPool.ReleaseConnect(iHandler);
                if (pSubjTmp != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pSubjTmp);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Koniec GetOwner ##########", iLogIndex);
            }
        }

        /// <summary>
        /// Tworzy raport WRG w postaci bufora na podstawie zadanych parametrów
        /// </summary>
        /// <param name="iType">[IN] Typ raportu: 0 - prywatny, 1 -publiczny</param>
        /// <param name="idG5">[IN] Tablica zawierająca identyfikatory działek ewidencyjnych</param>
        /// <param name="owners">[IN] Tablica ciągów zawierających nazwiska osób</param>
        /// <param name="eFlags">[IN] Flagi raportu</param>
        /// <param name="Subjects">[IN] Wybór podmiotów do zwrócenia (puste - wszystkie)</param>
        /// <param name="Clauses">[IN] Wybór klauzul do zwrócenia (puste - wszystkie)</param>
        /// <param name="User">[IN] Login użytkownika</param>
        /// <param name="Scale">[IN] Skala rysunku</param>
        /// <param name="JEW">[IN] Lista jednostek ewidencyjnych</param>
        /// <param name="vBuffer">[OUT] Bufor zawierający plik obiektów w formacie ISDE</param>
        /// <returns>Informacje o błędzie</returns>
        public IOSRFullErrorData ExportWRG(int iType, string[] idG5,
                                                       string[] owners,
                                                       int eFlags,
                                                       int[] Subjects,
                                                       Clause[] Clauses,
                                                       string User,
                                                       string Scale,
                                                       string[] JEW,
                                                       out byte[] vBuffer)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            IOSRDebugLevel eDebugLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek ExportWRG ##########", iLogIndex);

            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            int iErrorCode = 0;
            vBuffer = null;
            // Type and flags are logged as plain numbers. Each list shows its count and, at full
            // debug, its items. Null and empty lists are both logged as 'pusta'.
            string csMessage = "Type: " + iType.ToString() + " Flags: " + eFlags.ToString() + "\n";

            csMessage += "Lista idG5: ";
            if (idG5 != null && idG5.Length > 0)
            {
                csMessage += idG5.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < idG5.Length; i++)
                        csMessage += idG5[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista Właścicieli: ";
            if (owners != null && owners.Length > 0)
            {
                csMessage += owners.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < owners.Length; i++)
                        csMessage += owners[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista podmiotów: ";
            if (Subjects != null && Subjects.Length > 0)
            {
                csMessage += Subjects.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < Subjects.Length; i++)
                        csMessage += Subjects[i].ToString() + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista klauzul: ";
            if (Clauses != null && Clauses.Length > 0)
            {
                csMessage += Clauses.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    // Each clause is appended using its own ToString, with no separator added
                    // here.
                    for (int i = 0; i < Clauses.Length; i++)
                        csMessage += Clauses[i].ToString();
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista Jednostek ewidencyjnych: ";
            if (JEW != null && JEW.Length > 0)
            {
                csMessage += JEW.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < JEW.Length; i++)
                        csMessage += JEW[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "User: " + User + "\n";
            csMessage += "Skala: " + Scale + "\n";
             
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
             
            // The job object carries every input to exportWrg.ExportWRG and receives m_vBuffer and
            // m_ErrInfoStc from it. This method reads those two fields back once the job has run.
            exportWrg _exportWrg = new exportWrg();

            _exportWrg.m_eFlags = eFlags;
            _exportWrg.m_idG5 = idG5;
            _exportWrg.m_owners = owners;
            _exportWrg.m_subjects = Subjects;
            _exportWrg.m_clauses = Clauses;
            _exportWrg.m_jew = JEW;
            _exportWrg.m_scale = Scale;
            _exportWrg.m_ErrInfoStc = ErrInfoStc;
            _exportWrg.m_User = User;
            _exportWrg.m_iType = iType;

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed g_ThreadSemaphore.WaitOne", iLogIndex);
            // The shared semaphore limits how many report jobs run at once. The wait gives up
            // after 100000 ms, which is 100 s, and throws CWebException ("system too busy, try
            // again shortly") to the caller. The throw is outside the try, so no Release runs for
            // a slot that was never taken.
            if (GlobalElements.g_ThreadSemaphore.WaitOne(100000, false) == false)
            {
                throw new CWebException("System zbyt obciążony. Spróbuj ponownie za chwilę.");
            }
            
            // This try has no catch. An exception from creating the thread or from LockStart
            // reaches the caller after finally clears g_Thread and releases the slot.
            try
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed new IOSRThread", iLogIndex);
           
                // The thread object is stored in the shared GlobalElements.g_Thread. The logger
                // and the semaphore are passed by ref, so the job works with the same instances as
                // this call.
                GlobalElements.g_Thread = new IOSRThread(new System.Threading.ThreadStart(_exportWrg.ExportWRG), ref GlobalElements.g_Logger, ref GlobalElements.g_ThreadSemaphore, iLogIndex, "ExportWRG");
    	GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed LockStart", iLogIndex);
                GlobalElements.g_MainConfig.MapDrive();
                // The results are read as soon as LockStart returns, so the job's buffer and error
                // data must already be in place at that point. The drive is mapped again just
                // before the start.
                GlobalElements.g_Thread.LockStart();

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Po LockStart", iLogIndex);

                // When the job reports EWR_UNMANAGED_EXCEPTION, the caller receives an empty,
                // non-null byte array rather than whatever buffer the job left.
                vBuffer = _exportWrg.m_vBuffer;
                iErrorCode = _exportWrg.m_ErrInfoStc.m_iRetCode;
                if (iErrorCode == (int)IOSRWebError.EWR_UNMANAGED_EXCEPTION)
                    vBuffer = new byte[0];

                // The error data returned comes from the job object, not from the initial value
                // that was handed to it above.
                ErrInfoStc = _exportWrg.m_ErrInfoStc;
            }
            finally
            {
                try
                {
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed IOSRThread = null", iLogIndex);
                    // The shared thread slot is cleared before the semaphore slot is given back.
                    GlobalElements.g_Thread = null;
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed g_ThreadSemaphore.Release", iLogIndex);
                    // The semaphore is released here on every path, also when starting the job throws;
                    // an exception from Release is logged and swallowed so the error data from the job
                    // is still returned.
                    GlobalElements.g_ThreadSemaphore.Release();
                }
                catch (Exception e)
                {
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, e, iLogIndex);

                }
            }

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Koniec ExportWRG ##########", iLogIndex);

            return new IOSRFullErrorData(ErrInfoStc);

        }

        /// <summary>
        /// Follows the same job pattern as ExportWRG, but runs groundClassRaport.GroundClassRaport.
        /// It takes no type, scale or JEW list. The semaphore wait, the reading of results and the
        /// empty-buffer rule for EWR_UNMANAGED_EXCEPTION are the same.
        /// </summary>
        public IOSRFullErrorData WebIntegraGroundClassReport(
                                                        string[] idG5,
                                                       string[] owners,
                                                       int eFlags,
                                                       int[] Subjects,
                                                       Clause[] Clauses,
                                                       string User,
                                                       out byte[] vBuffer)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            IOSRDebugLevel eDebugLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek WebIntegraGroundClassReport ##########", iLogIndex);

            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            int iErrorCode = 0;
            vBuffer = null;
            // The log message lists the flags and then each list's count and, at full debug, its
            // items, with 'pusta' for null or empty lists.
            string csMessage = "Flags: " + eFlags.ToString() + "\n";

            csMessage += "Lista idG5: ";
            if (idG5 != null && idG5.Length > 0)
            {
                csMessage += idG5.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < idG5.Length; i++)
                        csMessage += idG5[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista Właścicieli: ";
            if (owners != null && owners.Length > 0)
            {
                csMessage += owners.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < owners.Length; i++)
                        csMessage += owners[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista podmiotów: ";
            if (Subjects != null && Subjects.Length > 0)
            {
                csMessage += Subjects.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < Subjects.Length; i++)
                        csMessage += Subjects[i].ToString() + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista klauzul: ";
            if (Clauses != null && Clauses.Length > 0)
            {
                csMessage += Clauses.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < Clauses.Length; i++)
                        csMessage += Clauses[i].ToString();
                }
            }
            else
                csMessage += "pusta\n";


            csMessage += "User: " + User + "\n";

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);

            // MapDrive runs here before the semaphore wait, and again inside the try just before
            // LockStart.
            GlobalElements.g_MainConfig.MapDrive();

            // The job object receives the inputs and the initial error data, and after the run
            // holds m_vBuffer and m_ErrInfoStc for this method to read.
            groundClassRaport _groundClassRaport = new groundClassRaport();

            _groundClassRaport.m_eFlags = eFlags;
            _groundClassRaport.m_idG5 = idG5;
            _groundClassRaport.m_owners = owners;
            _groundClassRaport.m_subjects = Subjects;
            _groundClassRaport.m_clauses = Clauses;
            _groundClassRaport.m_ErrInfoStc = ErrInfoStc;
            _groundClassRaport.m_User = User;

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed g_ThreadSemaphore.WaitOne", iLogIndex);
            // Same 100-second wait as ExportWRG. A timeout throws before the try, so no Release
            // follows it.
            if (GlobalElements.g_ThreadSemaphore.WaitOne(100000, false) == false)
            {
                throw new CWebException("System zbyt obciążony. Spróbuj ponownie za chwilę.");
            }

            try
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed new IOSRThread", iLogIndex);

                GlobalElements.g_Thread = new IOSRThread(new System.Threading.ThreadStart(_groundClassRaport.GroundClassRaport), ref GlobalElements.g_Logger, ref GlobalElements.g_ThreadSemaphore, iLogIndex, "GroundClassReport");
	
    	GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed LockStart", iLogIndex);
                GlobalElements.g_MainConfig.MapDrive();
                GlobalElements.g_Thread.LockStart();

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Po LockStart", iLogIndex);

                vBuffer = _groundClassRaport.m_vBuffer;
                iErrorCode = _groundClassRaport.m_ErrInfoStc.m_iRetCode;
                // An EWR_UNMANAGED_EXCEPTION result again yields an empty byte array instead of
                // the job's buffer.
                if (iErrorCode == (int)IOSRWebError.EWR_UNMANAGED_EXCEPTION)
                    vBuffer = new byte[0];

                ErrInfoStc = _groundClassRaport.m_ErrInfoStc;
            }
            finally
            {
                try
                {
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed IOSRThread = null", iLogIndex);
                    GlobalElements.g_Thread = null;
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed g_ThreadSemaphore.Release", iLogIndex);
                    // Unlike ExportWRG, an exception thrown by Release here is dropped without any
                    // log entry.
                    GlobalElements.g_ThreadSemaphore.Release();
                }
                catch (Exception)
                {
                }
            }

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Koniec WebIntegraGroundClassReport ##########", iLogIndex);

            return new IOSRFullErrorData(ErrInfoStc);
        }

        /// <summary>
        /// Follows the same job pattern, running rciwnRaport.RciwnRaport with only the idG5 list
        /// and the subjects. No flags, clauses or user are passed.
        /// </summary>
        public IOSRFullErrorData rciwnRaport(
                                                        string[] idG5,
                                                        int[] Subjects,
                                                        out byte[] vBuffer)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            
            IOSRDebugLevel eDebugLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek rciwnRaport ##########", iLogIndex);

            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            int iErrorCode = 0;
            vBuffer = null;
            string csMessage = "Lista idG5: ";
            if (idG5 != null && idG5.Length > 0)
            {
                csMessage += idG5.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < idG5.Length; i++)
                        csMessage += idG5[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista Subjects: ";
            if (Subjects != null && Subjects.Length > 0)
            {
                csMessage += Subjects.Length.ToString() + "\n";
                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                {
                    for (int i = 0; i < Subjects.Length; i++)
                        csMessage += Subjects[i] + "\n";
                }
            }
            else
                csMessage += "pusta\n";
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
             
            GlobalElements.g_MainConfig.MapDrive();

            // Here rciwnRaport refers to the job type, not to this method of the same name.
            rciwnRaport _rciwnRaport = new rciwnRaport();

            _rciwnRaport.m_idG5 = idG5;
            _rciwnRaport.m_subjects = Subjects;
            _rciwnRaport.m_ErrInfoStc = ErrInfoStc;

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed g_ThreadSemaphore.WaitOne", iLogIndex);
            // Same 100-second semaphore wait as the other report methods. On timeout the
            // CWebException reaches the caller without a Release.
            if (GlobalElements.g_ThreadSemaphore.WaitOne(100000, false) == false)
            {
                throw new CWebException("System zbyt obciążony. Spróbuj ponownie za chwilę.");
            }

            try
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed new IOSRThread", iLogIndex);

                // The job is registered with IOSRThread under the label "GroundClassReport", the
                // same label that WebIntegraGroundClassReport uses.
                GlobalElements.g_Thread = new IOSRThread(new System.Threading.ThreadStart(_rciwnRaport.RciwnRaport), ref GlobalElements.g_Logger, ref GlobalElements.g_ThreadSemaphore, iLogIndex, "GroundClassReport");

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed LockStart", iLogIndex);
                GlobalElements.g_MainConfig.MapDrive();
                GlobalElements.g_Thread.LockStart();

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Po LockStart", iLogIndex);

                vBuffer = _rciwnRaport.m_vBuffer;
                iErrorCode = _rciwnRaport.m_ErrInfoStc.m_iRetCode;
                // When the job reports EWR_UNMANAGED_EXCEPTION, the returned buffer is again
                // replaced with an empty array.
                if (iErrorCode == (int)IOSRWebError.EWR_UNMANAGED_EXCEPTION)
                    vBuffer = new byte[0];

                ErrInfoStc = _rciwnRaport.m_ErrInfoStc;
            }
            finally
            {
                try
                {
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed IOSRThread = null", iLogIndex);
                    GlobalElements.g_Thread = null;
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, "Przed g_ThreadSemaphore.Release", iLogIndex);
                    GlobalElements.g_ThreadSemaphore.Release();
                }
                catch (Exception)
                {
                }
            }

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Koniec rciwnRaport ##########", iLogIndex);

            return new IOSRFullErrorData(ErrInfoStc);
        }

        /// <summary>
        /// Zwraca listę podmiotów 
        /// </summary>
        /// <param name="Subjects">[OUT] Tablica zawierająca informacje o podmiotach</param>
        /// <returns>Informacje o błędzie</returns>
        public IOSRFullErrorData GetSubjects(out EdiSubject[] Subjects)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            IOSRDebugLevel eDebugLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek GetSubjects ##########", iLogIndex);
            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            int iHandler = 0;
            IntPtr pDB;
            IOSRConnectType iIdx = IOSRConnectType.CT_READ_WRITE;
            int iRetCode = 0;
            IntPtr pSubjects = IntPtr.Zero;
            int iNoSubject = 0;
            Subjects = null;

            try
            {               
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed GetConnect", iLogIndex);
                GlobalElements.g_MainConfig.MapDrive();
                pDB = GlobalElements.g_ConnectPool.GetConnect(iIdx, true, ref iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po GetConnect", iLogIndex);

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed WebIntegraGetSubjects", iLogIndex);
                // On success pSubjects points to iNoSubject EdiSubjectStc records laid out back to
                // back, and ErrInfoStc holds the native error data that is returned.
                iRetCode = WebIntegraGetSubjects(iIdx, pDB, ref pSubjects, ref iNoSubject, ref ErrInfoStc);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po WebIntegraGetSubjects", iLogIndex);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, ErrInfoStc, iLogIndex);

                if (iRetCode == 0)
                {
                    string csMessage = "Lista Podmiotów: ";
                    // Subjects stays null when the count is 0 or the pointer is zero. In that case
                    // the subject list is not written to the log.
                    if (iNoSubject > 0)
                    {
                        csMessage += iNoSubject.ToString() + "\n";
                        if (pSubjects != IntPtr.Zero)
                        {
                            Array.Resize(ref Subjects, iNoSubject);
                            long iPtr = pSubjects.ToInt64();
                            for (int i = 0; i < iNoSubject; i++)
                            {
                                EdiSubjectStc SubStc;
                                SubStc = (EdiSubjectStc)Marshal.PtrToStructure(new IntPtr(iPtr), typeof(EdiSubjectStc));
                                Subjects[i] = new EdiSubject(SubStc);
                                // The stride is the marshaled size of EdiSubjectStc. For example,
                                // if that size were 40 bytes, the third subject would be read at
                                // offset 80.
                                iPtr += Marshal.SizeOf(SubStc);
                                if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                                    csMessage += Subjects[i] + "\n";
                            }
                            Marshal.FreeCoTaskMem(pSubjects);
                            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
                        }
                    }
                }
                return new IOSRFullErrorData(ErrInfoStc);
            }
            catch (Exception e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                // The connection is reinitialized as CT_READ_WRITE here, while GetOwner uses
                // CT_CREATE in the same situation.
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_READ_WRITE);
                return ErrInfo;
            }
            finally
            {
                GlobalElements.g_ConnectPool.ReleaseConnect(iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Koniec GetSubjects ##########", iLogIndex);
            }
        }      

        /// <summary>
        /// Zwraca treść klauzul informacyjnych i prac sporządzanych na podst. art. 20 ust 2 i 3
        /// </summary>
        /// <param name="Clause">[OUT] Treść klauzul</param>
        /// <returns>Informacje o błędzie</returns>
        public IOSRFullErrorData GetClause(out GetClauseParam Clause)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek GetClause ##########", iLogIndex);
            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            int iHandler = 0;
            IntPtr pDB;
            IntPtr pClause = IntPtr.Zero;
            Clause = null;

            try
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed GetConnect", iLogIndex);

                GlobalElements.g_MainConfig.MapDrive();
                pDB = GlobalElements.g_ConnectPool.GetConnect(IOSRConnectType.CT_READ_WRITE, true, ref iHandler);

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "iHandler: " + iHandler, iLogIndex);

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po GetConnect", iLogIndex);

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed WebGetClause", iLogIndex);
                // The same read-write type is used for the pool request and for the native call.
                // ErrInfoStc is filled by the call and returned unchanged.
                int iRetCode = WebGetClause(IOSRConnectType.CT_READ_WRITE, pDB, ref pClause, ref ErrInfoStc);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po WebGetClause", iLogIndex);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, ErrInfoStc, iLogIndex);

                if (iRetCode == 0)
                {
                    string csMessage = "Lista Klauzul: \n";
                    if (pClause != IntPtr.Zero)
                    {
                        GetClauseParamStc GetClauseStc;
                        // Only one record is read from pClause. Clause stays null when the call
                        // fails or returns a zero pointer, and with a zero pointer the log holds
                        // only the heading.
                        GetClauseStc = (GetClauseParamStc)Marshal.PtrToStructure(pClause, typeof(GetClauseParamStc));
                        Clause = new GetClauseParam(GetClauseStc);
                        csMessage += Clause;
                    }
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
                }
                return new IOSRFullErrorData(ErrInfoStc);
            }
            catch (AccessViolationException e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_READ_WRITE);
                return ErrInfo;
            }
            catch (Exception e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_CREATE);
                return ErrInfo;
            }
            finally
            {
                // This runs on every path. Marshal.FreeCoTaskMem does nothing for IntPtr.Zero, so
                // no check is needed when no clause was returned.
                Marshal.FreeCoTaskMem(pClause);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed ReleaseConnect; iHandler: " + iHandler, iLogIndex);
                GlobalElements.g_ConnectPool.ReleaseConnect(iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Koniec GetClause ##########", iLogIndex);
            }
        }

        /// <summary>
        /// Health check that succeeds when the drive can be mapped and a pooled connection
        /// obtained. It returns a fixed version string and leaves csTime and csExtData empty. The
        /// extra true passed to MapDrive, GetConnect and ReleaseConnect is used only by this method
        /// in this file.
        /// </summary>
        public IOSRFullErrorData WebCheckHeartBeat(out string csTime, out string csVersion, out string csExtData)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            csExtData = "";

            // The marker is written at debugFATAL, the same level this file uses for exceptions.
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, "--- HeartBeat MARK ---", iLogIndex);

            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            csTime = "";
            csVersion = "GeoInfoVIntegra Version 14.4.0.3";
            int iHandler = 0;
            IntPtr pDB;

            try
            {
                GlobalElements.g_MainConfig.MapDrive(true);
                // The connection is only acquired and then released in finally. No native call is
                // made on it.
                pDB = GlobalElements.g_ConnectPool.GetConnect(IOSRConnectType.CT_READ_WRITE, true, ref iHandler, true);
                ErrInfoStc.m_iRetCode = 0;
                return new IOSRFullErrorData(ErrInfoStc);
            }
            catch (AccessViolationException e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_READ_WRITE);
                return ErrInfo;
            }
            catch (Exception e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_CREATE);
                return ErrInfo;
            }
            finally
            {
                GlobalElements.g_ConnectPool.ReleaseConnect(iHandler, true);
            }
        }
        

        public IOSRFullErrorData WebGetDataIntegra(IntegraFilterRecord[] filterInData,
                                                  IntegraFilterRecord[] filterMetaData,
                                                   out IntegraFilterRecord[] filterOutData)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            IOSRDebugLevel eDebugLevel = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;

            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek WebGetDataIntegra ##########", iLogIndex);

            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            string csMessage;
            int iRetCode = 1;
            IntPtr pDataOut = IntPtr.Zero;
            int iOutSize = 0, iOutBufSize = 0, iInSize = 0, iInBufSize = 0, iMetaSize = 0, iMetaBufSize = 0;
            EdiNetAttributeStc[] filterInStc = new EdiNetAttributeStc[0];

            csMessage = "filterInData: ";
            // Each filter record is expanded into attribute structs, with its position i passed
            // along, and appended to one flat array. For example, two records yielding 3 and 2
            // structs give a 5-element filterInStc, with iInSize 2 and iInBufSize 5.
            if (filterInData != null)
            {
                csMessage += filterInData.Length.ToString() + "\n";
                for (int i = 0; i < filterInData.Length; i++)
                {
                    EdiNetAttributeStc[] inStc;
                    inStc = filterInData[i].GetEdiNetAttributeStc(i);
                    // The flat array is rebuilt through an ArrayList for every record, copying all
                    // earlier elements each time.
                    ArrayList tmpArray = new ArrayList();
                    tmpArray.AddRange(filterInStc);
                    tmpArray.AddRange(inStc);
                    filterInStc = (EdiNetAttributeStc[])tmpArray.ToArray(typeof(EdiNetAttributeStc));
                    if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                        csMessage += filterInData[i].ToString();
                }
                iInSize = filterInData.Length;
                iInBufSize = filterInStc.Length;
            }
            else
                csMessage = "null\n";
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);

            EdiNetAttributeStc[] filterMetaStc = new EdiNetAttributeStc[0];

            csMessage = "filterMetaData ";
            // Metadata records are flattened the same way into filterMetaStc. iMetaSize holds the
            // record count and iMetaBufSize the flat count.
            if (filterMetaData != null)
            {
                csMessage += filterMetaData.Length.ToString() + "\n";
                for (int i = 0; i < filterMetaData.Length; i++)
                {
                    EdiNetAttributeStc[] inStc;
                    inStc = filterMetaData[i].GetEdiNetAttributeStc(i);
                    ArrayList tmpArray = new ArrayList();
                    tmpArray.AddRange(filterMetaStc);
                    tmpArray.AddRange(inStc);
                    filterMetaStc = (EdiNetAttributeStc[])tmpArray.ToArray(typeof(EdiNetAttributeStc));
                    if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                        csMessage += filterMetaData[i].ToString();
                }
                iMetaSize = filterMetaData.Length;
                iMetaBufSize = filterMetaStc.Length;
            }
            else
                csMessage = "null\n";
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);

            // At full debug the flattened name/value pairs are logged as well, showing exactly
            // what is handed to the native call.
            if (eDebugLevel <= IOSRDebugLevel.debugFULL)
            {
                csMessage = "filterInStc: ";
                for (int i = 0; i < filterInStc.Length; i++)
                {
                    csMessage += "Name: " + filterInStc[i].m_csName + " Value: " + filterInStc[i].m_csValue + "\n";
                };
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);

                csMessage = "filterMetaStc\n";
                for (int i = 0; i < filterMetaStc.Length; i++)
                {
                    csMessage += "Name: " + filterMetaStc[i].m_csName + " Value: " + filterMetaStc[i].m_csValue + "\n";
                };
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
            }

            // Callers get an empty array, not null, when the call fails or returns nothing.
            // GetFilterArray replaces it only when there is output to regroup.
            filterOutData = new IntegraFilterRecord[0];
            
            int iHandler = 0;
            try
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed GetConnect", iLogIndex);
                GlobalElements.g_MainConfig.MapDrive();
                IntPtr pDB = GlobalElements.g_ConnectPool.GetConnect(IOSRConnectType.CT_READ_WRITE, true, ref iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "iHandler: " + iHandler, iLogIndex);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po GetConnect", iLogIndex);

                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed WebGetDataIntegra", iLogIndex);
                // Argument order matters here. The flat struct count fills the native iInSize slot
                // and the record count fills iInRecSize, and the metadata is passed the same way.
                // On return, iOutSize is the flat count read below and iOutBufSize fills the
                // iOutRecSize slot.
                iRetCode = WebGetDataIntegra(IOSRConnectType.CT_READ_WRITE, pDB,
                                                                     filterInStc, iInBufSize, iInSize,
                                                                     filterMetaStc, iMetaBufSize, iMetaSize,
                                                                     ref pDataOut, ref iOutSize, ref iOutBufSize, ref ErrInfoStc);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po WebGetDataIntegra", iLogIndex);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, ErrInfoStc, iLogIndex);

                // Output is decoded only when the call succeeds, reports a positive count and
                // returns a non-zero pointer.
                if (iRetCode == 0 && iOutSize > 0 && pDataOut != IntPtr.Zero)
                {
                    EdiNetAttributeStc[] outStc = new EdiNetAttributeStc[iOutSize];
                    long iPtr = pDataOut.ToInt64();
                    for (int i = 0; i < iOutSize; i++)
                    {
                        // The loop reads iOutSize structs laid out back to back at their marshaled
                        // size. GetFilterArray then groups them back into IntegraFilterRecord
                        // entries.
                        outStc[i] = (EdiNetAttributeStc)Marshal.PtrToStructure(new IntPtr(iPtr), typeof(EdiNetAttributeStc));
                        iPtr += Marshal.SizeOf(outStc[i]);
                    }

                    IOSRFullErrorData ErrFull;
                    // If regrouping fails, its error is logged and returned in place of the native
                    // error data. finally still frees pDataOut and releases the connection.
                    ErrFull = IntegraFilterRecord.GetFilterArray(outStc, out filterOutData);
                    if (ErrFull.iRetCode == 0)
                    {
                        if (eDebugLevel <= IOSRDebugLevel.debugFULL)
                        {
                            csMessage = "OutArr:\n";
                            if (filterOutData != null && filterOutData.Length > 0)
                            {
                                for (int i = 0; i < filterOutData.Length; i++)
                                    csMessage += filterOutData[i].ToString();
                            }
                            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
                        }
                    }
                    else
                    {
                        GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, ErrFull, iLogIndex);
                        return ErrFull;
                    }
                }
                return new IOSRFullErrorData(ErrInfoStc);
            }
            catch (AccessViolationException e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_READ_WRITE);
                return ErrInfo;
            }
            catch (Exception e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_CREATE);
                return ErrInfo;
            }
            finally
            {
                // This runs on every path. When no output was returned, pDataOut is IntPtr.Zero
                // and the free does nothing.
                Marshal.FreeCoTaskMem(pDataOut);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed ReleaseConnect; iHandler: " + iHandler, iLogIndex);
                GlobalElements.g_ConnectPool.ReleaseConnect(iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Koniec WebGetDataIntegra ##########", iLogIndex);
            }
        }

        /// <summary>
        /// Odczytuje dane na podstawie identyfikatora raportu
        /// </summary>
        /// <param name="csCode">[IN] Typ danych do pobrania</param>
        /// <param name="csIdentifier">[IN] Identyfikator danych do pobrania (zwykle identyfikator działki ewidencyjnej)</param>
        /// <param name="DescArr">[IN] Tablica definicji danych idenyfikacyjnych opisujących postać identyfikatora</param>
        /// <param name="AddDataArr">[IN] Tablica danych dodatkowych</param>
        /// <param name="iStatus">[OUT] Kod informujący czy wynik jest kompletny</param>
        /// <param name="DataArr">[OUT] Tablica wynikowa zawierająca tekstowy wynik</param>
        /// <param name="PointArr">[OUT] Tablica zawierająca wynik w postaci geometrycznej</param>
        /// <returns>Informacje o błędzie</returns>
        public IOSRFullErrorData GetDataExt (string csCode,
                                           string csIdentifier,
                                           EdiDescribeData[] DescArr,
                                           EdiData[] AddDataArr,
                                           out int iStatus,
                                           out EdiData[] DataArr,
                                           out EdiPoint[] PointArr)
        {
            Random generator = new Random();
            int iLogIndex = generator.Next(0, 100);
            IOSRDebugLevel eDebLev = GlobalElements.g_MainConfig.m_Logger.eDebugLevel;
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "########## Poczatek GetDataExt ##########", iLogIndex);
            IOSRFullErrorDataStc ErrInfoStc = new IOSRFullErrorDataStc();
            int iHandler = 0;
            IntPtr pDB;
            int iNoData = 0;
            IntPtr pData = IntPtr.Zero;
            IntPtr pPoint = IntPtr.Zero;
            IntPtr pDescRec = IntPtr.Zero;
            IntPtr pAdDataRec = IntPtr.Zero;
            int iNoPoint = 0;
            int iNoDesc = 0;
            int iNoAddData = 0;
            int iRetCode = 0;
            iStatus = 0;
            DataArr = null;
            PointArr = null;
            
            string csMessage = "Code: " + csCode + " Identifier: " + csIdentifier + "\n";

            csMessage += "Lista Desc: ";

            // Description records are converted to EdiDescribeDataStc and written back to back
            // into one block. The block is sized as the count times the marshaled size of the
            // first element. A null array passes IntPtr.Zero with iNoDesc 0.
            if (DescArr != null)
            {
                csMessage += DescArr.Length.ToString() + "\n";
                pDescRec = Marshal.AllocCoTaskMem(DescArr.Length * Marshal.SizeOf(DescArr[0]));
                long iPtr = pDescRec.ToInt64();
                for (int i = 0; i < DescArr.Length; i++)
                {
                    IntPtr pDescTmp = new IntPtr(iPtr);
                    EdiDescribeDataStc DescStc = DescArr[i].GetEdiDescribeDataStc();
                    Marshal.StructureToPtr(DescStc, pDescTmp, false);
                    iPtr += Marshal.SizeOf(DescStc);
                    if (eDebLev <= IOSRDebugLevel.debugFULL)
                        csMessage += DescArr[i];
                }
                iNoDesc = DescArr.Length;
            }
            else
                csMessage += "pusta\n";

            csMessage += "Lista AddData: ";
            // Additional data uses the same layout with EdiDataStc. Both input blocks are built
            // before the try and freed in finally.
            if (AddDataArr != null)
            {
                csMessage += AddDataArr.Length.ToString() + "\n";
                pAdDataRec = Marshal.AllocCoTaskMem(AddDataArr.Length * Marshal.SizeOf(AddDataArr[0]));
                long iPtr = pAdDataRec.ToInt64();
                for (int i = 0; i < AddDataArr.Length; i++)
                {
                    IntPtr pAdDaTmp = new IntPtr(iPtr);
                    EdiDataStc AdDaStc = AddDataArr[i].GetEdiDataStc();
                    Marshal.StructureToPtr(AdDaStc, pAdDaTmp, false);                   
                    iPtr += Marshal.SizeOf(AdDaStc);
                    if (eDebLev <= IOSRDebugLevel.debugFULL)
                        csMessage += AddDataArr[i];
                }
                iNoAddData = AddDataArr.Length;
            }
            else
                csMessage += "pusta\n";
            GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);

            // Only CWebException is caught here. Any other exception reaches the caller after
            // finally frees the input blocks and releases the connection.
            try
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed GetConnect", iLogIndex);
                GlobalElements.g_MainConfig.MapDrive();
                pDB = GlobalElements.g_ConnectPool.GetConnect(IOSRConnectType.CT_READ_WRITE, true, ref iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po GetConnect", iLogIndex);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Przed WebIntegraDataExt", iLogIndex);
                // The native call reads the two input blocks and returns output as pData/iNoData
                // and pPoint/iNoPoint. iStatus goes straight through to the caller's out
                // parameter.
                iRetCode = WebIntegraDataExt(IOSRConnectType.CT_READ_WRITE, pDB, csCode, csIdentifier, pDescRec, iNoDesc, pAdDataRec, iNoAddData, ref iStatus, ref pData, ref iNoData, ref pPoint, ref iNoPoint, ref ErrInfoStc);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMID, "Po WebIntegraDataExt", iLogIndex);
                // The connection is released right after the core call, and the slot is forgotten so
                // that finally does not free it again once another request holds it; the later steps
                // only convert memory that was already returned.
                GlobalElements.g_ConnectPool.ReleaseConnect(iHandler);
                iHandler = -1;
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, ErrInfoStc, iLogIndex);

                if (iRetCode == 0)
                {
                    csMessage = "Status: " + iStatus.ToString() + "\n";
                    csMessage += "Lista Danych: ";
                    // DataArr stays null when no data is returned. Otherwise each EdiDataStc is
                    // read at its marshaled size, and the block is freed once all records are
                    // copied.
                    if (iNoData > 0)
                    {
                        csMessage += iNoData.ToString() + "\n";
                        if (pData != IntPtr.Zero)
                        {
                            Array.Resize(ref DataArr, iNoData);
                            long iPtr = pData.ToInt64();
                            for (int i = 0; i < iNoData; i++)
                            {
                                EdiDataStc EdiDataStc;
                                EdiDataStc = (EdiDataStc)Marshal.PtrToStructure(new IntPtr(iPtr), typeof(EdiDataStc));
                                DataArr[i] = new EdiData(EdiDataStc);
                                iPtr += Marshal.SizeOf(EdiDataStc);
                                if (eDebLev <= IOSRDebugLevel.debugFULL)
                                    csMessage += DataArr[i];
                            }
                            Marshal.FreeCoTaskMem(pData);
                        }
                    }
                    else
                        csMessage += "pusta\n";

                    // Points are decoded into EdiPoint objects in the same way, and their block is
                    // freed after copying.
                    if (iNoPoint > 0)
                    {
                        csMessage += "Lista Punktów: ";
                        if (pPoint != IntPtr.Zero)
                        {
                            csMessage += iNoPoint.ToString() + "\n";
                            Array.Resize(ref PointArr, iNoPoint);
                            long iPtr = pPoint.ToInt64();
                            for (int i = 0; i < iNoPoint; i++)
                            {
                                EdiPointStc EdiPointStc;
                                EdiPointStc = (EdiPointStc)Marshal.PtrToStructure(new IntPtr(iPtr), typeof(EdiPointStc));
                                PointArr[i] = new EdiPoint(EdiPointStc);
                                iPtr += Marshal.SizeOf(EdiPointStc);
                                if (eDebLev <= IOSRDebugLevel.debugFULL)
                                    csMessage += PointArr[i];
                            }
                            Marshal.FreeCoTaskMem(pPoint);
                        }
                    }
                    else
                        csMessage = "pusta\n";
                    GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMIN, csMessage, iLogIndex);
                }
                return new IOSRFullErrorData(ErrInfoStc);
            }
            catch (CWebException e)
            {
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugFATAL, e.Message, iLogIndex);
                IOSRFullErrorData ErrInfo = new IOSRFullErrorData();
                ErrInfo.iRetCode = 1;
                ErrInfo.csMessage = e.Message;
                ErrInfo.csStack = e.StackTrace;
                // When the exception comes after the early release, iHandler is -1, and that is
                // the value ReInitConnect receives.
                GlobalElements.g_ConnectPool.ReInitConnect(iHandler, IOSRConnectType.CT_READ_WRITE);
                return ErrInfo;
            }
            finally
            {
                if (pAdDataRec != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pAdDataRec);
                if (pDescRec != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pDescRec);
                GlobalElements.g_ConnectPool.ReleaseConnect(iHandler);
                GlobalElements.g_Logger.WriteLog(IOSRDebugLevel.debugMAX, "Koniec GetDataExt", iLogIndex);
            }
        }
       
       
        
    }
}
