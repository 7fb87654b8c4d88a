using LorneVex.Core.Mobile.Interfaces;
using System;
using System.Collections.Generic;
using Firestation.Shared.Api;
using LorneVex.Core.Mobile.Models;
using System.Threading.Tasks;
using Firestation.Shared.Observables;

namespace Firestation.Shared.Implementations
{
    /// <summary>
    /// Publishes events to the server and the local event store, and sends commands to one handler
    /// for each command type.
    /// </summary>
    public class Bus : IBus
    {
        private readonly IMetadataProvider _metadataProvider;
        private readonly IEventStore _eventStore;
        private readonly Identity _identity;
        private readonly EventApiGate _eventApiGate;
        private Func<Dictionary<Type, IHandleCommand>> _getCommandHandlers;
        private Dictionary<Type, IHandleCommand> _handlers;

        public Bus(IMetadataProvider metadataProvider, IEventStore eventStore, Identity identity,
            EventApiGate eventApiGate, Func<Dictionary<Type, IHandleCommand>> getCommandHandlers)
        {
            _metadataProvider = metadataProvider;
            _identity = identity;
            _eventApiGate = eventApiGate;
            _eventStore = eventStore;
            _getCommandHandlers = getCommandHandlers;
        }

        /// <summary>
        /// The local save runs at once; the server call then runs in the background and is not
        /// awaited, so its result and any failure are lost.
        /// </summary>
        public void Publish<TEvent>(TEvent @event) where TEvent : IEvent
        {
            var metadata = _metadataProvider.Provide();

            var eventDb = new EventDbModel
            {
                AccountId = _identity.GetUserId(),
                EntityId = @event.EntityId,
                EntityType = @event.EntityType,
                EventId = @event.EventId,
                EventType = @event.EventType,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Data = @event,
                Metadata = metadata,
                IsSyncLocaly = true,
                IsSyncOnServer = false
            };

            // AlarmAppeared events go only to the server and are never kept locally.
            if (@event.EventType != "AlarmAppeared")
            {
                try
                {
                    // A failed local save is swallowed so Publish never throws to its caller.
                    _eventStore.Save(eventDb);
                }
                catch
                {
                }
            }

            // Posted after the local save, so marking the event sent finds its row.
            Task.Run(async () =>
            {
                return await _eventApiGate.PublishEvent(eventDb);
            });
        }

        /// <summary>
        /// The handler map is built on the first Send and kept after that; a command with no
        /// handler is dropped without notice.
        /// </summary>
        public void Send<TCommand>(TCommand command) where TCommand : ICommand
        {
            if (_handlers is null)
                _handlers = _getCommandHandlers?.Invoke() ?? new Dictionary<Type, IHandleCommand>();

            var commandType = typeof(TCommand);

            if (!_handlers.ContainsKey(commandType))
                return;

            _handlers[commandType].Handle(command);
        }
    }
}
