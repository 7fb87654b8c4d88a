/*
 * Keeps a phone_numbers table of contacts through sqlite-net. It publishes ContactCreated,
 * ContactUpdated or ContactDeleted only while dbHelper.PublishEvents is true, so rows can be
 * written without events. Each write opens its own connection and runs the change and its event in
 * one transaction. Exceptions are reported to analytics and are not rethrown. Set stamps every
 * number with the current firestation id before saving.
 */
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Interfaces;
using SQLite;
using System;
using System.Collections.Generic;


namespace Firestation.Shared.Implementations
{
    public class PhoneNumbersStore : BaseStore, IPhoneNumbersStore
    {
        private readonly IAnalytics _analytics;
        private readonly Identity _identity;
        private readonly IBus _bus;

        public PhoneNumbersStore(SQLiteHelper sql, IAnalytics analytics, Identity identity, IBus bus) : base(sql)
        {
            _analytics = analytics;
            _identity = identity;
            _bus = bus;
        }

        public void Delete(long id)
        {
            // The row is loaded by id first so the delete event can carry its phone and
            // firestation id.
            Delete(Get(id));
        }

        public void Delete(PhoneNumber number)
        {
            using (var db = dbHelper.GetDB())
            {
                try
                {
                    db.RunInTransaction(() =>
                    {
                        var result = db.Delete(number);
                        // Nothing is published unless exactly one row was removed and event
                        // publishing is switched on.
                        if (result == 1 && dbHelper.PublishEvents)
                        {
                            // The deleted contact is described by its phone and firestation id,
                            // not by its local id.
                            var eDeleteNumber = new ContactDeleted(_identity.GetUserId())
                            {
                                Phone = number.Phone,
                                FirestationId = number.FirestationProfileId
                            };
                            _bus.Publish(eDeleteNumber);
                        }
                    });
                }
                catch (Exception e)
                {
                    _analytics.TrackException(e);
                }
            }
        }

        public List<PhoneNumber> Get()
        {
            using (var db = dbHelper.GetDB())
            {
                // All rows are returned in id order, with no filter by firestation.
                return db.Query<PhoneNumber>("SELECT * FROM [phone_numbers] ORDER BY id ASC");
            }
        }

        public long Set(PhoneNumber number)
        {
            // An empty name falls back to the phone; for example, Name "" with Phone "555" is
            // stored as Name "555".
            number.Name = string.IsNullOrEmpty(number.Name) ? number.Phone : number.Name;
            // Any firestation id already on the number is overwritten with the current one.
            number.FirestationProfileId = _identity.CurrentFirestationId;

            // An update returns this existing id unchanged; an insert failure inside the
            // transaction returns it too, since the catch does not reset it.
            var result = number.Id;
            using (var db = dbHelper.GetDB())
            {
                try
                {
                    db.RunInTransaction(() =>
                    {
                        // A non-positive Id is inserted. Otherwise the row is updated, and
                        // ContactUpdated is published only when exactly one row changed and
                        // publishing is on.
                        if (number.Id <= 0)
                        {
                            // On insert the result is the new row's id, which the library sets on
                            // the number.
                            result = db.Insert(number) == 1 ? number.Id : 0;

                            if (dbHelper.PublishEvents && result > 0)
                            {
                                var eCreateNumber = new ContactCreated(_identity.GetUserId())
                                {
                                    Phone = number.Phone,
                                    Name = number.Name,
                                    FirestationId = number.FirestationProfileId
                                };
                                _bus.Publish(eCreateNumber);
                            }
                        }
                        else if (db.Update(number) == 1 && dbHelper.PublishEvents)
                        {
                            var eUpdateNumber = new ContactUpdated(_identity.GetUserId())
                            {
                                Phone = number.Phone,
                                Name = number.Name,
                                FirestationId = number.FirestationProfileId
                            };
                            _bus.Publish(eUpdateNumber);
                        }
                    });
                }
                catch (Exception e)
                {
                    _analytics.TrackException(e);
                }
            }

            return result;
        }

        public PhoneNumber GetByPhone(string phone)
        {
            using (var db = dbHelper.GetDB())
            {
                // The phone must match exactly. The first match is returned, or null when there is
                // none.
                return db.FindWithQuery<PhoneNumber>("SELECT * FROM [phone_numbers] WHERE phone = ?", phone);
            }
        }


        PhoneNumber Get(long id)
        {
            using (var db = dbHelper.GetDB())
            {
                // The lookup is by primary key and returns null when no row has that id.
                return db.Find<PhoneNumber>(id);
            }
        }
    }
}
