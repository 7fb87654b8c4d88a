/*
 * Lets a tab take a highlight level given as an int percentage.
 */
namespace Firebrigade.App.Android.Interfaces
{
    public interface ISwipeyTab
    {
        void SetHighlightPercentage(int percent);
    }
}
