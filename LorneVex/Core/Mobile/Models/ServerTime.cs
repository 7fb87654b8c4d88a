/*
 * Carries a server timestamp in milliseconds.
 */
namespace LorneVex.Core.Mobile.Models
{
    public class ServerTime
    {
        public long TimestampMs { get; set; }
    }
}
