/*
 * Carries the name and phone for a new contact; both are fixed by the constructor.
 */
using LorneVex.Core.Mobile.Interfaces;

namespace Firestation.Shared.Commands
{
    public class AddContactCommand : ICommand
    {
        public string Name { get; private set; }
        public string Phone { get; private set; }

        public AddContactCommand(string name, string phone)
        {
            Name = name;
            Phone = phone;
        }
    }
}
