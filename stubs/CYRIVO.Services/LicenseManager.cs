// Stand-in for the maker's licence manager (CYRIVO.Services.LicenseManager), which is not available.
// It holds only what src/Client/LicenseCheck.cs calls. It finds no licence for any product: every
// Pcode is invalid, so every licence check refuses.
using System;

namespace CYRIVO.Services
{
    public static class LicenseManager
    {
        /// <summary>
        /// Products whose codes LicenseCheck asks for; the names follow its formats
        /// "DG{major}{minor}WEB" and "DGADO{major}{minor}" for assembly version 17.0.
        /// </summary>
        public enum ProductIDs
        {
            DG170WEB,
            DGADO170
        }

        /// <summary>
        /// The product code installed for one product. None is installed here, so it is never valid.
        /// </summary>
        public sealed class Pcode
        {
            public Pcode(ProductIDs product)
            {
                Product = product;
            }

            public ProductIDs Product { get; }

            public bool IsValid => false;

            public bool IsTrial => false;

            public DateTime Start => DateTime.MaxValue;

            public DateTime Expiration => DateTime.MinValue;

            public int Users => 0;

            public int Cores => Environment.ProcessorCount;
        }
    }
}
