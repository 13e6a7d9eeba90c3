/*
 * Gives the records that cross to the native core a fixed layout: each struct is sequential, and
 * each string is an inline buffer of SizeConst characters, so the marshaller cuts a longer string
 * short. Most structs have a wrapper class that takes the struct by value and exposes its fields
 * as properties, so later changes on either side stay apart. Owner and AllotmentOwners carry owner
 * answers as plain fields.
 */
using System;
using System.Runtime.InteropServices;

namespace IOSRCommon
{
  /// <summary>
  /// One ordered scale under three sets of names: a smaller value is more detail, and a message
  /// is written when its level is at least the configured one.
  /// </summary>
  public enum IOSRDebugLevel
  {
    /// <summary>
    /// Members that share a value are one level, so Enum.Parse of the DebugLevel setting accepts
    /// any alias, but which alias ToString prints in a log line is not fixed. With INFO configured,
    /// DEBUG (1) messages are skipped and WARNING (3) messages are written.
    /// </summary>
    debugFULL = 0, TRACE = 0, DEBUG_LEVEL_HIGH = 0,
    debugMIN = 1, DEBUG = 1, DEBUG_LEVEL_LOW = 1,
    debugMID = 2, INFO = 2, DEBUG_LEVEL_MEDIUM = 2,
    debugMAX = 3, WARNING = 3, DEBUG_LEVEL_NORMAL = 3,
    debugFATAL = 4, EXCEPTION = 4
  }

  /// <summary>
  /// CT_READ_WRITE, WEB and CONNECT_TYPE_INTEGRA ask for an ordinary register connection;
  /// CT_CREATE asks for the connection to be opened anew.
  /// </summary>
  public enum IOSRConnectType
  {
    /// <summary>
    /// GetConnect and ReInitConnect compare only against CT_CREATE, so any of these three aliases
    /// keeps a slot's already open connection.
    /// </summary>
    CT_READ_WRITE = 0, WEB = 0, CONNECT_TYPE_INTEGRA = 0,
    CT_CREATE = 1
  }

  public enum IOSRReturn
  {
    IOSR_GENERAL_ERROR = 1
  }

  public enum IOSRWebError
  {
    EWR_UNMANAGED_EXCEPTION = 100
  }

