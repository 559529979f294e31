/*
 * Constructing a License runs the web check. That check scans the assemblies loaded in the current
 * domain for a trigger spec, then uses reflection to look for a live HTTP context. The nested
 * exception inserts a version value into the message for three license error numbers.
 */
namespace CYRIVO.DataGate.Client
{
  using System;
  using System.Reflection;
  using CYRIVO.DataGate.Common;

  partial class License
  {
    class WebPakLicenseException : dgException
    {
      public WebPakLicenseException() { }
      public WebPakLicenseException(string message) : base(message) { }
      public WebPakLicenseException(string message, Exception innerException) : base(message, innerException) { }
      public WebPakLicenseException(dgErrorNumber errorNum) : base(errorNum) { }

      /// <summary>
      /// For these three errors the message is used as a format string, and
      /// DgVersionDotRelease.ToString(2) fills its placeholder; other messages pass through
      /// unchanged.
      /// </summary>
      protected override string FormatMessage(IFormatProvider provider, string msg)
      {
        if (Error == dgErrorNumber.dgEsMTSPCODE
         || Error == dgErrorNumber.dgEsMTSTRLEXP
         || Error == dgErrorNumber.dgEsMTSPRCCNT)
          msg = string.Format(provider, msg, LicenseCheck.DgVersionDotRelease.ToString(2));
        return msg;
      }
    }

    public License()
    {
      WebPakLicenseCheck();
    }

    static private bool GetIsTargetLoaded(AssemblySpec assy)
    {
      bool loaded = false;
      foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        if (loaded = assy.MatchesAssembly(a))
          break;
      return loaded;
    }

    static private readonly AssemblySpec[] s_aTriggerAssy = new AssemblySpec[] 
    {
      AssemblySpec.SystemWeb11,
    };

    static bool GetHttpContext()
    {
      foreach (string strContextType in s_aHttpContexts)
      {
        // Each type name is tried in turn. Passing false makes a missing type yield null instead
        // of throwing, so the next name is tried. A context counts only if Current is a static
        // property whose value is non-null.
        Type tContext = Type.GetType(strContextType, false);
        if (tContext != null)
        {
          PropertyInfo pCurrent = tContext.GetProperty("Current");
          if (pCurrent != null && pCurrent.GetGetMethod().IsStatic)
          {
            object currentContext = pCurrent.GetValue(null, null);
            if (currentContext != null)
              return true;
          }
        }
      }

      return false;
    }

    static readonly string[] s_aHttpContexts = new string[] { 
        "System.Web.HttpContext,System.Web,Version=4.0.0.0,Culture=neutral,PublicKeyToken=b03f5f7f11d50a3a", 
        "System.Web.HttpContext,System.Web,Version=2.0.0.0,Culture=neutral,PublicKeyToken=b03f5f7f11d50a3a", 
        "System.Web.HttpContext,System.Web,Version=1.0.5000.0,Culture=neutral,PublicKeyToken=b03f5f7f11d50a3a"
    };

  }
}
