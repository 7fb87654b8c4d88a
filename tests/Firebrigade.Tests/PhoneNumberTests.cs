/*
 * Checks the app's phone-number list. The first three tests start the host, drive it with text
 * commands and read the rendered screen and the events table: adding, editing and deleting through
 * the form and list, the errors an empty or badly formed phone shows, and filling the form from a
 * picked contact. The last test never starts the host; it builds its own container scope and
 * helper and calls the store directly.
 */
using System.Collections.Generic;
using Android.Content;
using Firebrigade.App.Android;
using Firestation.Shared;
using Firestation.Shared.Implementations;
using Firestation.Shared.Models;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using Xunit;

namespace Firebrigade.Tests
{
    public class PhoneNumberTests : PhoneHostTest
    {
        [Fact]
        public void NumbersAreAddedEditedAndDeletedThroughTheFormAndTheList()
        {
            Host.Start();
            // The first contact gets only a phone, and the next assertion expects row 1's tvUName
            // to show that number, so an unnamed contact is listed by its phone.
            Run("tap tabPhones", "tap bAddContact", "type etPhone +420777111222", "tap bAdd",
                "tap bAddContact", "type etName Depot", "type etPhone +420777333444", "tap bAdd");
            // Carriage returns are stripped because the expected text spans a line break written
            // as "\n" alone.
            Assert.Contains("row 1:\n            tvUName TextView \"+420777111222\"", Screen().Replace("\r", ""));

            Run("tap lvPhoneList 1");
            Assert.Contains("\"Edit contact\"", Screen());
            // Renames the opened contact, saves it, then deletes row 2; afterwards Depot is gone
            // from the screen, so row 2 held the other contact.
            Run("type etName Station", "tap bAdd", "tap bDelete 2");

            var screen = Screen();
            Assert.Contains("tvUName TextView \"Station\"", screen);
            Assert.DoesNotContain("Depot", screen);
            // Each action leaves one row in the events table, read oldest first: two creations,
            // one update, then one deletion.
            Assert.Equal(new[] { "ContactCreated", "ContactCreated", "ContactUpdated", "ContactDeleted" }, Events("event_type"));
        }

        [Fact]
        public void AnEmptyOrMalformedPhoneShowsItsErrorAndSavesNothing()
        {
            Host.Start();
            // Saving the untouched form hits the empty-phone check before any format check.
            Run("tap tabPhones", "tap bAddContact", "tap bAdd");
            Assert.Contains("error \"Cannot be empty\"", Screen());

            Run("type etPhone 12ab", "tap bAdd");
            Assert.Contains("error \"Bad format\"", Screen());
            // Neither failed save put a number in the store.
            Assert.Empty(AppScope.GetInstance<Firestation.Shared.Interfaces.IPhoneNumbersStore>().Get());
        }

        [Fact]
        public void APickedContactFillsTheFormAndIsSaved()
        {
            Host.Start();
            // The contact command seeds the device's contacts, and pick 1 takes the first one from
            // the picker that ibAddFromContact opened.
            Run("contact Alice +420777111222", "tap tabPhones", "tap bAddContact", "tap ibAddFromContact", "pick 1");
            Assert.Contains("etName EditText \"Alice\"", Screen());
            Assert.Contains("etPhone EditText \"+420777111222\"", Screen());

            Run("tap bAdd");
            Assert.Contains("tvUName TextView \"Alice\"", Screen());
        }

        [Fact]
        public void WithoutPublishEventsTheStoreKeepsTheNumberButPublishesNothing()
        {
            // A separate container and a helper built with false as its second argument; the store
            // below is called directly, with no Host.Start.
            var scope = new AndroidContainerSetup(new Context()).CreateContainer().BeginScope();
            var helper = new SQLiteHelper(new Context(), false);
            var store = new PhoneNumbersStore(helper, scope.GetInstance<IAnalytics>(), scope.GetInstance<Identity>(), scope.GetInstance<IBus>());

            var id = store.Set(new PhoneNumber { Phone = "+420777111222" });

            // With no name given, the stored name equals the phone.
            Assert.Equal("+420777111222", store.GetByPhone("+420777111222").Name);
            Assert.True(id > 0);
            // MoveToFirst is false on an empty result, so no event row was written.
            Assert.False(helper.ReadableDatabase.RawQuery("SELECT id FROM events", null).MoveToFirst());
        }
    }
}
