/*
 * Stores firestation members in the fs_members table through sqlite-net. It publishes MemberAdded,
 * MemberUpdated or MemberDeleted on the bus after a write that changed exactly one row, or after a
 * successful insert for MemberAdded. Each method opens its own connection from dbHelper.GetDB and
 * disposes it when done. Every event takes its FirestationId from the identity's current
 * firestation, not from the member row. Write failures are reported to analytics and are not
 * rethrown.
 */
using Android.Content;
using Android.Database;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Interfaces;
using SQLite;
using System;
using System.Collections.Generic;

namespace Firestation.Shared.Implementations
{
    public class FsMembersStore : BaseStore, IFsMembersStore
    {
        private readonly IAnalytics _analytics;
        private readonly IBus _bus;
        private readonly Identity _identity;

        public FsMembersStore(SQLiteHelper sql, IAnalytics analytics, IBus bus, Identity identity) : base(sql)
        {
            _analytics = analytics;
            _bus = bus;
            _identity = identity;
        }

        public FsMember GetByEntityId(string entityId)
        {
            // A null or empty id returns null without opening the database.
            if (string.IsNullOrEmpty(entityId))
            {
                return null;
            }

            using (var db = dbHelper.GetDB())
            {
                // FindWithQuery returns the first matching member, or null when there is none.
                return db.FindWithQuery<FsMember>("SELECT * FROM [fs_members] WHERE entity_id = ?", entityId);
            }
        }

        public List<FsMember> GetFirestationMembers(long fsId)
        {
            var result = new List<FsMember>();
            // A non-positive firestation id returns an empty list without querying.
            if (fsId <= 0)
            {
                return result;
            }

            using (var db = dbHelper.GetDB())
            {
                return db.Query<FsMember>("SELECT * FROM [fs_members] WHERE firestation_profile_id = ? ORDER BY name ASC", fsId);
            }
        }

        public void RemoveMemberFromFs(long memberId)
        {
            using (var db = dbHelper.GetDB())
            {
                try
                {
                    // The lookup, the delete and the publish run in one transaction. An exception
                    // inside rolls the delete back and is then caught below.
                    db.RunInTransaction(() =>
                    {
                        var member = db.Find<FsMember>(memberId);
                        if (member != null)
                        {
                            var result = db.Delete(member);
                            // The event is published only when exactly one row was deleted; an
                            // unknown id does nothing.
                            if (result == 1)
                            {
                                // The deleted member's entity id identifies the event, and the
                                // member's UserId is sent as UserProfileId.
                                var e = new MemberDeleted(member.EntityId, _identity.GetUserId())
                                {
                                    FirestationId = _identity.CurrentFirestationId,
                                    UserProfileId = member.UserId
                                };
                                _bus.Publish(e);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    _analytics.TrackException(e);
                }
            }
        }

        public long Set(FsMember member)
        {
            if (string.IsNullOrEmpty(member.EntityId))
            {
                // The generated entity id is written onto the caller's member object before it is
                // stored.
                member.EntityId = MassTransit.NewId.NextGuid().ToString();
            }

            // For an update, the returned value stays the member's existing id.
            long result = member.Id;

            using (var db = dbHelper.GetDB())
            {
                try
                {
                    if (member.Id <= 0)
                    {
                        result = db.Insert(member);

                        // A positive result from Insert means the row was added, and only then is
                        // MemberAdded published.
                        if (result > 0)
                        {
                            var entity = new MemberAdded(member.EntityId, _identity.GetUserId())
                            {
                                FirestationId = _identity.CurrentFirestationId,
                                Name = member.Name,
                                Role = member.Role,
                                Phone = member.Phone,
                                UserProfileId = member.UserId
                            };
                            _bus.Publish(entity);
                        }

                    }
                    else
                    {
                        // Update returns the number of rows changed, and MemberUpdated is
                        // published only when it is exactly 1.
                        var updated = db.Update(member);
                        if (updated == 1)
                        {
                            var entity = new MemberUpdated(member.EntityId, _identity.GetUserId())
                            {
                                FirestationId = _identity.CurrentFirestationId,
                                Name = member.Name,
                                Role = member.Role,
                                Phone = member.Phone,
                                UserProfileId = member.UserId
                            };
                            _bus.Publish(entity);
                        }
                    }
                }
                catch (Exception e)
                {
                    // After an exception, the method still returns whatever result held at that
                    // point.
                    _analytics.TrackException(e);
                }
            }

            return result;
        }


    }
}
