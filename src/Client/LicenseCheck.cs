/*
 * Checks the product code for one of two product lines against the running assembly's major and
 * minor version. Each line maps to a format string that is filled with those two numbers and
 * parsed as a LicenseManager.ProductIDs name. A Pcode built from that id then supplies validity,
 * trial start and end dates, and user and core counts. Each validator reports through three out
 * parameters and sets an error number for the check that failed.
 */
namespace CYRIVO.DataGate.Client
{
    using CYRIVO.Services;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using CYRIVO.DataGate.Common;

    internal class LicenseCheck
    {
        private enum SKUs
        {
            WebPak,
            SqlClient
        };

        static readonly Dictionary<SKUs, String> s_prodFormats = new Dictionary<SKUs, String>(2)
        {
            {SKUs.WebPak, "DG{0}{1}WEB"},
            {SKUs.SqlClient, "DGADO{0}{1}"}
        };
        
        internal static Version DgVersionDotRelease { get { return typeof(LicenseCheck).Assembly.GetName().Version; } }

        /// <summary>
        /// Fills the format with major then minor, so assembly version 5.2 gives "DGADO52" for
        /// SqlClient. The result is false when the SKU has no format (id set to -1) or when the
        /// string names no enum member.
        /// </summary>
        static Boolean TryGetProductID(SKUs prod, out LicenseManager.ProductIDs id)
        {
            String prodFmt;
            if (!s_prodFormats.TryGetValue(prod, out prodFmt))
            {
                id = (LicenseManager.ProductIDs)(-1);
                return false;
            }
            var ver = DgVersionDotRelease;
            var prodStr = String.Format(CultureInfo.InvariantCulture, prodFmt, ver.Major, ver.Minor);
            return Enum.TryParse(prodStr, out id);
        }

        /// <summary>
        /// Returns null when no product id can be formed, and both validators treat that as an
        /// invalid product code.
        /// </summary>
        static LicenseManager.Pcode GetPcode(SKUs prod)
        {
            LicenseManager.ProductIDs prodId;
            if(!TryGetProductID(prod, out prodId))
            {
                return null;
            }
            
            return new LicenseManager.Pcode(prodId);
        }

        /// <summary>
        /// A missing product code gives invalid, not expired, with dgEsADOPCODE. Trial dates are
        /// checked only for a valid trial code, using local time, and a time outside Start to
        /// Expiration marks it expired. A time exactly equal to either bound still passes.
        /// </summary>
        internal static void ValidateSqlClient(out Boolean isValid, out Boolean isExpired, out dgErrorNumber error)
        {
            var pc = GetPcode(SKUs.SqlClient);
            if (pc == null)
            {
                isValid = false;
                isExpired = false;
                error = dgErrorNumber.dgEsADOPCODE;
                return;
            }

            isExpired = false;
            error = dgErrorNumber.dgEOK;
            isValid = pc.IsValid;
            if (!isValid) error = dgErrorNumber.dgEsADOPCODE;

            if (isValid && pc.IsTrial)
            {
                DateTime now = DateTime.Now;

                if (now > pc.Expiration || now < pc.Start)
                {
                    isExpired = true;
                    isValid = false;
                    error = dgErrorNumber.dgEsADOTRLEXP;
                }
            }
        }

        /// <summary>
        /// Same steps as ValidateSqlClient with this product line's error numbers, plus a final
        /// check of cores against users.
        /// </summary>
        internal static void ValidateWebPak(out Boolean isValid, out Boolean isExpired, out dgErrorNumber error)
        {
            var pc = GetPcode(SKUs.WebPak);
            if (pc == null)
            {
                isValid = false;
                isExpired = false;
                error = dgErrorNumber.dgEsMTSPCODE;
                return;
            }
            
            isExpired = false;
            error = dgErrorNumber.dgEOK;
            isValid = pc.IsValid;
            if (!isValid) error = dgErrorNumber.dgEsMTSPCODE;

            if (isValid && pc.IsTrial)
            {
                DateTime now = DateTime.Now;

                if (now > pc.Expiration || now < pc.Start)
                {
                    isExpired = true;
                    isValid = false;
                    error = dgErrorNumber.dgEsMTSTRLEXP;
                }
            }

            int users = pc.Users;
            // Runs only while still valid, and a Users value of -1 or less skips it. For example,
            // Users 4 and Cores 8 makes the code invalid with dgEsMTSPRCCNT, while Cores 4 passes.
            if (isValid && users > -1 && pc.Cores > users)
            {
                isValid = false;
                error = dgErrorNumber.dgEsMTSPRCCNT;
            }
        } // ValidateWebpak
    } // LicenseCheck
}
