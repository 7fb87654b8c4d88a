/*
 * Supplies the view to show for a given tab position.
 */
using Android.Views;

namespace Firebrigade.App.Android.Interfaces
{
    public interface ITabsAdapter
    {
        View GetView(int position);

    }
}
