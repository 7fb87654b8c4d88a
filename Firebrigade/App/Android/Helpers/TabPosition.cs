using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using System.Text;

namespace Firebrigade.App.Android.Helpers
{
    /// <summary>
    /// Tab position.
    /// </summary>
    public class TabPosition
    {
        /// <summary>
        /// Old position.
        /// </summary>
        public int oldPos;
        /// <summary>
        /// Left of position.
        /// </summary>
        public int leftPos;
        /// <summary>
        /// Right of position.
        /// </summary>
        public int rightPos;
        /// <summary>
        /// Current position;
        /// </summary>
        public int currentPos;
        /// <summary>
        /// Width
        /// </summary>
        public int width;
        /// <summary>
        /// Height
        /// </summary>
        public int height;

        /// <summary>
        /// Return string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Only the four positions are written, not width or height. With oldPos 1, leftPos 0,
            // rightPos 2 and currentPos 1, the result is "oldPos: 1, leftPos: 0, rightPos: 2,
            // currentPos: 1".
            var sb = new StringBuilder();
            sb.Append("oldPos: ").Append(oldPos).Append(", ");
            sb.Append("leftPos: ").Append(leftPos).Append(", ");
            sb.Append("rightPos: ").Append(rightPos).Append(", ");
            sb.Append("currentPos: ").Append(currentPos);
            return sb.ToString();
        }
    }
}
