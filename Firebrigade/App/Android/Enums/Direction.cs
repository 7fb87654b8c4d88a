/*
 * A direction that is Left, Right, or None for neither.
 */
namespace Firebrigade.App.Android.Enums
{
    public enum Direction
    {
        None,
        Left,
        Right
    }
}
