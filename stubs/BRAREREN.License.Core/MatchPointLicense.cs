// Stand-in for the product's licence library (BRAREREN.License.Core): a licence that is never valid.
// No key, holder or farm passes; it grants no features and has no expiry date.
using System;
using System.Collections.Generic;

namespace BRAREREN.License.Core
{
    public class MatchPointLicense
    {
        public MatchPointLicense(string licenseKey, string licenseHolder, string farmId)
        {
        }

        public bool IsValid => false;

        public IEnumerable<LicenseFeature> Features => new LicenseFeature[0];

        public DateTime ExpiryDate => DateTime.MinValue;
    }
}
