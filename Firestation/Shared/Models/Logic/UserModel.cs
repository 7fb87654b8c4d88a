using System;

namespace Firestation.Shared.Models.Logic
{
    /// <summary>
    /// User details as sent by the server, with their role names.
    /// </summary>
    public class UserModel
    {
        public long UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        //@Note: Crash(Exception) if roles is Null; for this reason I added short auto-property initialization
        public string[] Roles { get; set; } = new string [0];

    }
}
