using Firestation.Shared.Enums;

namespace Firestation.Shared.ViewModels
{
    /// <summary>
    /// One member of a station and the latest status it reported for an alarm (member/alert/status).
    /// </summary>
    public class AlertMemberViewModel
    {
        public long UserProfileId { get; set; }
        public string Name { get; set; }
        public MemberResponseStatus Status { get; set; }
        public double GpsLat { get; set; }
        public double GpsLng { get; set; }
    }
}