  public class CWebException : Exception
  {
    public CWebException(string csMessage) : base(csMessage)
    {
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct IOSRFullErrorDataStc
  {
    /// <summary>
    /// The core fills this through a ref parameter, but the pool checks the call's return value
    /// instead of this code, and then throws with m_csMessage.
    /// </summary>
    public int m_iRetCode;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=1024)] public string m_csMessage;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=1024)] public string m_csStack;
  }

  public class IOSRFullErrorData
  {
    /// <summary>
    /// Held by value, so the setters change only this copy and never the struct it was built from;
    /// the empty constructor leaves iRetCode 0 and both strings null.
    /// </summary>
    private IOSRFullErrorDataStc m_Data;

    public IOSRFullErrorData()
    {
    }

    public IOSRFullErrorData(IOSRFullErrorDataStc Data)
    {
      m_Data = Data;
    }

    public int iRetCode
    {
      get { return(m_Data.m_iRetCode); }
      set { m_Data.m_iRetCode = value; }
    }

    public string csMessage
    {
      get { return(m_Data.m_csMessage); }
      set { m_Data.m_csMessage = value; }
    }

    public string csStack
    {
      get { return(m_Data.m_csStack); }
      set { m_Data.m_csStack = value; }
    }

    public override string ToString()
    {
      // A null message or stack concatenates as empty text; the logger writes this string for
      // error records.
      return("RetCode: " + iRetCode + " Message: " + csMessage + " Stack: " + csStack);
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct EdiValueStc
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string m_csValue;
  }

  /// <summary>
  /// A name and a value of at most 127 characters; a longer value travels as several records
  /// under one name (see IntegraFilterRecord).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct EdiNetAttributeStc
  {
    public int m_iSize;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)] public string m_csName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=512)] public string m_csValue;
  }

  public class EdiNetAttribute
  {
    private EdiNetAttributeStc m_Data;

    public EdiNetAttribute(EdiNetAttributeStc Data)
    {
      m_Data = Data;
    }

    public string csValue
    {
      get { return(m_Data.m_csValue); }
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct EdiSubjectStc
  {
    public int m_iId;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string m_csName;
  }

  public class EdiSubject
  {
    private EdiSubjectStc m_Data;

    public EdiSubject()
    {
    }

    public EdiSubject(EdiSubjectStc Data)
    {
      m_Data = Data;
    }

    public int iId
    {
      get { return(m_Data.m_iId); }
      set { m_Data.m_iId = value; }
    }

    public string csName
    {
      get { return(m_Data.m_csName); }
      set { m_Data.m_csName = value; }
    }

    /// <summary>
    /// Gives the id, a space and the name, which is the form the subject test compares.
    /// </summary>
    public override string ToString()
    {
      return(iId + " " + csName);
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct EdiDataStc
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)] public string m_csName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=1024)] public string m_csValue;
  }

  /// <summary>
  /// Holds its EdiDataStc as its only field, so that Marshal.SizeOf of an EdiData is the size of
  /// the record.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class EdiData
  {
    private EdiDataStc m_Data;

    public EdiData()
    {
    }

    public EdiData(EdiDataStc Data)
    {
      m_Data = Data;
    }

    public string csName
    {
      get { return(m_Data.m_csName); }
      set { m_Data.m_csName = value; }
    }

    public string csValue
    {
      get { return(m_Data.m_csValue); }
      set { m_Data.m_csValue = value; }
    }

    /// <summary>
    /// Returns a copy of the record, so editing the copy leaves this object unchanged.
    /// </summary>
    public EdiDataStc GetEdiDataStc()
    {
      return(m_Data);
    }

    public override string ToString()
    {
      // Ends with a newline so that several records joined together read one per line.
      return(csName + ": " + csValue + "\n");
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct EdiDescribeDataStc
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)] public string m_csName;
  }

  /// <summary>
  /// Names the register field that one '.'-separated part of an identifier stands for.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class EdiDescribeData
  {
    private EdiDescribeDataStc m_Data;

    public string csName
    {
      get { return(m_Data.m_csName); }
      set { m_Data.m_csName = value; }
    }

    public EdiDescribeDataStc GetEdiDescribeDataStc()
    {
      return(m_Data);
    }

    public override string ToString()
    {
      return(csName + "\n");
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct EdiPointStc
  {
    public double m_dX;
    public double m_dY;
  }

  public class EdiPoint
  {
    private EdiPointStc m_Data;

    public EdiPoint()
    {
    }

    public EdiPoint(EdiPointStc Data)
    {
      m_Data = Data;
    }

    public double dX
    {
      get { return(m_Data.m_dX); }
      set { m_Data.m_dX = value; }
    }

    public double dY
    {
      get { return(m_Data.m_dY); }
      set { m_Data.m_dY = value; }
    }

    public override string ToString()
    {
      // Doubles are formatted with the current culture, so the decimal separator in this text
      // depends on the host's settings.
      return(dX + " " + dY + "\n");
    }
  }

  public class Owner
  {
    public string Nazwisko;
    public string Imie;
    public string Identifier;

    public override string ToString()
    {
      // An empty first name leaves two spaces between the surname and the identifier, which the
      // owner test expects.
      return(Nazwisko + " " + Imie + " " + Identifier + "\n");
    }
  }

  public class AllotmentOwners
  {
    public string Id;
    /// <summary>
    /// Left null for a parcel without owners, as the owner test shows, so check it before reading
    /// it.
    /// </summary>
    public Owner[] OwnerList;
  }
}
