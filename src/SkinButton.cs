/*
 * Holds a skinned button's area, images, enabled check and click action.
 */
using System;
using System.Drawing;

namespace AlroTo
{
    internal sealed class SkinButton
    {
        public Rectangle Bounds;
        public ButtonImages Images;
        public Func<bool> Enabled;
        public Action Click;
    }
}
