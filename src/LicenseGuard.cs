using System.Threading.Tasks;
using Autodesk.Revit.DB;
using RevKit.Services;

namespace RevKit
{
    /// <summary>
    /// Compatibility façade so the rest of RevKit doesn't need to know the
    /// entitlement logic lives in <see cref="EntitlementManager"/>.
    /// </summary>
    public static class LicenseGuard
    {
        // Pricing/purchase page.
        public static string PurchaseUrl => "https://store.example/pricing";

        public static string UserName => EntitlementManager.UserName;
        public static string ExpiryDate => EntitlementManager.UserExpiryDate;

        /// <summary>True if the entitlement manager reports a valid licence.</summary>
        public static bool IsLicensed => EntitlementManager.IsLicensed;

        /// <summary>Whether a key is cached locally. Diagnostic only — does NOT
        /// imply licensed status; use <see cref="IsLicensed"/> for that.</summary>
        public static bool HasStoredKey() => EntitlementManager.HasStoredKey();

        /// <summary>Blocking check of the stored key. New code should use ValidateStoredAsync.</summary>
        public static bool ValidateStored() => EntitlementManager.CheckStored();

        /// <summary>Activate a key.</summary>
        public static bool Activate(string key) => EntitlementManager.Activate(key);

        public static void Logout() => EntitlementManager.Release();

        /// <summary>
        /// Gate for entry points: true when already licensed, otherwise the
        /// stored key is checked once.
        /// </summary>
        public static bool DemandLicense()
        {
            // When already licensed, this returns straight away with no stored-key check.
            if (EntitlementManager.IsLicensed) return true;
            return EntitlementManager.CheckStored();
        }

        /// <summary>Async variant for tool handlers that should not block the UI thread.</summary>
        public static Task<bool> ValidateStoredAsync() => Task.Run(ValidateStored);

        /// <summary>Async variant for the activation panel.</summary>
        public static Task<bool> ActivateAsync(string key) => Task.Run(() => Activate(key));
    }

    /// <summary>
    /// Family-load conflict resolution: when a family with the same name already
    /// exists, the load overwrites parameter values only if the licence check passes.
    /// </summary>
    public class LicenseLoadOptions : IFamilyLoadOptions
    {
        /// <summary>
        /// Returning false cancels the load of the family that already exists, so without a licence
        /// it is never replaced. When the load goes ahead, parameter values are always overwritten.
        /// </summary>
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = true;
            return LicenseGuard.DemandLicense();
        }

        /// <summary>
        /// When a shared nested family already exists, the incoming family's version is taken,
        /// under the same licence gate as above.
        /// </summary>
        public bool OnSharedFamilyFound(Autodesk.Revit.DB.Family sharedFamily,
            bool familyInUse, out FamilySource source, out bool overwriteParameterValues)
        {
            source = FamilySource.Family;
            overwriteParameterValues = true;
            return LicenseGuard.DemandLicense();
        }
    }
}
