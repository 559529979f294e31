/*
 * Describes a connected SQL Server instance as text for the base attributes: product, version,
 * login and session, operating system, CPU and instance label. The constructor first gives every
 * property a fallback, then runs one query from SqlScript.DatabaseAttributes and reads its single
 * row. Each Get method turns columns of that row into text and returns the current property value
 * when its input is empty, so the fallbacks must be set before the reader is read. GetVersion and
 * GetProxyName also set SqlVersion and SessionID as side effects. The operating system text comes
 * from either platform columns or a Windows SKU lookup.
 */
using CYRIVO.DataGate.Common.Util;
using CYRIVO.DataGate.Providers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CYRIVO.DataGate.ADO
{
  /// <summary>
  /// Collects the attributes of a connected SQL Server database.
  /// </summary>
  internal class SqlDatabaseAttributes : DatabaseAttributes
  {
    /// <summary>
    /// The SKU column is cast to this enum. Codes with no member here, such as 73 to 75, still cast
    /// but are not found in s_windowsCatalog, so they are reported as an unknown SKU instead of by
    /// name.
    /// </summary>
    private enum PRODUCT
    {
      /// <summary>
      /// Ultimate
      /// </summary>
      ULTIMATE = 1,

      /// <summary>
      /// Home Basic
      /// </summary>
      HOME_BASIC = 2,

      /// <summary>
      /// Home Premium
      /// </summary>
      HOME_PREMIUM = 3,

      /// <summary>
      /// Enterprise
      /// </summary>
      ENTERPRISE = 4,

      /// <summary>
      /// Home Basic N
      /// </summary>
      HOME_BASIC_N = 5,

      /// <summary>
      /// Business
      /// </summary>
      BUSINESS = 6,

      /// <summary>
      /// Server Standard
      /// </summary>
      STANDARD_SERVER = 7,

      /// <summary>
      /// Server Datacenter
      /// </summary>
      DATACENTER_SERVER = 8,

      /// <summary>
      /// Small Business Server
      /// </summary>
      SMALLBUSINESS_SERVER = 9,

      /// <summary>
      /// Server Enterprise
      /// </summary>
      ENTERPRISE_SERVER = 10,

      /// <summary>
      /// Starter
      /// </summary>
      STARTER = 11,

      /// <summary>
      /// Server Datacenter (core installation)
      /// </summary>
      DATACENTER_SERVER_CORE = 12,

      /// <summary>
      /// Server Standard (core installation)
      /// </summary>
      STANDARD_SERVER_CORE = 13,

      /// <summary>
      /// Server Enterprise (core installation)
      /// </summary>
      ENTERPRISE_SERVER_CORE = 14,

      /// <summary>
      /// Server Enterprise for Itanium-based Systems
      /// </summary>
      ENTERPRISE_SERVER_IA64 = 15,

      /// <summary>
      /// Business N
      /// </summary>
      BUSINESS_N = 16,

      /// <summary>
      /// Web Server
      /// </summary>
      WEB_SERVER = 17,

      /// <summary>
      /// HPC Edition
      /// </summary>
      CLUSTER_SERVER = 18,

      /// <summary>
      /// Storage Server 2008 R2 Essentials
      /// </summary>
      HOME_SERVER = 19,

      /// <summary>
      /// Storage Server Express
      /// </summary>
      STORAGE_EXPRESS_SERVER = 20,

      /// <summary>
      /// Storage Server Standard
      /// </summary>
      STORAGE_STANDARD_SERVER = 21,

      /// <summary>
      /// Storage Server Workgroup
      /// </summary>
      STORAGE_WORKGROUP_SERVER = 22,

      /// <summary>
      /// Storage Server Enterprise
      /// </summary>
      STORAGE_ENTERPRISE_SERVER = 23,

      /// <summary>
      /// Windows Server 2008 for Windows Essential Server Solutions
      /// </summary>
      SERVER_FOR_SMALLBUSINESS = 24,

      /// <summary>
      /// Small Business Server Premium
      /// </summary>
      SMALLBUSINESS_SERVER_PREMIUM = 25,

      /// <summary>
      /// Home Premium N
      /// </summary>
      HOME_PREMIUM_N = 26,

      /// <summary>
      /// Enterprise N
      /// </summary>
      ENTERPRISE_N = 27,

      /// <summary>
      /// Ultimate N
      /// </summary>
      ULTIMATE_N = 28,

      /// <summary>
      /// Web Server (core installation)
      /// </summary>
      WEB_SERVER_CORE = 29,

      /// <summary>
      /// Windows Essential Business Server Management Server
      /// </summary>
      MEDIUMBUSINESS_SERVER_MANAGEMENT = 30,

      /// <summary>
      /// Windows Essential Business Server Security Server
      /// </summary>
      MEDIUMBUSINESS_SERVER_SECURITY = 31,

      /// <summary>
      /// Windows Essential Business Server Messaging Server
      /// </summary>
      MEDIUMBUSINESS_SERVER_MESSAGING = 32,

      /// <summary>
      /// Server Foundation
      /// </summary>
      SERVER_FOUNDATION = 33,

      /// <summary>
      /// Windows Home Server 2011
      /// </summary>
      HOME_PREMIUM_SERVER = 34,

      /// <summary>
      /// Windows Server 2008 without Hyper-V for Windows Essential Server Solutions
      /// </summary>
      SERVER_FOR_SMALLBUSINESS_V = 35,

      /// <summary>
      /// Server Standard without Hyper-V
      /// </summary>
      STANDARD_SERVER_V = 36,

      /// <summary>
      /// Server Datacenter without Hyper-V (full installation)
      /// </summary>
      DATACENTER_SERVER_V = 37,

      /// <summary>
      /// Server Enterprise without Hyper-V (full installation)
      /// </summary>
      ENTERPRISE_SERVER_V = 38,

      /// <summary>
      /// Server Datacenter without Hyper-V (core installation)
      /// </summary>
      DATACENTER_SERVER_CORE_V = 39,

      /// <summary>
      /// Server Standard without Hyper-V (core installation)
      /// </summary>
      STANDARD_SERVER_CORE_V = 40,

      /// <summary>
      /// Server Enterprise without Hyper-V (core installation)
      /// </summary>
      ENTERPRISE_SERVER_CORE_V = 41,

      /// <summary>
      /// Microsoft Hyper-V Server
      /// </summary>
      HYPERV = 42,

      /// <summary>
      /// Storage Server Express (core installation)
      /// </summary>
      STORAGE_EXPRESS_SERVER_CORE = 43,

      /// <summary>
      /// Storage Server Standard (core installation)
      /// </summary>
      STORAGE_STANDARD_SERVER_CORE = 44,

      /// <summary>
      /// Storage Server Workgroup (core installation)
      /// </summary>
      STORAGE_WORKGROUP_SERVER_CORE = 45,

      /// <summary>
      /// Storage Server Enterprise (core installation)
      /// </summary>
      STORAGE_ENTERPRISE_SERVER_CORE = 46,

      /// <summary>
      /// Starter N
      /// </summary>
      STARTER_N = 47,

      /// <summary>
      /// Windows 10 Pro
      /// </summary>
      PROFESSIONAL = 48,

      /// <summary>
      /// Windows 10 Pro N
      /// </summary>
      PROFESSIONAL_N = 49,

      /// <summary>
      /// Windows Small Business Server 2011 Essentials
      /// </summary>
      SB_SOLUTION_SERVER = 50,

      /// <summary>
      /// Server For SB Solutions
      /// </summary>
      SERVER_FOR_SB_SOLUTIONS = 51,

      /// <summary>
      /// Server Solutions Premium
      /// </summary>
      STANDARD_SERVER_SOLUTIONS = 52,

      /// <summary>
      /// Server Solutions Premium (core installation)
      /// </summary>
      STANDARD_SERVER_SOLUTIONS_CORE = 53,

      /// <summary>
      /// Server For SB Solutions EM
      /// </summary>
      SB_SOLUTION_SERVER_EM = 54,

      /// <summary>
      /// Server For SB Solutions EM
      /// </summary>
      SERVER_FOR_SB_SOLUTIONS_EM = 55,

      /// <summary>
      /// Windows MultiPoint Server
      /// </summary>
      SOLUTION_EMBEDDEDSERVER = 56,

      /// <summary>
      /// Windows MultiPoint Server (core installation)
      /// </summary>
      SOLUTION_EMBEDDEDSERVER_CORE = 57,

      /// <summary>
      /// Members without a summary map to null in s_windowsCatalog. GetWindowsOpsys then shows them
      /// as "Unknown (PRODUCT_" plus the member name, here PRODUCT_PROFESSIONAL_EMBEDDED.
      /// </summary>
      PROFESSIONAL_EMBEDDED = 58,

      /// <summary>
      /// Windows Essential Server Solution Management
      /// </summary>
      ESSENTIALBUSINESS_SERVER_MGMT = 59,

      /// <summary>
      /// Windows Essential Server Solution Additional
      /// </summary>
      ESSENTIALBUSINESS_SERVER_ADDL = 60,

      /// <summary>
      /// Windows Essential Server Solution Management SVC
      /// </summary>
      ESSENTIALBUSINESS_SERVER_MGMTSVC = 61,

      /// <summary>
      /// Windows Essential Server Solution Additional SVC
      /// </summary>
      ESSENTIALBUSINESS_SERVER_ADDLSVC = 62,

      /// <summary>
      /// Small Business Server Premium (core installation)
      /// </summary>
      SMALLBUSINESS_SERVER_PREMIUM_CORE = 63,

      /// <summary>
      /// Server Hyper Core V
      /// </summary>
      CLUSTER_SERVER_V = 64,

      /// <summary>
      /// Unlike most members without a summary, this one has display text in s_windowsCatalog:
      /// "Embedded".
      /// </summary>
      EMBEDDED = 65,

      /// <summary>
      /// Not supported
      /// </summary>
      STARTER_E = 66,

      /// <summary>
      /// Not Supported
      /// </summary>
      HOME_BASIC_E = 67,

      /// <summary>
      /// Not supported
      /// </summary>
      HOME_PREMIUM_E = 68,

      /// <summary>
      /// Not supported
      /// </summary>
      PROFESSIONAL_E = 69,

      /// <summary>
      /// Has no summary, but s_windowsCatalog gives it "Windows 10 Enterprise E". That text starts
      /// with "Windows", so it is printed as is on the non-legacy path.
      /// </summary>
      ENTERPRISE_E = 70,

      /// <summary>
      /// Not supported
      /// </summary>
      ULTIMATE_E = 71,

      /// <summary>
      /// Has no summary, but s_windowsCatalog gives it the display text "Windows 10 Enterprise
      /// Evaluation".
      /// </summary>
      ENTERPRISE_EVALUATION = 72,

      /// <summary>
      /// Windows MultiPoint Server Standard (full installation)
      /// </summary>
      MULTIPOINT_STANDARD_SERVER = 76,

      /// <summary>
      /// Windows MultiPoint Server Premium (full installation)
      /// </summary>
      MULTIPOINT_PREMIUM_SERVER = 77,

      /// <summary>
      /// Server Standard (evaluation installation)
      /// </summary>
      STANDARD_EVALUATION_SERVER = 79,

      /// <summary>
      /// Server Datacenter (evaluation installation)
      /// </summary>
      DATACENTER_EVALUATION_SERVER = 80,

      /// <summary>
      /// Windows 10 Enterprise N Evaluation
      /// </summary>
      ENTERPRISE_N_EVALUATION = 84,

      EMBEDDED_AUTOMOTIVE = 85,

      EMBEDDED_INDUSTRY_A = 86,

      THINPC = 87,

      EMBEDDED_A = 88,

      EMBEDDED_INDUSTRY = 89,

      EMBEDDED_E = 90,

      EMBEDDED_INDUSTRY_E = 91,

      EMBEDDED_INDUSTRY_A_E = 92,

      /// <summary>
      /// Storage Server Workgroup (evaluation installation)
      /// </summary>
      STORAGE_WORKGROUP_EVALUATION_SERVER = 95,

      /// <summary>
      /// Storage Server Standard (evaluation installation)
      /// </summary>
      STORAGE_STANDARD_EVALUATION_SERVER = 96,

      CORE_ARM = 97,

      /// <summary>
      /// Windows 10 Home N
      /// </summary>
      CORE_N = 98,

      /// <summary>
      /// Windows 10 Home China
      /// </summary>
      CORE_COUNTRYSPECIFIC = 99,

      /// <summary>
      /// Windows 10 Home Single Language
      /// </summary>
      CORE_SINGLELANGUAGE = 100,

      /// <summary>
      /// Windows 10 Home
      /// </summary>
      CORE = 101,

      /// <summary>
      /// Professional with Media Center
      /// </summary>
      PROFESSIONAL_WMC = 103,

      /// <summary>
      /// Windows 10 Mobile
      /// </summary>
      MOBILE_CORE = 104,

      EMBEDDED_INDUSTRY_EVAL = 105,

      EMBEDDED_INDUSTRY_E_EVAL = 106,

      EMBEDDED_EVAL = 107,

      EMBEDDED_E_EVAL = 108,

      NANO_SERVER = 109,

      CLOUD_STORAGE_SERVER = 110,

      CORE_CONNECTED = 111,

      PROFESSIONAL_STUDENT = 112,

      CORE_CONNECTED_N = 113,

      PROFESSIONAL_STUDENT_N = 114,

      CORE_CONNECTED_SINGLELANGUAGE = 115,

      CORE_CONNECTED_COUNTRYSPECIFIC = 116,

      CONNECTED_CAR = 117,

      INDUSTRY_HANDHELD = 118,

      PPI_PRO = 119,

      ARM64_SERVER = 120,

      /// <summary>
      /// Windows 10 Education
      /// </summary>
      EDUCATION = 121,

      /// <summary>
      /// Windows 10 Education N
      /// </summary>
      EDUCATION_N = 122,

      /// <summary>
      /// Windows 10 IoT Core
      /// </summary>
      IOTUAP = 123,

      CLOUD_HOST_INFRASTRUCTURE_SERVER = 124,

      /// <summary>
      /// Windows 10 Enterprise 2015 LTSB
      /// </summary>
      ENTERPRISE_S = 125,

      /// <summary>
      /// Windows 10 Enterprise 2015 LTSB N
      /// </summary>
      ENTERPRISE_S_N = 126,

      PROFESSIONAL_S = 127,

      PROFESSIONAL_S_N = 128,

      /// <summary>
      /// Windows 10 Enterprise 2015 LTSB Evaluation
      /// </summary>
      ENTERPRISE_S_EVALUATION = 129,

      /// <summary>
      /// Windows 10 Enterprise 2015 LTSB N Evaluation
      /// </summary>
      ENTERPRISE_S_N_EVALUATION = 130,

      HOLOGRAPHIC = 135,

      PRO_SINGLE_LANGUAGE = 138,

      PRO_CHINA = 139,

      ENTERPRISE_SUBSCRIPTION = 140,

      ENTERPRISE_SUBSCRIPTION_N = 141,

      DATACENTER_NANO_SERVER = 143,

      STANDARD_NANO_SERVER = 144,

      DATACENTER_A_SERVER_CORE = 145,

      STANDARD_A_SERVER_CORE = 146,

      DATACENTER_WS_SERVER_CORE = 147,

      STANDARD_WS_SERVER_CORE = 148,

      UTILITY_VM = 149,

      DATACENTER_EVALUATION_SERVER_CORE = 159,

      STANDARD_EVALUATION_SERVER_CORE = 160,

      PRO_WORKSTATION = 161,

      PRO_WORKSTATION_N = 162,

      PRO_FOR_EDUCATION = 164,

      PRO_FOR_EDUCATION_N = 165,

      AZURE_SERVER_CORE = 168,

      AZURE_NANO_SERVER = 169,

      ENTERPRISEG = 171,

      ENTERPRISEGN = 172,

      SERVERRDSH = 175,

      CLOUD = 178,

      CLOUDN = 179,

      HUBOS = 180,

      ONECOREUPDATEOS = 182,

      CLOUDE = 183,

      ANDROMEDA = 184,

      IOTOS = 185,

      CLOUDEN = 186
    }

    /// <summary>
    /// Serves both as the fallback for properties the query cannot fill and as literal output text
    /// inside GetWindowsOpsys.
    /// </summary>
    private const string Unknown = "Unknown"; // Not localizable.

    /// <summary>
    /// The connection behind cmd must already be open for ExecuteReader. The caller's CommandText
    /// is replaced by the attribute script.
    /// </summary>
    public SqlDatabaseAttributes(SqlCommand cmd)
    {
      // Set to true on every path; nothing from the query changes it.
      this.Secure = true;

      this.Database = "Microsoft SQL Server";
      this.ProxyName = Unknown;
      // ToString(3) keeps major.minor.build of the loaded SqlClient assembly. GetVersion's result
      // replaces it once the row is read.
      this.ProxyVersion = typeof(SqlConnection).Assembly.GetName().Version.ToString(3);

      this.OperatingSystem = Unknown;
      this.Hardware = Unknown;
      this.OriginalLabel = Unknown;
      // Seat counts and the session start at fixed values. The query only ever changes SessionID,
      // through GetProxyName.
      this.TotalSeats = 0;
      this.BusySeats = 0;
      this.SessionID = -1;

      // An empty Version (0.0) keeps SqlVersion non-null when ProductVersion does not parse.
      this.SqlVersion = new Version();

      // Most information requested is available in one lightweight query.
      cmd.CommandText = SqlScript.DatabaseAttributes;
      // SingleRow fits a script that returns one row of attributes. The getters below read columns
      // of that row by name.
      using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
      {
        reader.Read();

        // Each getter falls back to the property value assigned above when its column is empty.
        // GetDatabase and GetHardware both parse the same Version column.
        this.Database = this.GetDatabase(reader);
        this.ProxyVersion = this.GetVersion(reader);
        // Besides returning the text, this call sets SessionID from the Session column.
        this.ProxyName = this.GetProxyName(reader);
        this.OperatingSystem = this.GetOpsys(reader);
        this.Hardware = this.GetHardware(reader);
        this.OriginalLabel = this.GetInstance(reader);
      }
    }

    /// <summary>
    /// Stays -1 until GetProxyName reads the Session column.
    /// </summary>
    public int SessionID { get; private set; }

    /// <summary>
    /// Holds the parsed ProductVersion, or 0.0 if it did not parse.
    /// </summary>
    public Version SqlVersion { get; private set; }

    #region Private

    /// <summary>
    /// Display names for SKU codes. A null value means the code is known but has no text;
    /// GetWindowsOpsys prints the enum member name instead. Several codes share text, for example
    /// DATACENTER_SERVER and DATACENTER_SERVER_CORE both give "Server Datacenter". Whether the text
    /// contains "Server" decides which name a legacy version gets.
    /// </summary>
    private static readonly Dictionary<PRODUCT, string> s_windowsCatalog = new Dictionary<PRODUCT, string>
    {
      { PRODUCT.ULTIMATE, "Ultimate" },
      { PRODUCT.HOME_BASIC, "Home Basic" },
      { PRODUCT.HOME_PREMIUM, "Home Premium" },
      { PRODUCT.ENTERPRISE, "Enterprise" },
      { PRODUCT.HOME_BASIC_N, "Home Basic N" },
      { PRODUCT.BUSINESS, "Business" },
      { PRODUCT.STANDARD_SERVER, "Server Standard" },
      { PRODUCT.DATACENTER_SERVER, "Server Datacenter" },
      { PRODUCT.SMALLBUSINESS_SERVER, "Small Business Server" },
      { PRODUCT.ENTERPRISE_SERVER, "Server Enterprise" },
      { PRODUCT.STARTER, "Starter" },
      { PRODUCT.DATACENTER_SERVER_CORE, "Server Datacenter" },
      { PRODUCT.STANDARD_SERVER_CORE, "Server Standard" },
      { PRODUCT.ENTERPRISE_SERVER_CORE, "Server Enterprise" },
      { PRODUCT.ENTERPRISE_SERVER_IA64, "Server Enterprise for Itanium-based Systems" },
      { PRODUCT.BUSINESS_N, "Business N" },
      { PRODUCT.WEB_SERVER, "Web Server" },
      { PRODUCT.CLUSTER_SERVER, "HPC Edition" },
      { PRODUCT.HOME_SERVER, "Storage Server 2008 R2 Essentials" },
      { PRODUCT.STORAGE_EXPRESS_SERVER, "Storage Server Express" },
      { PRODUCT.STORAGE_STANDARD_SERVER, "Storage Server Standard" },
      { PRODUCT.STORAGE_WORKGROUP_SERVER, "Storage Server Workgroup" },
      { PRODUCT.STORAGE_ENTERPRISE_SERVER, "Storage Server Enterprise" },
      { PRODUCT.SERVER_FOR_SMALLBUSINESS, "Windows Server 2008 for Windows Essential Server Solutions" },
      { PRODUCT.SMALLBUSINESS_SERVER_PREMIUM, "Small Business Server Premium" },
      { PRODUCT.HOME_PREMIUM_N, "Home Premium N" },
      { PRODUCT.ENTERPRISE_N, "Enterprise N" },
      { PRODUCT.ULTIMATE_N, "Ultimate N" },
      { PRODUCT.WEB_SERVER_CORE, "Web Server (core installation)" },
      { PRODUCT.MEDIUMBUSINESS_SERVER_MANAGEMENT, "Windows Essential Business Server Management Server" },
      { PRODUCT.MEDIUMBUSINESS_SERVER_SECURITY, "Windows Essential Business Server Security Server" },
      { PRODUCT.MEDIUMBUSINESS_SERVER_MESSAGING, "Windows Essential Business Server Messaging Server" },
      { PRODUCT.SERVER_FOUNDATION, "Server Foundation" },
      { PRODUCT.HOME_PREMIUM_SERVER, "Windows Home Server 2011" },
      { PRODUCT.SERVER_FOR_SMALLBUSINESS_V, "Windows Server 2008 without Hyper-V for Windows Essential Server Solutions" },
      { PRODUCT.STANDARD_SERVER_V, "Server Standard without Hyper-V" },
      { PRODUCT.DATACENTER_SERVER_V, "Server Datacenter without Hyper-V (full installation)" },
      { PRODUCT.ENTERPRISE_SERVER_V, "Server Enterprise without Hyper-V (full installation)" },
      { PRODUCT.DATACENTER_SERVER_CORE_V, "Server Datacenter without Hyper-V (core installation)" },
      { PRODUCT.STANDARD_SERVER_CORE_V, "Server Standard without Hyper-V (core installation)" },
      { PRODUCT.ENTERPRISE_SERVER_CORE_V, "Server Enterprise without Hyper-V (core installation)" },
      { PRODUCT.HYPERV, "Microsoft Hyper-V Server" },
      { PRODUCT.STORAGE_EXPRESS_SERVER_CORE, "Storage Server Express (core installation)" },
      { PRODUCT.STORAGE_STANDARD_SERVER_CORE, "Storage Server Standard (core installation)" },
      { PRODUCT.STORAGE_WORKGROUP_SERVER_CORE, "Storage Server Workgroup (core installation)" },
      { PRODUCT.STORAGE_ENTERPRISE_SERVER_CORE, "Storage Server Enterprise (core installation)" },
      { PRODUCT.STARTER_N, "Starter N" },
      { PRODUCT.PROFESSIONAL, "Windows 10 Pro" },
      { PRODUCT.PROFESSIONAL_N, "Windows 10 Pro N" },
      { PRODUCT.SB_SOLUTION_SERVER, "Windows Small Business Server 2011 Essentials" },
      { PRODUCT.SERVER_FOR_SB_SOLUTIONS, "Server For SB Solutions" },
      { PRODUCT.STANDARD_SERVER_SOLUTIONS, "Server Solutions Premium" },
      { PRODUCT.STANDARD_SERVER_SOLUTIONS_CORE, "Server Solutions Premium (core installation)" },
      { PRODUCT.SB_SOLUTION_SERVER_EM, "Server For SB Solutions EM" },
      { PRODUCT.SERVER_FOR_SB_SOLUTIONS_EM, "Server For SB Solutions EM" },
      { PRODUCT.SOLUTION_EMBEDDEDSERVER, "Windows MultiPoint Server" },
      { PRODUCT.SOLUTION_EMBEDDEDSERVER_CORE, "Windows MultiPoint Server (core installation)" },
      { PRODUCT.PROFESSIONAL_EMBEDDED, null },
      { PRODUCT.ESSENTIALBUSINESS_SERVER_MGMT, "Windows Essential Server Solution Management" },
      { PRODUCT.ESSENTIALBUSINESS_SERVER_ADDL, "Windows Essential Server Solution Additional" },
      { PRODUCT.ESSENTIALBUSINESS_SERVER_MGMTSVC, "Windows Essential Server Solution Management SVC" },
      { PRODUCT.ESSENTIALBUSINESS_SERVER_ADDLSVC, "Windows Essential Server Solution Additional SVC" },
      { PRODUCT.SMALLBUSINESS_SERVER_PREMIUM_CORE, "Small Business Server Premium (core installation)" },
      { PRODUCT.CLUSTER_SERVER_V, "Server Hyper Core V" },
      { PRODUCT.EMBEDDED, "Embedded" },
      { PRODUCT.STARTER_E, "Not supported" },
      { PRODUCT.HOME_BASIC_E, "Not supported" },
      { PRODUCT.HOME_PREMIUM_E, "Not supported" },
      { PRODUCT.PROFESSIONAL_E, "Not supported" },
      { PRODUCT.ENTERPRISE_E, "Windows 10 Enterprise E" },
      { PRODUCT.ULTIMATE_E, "Not supported" },
      { PRODUCT.ENTERPRISE_EVALUATION, "Windows 10 Enterprise Evaluation" },
      { PRODUCT.MULTIPOINT_STANDARD_SERVER, "Windows MultiPoint Server Standard (full installation)" },
      { PRODUCT.MULTIPOINT_PREMIUM_SERVER, "Windows MultiPoint Server Premium (full installation)" },
      { PRODUCT.STANDARD_EVALUATION_SERVER, "Server Standard (evaluation installation)" },
      { PRODUCT.DATACENTER_EVALUATION_SERVER, "Server Datacenter (evaluation installation)" },
      { PRODUCT.ENTERPRISE_N_EVALUATION, "Windows 10 Enterprise N Evaluation" },
      { PRODUCT.EMBEDDED_AUTOMOTIVE, null },
      { PRODUCT.EMBEDDED_INDUSTRY_A, null },
      { PRODUCT.THINPC, null },
      { PRODUCT.EMBEDDED_A, null },
      { PRODUCT.EMBEDDED_INDUSTRY, null },
      { PRODUCT.EMBEDDED_E, null },
      { PRODUCT.EMBEDDED_INDUSTRY_E, null },
      { PRODUCT.EMBEDDED_INDUSTRY_A_E, null },
      { PRODUCT.STORAGE_WORKGROUP_EVALUATION_SERVER, "Storage Server Workgroup (evaluation installation)" },
      { PRODUCT.STORAGE_STANDARD_EVALUATION_SERVER, "Storage Server Standard (evaluation installation)" },
      { PRODUCT.CORE_ARM, null },
      { PRODUCT.CORE_N, "Windows 10 Home N" },
      { PRODUCT.CORE_COUNTRYSPECIFIC, "Windows 10 Home China" },
      { PRODUCT.CORE_SINGLELANGUAGE, "Windows 10 Home Single Language" },
      { PRODUCT.CORE, "Windows 10 Home" },
      { PRODUCT.PROFESSIONAL_WMC, "Professional with Media Center" },
      { PRODUCT.MOBILE_CORE, "Windows 10 Mobile" },
      { PRODUCT.EMBEDDED_INDUSTRY_EVAL, null },
      { PRODUCT.EMBEDDED_INDUSTRY_E_EVAL, null },
      { PRODUCT.EMBEDDED_EVAL, null },
      { PRODUCT.EMBEDDED_E_EVAL, null },
      { PRODUCT.NANO_SERVER, null },
      { PRODUCT.CLOUD_STORAGE_SERVER, null },
      { PRODUCT.CORE_CONNECTED, null },
      { PRODUCT.PROFESSIONAL_STUDENT, null },
      { PRODUCT.CORE_CONNECTED_N, null },
      { PRODUCT.PROFESSIONAL_STUDENT_N, null },
      { PRODUCT.CORE_CONNECTED_SINGLELANGUAGE, null },
      { PRODUCT.CORE_CONNECTED_COUNTRYSPECIFIC, null },
      { PRODUCT.CONNECTED_CAR, null },
      { PRODUCT.INDUSTRY_HANDHELD, null },
      { PRODUCT.PPI_PRO, null },
      { PRODUCT.ARM64_SERVER, null },
      { PRODUCT.EDUCATION, "Windows 10 Education" },
      { PRODUCT.EDUCATION_N, "Windows 10 Education N" },
      { PRODUCT.IOTUAP, "Windows 10 IoT Core" },
      { PRODUCT.CLOUD_HOST_INFRASTRUCTURE_SERVER, null },
      { PRODUCT.ENTERPRISE_S, "Windows 10 Enterprise 2015 LTSB" },
      { PRODUCT.ENTERPRISE_S_N, "Windows 10 Enterprise 2015 LTSB N" },
      { PRODUCT.PROFESSIONAL_S, null },
      { PRODUCT.PROFESSIONAL_S_N, null },
      { PRODUCT.ENTERPRISE_S_EVALUATION, "Windows 10 Enterprise 2015 LTSB Evaluation" },
      { PRODUCT.ENTERPRISE_S_N_EVALUATION, "Windows 10 Enterprise 2015 LTSB N Evaluation" },
      { PRODUCT.HOLOGRAPHIC, null },
      { PRODUCT.PRO_SINGLE_LANGUAGE, null },
      { PRODUCT.PRO_CHINA, null },
      { PRODUCT.ENTERPRISE_SUBSCRIPTION, null },
      { PRODUCT.ENTERPRISE_SUBSCRIPTION_N, null },
      { PRODUCT.DATACENTER_NANO_SERVER, null },
      { PRODUCT.STANDARD_NANO_SERVER, null },
      { PRODUCT.DATACENTER_A_SERVER_CORE, null },
      { PRODUCT.STANDARD_A_SERVER_CORE, null },
      { PRODUCT.DATACENTER_WS_SERVER_CORE, null },
      { PRODUCT.STANDARD_WS_SERVER_CORE, null },
      { PRODUCT.UTILITY_VM, null },
      { PRODUCT.DATACENTER_EVALUATION_SERVER_CORE, null },
      { PRODUCT.STANDARD_EVALUATION_SERVER_CORE, null },
      { PRODUCT.PRO_WORKSTATION, null },
      { PRODUCT.PRO_WORKSTATION_N, null },
      { PRODUCT.PRO_FOR_EDUCATION, null },
      { PRODUCT.PRO_FOR_EDUCATION_N, null },
      { PRODUCT.AZURE_SERVER_CORE, null },
      { PRODUCT.AZURE_NANO_SERVER, null },
      { PRODUCT.ENTERPRISEG, null },
      { PRODUCT.ENTERPRISEGN, null },
      { PRODUCT.SERVERRDSH, null },
      { PRODUCT.CLOUD, null },
      { PRODUCT.CLOUDN, null },
      { PRODUCT.HUBOS, null },
      { PRODUCT.ONECOREUPDATEOS, null },
      { PRODUCT.CLOUDE, null },
      { PRODUCT.ANDROMEDA, null },
      { PRODUCT.IOTOS, null },
      { PRODUCT.CLOUDEN, null },
    };

    /// <summary>
    /// Keys are two-part versions, and Version equality compares all four parts. So only a Windows
    /// column that parses to exactly two parts, such as "6.1", matches; "6.1.7601" does not. The
    /// first name is the client release, the second, where present, the server release.
    /// </summary>
    private static readonly Dictionary<Version, string[]> s_legacyWindows = new Dictionary<Version, string[]>
    {
      { Version.Parse("6.2"), new string[] { "Windows 8", "Windows Server 2012" } },
      { Version.Parse("6.1"), new string[] { "Windows 7", "Windows Server 2008 R2" } },
      { Version.Parse("6.0"), new string[] { "Windows Vista", "Windows Server 2008" } },
      { Version.Parse("5.2"), new string[] { "Windows XP 64-Bit Edition", "Windows Server 2003" } },
      { Version.Parse("5.1"), new string[] { "Windows XP  5.1" } },
      { Version.Parse("5.0"), new string[] { "Windows 2000" } },
    };

    /// <summary>
    /// Returns the server name, or the OriginalLabel fallback when ServerName is null or DBNull.
    /// When HostName equals the server name exactly (case-sensitive), it is a default instance:
    /// ServerName "DB01" with HostName "DB01" gives "Default Instance (DB01)", while "DB01\SALES"
    /// is returned unchanged.
    /// </summary>
    private string GetInstance(IDataReader reader)
    {
      object serverName = reader["ServerName"];
      if (serverName == null || serverName == DBNull.Value)
        return this.OriginalLabel;

      string label = Convert.ToString(serverName, CultureInfo.InvariantCulture);
      object hostName = reader["HostName"];
      if (hostName != null && hostName != DBNull.Value)
      {
        string hostLabel = Convert.ToString(hostName, CultureInfo.InvariantCulture);
        if (hostLabel == label)
          return "Default Instance (" + hostLabel + ")";
      }

      return label;
    }

    private string GetHardware(IDataReader reader)
    {
      // Convert.ToString turns DBNull into an empty string, so a missing Version falls back to the
      // Hardware default.
      string version = Convert.ToString(reader["Version"], CultureInfo.InvariantCulture);
      if (string.IsNullOrWhiteSpace(version))
        return this.Hardware;

      // The 64-bit tests run first, so a header that contains both "x64" and "x86" is reported as
      // 64-bit. Text that matches neither gives "Unrecognized CPU", not the Unknown fallback.
      if (version.ContainsInvariantIgnoreCase("x64") || version.ContainsInvariantIgnoreCase("64-Bit"))
        return "64-Bit CPU";
      else if (version.ContainsInvariantIgnoreCase("x86"))
        return "32-Bit CPU";
      else
        return "Unrecognized CPU";
    }

    /// <summary>
    /// The script's result has one of two shapes. If the column at ordinal 8 is named "Platform",
    /// the platform, distribution and release columns describe the OS; otherwise the Windows
    /// version and SKU columns do.
    /// </summary>
    private string GetOpsys(IDataReader reader) => (reader.GetName(8) == "Platform") ? GetPlatformOpsys(reader) : GetWindowsOpsys(reader);

    /// <summary>
    /// Builds the OS text from the Windows version, SKU code and service pack level. For example,
    /// Windows "6.1", SKU 7 (Server Standard) and SPLevel "Service Pack 1" give "Windows Server
    /// 2008 R2 Server Standard Service Pack 1". Windows "10.0" with SKU 48 gives "Manifested for
    /// Windows 10 Pro".
    /// </summary>
    private string GetWindowsOpsys(IDataReader reader)
    {
      string windows = Convert.ToString(reader["Windows"], CultureInfo.InvariantCulture);
      // The SKU is converted before the Windows column is checked, so this conversion runs even
      // when the method then returns the fallback.
      int sku = Convert.ToInt32(reader["SKU"], CultureInfo.InvariantCulture);
      string spLevel = Convert.ToString(reader["SPLevel"], CultureInfo.InvariantCulture);

      // An empty or unparseable Windows column returns the OperatingSystem fallback, and the SKU
      // and SPLevel are ignored.
      if (string.IsNullOrWhiteSpace(windows) || !Version.TryParse(windows, out Version winver))
        return this.OperatingSystem;

      // An undefined code such as 999 still casts to PRODUCT but is not found, so known is false.
      bool known = s_windowsCatalog.TryGetValue((PRODUCT)sku, out string product);

      var info = new StringBuilder();

      // Legacy branch. It is taken only when the parsed version equals a two-part key in
      // s_legacyWindows.
      if (s_legacyWindows.TryGetValue(winver, out string[] versions))
      {
        int version = 0;
        // With two names and a known SKU, server text picks the server name. Any other known SKU,
        // including one with null text, prints both names. For example, "6.1" with SKU 1 gives
        // "Windows Server 2008 R2 or Windows 7 Ultimate".
        if (versions.Length > 1 && known)
        {
          if (product != null && product.ContainsInvariantIgnoreCase("Server"))
            version = 1;
          else
          {
            info.Append(versions[1]);
            info.Append(" or ");
          }
        }
        // When the SKU is unknown, only the client name is printed, for example "Windows 7".
        info.Append(versions[version]);
        if (known)
        {
          info.Append(' ');

          if (product != null)
            info.Append(product);
          else
          {
            info.Append(Unknown);
            info.Append(" (PRODUCT_");
            // Enum.GetName gets a defined member here, because known is true only for codes that
            // are catalog keys, and every key is an enum member.
            info.Append(Enum.GetName(typeof(PRODUCT), sku));
            info.Append(')');
          }
        }
      }
      else
      {
        // Non-legacy branch. Versions below 10.0 are labelled Windows 8.1 and the rest Windows 10.
        // This includes three-part versions like "6.1.7601", which match no legacy key.
        string unrecognized = winver < Version.Parse("10.0") ? "Windows 8.1" : "Windows 10";
        info.Append("Manifested for ");
        if (!known)
        {
          // For example, "10.0" with SKU 999 gives "Manifested for Windows 10 (unknown SKU
          // v10.0)", echoing the raw Windows text.
          info.Append(unrecognized);
          info.Append(" (unknown SKU v");
          info.Append(windows);
          info.Append(')');
        }
        else if (product == null)
        {
          info.Append(Unknown);
          info.Append(" (PRODUCT_");
          info.Append(Enum.GetName(typeof(PRODUCT), sku));
          info.Append(')');
        }
        else
        {
          // Text that already names the vendor or Windows is used as is, and so is "Not
          // supported", which gives "Manifested for Not supported".
          if (product.StartsWith("Microsoft", StringComparison.Ordinal)
            || product.StartsWith("Windows", StringComparison.Ordinal)
            || product == "Not supported")
          {
            info.Append(product);
          }
          else if (!product.ContainsInvariantIgnoreCase("Server") && !product.ContainsInvariantIgnoreCase("Windows"))
          {
            info.Append(unrecognized);
            info.Append(' ');
            info.Append(product);
          }
          else
          {
            // Server text only gets "Windows " in front. For example, SKU 7 gives "Manifested for
            // Windows Server Standard".
            if (!product.ContainsInvariantIgnoreCase("Windows"))
              info.Append("Windows ");
            info.Append(product);
          }
        }
      }

      // The service pack level is added on both branches, after the product text.
      if (!string.IsNullOrWhiteSpace(spLevel))
      {
        info.Append(' ');
        info.Append(spLevel);
      }

      return info.ToString();
    }

    /// <summary>
    /// On Windows the distribution text alone is the answer. Other platforms get distribution,
    /// optional release and the platform in parentheses: Platform "Linux", Distribution "Distro",
    /// Release "1.2" give "Distro 1.2 (Linux)".
    /// </summary>
    private static string GetPlatformOpsys(IDataReader reader)
    {
      var info = new StringBuilder();

      string platform = Convert.ToString(reader["Platform"], CultureInfo.InvariantCulture).Trim();
      string distro = Convert.ToString(reader["Distribution"], CultureInfo.InvariantCulture).Trim();

      if (platform == "Windows")
        info.Append(distro);
      else
      {
        info.Append(distro);
        // Only trailing whitespace is removed from the release. A blank release leaves just the
        // distribution and the platform.
        string release = Convert.ToString(reader["Release"], CultureInfo.InvariantCulture).TrimEnd();
        if (!string.IsNullOrEmpty(release))
        {
          info.Append(' ');
          info.Append(release);
        }
        info.Append(" (");
        info.Append(platform);
        info.Append(')');
      }

      return info.ToString();
    }

    /// <summary>
    /// Builds "user, Session n", or just "Session n" when User is null, DBNull or blank. For
    /// example, User "appuser" with Session 57 gives "appuser, Session 57".
    /// </summary>
    private string GetProxyName(IDataReader reader)
    {
      var info = new StringBuilder();

      object user = reader["User"];
      if (user != null && user != DBNull.Value)
      {
        string username = Convert.ToString(user, CultureInfo.InvariantCulture).Trim();
        if (!string.IsNullOrWhiteSpace(username))
        {
          info.Append(username);
          info.Append(", ");
        }
      }

      // The unboxing cast needs the column value to be a boxed Int16 (a smallint column); any
      // other type throws InvalidCastException. This line is also where SessionID stops being -1.
      this.SessionID = (Int16)reader["Session"];
      info.Append("Session ");
      info.Append(Convert.ToString(this.SessionID, CultureInfo.InvariantCulture).Trim());

      return info.ToString();
    }

    /// <summary>
    /// Takes the leading run of letters, digits and whitespace from the Version header, stopping at
    /// the first other character, then adds the ProductEdition. For example, "Microsoft SQL Server
    /// 2019 (RTM)..." with edition "Standard Edition (64-bit)" gives "Microsoft SQL Server 2019
    /// Standard Edition (64-bit)".
    /// </summary>
    private string GetDatabase(IDataReader reader)
    {
      string versionHeader = Convert.ToString(reader["Version"], CultureInfo.InvariantCulture);
      // A blank header returns the "Microsoft SQL Server" fallback, and ProductEdition is then not
      // read.
      if (string.IsNullOrWhiteSpace(versionHeader))
        return this.Database;

      var info = new StringBuilder();

      // Punctuation such as '(' or '-' ends the name. A header that starts with punctuation gives
      // an empty name, and the result may then be only the edition.
      char[] productName = versionHeader.TakeWhile(c => char.IsWhiteSpace(c) || char.IsLetterOrDigit(c)).ToArray();
      info.Append(new string(productName).Trim());

      string edition = Convert.ToString(reader["ProductEdition"], CultureInfo.InvariantCulture);
      if (!string.IsNullOrWhiteSpace(edition))
      {
        info.Append(' ');
        info.Append(edition.Trim());
      }

      return info.ToString();
    }

    /// <summary>
    /// Returns the parsed product version followed by the patch level, for example "15.0.2000.5"
    /// and "RTM" give "15.0.2000.5 RTM". When neither column has usable text, the result is an
    /// empty string.
    /// </summary>
    private string GetVersion(IDataReader reader)
    {
      var info = new StringBuilder();

      if (Version.TryParse(Convert.ToString(reader["ProductVersion"], CultureInfo.InvariantCulture), out Version edition))
      {
        info.Append(edition.ToString());
        // SqlVersion changes only when ProductVersion parses; otherwise it keeps the 0.0 set by
        // the constructor.
        this.SqlVersion = edition;
      }

      // Trimmed and appended with a space even when the version did not parse, which leaves a
      // leading space in that case.
      string spLevel = Convert.ToString(reader["PatchLevel"], CultureInfo.InvariantCulture);
      if (!string.IsNullOrWhiteSpace(spLevel))
      {
        info.Append(' ');
        info.Append(spLevel.Trim());
      }

      return info.ToString();
    }

    #endregion
  }
}
