/*
 * Looks up the CCSID attribute of a physical file on the server. It runs a DSPFD command through
 * the QCMDEXC program, which sends the attribute output into a temporary outfile in QTEMP. It then
 * reads the PHCSID field of that outfile's first record back through a FileAdapter. A separate
 * helper maps listed IBM code page numbers to other code page numbers by fixed rules.
 */
using System;
using System.Globalization;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using dg = CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    public static class CodePage
    {
        public const int StarHex = 65535;

        private static readonly char[] CommandBreakingChars = { '(', ')', '\'', '"', ' ', '\t', '\r', '\n' };

        /// <summary>
        /// Each value in the first group gets 20000 added, so 273 becomes 20273. 931 maps to 37,
        /// 1371 and 28709 both map to 1140, and any other value is returned unchanged.
        /// </summary>
        internal static int IbmCodepageToWinCodepage(int codePage)
        {
            switch (codePage)
            {
                case 1025:
                case 424:
                case 420:
                case 871:
                case 423:
                case 880:
                case 924:
                case 905:
                case 297:
                case 277:
                case 284:
                case 273:
                case 280:
                case 285:
                case 290:
                case 278:
                    return codePage + 20000;
                case 931:
                    return 37;
                case 1371:
                case 28709:
                    return 1140;
                default:
                    return codePage;
            }
        }

        /// <summary>
        /// Calls QCMDEXC with two parameters: the command text as a character field sized to the
        /// text's exact length, and that length as a packed decimal with 15 digits and 5 decimals.
        /// Both parameters are appended before their values are set.
        /// </summary>
        private static void Execute(AdgConnection dbConnection, string commandToExecute)
        {
            decimal commandLen = commandToExecute.Length;
            const string command = "QCMDEXC";
            ProgParm cmd = new ProgParm(new ProgParmType("PARM1", 0, FieldType.NewChar((int)commandLen)), DataDirection.InputOutput);
            ProgParm commandLength = new ProgParm(new ProgParmType("PARM2", 0, FieldType.NewPacked(15, 5)), DataDirection.InputOutput);
            using (As400Program myProg = new As400Program(dbConnection, command))
            {
                myProg.AppendParm(cmd);
                myProg.AppendParm(commandLength);
                myProg.ObjectToParm(cmd, (object)commandToExecute);
                myProg.ObjectToParm(commandLength, commandLen);
                myProg.Execute();
            }
        }

        public static decimal GetFileCCSIDAttr(AdgConnection dbConnection, string pathName)
        {
            if (pathName == null)
                throw new ArgumentNullException("pathName");

            decimal retCcsidAttr = default(decimal);
            // The path is pasted unquoted into the command text. A path containing a parenthesis,
            // quote or whitespace therefore returns 0 without running anything.
            if (pathName.IndexOfAny(CommandBreakingChars) >= 0)
                return retCcsidAttr;
            // Without a slash, 0 is returned. Otherwise the member name is everything after the
            // first slash, so LIB/FILE gives FILE.
            int slashDx = pathName.IndexOf("/", StringComparison.Ordinal);
            if (slashDx < 0)
                return retCcsidAttr;
            string memberName = pathName.Substring(slashDx + 1);

            using(FileAdapter fa = new FileAdapter(dbConnection, "QTEMP/DSPFOUT", memberName))
            {
                const string tempName = "DSPFOUT";
                const string templib = "QTEMP";
                string sql = "DSPFD FILE(" + pathName + ") TYPE(*ATR) OUTPUT(*OUTFILE)" + " FILEATR(*PF)"
                                +" OUTFILE(" + templib + "/" + tempName + ")" + " OUTMBR(" + memberName + ")";
                try
                {
                    // The command must fill the outfile before the adapter opens it. The adapter
                    // is closed before the data set is examined. Any dgException,
                    // ArgumentException or SystemException along the way leaves the result at 0.
                    Execute(dbConnection, sql);
                    fa.AccessMode = dg.AccessMode.Read;
                    AdgDataSet adgDs;
                    fa.OpenNewAdgDataSet(out adgDs);
                    fa.ReadSequential(adgDs, ReadSequentialMode.First, LockRequest.NoLock);
                    fa.Close();
                    using (adgDs)
                    {
                        if (adgDs != null && adgDs.Tables.Count > 0 && adgDs.Tables[0].Rows != null && adgDs.Tables[0].Rows.Count > 0)
                        {
                            // Only the first record is read, and its PHCSID value is parsed from
                            // text with invariant number formatting.
                            retCcsidAttr = Convert.ToDecimal(adgDs.Tables[0].Rows[0]["PHCSID"].ToString(), NumberFormatInfo.InvariantInfo);
                        }
                    }
                }
                catch (Exception ex)
                    when (ex is dgException || ex is ArgumentException || ex is SystemException)
                {
                }
            }
            return retCcsidAttr;
        }

        /// <summary>
        /// Joins the parts with a slash, so ("LIB", "FILE") becomes LIB/FILE.
        /// </summary>
        public static decimal GetFileCCSIDAttr(AdgConnection dbConnection, string library, string filename)
        {
            return GetFileCCSIDAttr(dbConnection, library + "/" + filename);
        }
    }
}
