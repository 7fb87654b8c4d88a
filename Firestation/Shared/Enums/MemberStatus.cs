/*
 * Member presence states; Unknown is the enum's default zero value.
 */
namespace Firestation.Shared.Enums
{
    public enum MemberStatus
    {
        Unknown,
        Offline,
        Online
    }
}
