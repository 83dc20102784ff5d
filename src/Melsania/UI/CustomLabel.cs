using System.Drawing;
using System.Windows.Forms;

namespace Melsania.UI {
    public class CustomLabel : Label {

        public CustomLabel(FontFamily fontFamily, float emSize, string text, Point location, Size size) {
            // AutoSize is off so the given size holds. MiddleLeft then centres the text vertically
            // in that size.
            AutoSize = false;
            Font = new Font(fontFamily, emSize);
            Text = text;
            TextAlign = ContentAlignment.MiddleLeft;
            Location = location;
            Size = size;
        }
    }
}
