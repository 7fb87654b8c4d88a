/*
 * Carries a contact's stored Id with its new name and phone. Name and Phone are fixed at
 * construction, while Id stays publicly settable.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Commands
{
    public class EditContactCommand : ICommand
    {
        public string Name { get; private set; }
        public string Phone { get; private set; }
        public long Id { get; set; }

        public EditContactCommand(long id, string name, string phone)
        {
            Id = id;
            Name = name;
            Phone = phone;
        }
    }
}
