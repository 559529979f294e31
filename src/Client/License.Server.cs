/*
 * Builds a License, whose constructor runs the web check, then adds the SQL client check for the
 * connection.
 */
namespace CYRIVO.DataGate.Client
{
  using System.Windows.Forms;
  using CYRIVO.DataGate.Common;

  partial class License
  {
    private bool m_isLinkedSysWeb;

    private static License CreateLicense(AdgConnection cn)
    {
      License lic = new License();
      lic.SqlClientLicenseCheck(cn);
      return lic;
    }
  }
}
