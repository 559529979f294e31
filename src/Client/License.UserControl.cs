/*
 * Gives callers a public way to create a License for a connection by passing it to CreateLicense.
 */
namespace CYRIVO.DataGate.Client
{
  using System.ComponentModel;
  using System.Windows.Forms;
  using CYRIVO.DataGate.Common;

  partial class License
  {
    public static License Create(AdgConnection cn)
    {
      return CreateLicense(cn);
    }
  }
}
