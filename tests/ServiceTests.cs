using System.IO;
using System.IO.Compression;
using System.Linq;
using GeoInfoVIntegra;
using IOSRCommon;
using Xunit;

// The tests share the service's global state (settings, connection pool), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeoInfoVIntegraTests
{
  /// <summary>
  /// The service class as the host creates it, and the text of the one document in a ZIP answer.
  /// </summary>
  public abstract class ServiceTest
  {
    protected GeoInfoVIntegra.GeoInfoVIntegra m_Service = new GeoInfoVIntegra.GeoInfoVIntegra();

    protected static string Unzip(byte[] vBuffer)
    {
      using (ZipArchive Archive = new ZipArchive(new MemoryStream(vBuffer)))
      using (StreamReader Reader = new StreamReader(Archive.Entries.Single().Open()))
        return Reader.ReadToEnd();
    }
  }

  public class ServiceTests : ServiceTest
  {
    [Fact]
    public void CheckHeartBeat_AnswersTheVersion_WhenTheRegisterOpens()
    {
      string csTime, csVersion, csExtData;
      IOSRFullErrorData ret = m_Service.CheckHeartBeat(out csTime, out csVersion, out csExtData);

      Assert.Equal(0, ret.iRetCode);
      Assert.Equal("GeoInfoVIntegra Version 14.4.0.3", csVersion);
    }

    [Fact]
    public void CheckHeartBeat_AnswersTheError_WhenTheRegisterIsMissing_AndRecovers()
    {
      string csTime, csVersion, csExtData, csConnect = GlobalElements.g_MainConfig.m_ConnectString;
      IOSRFullErrorData ret;
      GlobalElements.g_MainConfig.m_ConnectString = Path.Combine(Path.GetTempPath(), "missing-register.sql");
      try
      {
        ret = m_Service.CheckHeartBeat(out csTime, out csVersion, out csExtData);
      }
      finally
      {
        GlobalElements.g_MainConfig.m_ConnectString = csConnect;
      }

      Assert.Equal(1, ret.iRetCode);
      Assert.Contains("missing-register.sql", ret.csMessage);
      Assert.Equal(0, m_Service.CheckHeartBeat(out csTime, out csVersion, out csExtData).iRetCode);
    }
  }
}
