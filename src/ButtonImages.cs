/*
 * Holds one skinned button's bitmaps, one for each drawing state.
 */
using System.Drawing;

namespace AlroTo
{
    // Images for one skinned button in each of its states.
    internal sealed class ButtonImages
    {
        public Bitmap Normal, Hover, Pressed, Disabled;
    }
}
