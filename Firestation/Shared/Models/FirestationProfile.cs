/*
 * A plain property bag for a firestation profile, with no sqlite-net mapping attributes. The
 * profile created and updated observables carry instances of it.
 */
using SQLite;

namespace Firestation.Shared.Models
{
    public class FirestationProfile
    {
        public long Id { get; set; }
        public string EntityId { get; set; }
        public long AccountId { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public double GpsLat { get; set; }
        public double GpsLng { get; set; }
        public bool SendToRejected { get; set; }
        public bool SendToUnaviable { get; set; }
        public bool UseNewMessage { get; set; }
        public string NewCallMessage { get; set; }
        public int SurveyRadius { get; set; }

    }
}
