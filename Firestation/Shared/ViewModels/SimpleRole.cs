namespace Firestation.Shared.ViewModels
{
    /// <summary>
    /// A member role: the name shown, the value stored in FsMember.Role, and its rank.
    /// </summary>
    public class SimpleRole
    {
        public SimpleRole(string name, string value, int rank)
        {
            Name = name;
            Value = value;
            Rank = rank;
        }

        public string Name { get; }
        public string Value { get; }
        public int Rank { get; }
    }
}
