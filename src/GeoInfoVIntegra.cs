/*
 * Exposes web methods that each create a WebGeoInfoVIntegra object, pass it the request arguments
 * and return its IOSRFullErrorData with any out results. GetClauseParam and Clause wrap the
 * marshaled structures GetClauseParamStc and ClauseStc. GetClauseParam keeps a count and a pointer
 * to a block of ClauseStc records in COM task memory, and its Clause property converts between
 * that block and a managed Clause array. GetClauseParam frees the block when it is finalized.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using IOSRCommon;

namespace GeoInfoVIntegra
{
  public class GetClauseParam
  {
    /// <summary>
    /// Holds the record count, the structure size and the pointer to the unmanaged ClauseStc block,
    /// which the setter and the finalizer free.
    /// </summary>
    private GetClauseParamStc m_Data;

    /// <summary>
    /// Starts with no clauses and a zero pointer, so the finalizer has nothing to free.
    /// </summary>
    public GetClauseParam()
    {
      m_Data.m_iSize = System.Runtime.InteropServices.Marshal.SizeOf(m_Data);
      m_Data.m_iClauseNo = 0;
      m_Data.m_pClauseArr = IntPtr.Zero;
    }

    /// <summary>
    /// Copies the pointer, not the memory behind it, so the block given in Data is later freed by
    /// this object's finalizer or by the Clause setter.
    /// </summary>
    public GetClauseParam(GetClauseParamStc Data)
    {
      SetGetClause( Data );
    }

    ~GetClauseParam()
    {
      // FreeCoTaskMem ignores a zero pointer, so an object with no clauses finalizes without
      // effect.
      System.Runtime.InteropServices.Marshal.FreeCoTaskMem(m_Data.m_pClauseArr);
    }

    /// <summary>
    /// Each read builds a new managed array from the unmanaged block and returns null when the
    /// count is zero or less. Each write replaces the block with a fresh copy of the given clauses.
    /// </summary>
    public Clause[] Clause
    {
      get
      {
        Clause[] clArr = null;

        if(m_Data.m_iClauseNo > 0)
        {
          System.Array.Resize(ref clArr, m_Data.m_iClauseNo);
          IntPtr ptr = m_Data.m_pClauseArr;
          long addr = ptr.ToInt64();

          for(int i=0;i<m_Data.m_iClauseNo;i++)
          {
            ClauseStc tmpStc;

            tmpStc = (ClauseStc) System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(addr), typeof(ClauseStc));
            clArr[i] = new Clause(tmpStc);
            // Steps to the next record by the size stored in the record just read, so every stored
            // m_iSize must equal the marshaled ClauseStc size. With three records of size S, the
            // reads happen at offsets 0, S and 2S.
            addr += tmpStc.m_iSize;
          }
        }
        return(clArr);
      }
      set
      {
        // The old block is freed before the new one is built, and the pointer is zeroed in case
        // the new value is empty.
        if(m_Data.m_pClauseArr != IntPtr.Zero)
        {
          System.Runtime.InteropServices.Marshal.FreeCoTaskMem(m_Data.m_pClauseArr);
          m_Data.m_pClauseArr = IntPtr.Zero;
        }

        if((value != null) && (value.Length > 0))
        {
          ClauseStc[] tmpStc;
          tmpStc = new ClauseStc[value.Length];
          // The block is sized as the first structure's marshaled size times the count, but the
          // loop advances by each clause's own m_iSize. Clauses made by the default Clause
          // constructor keep the two in step.
          IntPtr ptrDane = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(tmpStc[0]) * value.Length);
          long addrDane = ptrDane.ToInt64();

          for(int i=0;i<value.Length;i++)
          {
            IntPtr ptr = new IntPtr(addrDane);
            tmpStc[i] = value[i].GetClauseStc();
            // The target memory is newly allocated and holds no old structure to free, so false is
            // passed.
            System.Runtime.InteropServices.Marshal.StructureToPtr(tmpStc[i], ptr, false);
            addrDane += tmpStc[i].m_iSize;
          }
          m_Data.m_pClauseArr = ptrDane;
          m_Data.m_iClauseNo = value.Length;
        }
        else
        {
          m_Data.m_pClauseArr = IntPtr.Zero;
          m_Data.m_iClauseNo = 0;
        }
      }
    }

    public void SetGetClause(GetClauseParamStc Data)
    {
      m_Data.m_pClauseArr = Data.m_pClauseArr;
      m_Data.m_iClauseNo = Data.m_iClauseNo;
      m_Data.m_iSize = Data.m_iSize;
    }

    public GetClauseParamStc GetGetClauseStc()
    {
      return( m_Data );
    }

    public override string ToString()
    {
      string s = "Lista Klauzul:\n";

      // Calls the Clause getter once per index, so the whole array is rebuilt from unmanaged
      // memory on each pass and only element i is used.
      for(int i=0;i<m_Data.m_iClauseNo;i++)
      {
        s += this.Clause[i].ToString();
      }

      return(s);
    }
  }

  public class Clause
  {
    private ClauseStc m_Data;

    /// <summary>
    /// Sets m_iSize to the marshaled ClauseStc size, which the GetClauseParam setter uses as the
    /// step between records.
    /// </summary>
    public Clause()
    {
      m_Data.m_iSize = System.Runtime.InteropServices.Marshal.SizeOf(m_Data);
      m_Data.m_iStatus = 0;
      m_Data.m_csClause = "";
    }

    public Clause(ClauseStc Data)
    {
      SetClause( Data );
    }

    public int iStatus
    {
      get
      {
        return(m_Data.m_iStatus);
      }
      set
      {
        m_Data.m_iStatus = value;
      }
    }

    public string csClause
    {
      get
      {
        return(m_Data.m_csClause);
      }
      set
      {
        m_Data.m_csClause = value;
      }
    }

    public void SetClause(ClauseStc Data)
    {
      m_Data.m_iSize    = Data.m_iSize;
      m_Data.m_iStatus  = Data.m_iStatus;
      m_Data.m_csClause = Data.m_csClause;
    }

    public ClauseStc GetClauseStc()
    {
      return( m_Data );
    }

    public override string ToString()
    {
      string s = "Status: " + this.iStatus.ToString() + "\nKlauzula:\n" + this.csClause + "\n";
      return(s);
    }
  }

  [WebService(Namespace="GeoInfoVIntegra"),
  WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1),
  ToolboxItem(false)]
  public class GeoInfoVIntegra : System.Web.Services.WebService
  {
    [WebMethod(Description="Zwraca listę właścicieli obiektów na podstawie identyfikatorów IG5.")]
    public IOSRCommon.IOSRFullErrorData GetOwners(string[] idArr, int[] Subjects, out AllotmentOwners[] Owners)
    {
      // When idArr is null, no core object is created and a new IOSRFullErrorData is returned with
      // Owners left null.
      Owners = null;
      IOSRFullErrorData ret = new IOSRFullErrorData();

      if(idArr != null)
      {
        WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
        ret = caller.GetOwner(idArr, Subjects, out Owners);
      }
      return(ret);
    }

    [WebMethod(Description="Zwraca archiwum ZIP zawierające wypis z rejestru gruntów.")]
    public IOSRCommon.IOSRFullErrorData exportWRG(int iType, string[] idG5, string[] owners, int eFlags, int[] Subjects, Clause[] Clauses, string User, string Scale, string[] JEW, out byte[] vBuffer)
    {
      // Only a null idG5 is checked. In that case vBuffer stays null and a new error object is
      // returned without calling the core. All other arguments are passed on unchanged.
      IOSRCommon.IOSRFullErrorData ret = new IOSRCommon.IOSRFullErrorData();
      vBuffer = null;

      if(idG5 != null)
      {
        WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
        ret = caller.ExportWRG(iType, idG5, owners, eFlags, Subjects, Clauses, User, Scale, JEW, out vBuffer);
      }
      return(ret);
    }
    
    [WebMethod(Description="Zwraca archiwum ZIP zawierające raport klasoużytków.")]
    public IOSRCommon.IOSRFullErrorData GroundClassReport(string[] idG5, string[] owners, int eFlags, int[] Subjects, Clause[] Clauses, string User, out byte[] vBuffer)
    {
      IOSRCommon.IOSRFullErrorData ret = new IOSRCommon.IOSRFullErrorData();
      vBuffer = null;

      if(idG5 != null)
      {
        WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
        ret = caller.WebIntegraGroundClassReport(idG5, owners, eFlags, Subjects, Clauses, User, out vBuffer);
      }
      return(ret);
    }

    [WebMethod(Description="")]
    public IOSRCommon.IOSRFullErrorData rciwnRaport(string[] idG5, int[] Subjects, out byte[] vBuffer)
    {
      IOSRCommon.IOSRFullErrorData ret = new IOSRCommon.IOSRFullErrorData();
      vBuffer = null;

      if(idG5 != null)
      {
        WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
        ret = caller.rciwnRaport(idG5, Subjects, out vBuffer);
      }
      return(ret);
    }

    [WebMethod(Description="")]
    public IOSRCommon.IOSRFullErrorData GetSubjects(out EdiSubject[] Subjects)
    {
      IOSRCommon.IOSRFullErrorData ret;
      // There is no argument check here, so every call reaches the core object.
      WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
      ret = caller.GetSubjects(out Subjects);
      return(ret);
    }

    [WebMethod(Description="Funkcja zwraca treść klauzul znajdujących się w bazie Integry używanych do wypisów.")]
    public IOSRCommon.IOSRFullErrorData GetClause(out GetClauseParam Clause)
    {
      IOSRCommon.IOSRFullErrorData ret;
      WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
      ret = caller.GetClause(out Clause);
      return(ret);
    }
    
    [WebMethod(Description="Funkcja sprawdza, czy webserwis jest aktywny.")]
    public IOSRCommon.IOSRFullErrorData CheckHeartBeat(out string csTime, out string csVersion, out string csExtData)
    {
      IOSRCommon.IOSRFullErrorData ret;
      WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
      ret = caller.WebCheckHeartBeat(out csTime, out csVersion, out csExtData);
      return(ret);
    }

    [WebMethod(Description="Funkcja pozwalająca na filtrowanie danych bezpośrednio z Integry.")]
    public IOSRCommon.IOSRFullErrorData GetDataIntegra( IntegraFilterRecord[] filterInData, IntegraFilterRecord[] filterMetaData, out IntegraFilterRecord[] filterOutData )
    {
      IOSRCommon.IOSRFullErrorData ret;
      WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
      ret = caller.WebGetDataIntegra( filterInData, filterMetaData, out filterOutData );
      return(ret);
    }

	  [WebMethod(Description="")]
    public IOSRFullErrorData GetDataExt(string csCode, string csIdentifier, EdiDescribeData[] DescArr, EdiData[] AddDataArr, out int iStatus, out EdiData[] DataArr, out EdiPoint[] PointArr)
    {
      IOSRCommon.IOSRFullErrorData ret;
      WebGeoInfoVIntegra caller = new WebGeoInfoVIntegra();
      ret = caller.GetDataExt(csCode, csIdentifier, DescArr, AddDataArr, out iStatus, out DataArr, out PointArr);
      return(ret);
    }
  }
}
