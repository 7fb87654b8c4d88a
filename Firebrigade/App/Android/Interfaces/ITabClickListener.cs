/*
 * Callback told which tab position was clicked by the user.
 */
namespace Firebrigade.App.Android.Interfaces
{
    public interface ITabClickListener
    {
        void OnClick(int position);

    }
}
