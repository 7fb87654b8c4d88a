/*
 * Member response states; Unknown is the enum's default zero value.
 */
namespace Firestation.Shared.Enums
{
    public enum MemberResponseStatus
    {
        Unknown,
        Ok,
        NotAvailable
        
    }
}
