/*
 * Converts filter records between a managed form and a flat array of EdiNetAttributeStc entries;
 * in the managed form, each record is an array of key and value pairs. GetEdiNetAttributeStc
 * flattens one record, enclosing it between '<' and '>' marker entries that carry the record index
 * and cutting each value into pieces of at most 127 characters. GetFilterArray reads such a flat
 * array back into records.
 */
using System;
using System.Runtime.InteropServices;
using IOSRCommon;

namespace GeoInfoVIntegra
{
  /// <summary>
  /// Single row for IntegraFilterRecord
  /// </summary>
  public class IntegraFilterSingleElem
  {
    private string m_csKey;
    private string m_csValue;
    public string csKey
    {
      get
      {
        return m_csKey;
      }
      set
      {
        m_csKey = value;
      }
    }
    public string csValue
    {
      get
      {
        return m_csValue;
      }
      set
      {
        m_csValue = value;
      }
    }
    public override string ToString()
    {
      string s = "";
      s += "Key: "+csKey+" Value: "+csValue+"\n";
      return (s);
    }
  }

  /// <summary>
  /// One row from Integra Filter Result Data.
  /// </summary>
  public class IntegraFilterRecord
  {
    private IntegraFilterSingleElem[] m_RecordArr;
    public IntegraFilterSingleElem[] RecordArr
    {
      get
      {
        return m_RecordArr;
      }
      set
      {
        m_RecordArr = value;
      }
    }
    public override string ToString()
    {
      string s = "RecordArr:\n";
      if (RecordArr != null)
        for (int i=0; i<RecordArr.Length; i++)
        {
          s += RecordArr[i].ToString();
        }
      return (s);
    }

    /// <summary>
    /// Returns an empty array when the record has no elements. Otherwise the result starts with a
    /// '&lt;' entry and ends with a '&gt;' entry, both holding the index as their value.
    /// </summary>
    public EdiNetAttributeStc[] GetEdiNetAttributeStc( int iIdx )
    {
      EdiNetAttributeStc[] attrArr = new EdiNetAttributeStc[0];
      if( m_RecordArr != null )
      {
        System.Array.Resize( ref attrArr, 1 );
        EdiNetAttributeStc attrStc;
        attrStc = new EdiNetAttributeStc();
        attrStc.m_csName = "<";
        attrStc.m_csValue = iIdx.ToString();
        // m_iSize is set only here and carries into every later entry, since the same attrStc
        // variable is reused for all of them.
        attrStc.m_iSize = Marshal.SizeOf(attrStc);
        attrArr[0] = attrStc;
        for( int i=0;i<m_RecordArr.Length;i++)
        {
          attrStc.m_csName = m_RecordArr[i].csKey;

          bool bEndOfString = true;
          int iPointer = 0;
          string csValueFragment = "";

          // Cuts the value into 127-character pieces until Substring throws. A 300-character value
          // gives pieces of 127, 127 and 46 characters. A value of exactly 127 characters gives
          // one full piece followed by an empty one.
          while( bEndOfString )
          {
            try
            {
              csValueFragment = m_RecordArr[i].csValue.Substring( iPointer, 127 );
            }
            catch( ArgumentOutOfRangeException )
            {
              csValueFragment = m_RecordArr[i].csValue.Substring( iPointer );
              bEndOfString = false;
            }
            attrStc.m_csValue = csValueFragment;

            System.Array.Resize(ref attrArr, attrArr.Length + 1);
            attrArr[attrArr.Length-1] = attrStc;
            iPointer += 127;
          }
        }
        attrStc.m_csName = ">";
        attrStc.m_csValue = iIdx.ToString();
        System.Array.Resize(ref attrArr, attrArr.Length + 1);
        attrArr[attrArr.Length-1] = attrStc;
      }
      return (attrArr);
    }

    /// <summary>
    /// A '&lt;' entry starts a new record and a '&gt;' entry appends the current record to OutArr.
    /// Other entries are joined into one value while consecutive entries share a name, so two
    /// different keys with the same name in a row become one pair.
    /// </summary>
    public static IOSRFullErrorData GetFilterArray( EdiNetAttributeStc[] stcArr, out IntegraFilterRecord[] OutArr )
    {

      IOSRFullErrorData ret = new IOSRFullErrorData();
      OutArr = new IntegraFilterRecord[0];

      IntegraFilterRecord rec = new IntegraFilterRecord();
      IntegraFilterSingleElem[] recArr = null;
      IntegraFilterSingleElem singleElem = new IntegraFilterSingleElem();

      try
      {
        for( int i=0; i < stcArr.Length; i++ )
        {
          if(stcArr[i].m_csName == "<")
          {
            recArr = new IntegraFilterSingleElem[0];
            rec = new IntegraFilterRecord();
            singleElem = new IntegraFilterSingleElem();
          }
          else if (stcArr[i].m_csName == ">")
          {
            rec.RecordArr = recArr;
            System.Array.Resize( ref OutArr, OutArr.Length + 1);
            OutArr[OutArr.Length-1] = rec;
          }
          else
          {
            singleElem.csKey = stcArr[i].m_csName;
            singleElem.csValue = singleElem.csValue + stcArr[i].m_csValue;
            // Looks at the next entry to decide whether the pair is complete. When a named entry
            // is last in the array, the lookahead throws, and the catch below clears OutArr and
            // reports a general error.
            if( stcArr[i+1].m_csName != stcArr[i].m_csName )
            {
              System.Array.Resize( ref recArr, recArr.Length + 1 );
              recArr[recArr.Length-1] = singleElem;
              singleElem = new IntegraFilterSingleElem();
            }
          }
        }
      }
      catch( IndexOutOfRangeException e)
      {
        OutArr = new IntegraFilterRecord[0];
        ret.iRetCode = (int) IOSRReturn.IOSR_GENERAL_ERROR;
        ret.csMessage = e.Message;
        ret.csStack = e.StackTrace;
      }

      return (ret);
    }
  }
}
