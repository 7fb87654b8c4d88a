/*
 * Builds the app's real dependency container from AndroidContainerSetup and checks parts of it
 * through one scope per test. A contact command sent on the bus is stored and announced to the
 * edit-contact observable, and a string list round-trips through the preference store. A batch
 * subscriber receives the numbers notified before NotifyBatch, and a published event can be read
 * back from the event store by its id.
 */
using System.Collections.Generic;
using Android.Content;
using Firebrigade.App.Android;
using Firestation.Shared.Commands;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using LightInject;
using LorneVex.Core.Mobile.Interfaces;
using Xunit;

namespace Firebrigade.Tests
{
    public class ContainerTests : PhoneTest
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own container and
        /// scope.
        /// </summary>
        private readonly Scope _scope = new AndroidContainerSetup(new Context()).CreateContainer().BeginScope();

        [Fact]
        public void AddContactCommandStoresTheNumberAndNotifiesTheEditObservable()
        {
            var notified = new List<string>();
            // The subscriber records each phone number the observable announces, so the assertion
            // below can check the command raised exactly one notification.
            _scope.GetInstance<EditContactObservable>().Subscribe("test", notified.Add);

            _scope.GetInstance<IBus>().Send(new AddContactCommand("Station", "+420777000111"));

            var stored = _scope.GetInstance<IPhoneNumbersStore>().GetByPhone("+420777000111");
            Assert.Equal("Station", stored.Name);
            Assert.Equal(new[] { "+420777000111" }, notified);
        }

        [Fact]
        public void AStringSetIsStoredAndABatchSubscriberKeepsWhatItWasGiven()
        {
            var prefs = _scope.GetInstance<IPreferenceStore>();
            prefs.SetValue("numbers", new List<string> { "+420777000111" });
            Assert.Equal(new[] { "+420777000111" }, prefs.GetValue<ICollection<string>>("numbers", null));

            IEnumerable<string> batch = null;
            var observable = _scope.GetInstance<EditContactObservable>();
            observable.SubscribeBatch("test", b => batch = b);
            // The number is notified first and the batch is flushed afterwards. The batch
            // subscriber is expected to hold exactly that one number.
            observable.Notify("+420777000111", true);
            observable.NotifyBatch();
            Assert.Equal(new[] { "+420777000111" }, batch);
        }

        [Fact]
        public void PublishedEventIsKeptInTheEventsTable()
        {
            var contactCreated = new ContactCreated(7) { Phone = "+420777000111", Name = "Station" };

            _scope.GetInstance<IBus>().Publish(contactCreated);

            // The event is looked up by the EventId it was created with. Its Data comes back typed
            // as ContactCreated, not as raw text.
            var stored = _scope.GetInstance<IEventStore>().Get(contactCreated.EventId);
            Assert.Equal("ContactCreated", stored.EventType);
            Assert.Equal("+420777000111", ((ContactCreated)stored.Data).Phone);
        }
    }
}
