/*
 * Loads the launcher's skin from images embedded in the assembly: the window background and each
 * button's image for every drawing state. The images shipped are blank placeholders for the art.
 */
using System.Drawing;
using System.Reflection;

namespace AlroTo
{
    internal sealed class Skin
    {
        /// <summary>
        /// The form's fill colour, made see-through by TransparencyKey; the art leaves it only where
        /// the window should not show.
        /// </summary>
        public static readonly Color Key = Color.FromArgb(255, 0, 255);
        public Bitmap Background;
        public ButtonImages Close, Start, Check, Cancel;

        public static Skin Load()
        {
            return new Skin { Background = Image("Background"), Close = Button("Close"), Start = Button("Start"), Check = Button("Check"), Cancel = Button("Cancel") };
        }

        private static ButtonImages Button(string name)
        {
            return new ButtonImages { Normal = Image(name + "Normal"), Hover = Image(name + "Hover"), Pressed = Image(name + "Pressed"), Disabled = Image(name + "Disabled") };
        }

        private static Bitmap Image(string name)
        {
            return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("AlroTo.Skin." + name + ".png"));
        }
    }
}
