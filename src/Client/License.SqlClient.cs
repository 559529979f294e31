/*
 * Stores a SQL client license error code only for connections whose source profile marks a SQL
 * client platform; other connections keep dgEOK.
 */
namespace CYRIVO.DataGate.Client
{
  using CYRIVO.DataGate.Common;
  partial class License
  {
    void SqlClientLicenseCheck(AdgConnection cn)
    {
      if (cn != null && cn.SourceProfile != null && cn.SourceProfile.IsSqlClientPlatform)
      {
        bool valid, expired;
        LicenseCheck.ValidateSqlClient(out valid, out expired, out m_connectionOpenError);
      }
    }
  }
}
