namespace Firestation.Shared.ViewModels
{
    /// <summary>
    /// A paired station as the stations list shows it: the server's station id and its name.
    /// </summary>
    public class MyFirestationViewModel
    {
        public string EntityId { get; set; }
        public string Name { get; set; }
    }
}
