/*
 * Checks the report methods: the extracts and the land class report answer a ZIP holding one text
 * document, and the transaction report answers UTF-8 CSV bytes. The tests check what each report
 * keeps or leaves out, the codes for unknown parcels, and that a run leaves no file and frees its
 * job slot.
 */
using System.IO;
using System.Linq;
using System.Text;
using GeoInfoVIntegra;
using IOSRCommon;
using Xunit;

namespace GeoInfoVIntegraTests
{
  public class ReportTests : ServiceTest
  {
    private static readonly string[] Parcels = { "146501_1.0001.123/4", "146502_2.0003.7" };

    [Fact]
    public void exportWRG_AnswersAZipOfThePrivateExtract_AndLeavesNoFile()
    {
      // Creates the export folder if it is missing so that GetFiles works; the snapshot lets the
      // test see that the export leaves no file behind.
      GlobalElements.g_MainConfig.MapDrive();
      string[] Before = Directory.GetFiles(GlobalElements.g_MainConfig.m_ExportPath);
      byte[] vBuffer;
      // The surname filter keeps only matching owners and drops the parcel that has none. With no
      // clauses given, the default clause ends the text, with its status in brackets before it.
      IOSRFullErrorData ret = m_Service.exportWRG(0, Parcels, new[] { "Kowalska" }, 0, null, null, "jan", "1:500", new[] { "146501_1" }, out vBuffer);
      string csText = Unzip(vBuffer);

      Assert.Equal(0, ret.iRetCode);
      Assert.Contains("Działka: 146501_1.0001.123/4", csText);
      Assert.DoesNotContain("146502_2.0003.7", csText);
      Assert.Contains("Kowalska Anna 82050254321", csText);
      Assert.DoesNotContain("Kowalski", csText);
      Assert.Contains("R IIIa 0.3000", csText);
      Assert.Contains("[2] Dokument nie stanowi", csText);
      Assert.Equal(Before, Directory.GetFiles(GlobalElements.g_MainConfig.m_ExportPath));
    }

    [Fact]
    public void exportWRG_PublicExtractLeavesOutTheIdentifiers()
    {
      byte[] vBuffer;
      Clause Own = new Clause { iStatus = 7, csClause = "Klauzula własna" };
      // Type 1 leaves out the identifiers, the subject list keeps only subject 1, and the caller's
      // clause replaces the default one.
      m_Service.exportWRG(1, Parcels, null, 0, new[] { 1 }, new[] { Own }, "jan", "1:500", null, out vBuffer);
      string csText = Unzip(vBuffer);

      Assert.Contains("Kowalski Jan", csText);
      Assert.DoesNotContain("80010112345", csText);
      Assert.DoesNotContain("Skarb Państwa", csText);
      Assert.Contains("[7] Klauzula własna", csText);
      Assert.DoesNotContain("Dokument nie stanowi", csText);
    }

    [Fact]
    public void exportWRG_NamesAnUnknownParcel_AndAnswersNoBuffer()
    {
      byte[] vBuffer;
      // One unknown parcel fails the whole extract with code 1, unlike GroundClassReport below.
      IOSRFullErrorData ret = m_Service.exportWRG(0, new[] { Parcels[0], "146599_9.0001.1" }, null, 0, null, null, "jan", "1:500", null, out vBuffer);

      Assert.Equal(1, ret.iRetCode);
      Assert.Contains("146599_9.0001.1", ret.csMessage);
      Assert.Null(vBuffer);
    }

    [Fact]
    public void exportWRG_FreesItsJobSlot_WhenTheExportFolderCannotBeMade()
    {
      byte[] vBuffer;
      string csExportPath = GlobalElements.g_MainConfig.m_ExportPath, csFile = Path.GetTempFileName();
      // A path under an ordinary file cannot become a folder, so the export throws IOException;
      // finally restores the setting and deletes the file.
      GlobalElements.g_MainConfig.m_ExportPath = csFile + "/";
      try
      {
        Assert.ThrowsAny<IOException>(() => m_Service.exportWRG(0, Parcels, null, 0, null, null, "jan", "1:500", null, out vBuffer));
      }
      finally
      {
        GlobalElements.g_MainConfig.m_ExportPath = csExportPath;
        File.Delete(csFile);
      }

      // This later run passing shows that the failed call returned its job slot.
      Assert.Equal(0, m_Service.exportWRG(0, Parcels, null, 0, null, null, "jan", "1:500", null, out vBuffer).iRetCode);
    }

    [Fact]
    public void GroundClassReport_AnswersAZipOfTheLandClassesAndTotals()
    {
      byte[] vBuffer;
      IOSRFullErrorData ret = m_Service.GroundClassReport(new[] { "146501_1.0001.123/4", "146501_1.0001.124" }, null, 0, new[] { 1 }, null, "ewa", out vBuffer);
      string csText = Unzip(vBuffer);

      Assert.Equal(0, ret.iRetCode);
      Assert.Contains("Ł IV 0.5000", csText);
      // The totals add up each use and class over both parcels, one per line, with four decimals.
      Assert.Contains("Razem według klas (użytek, klasa, powierzchnia [ha]):\n  B  0.1520\n  R IIIa 1.0000\n  Ł IV 0.5000\n", csText);
      Assert.Contains("Nowak Piotr 75121298765", csText);
      Assert.DoesNotContain("Skarb Państwa", csText);
    }

    [Fact]
    public void GroundClassReport_ReportsTheKnownParcels_WhenSomeAreUnknown()
    {
      byte[] vBuffer;
      IOSRFullErrorData ret = m_Service.GroundClassReport(new[] { "146599_9.0001.1", "146501_1.0001.124" }, null, 0, null, null, "ewa", out vBuffer);

      Assert.Equal(0x10, ret.iRetCode);
      Assert.Contains("146599_9.0001.1", ret.csMessage);
      Assert.Contains("Działka: 146501_1.0001.124", Unzip(vBuffer));
    }

    [Fact]
    public void rciwnRaport_AnswersTheTransactionsOfTheListedSubjects()
    {
      byte[] vBuffer;
      IOSRFullErrorData ret = m_Service.rciwnRaport(new[] { "146501_1.0001.124", "146502_2.0003.7" }, new[] { 1, 3 }, out vBuffer);

      Assert.Equal(0, ret.iRetCode);
      // TrimEnd drops the final newline so that Split yields no empty last entry.
      Assert.Equal(new[] {
        "\"działka\";\"data\";\"cena\";\"rodzaj\";\"podmiot\"",
        "\"146501_1.0001.124\";\"2021-03-02\";\"96000.0\";\"sprzedaż\";\"1\"",
        "\"146502_2.0003.7\";\"2020-11-30\";\"250000.0\";\"sprzedaż\";\"3\"" },
        Encoding.UTF8.GetString(vBuffer).TrimEnd('\n').Split('\n'));
    }
  }
}
