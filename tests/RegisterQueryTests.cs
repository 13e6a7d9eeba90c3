/*
 * Checks the service's register queries against the test register: owners per parcel, subjects,
 * clauses, filtered rows, and one object's data and boundary. Record builds a filter or table
 * record from key/value pairs, and Value reads one element back by key; each test asserts on the
 * outputs and the return code.
 */
using System.Linq;
using IOSRCommon;
using GeoInfoVIntegra;
using Xunit;

namespace GeoInfoVIntegraTests
{
  public class RegisterQueryTests : ServiceTest
  {
    /// <summary>
    /// Well over 127 characters, so it must be split into several records under one name on the way
    /// in and joined again on the way out.
    /// </summary>
    private const string Remarks = "Działka położona przy drodze gminnej, w części zabudowana budynkiem mieszkalnym i gospodarczym, z dojazdem od strony północnej przez działkę 124 wraz ze służebnością przejazdu.";

    /// <summary>
    /// Pairs the arguments in order, with even indexes as keys and odd indexes as values:
    /// Record("jew", "146501_1", "number", "124") gives two elements, and an odd last key is
    /// dropped by the integer division.
    /// </summary>
    private static IntegraFilterRecord Record(params string[] KeysAndValues)
    {
      IntegraFilterRecord Rec = new IntegraFilterRecord();
      Rec.RecordArr = Enumerable.Range(0, KeysAndValues.Length / 2)
        .Select(i => new IntegraFilterSingleElem { csKey = KeysAndValues[2 * i], csValue = KeysAndValues[2 * i + 1] }).ToArray();
      return Rec;
    }

    /// <summary>
    /// Single throws when the key is missing or repeated, so a long value that comes back in parts
    /// fails the test here.
    /// </summary>
    private static string Value(IntegraFilterRecord Rec, string csKey)
    {
      return Rec.RecordArr.Single(e => e.csKey == csKey).csValue;
    }

    [Fact]
    public void GetOwners_AnswersEachParcelsOwnersInOrder()
    {
      AllotmentOwners[] Owners;
      // The answer keeps the request order, and a parcel without owners gets a null list, not an
      // empty one; a null subject list filters nothing.
      IOSRFullErrorData ret = m_Service.GetOwners(new[] { "146501_1.0001.123/4", "146501_1.0002.55/1", "146501_1.0001.124" }, null, out Owners);

      Assert.Equal(0, ret.iRetCode);
      Assert.Equal(new[] { "146501_1.0001.123/4", "146501_1.0002.55/1", "146501_1.0001.124" }, Owners.Select(o => o.Id));
      Assert.Equal(new[] { "Kowalski Jan 80010112345", "Kowalska Anna 82050254321", "Skarb Państwa  000000001" },
                   Owners[0].OwnerList.Select(o => o.Nazwisko + " " + o.Imie + " " + o.Identifier));
      Assert.Null(Owners[1].OwnerList);
      Assert.Equal("Nowak", Owners[2].OwnerList.Single().Nazwisko);
    }

    [Fact]
    public void GetOwners_KeepsOnlyOwnersOfTheListedSubjects()
    {
      AllotmentOwners[] Owners;
      m_Service.GetOwners(new[] { "146501_1.0001.123/4" }, new[] { 2, 3 }, out Owners);
      Assert.Equal("Skarb Państwa", Owners[0].OwnerList.Single().Nazwisko);

      // An empty subject list, like null, keeps all three owners.
      m_Service.GetOwners(new[] { "146501_1.0001.123/4" }, new int[0], out Owners);
      Assert.Equal(3, Owners[0].OwnerList.Length);
    }

    [Fact]
    public void GetSubjects_AnswersEverySubject()
    {
      EdiSubject[] Subjects;
      Assert.Equal(0, m_Service.GetSubjects(out Subjects).iRetCode);
      Assert.Equal(new[] { "1 Osoby fizyczne", "2 Skarb Państwa", "3 Gminy" }, Subjects.Select(s => s.iId + " " + s.csName));
    }

    [Fact]
    public void GetClause_AnswersTheRegistersClauses()
    {
      GetClauseParam Clauses;
      Assert.Equal(0, m_Service.GetClause(out Clauses).iRetCode);
      Assert.Equal(new[] { 1, 2 }, Clauses.Clause.Select(c => c.iStatus));
      Assert.StartsWith("Wypis sporządzono", Clauses.Clause[0].csClause);
    }

