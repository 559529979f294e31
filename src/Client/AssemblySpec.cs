/*
 * Describes an assembly by name and public key token, so code can test whether a loaded assembly
 * is that one; the name match ignores case.
 */
namespace CYRIVO.DataGate.Client
{
  using System;
  using System.Reflection;
  class AssemblySpec
  {
    public AssemblySpec(string name, byte[] publicKeyToken)
    {
      m_name = name.ToUpperInvariant();
      m_pkt = publicKeyToken;
    }

    public bool MatchesAssembly(Assembly a)
    {
      bool matches = false;
      AssemblyName name = a.GetName();
      byte[] pkt = name.GetPublicKeyToken();
      // Comparing lengths first keeps the byte loop in range for both arrays, and the loop stops
      // at the first differing byte.
      if (name.Name.ToUpperInvariant() == m_name && m_pkt.Length == pkt.Length)
      {
        matches = true;
        for (int cb = 0; matches && cb < m_pkt.Length; cb++)
        {
          matches = pkt[cb] == m_pkt[cb];
        }
      }
      return matches;
    }

    private readonly string m_name;
    private readonly byte[] m_pkt;

    public static readonly AssemblySpec SystemWeb11 = new AssemblySpec(
      "system.web", new byte[] { 0xB0, 0x3F, 0x5F, 0x7F, 0x11, 0xD5, 0x0A, 0x3A });
  }
}
