/*
 * Holds the local database's table and column names as string constants, grouped by table. Common
 * holds the column names shared across tables, such as id, entity id, user id and name.
 */
namespace Firestation.Shared.Helpers
{
    public static class DatabaseHelper
	{
		public static class Common
		{
			public const string Id = "id";
			public const string EntityId = "entity_id";
			public const string UserId = "user_id";
			public const string FirestationProfileId = "firestation_profile_id";
			public const string Name = "name";
		}

		/// <summary>
		/// This group maps to the phone_numbers table; FsMember uses the same phone column name.
		/// </summary>
		public static class Contact
		{
			public const string TableName = "phone_numbers";

			public const string Phone = "phone";
		}

		public static class AlarmRecord
		{
			public const string TableName = "alarm_record";

			public const string Date = "date";
			public const string Contact = "contact";
			public const string Message = "message";
		}

		public static class FsMember
		{
			public const string TableName = "fs_members";

			public const string Role = "role";

			public const string IsConfirmed = "is_confirmed";

			public const string IsOnline = "is_online";

            public const string Phone = "phone";

        }
    }
}