    [Fact]
    public void GetDataIntegra_AnswersTheRowsThatMatchAnyRecord()
    {
      IntegraFilterRecord[] Out;
      // The filter records are alternatives: a row qualifies through the first record's jew alone,
      // or through the second record's jew and number together. FIELDS limits each answer row to
      // id and area, which gives the two elements.
      IOSRFullErrorData ret = m_Service.GetDataIntegra(
        new[] { Record("jew", "146502_2"), Record("jew", "146501_1", "number", "124") },
        new[] { Record("TABLE", "parcels", "FIELDS", "id,area") }, out Out);

      Assert.Equal(0, ret.iRetCode);
      Assert.Equal(new[] { "146501_1.0001.124", "146502_2.0003.7" }, Out.Select(r => Value(r, "id")));
      Assert.Equal("2.5", Value(Out[1], "area"));
      Assert.Equal(2, Out[1].RecordArr.Length);
    }

    [Fact]
    public void GetDataIntegra_CarriesAValueOver127CharactersBothWays()
    {
      IntegraFilterRecord[] Out;
      // Without FIELDS the whole row comes back, remarks included.
      m_Service.GetDataIntegra(new[] { Record("remarks", Remarks) }, new[] { Record("TABLE", "parcels") }, out Out);

      Assert.Equal("146501_1.0001.123/4", Value(Out.Single(), "id"));
      Assert.Equal(Remarks, Value(Out[0], "remarks"));
    }

    [Fact]
    public void GetDataIntegra_NamesAnUnknownTableOrField()
    {
      IntegraFilterRecord[] Out;
      // A null filter is allowed. An unknown field, filter key or table is named in quotes in the
      // message, and Out is empty rather than null.
      IOSRFullErrorData ret = m_Service.GetDataIntegra(null, new[] { Record("TABLE", "parcels", "FIELDS", "id,bogus") }, out Out);
      Assert.NotEqual(0, ret.iRetCode);
      Assert.Contains("'bogus'", ret.csMessage);
      Assert.Empty(Out);

      ret = m_Service.GetDataIntegra(new[] { Record("owner", "x") }, new[] { Record("TABLE", "parcels") }, out Out);
      Assert.Contains("'owner'", ret.csMessage);

      ret = m_Service.GetDataIntegra(null, new[] { Record("TABLE", "parcel") }, out Out);
      Assert.Contains("'parcel'", ret.csMessage);
    }

    [Fact]
    public void GetDataExt_AnswersTheObjectsDataAndBoundary()
    {
      int iStatus;
      EdiData[] Data;
      EdiPoint[] Points;
      IOSRFullErrorData ret = m_Service.GetDataExt("parcels", "146502_2.0003.7", null, null, out iStatus, out Data, out Points);

      Assert.Equal(0, ret.iRetCode);
      Assert.Equal(1, iStatus);
      Assert.Equal("2.5", Data.Single(d => d.csName == "area").csValue);
      Assert.Equal(4, Points.Length);
      Assert.Equal(5510150, Points[2].dX);
      Assert.Equal(7410170, Points[2].dY);
    }

    [Fact]
    public void GetDataExt_MatchesTheIdentifiersPartsAgainstDescArr()
    {
      int iStatus;
      EdiData[] Data;
      EdiPoint[] Points;
      // The three names match the identifier's three '.'-separated parts in order, and the EdiData
      // record adds a remarks condition: the matching value gives status 1, another value status
      // 0.
      EdiDescribeData[] Desc = new[] { "jew", "precinct", "number" }.Select(n => new EdiDescribeData { csName = n }).ToArray();
      m_Service.GetDataExt("parcels", "146501_1.0002.55/1", Desc, new[] { new EdiData { csName = "remarks", csValue = "Droga wewnętrzna" } },
                           out iStatus, out Data, out Points);

      Assert.Equal(1, iStatus);
      Assert.Equal("146501_1.0002.55/1", Data.Single(d => d.csName == "id").csValue);
      Assert.Equal(3, Points.Length);

      m_Service.GetDataExt("parcels", "146501_1.0002.55/1", Desc, new[] { new EdiData { csName = "remarks", csValue = "inna" } },
                           out iStatus, out Data, out Points);
      Assert.Equal(0, iStatus);
    }

    [Fact]
    public void GetDataExt_AnswersStatus0ForAMissingObject()
    {
      int iStatus;
      EdiData[] Data;
      EdiPoint[] Points;
      // A missing object is not an error: the return code stays 0, the status is 0 and both arrays
      // are null.
      IOSRFullErrorData ret = m_Service.GetDataExt("parcels", "146599_9.0001.1", null, null, out iStatus, out Data, out Points);

      Assert.Equal(0, ret.iRetCode);
      Assert.Equal(0, iStatus);
      Assert.Null(Data);
      Assert.Null(Points);
    }
  }
}
