using System;
using System.Drawing;
using System.Windows.Forms;

namespace Melsania.UI {

    /// <summary>
    /// A checkbox drawn with its own checked and unchecked images beside a label. A click on the
    /// image or on the label toggles it.
    /// </summary>
    public class LabeledCheckbox : Panel {

        public const int LabeledCheckboxHeightSmall = 40;
        public const string CB_STARTUP_LAUNCH_TEXT = "Launch at Windows startup";
        public const string CB_STARTUP_SECURE_SEARCH_ENABLE_TEXT = "Enable secure search";

        private const float LabelFontSizeEm = 10f;
        private const int LabelSpacing = 6;

        public readonly Label _label;
        private readonly PictureBox _box;
        private readonly Image _checkedImage;
        private readonly Image _uncheckedImage;
        private readonly Action<LabeledCheckbox> _onChange;
        private readonly object _lockObject;

        public bool Status { get; private set; }

        private LabeledCheckbox(string text, bool status, Action<LabeledCheckbox> onChange, int width, FontFamily fontFamily,
                Image checkedImage, Image uncheckedImage, object lockObject, int height) {
            Status = status;
            _onChange = onChange;
            _checkedImage = checkedImage;
            _uncheckedImage = uncheckedImage;
            _lockObject = lockObject;
            Size = new Size(width, height);

            _box = new PictureBox {
                Size = checkedImage.Size,
                Location = new Point(0, (height - checkedImage.Height) / 2),
                Image = status ? checkedImage : uncheckedImage
            };
            var labelX = checkedImage.Width + LabelSpacing;
            _label = new CustomLabel(fontFamily, LabelFontSizeEm, text, new Point(labelX, 0), new Size(width - labelX, height));
            _box.Click += Toggle;
            _label.Click += Toggle;
            Controls.Add(_box);
            Controls.Add(_label);
        }

        /// <summary>
        /// The id names the control; the tool tip, when given, shows over the label. Each toggle
        /// reports the checkbox, with its new Status, to onChange while holding lockObject.
        /// </summary>
        public static LabeledCheckbox CreateLabeledCheckbox(string id, string text, string toolTipText, Point location, bool status,
                Action<LabeledCheckbox> onChange, int width, FontFamily fontFamily, Image checkedImage, Image uncheckedImage,
                object lockObject, int height) {
            var checkbox = new LabeledCheckbox(text, status, onChange, width, fontFamily, checkedImage, uncheckedImage, lockObject, height) {
                Name = id,
                Location = location
            };
            if (toolTipText != null) {
                new ToolTip().SetToolTip(checkbox._label, toolTipText);
            }
            return checkbox;
        }

        private void Toggle(object sender, EventArgs e) {
            lock (_lockObject) {
                Status = !Status;
                _box.Image = Status ? _checkedImage : _uncheckedImage;
                _onChange(this);
            }
        }
    }
}
