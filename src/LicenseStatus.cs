/*
 * Enumerates license states with explicit numbers; no member uses the value 2.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment
{
    public enum LicenseStatus
    {
        Unregistered = 0,
        Registered = 1,
        Expired = 3,
        BadProof = 4,
        BadSerialNumber = 5,
        Development = 6,
        ContactToSupport = 7,
        TrialExpired = 8
    }
}
