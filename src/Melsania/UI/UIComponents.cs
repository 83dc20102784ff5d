using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Melsania.UI {
    public class UIComponents {

        private const float DesignDpi = 96f;

        /// <summary>
        /// Adds the font to the collection and returns its family. The font data is copied to
        /// memory that is never freed, since the collection reads it for as long as it lives.
        /// </summary>
        public static FontFamily ImportFont(byte[] fontData, PrivateFontCollection fontCollection) {
            var knownFamilies = fontCollection.Families.Select(f => f.Name).ToList();
            var fontMemory = Marshal.AllocCoTaskMem(fontData.Length);
            Marshal.Copy(fontData, 0, fontMemory, fontData.Length);
            fontCollection.AddMemoryFont(fontMemory, fontData.Length);
            // Families are not listed in the order they were added, and faces of one family may be
            // listed once each, so the new one is the family listed once more than before.
            var family = fontCollection.Families.First(f => !knownFamilies.Remove(f.Name));
            // Mono's libgdiplus cannot measure text in a private font (Font.Height fails with
            // FontFamilyNotFound), so an installed family of the same name is used where there is
            // one; where the font is not installed, the private family is kept.
            try {
                return new FontFamily(family.Name);
            } catch (ArgumentException) {
                return family;
            }
        }

        /// <summary>
        /// Sizes are given in points for a 96 DPI screen, while the layout is in pixels, so at a
        /// higher DPI the fonts shrink to keep their text inside the controls.
        /// </summary>
        public static void AdjustFontSizeAccordinglyToDpi(Form form, List<Control> controls) {
            float dpi;
            using (var graphics = form.CreateGraphics()) {
                dpi = graphics.DpiX;
            }
            if (dpi == DesignDpi) {
                return;
            }
            foreach (var control in controls) {
                var font = control.Font;
                control.Font = new Font(font.FontFamily, font.Size * DesignDpi / dpi, font.Style);
            }
        }
    }
}
