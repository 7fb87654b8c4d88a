/*
 * Unpairs a fire station through MemberService for the command's entity id and, on success,
 * reports that id on the unpaired observable. The handler's bool result mirrors the service's.
 */
using System;
using System.Threading.Tasks;
using Firestation.Shared.Commands;
using Firestation.Shared.Models;
using Firestation.Shared.Observables;
using Firestation.Shared.Services;
using LorneVex.Core.Mobile.Implementations;

namespace Firestation.Shared.CommandHandlers
{
    public class UnpairFirestationCommandHandler : BaseCommandHandler<UnpairFirestationCommand>
    {
        private readonly FirestationUnpairedObservable _obs;
        private readonly MemberService _service;

        public UnpairFirestationCommandHandler(FirestationUnpairedObservable obs, MemberService service)
        {
            _obs = obs;
            _service = service;
        }

        public override bool Handle(UnpairFirestationCommand command)
        {
            // The async service call runs on the thread pool and Handle blocks on Result until it
            // completes. A fault in the call surfaces here as an AggregateException.
            var result = Task.Run(async () => await _service.UnpairFirestation(command.EntityId, true)).Result;
            if (result)
            {
                _obs.Notify(command.EntityId);
                return true;
            }
            else return false;
        }
    }
}
