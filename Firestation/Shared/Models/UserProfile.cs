/*
 * A plain property bag for a user's profile fields, which holds both a local Id and a UserId.
 */
using SQLite;

namespace Firestation.Shared.Models
{
    public class UserProfile
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }
}
