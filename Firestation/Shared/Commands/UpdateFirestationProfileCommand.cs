/*
 * Carries the stored Id of a fire station profile together with the full set of values that
 * replace it. Its handler reads the entity id from the store instead.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Commands
{
    public class UpdateFirestationProfileCommand : ICommand
    {
        public long Id { get; set; }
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
