/*
 * Callback receiving a scroll change as l, t with previous oldl, oldt.
 */
namespace Firebrigade.App.Android.Interfaces
{
    public interface IOnScrollChangedCallback
    {
        void OnScroll(int l, int t, int oldl, int oldt);

    }
}
