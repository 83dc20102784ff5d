using System.Drawing;
using System.Windows.Forms;

namespace Melsania.UI {
    public class CustomButton : Button {

        public CustomButton(FontFamily fontFamily, float emSize, FontStyle style, string text, Point location, Size size) {
            // emSize is in points, Font's default unit. UIComponents may later scale it for DPI.
            Font = new Font(fontFamily, emSize, style);
            Text = text;
            Location = location;
            Size = size;
        }
    }
}
