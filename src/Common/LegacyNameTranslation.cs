/*
 * Converts names to and from a form in which a fixed set of symbol characters is replaced by
 * underscore-delimited tokens.
 */
using System;

namespace CYRIVO.DataGate.Common
{
 public static class LegacyNameTranslation {
  /// <summary>
  /// This array pairs by index with s_substitution, so both must keep the same length and order.
  /// </summary>
  private static readonly string[] s_notValid = { "@", "#", "$", "§", "€", "£", "¥" };

  private static readonly string[] s_substitution =
     { "_at_", "_lb_", "_usd_", "_sec_", "_eur_", "_gbp_", "_jpy_" };

  public static string ToHtmlID(this string nonHtmlID) {
   if (nonHtmlID == null)
    throw new ArgumentNullException("nonHtmlID");

   for (int i = 0; i < s_notValid.Length; ++i)
    nonHtmlID = nonHtmlID.Replace(s_notValid[i], s_substitution[i]);

   return nonHtmlID;
  }

  /// <summary>
  /// Any of these characters makes ToWebFormFilename throw before any substitution is applied.
  /// </summary>
  private static readonly char[] s_assumedNonExistent = { '/', '?', ':', '\\', '*', '"', '<', '>', '|', '%' };

  public static string ToWebFormFilename(this string filename) {
   if (filename == null)
    throw new ArgumentNullException("filename");

   foreach (char c in filename)
    foreach (char bad in s_assumedNonExistent)
     if (c == bad)
      throw new Exception("Invalid ASPX Web Form name " + filename);

   return filename.ToHtmlID();
  }

  public static string FromHtmlID(this string ID) {
   if (ID == null)
    throw new ArgumentNullException("ID");

   // This reverses ToHtmlID, but it also converts tokens that were already in the input, so
   // "a_at_b" becomes "a@b".
   for (int i = 0; i < s_notValid.Length; ++i)
    ID = ID.Replace(s_substitution[i], s_notValid[i]);

   return ID;
  }
 }
}
