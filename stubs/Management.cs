// Stand-in for WMI (System.Management's ManagementObjectSearcher), which Mono leaves unimplemented.
// It answers only "SELECT * FROM Win32_Printer", with this host's printers: the default printer that
// the winspool stand-in (libwinspool.drv.so) keeps, and the properties exportWrg reads of it.
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
  public class ManagementObject
  {
    private Hashtable m_Properties = new Hashtable();

    public object this[string csName]
    {
      get { return(m_Properties[csName]); }
      internal set { m_Properties[csName] = value; }
    }
  }

  public class ManagementObjectSearcher
  {
    [DllImport("winspool.drv", CharSet=CharSet.Auto)]
    private static extern bool GetDefaultPrinter(StringBuilder Buffer, ref int iSize);

    private string m_csQuery;

    public ManagementObjectSearcher(string csQuery)
    {
      m_csQuery = csQuery;
    }

    public ManagementObject[] Get()
    {
      if (string.Compare(m_csQuery, "SELECT * FROM Win32_Printer", true) != 0)
        throw new NotSupportedException("Query not supported here: " + m_csQuery);
      StringBuilder Name = new StringBuilder(256);
      int iSize = Name.Capacity;
      if (!GetDefaultPrinter(Name, ref iSize))
        return(new ManagementObject[0]);
      ManagementObject Printer = new ManagementObject();
      Printer["Name"] = Name.ToString();
      Printer["Caption"] = Name.ToString();
      Printer["Default"] = true;
      Printer["Local"] = true;
      Printer["Network"] = false;
      Printer["PrinterStatus"] = 3;
      Printer["StatusInfo"] = 3;
      Printer["WorkOffline"] = false;
      return(new ManagementObject[] { Printer });
    }
  }
}
