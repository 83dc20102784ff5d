using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Melsania;
using Melsania.AppDomainUtils;
using Melsania.UI;
using installer.Properties;

namespace installer
{
    public partial class SimpleInstaller : Form
    {
        private NavigationManager nm;

        private const float TextFontSizeEm = 16f;
        private const float TitleFontSizeEm = 24f;
        private const float FooterTextSizeEm = 10f;

        private TextBox InstallProgress;
        private CustomLabel HeaderLabel;

        private FontFamily TextFontFamily;
        private FontFamily TitleFontFamily;
        private FontFamily TextMonospacedFontFamily;
        private FontFamily TextSemiboldFontFamily;

        private bool _licenseStateReached;

        private const string ContactEmail = "team at vendor dot example";
        private const string LicenseButtonText = "Accept & Install";
        private const string FinishPageText = "Easy Ad Blocker has been installed on your computer.\r\n\r\nClick Finish to close Setup.";
        private const string WelcomeText = "Welcome to Easy Ad Blocker Setup\r\n\r\nSetup will guide you through the installation of Easy Ad Blocker.\r\n\r\nIt is recommended that you close all other applications before starting Setup. This will make it possible to update relevant system files without having to reboot your computer.\r\n\r\nClick Next to continue.";
        private const string DefaultLicenseText = "You can find our terms and conditions at the following URL: https://www.vendor.example/melsania_eula.txt";

        private static readonly int WindowWidth = 800;
        private static readonly int WindowHeight = 600;
        private static readonly int Padding = 30;
        private static readonly int HeaderHeight = 70;
        private static readonly int FooterHeight = 70;

        private static List<Control> _fontsControls = new List<Control>();

        private Dictionary<State, List<Control>> StateControlsMap = new Dictionary<State, List<Control>>();
        private PrivateFontCollection pfc = new PrivateFontCollection();
        private readonly Pen LinesPen = new Pen(Color.FromArgb(255, 200, 200, 200));

        private readonly object _guiSynchronizeMutex = new object();
        private InstallPreferences _installPreferences = new InstallPreferences(true, true, true);
        
        private readonly RichTextBox _licenseTextBox = new RichTextBox();

        public SimpleInstaller()
        {
            // The licence download starts first so it can run while fonts and controls are built;
            // its result is only used if it lands before the licence page is built or shown.
            GetRemoteLicenseText();

            ImportFonts();
            BasicWindowSetup();
            UI_SetupHeader();

            UI_SetupWindowWelcome();
            UI_SetupWindowLicense();
            UI_SetupWindowInstalling();
            UI_SetupWindowFinish();

            // The footer rectangle must exist before the buttons are placed in it, and the state
            // pages must already be registered, since the first navigation shows them.
            nm = new NavigationManager(Controls, GetFooterRectangle(), TextFontFamily);
            nm.Navigated += NmOnNavigated;
            // Called by hand because NavigationManager raises Navigated only on button clicks, so
            // the Welcome page would otherwise stay hidden.
            NmOnNavigated(null, new NavigatedEventArgs(State.Welcome));

            Logger.Instance.LogAvailable += (sender, args) => UpdateInstallLog(args.Level, args.Message, args.LogLine);

            this.Paint += this.DrawLines;

            // Runs last so every control added to _fontsControls by the setup calls above,
            // including the navigation buttons, gets the DPI adjustment.
            UIComponents.AdjustFontSizeAccordinglyToDpi(this, _fontsControls);
        }

        /// <summary>
        /// Registers a control as part of one wizard page. It starts hidden; UiShowState shows only
        /// the controls of the current page.
        /// </summary>
        private void AddControlToState(Control c, State s)
        {
            List<Control> controls;
            if (StateControlsMap.ContainsKey(s))
            {
                controls = StateControlsMap[s];
            }
            else
            {
                controls = new List<Control>();
                StateControlsMap[s] = controls;
            }
            controls.Add(c);
            this.Controls.Add(c);
            c.Hide();
        }

        private void BasicWindowSetup()
        {
            this.Text = "Easy Ad Blocker Setup";
            StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(WindowWidth, WindowHeight);
            this.BackColor = Color.WhiteSmoke;
            this.ForeColor = Color.DarkSlateGray;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Icon = Resources.AppIconLogo;
        }

        private void UI_SetupHeader()
        {
            HeaderLabel = new CustomLabel(TitleFontFamily, TitleFontSizeEm, "Easy Ad Blocker",
                GetHeaderRectangle().Location, GetHeaderRectangle().Size);
            this.Controls.Add(HeaderLabel);
            _fontsControls.Add(HeaderLabel);
        }

        private void UI_SetupWindowWelcome()
        {
            var label = new CustomLabel(TextFontFamily, TextFontSizeEm, WelcomeText,
                GetCenterRectangleAfterPadding().Location, GetCenterRectangleAfterPadding().Size)
            {
                TextAlign = ContentAlignment.MiddleCenter
            };
            AddControlToState(label, State.Welcome);

            _fontsControls.Add(label);
        }

        private void ImportFonts()
        {
            TitleFontFamily = UIComponents.ImportFont(Resources.FormTitleFont, pfc);
            TextFontFamily = UIComponents.ImportFont(Resources.FormTextFont, pfc);
            TextSemiboldFontFamily = UIComponents.ImportFont(Resources.TextSemiboldFont, pfc);
            TextMonospacedFontFamily = UIComponents.ImportFont(Resources.TextMonospacedFont, pfc);
        }

        private void GetRemoteLicenseText()
        {
            var thread = new Thread(() =>
            {
                try
                {
                    var wr =
                        (HttpWebRequest)
                            WebRequest.Create("https://www.vendor.example/melsania_eula.txt?t=" + DateTime.Now.Ticks.ToString());
                    wr.AllowAutoRedirect = true;
                    // Connect timeout of 2 seconds and read timeout of 0.5 seconds keep a slow
                    // server from delaying the licence text for long.
                    wr.Timeout = 2000;
                    wr.ReadWriteTimeout = 500;
                    using (var response = wr.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                var text = StringUtils.TrimToBlank(reader.ReadToEnd());
                                // Responses of 100 characters or fewer are ignored so an empty or
                                // error body never replaces the fallback text. Once the licence
                                // page has been reached the text is left alone so it does not
                                // change while being read.
                                if (text.Length > 100)
                                {
                                    // Once the window exists, the text is set on the UI thread,
                                    // where the licence page flag is set too; the lock orders it
                                    // against the fallback check in UI_SetupWindowLicense.
                                    MethodInvoker setText = () =>
                                    {
                                        lock (_guiSynchronizeMutex)
                                        {
                                            if (!_licenseStateReached)
                                                _licenseTextBox.Text = text;
                                        }
                                    };
                                    if (InvokeRequired)
                                        BeginInvoke(setText);
                                    else
                                        setText();
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            thread.Start();
        }

        private void UpdateInstallLog(string level, string message, string rawLogMessage)
        {
            var sb = new StringBuilder(DateTime.Now.ToString("HH:mm:ss"));
            sb.Append(" [").Append(level).Append("] ").Append(message);
            InstallProgress.AppendText(Environment.NewLine);
            InstallProgress.AppendText(sb.ToString());
        }

        private void DrawLines(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawLine(LinesPen, 0, GetHeaderRectangle().Height, this.Width, GetHeaderRectangle().Height);
            e.Graphics.DrawLine(LinesPen, 0, GetFooterRectangle().Y, this.Width, GetFooterRectangle().Y);
        }

        private void UI_SetupWindowFinish()
        {
            var label = new CustomLabel(TextFontFamily, TextFontSizeEm, FinishPageText,
                GetCenterRectangleAfterPadding().Location, GetCenterRectangleAfterPadding().Size)
            {
                TextAlign = ContentAlignment.MiddleCenter
            };
            AddControlToState(label, State.Finish);

            _fontsControls.Add(label);
        }

        private void UI_SetupWindowInstalling()
        {
            InstallProgress = new TextBox();
            InstallProgress.Multiline = true;
            InstallProgress.ScrollBars = ScrollBars.Vertical;
            InstallProgress.AcceptsReturn = false;
            InstallProgress.AcceptsTab = false;
            InstallProgress.WordWrap = true;
            InstallProgress.Text =
                "Installing progress - This can take a while and the window could become \"not responding\". Please be patient, as the application is working.\n\n\n";
            InstallProgress.ReadOnly = true;

            InstallProgress.Location = GetCenterRectangleAfterPadding().Location;
            InstallProgress.Size = GetCenterRectangleAfterPadding().Size;

            AddControlToState(InstallProgress, State.Installing);
        }

        private void UI_SetupWindowLicense()
        {
            var lbSpacingY = 12;
            // The height is reduced by 4 so the checkboxes fit when controls grow at higher DPI.
            var lbHeight = LabeledCheckbox.LabeledCheckboxHeightSmall - 4; /* -4 for bigger controls in higher resolutions */
            // The licence box takes the padded centre area minus one checkbox row and its 12 px
            // gap, so the checkboxes fit underneath it.
            var licenseRect = new Rectangle(GetCenterRectangleAfterPadding().X, GetCenterRectangleAfterPadding().Y,
                GetCenterRectangleAfterPadding().Width, GetCenterRectangleAfterPadding().Height - lbHeight - lbSpacingY);

            _licenseTextBox.Multiline = true;
            _licenseTextBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            _licenseTextBox.AcceptsTab = false;
            _licenseTextBox.WordWrap = true;
            // The fallback is set only if the download has not filled the box yet; the lock keeps
            // this check from racing with the worker thread.
            lock (_guiSynchronizeMutex)
                if (StringUtils.IsBlank(_licenseTextBox.Text))
                    _licenseTextBox.Text = DefaultLicenseText;
            _licenseTextBox.ReadOnly = true;
            _licenseTextBox.Location = licenseRect.Location;
            _licenseTextBox.Width = licenseRect.Width;
            _licenseTextBox.Height = licenseRect.Height;
            _licenseTextBox.LinkClicked +=
                (sender, args) => Process.Start(args.LinkText);
            AddControlToState(_licenseTextBox, State.License);

            //Add Checkboxes

            var cmockStr = "mockid";
            // Three checkboxes share the width equally; the second one is moved right by 5 px and
            // made 5 px narrower so it does not touch the first.
            var lbWidth = GetCenterRectangleAfterPadding().Width/3;

            var pointCb1 = new Point(licenseRect.X, licenseRect.Y + _licenseTextBox.Height + lbSpacingY);

            LabeledCheckbox cb1 = LabeledCheckbox.CreateLabeledCheckbox(
                cmockStr /*  It's for the labels to use the same  */,
                LabeledCheckbox.CB_STARTUP_LAUNCH_TEXT,
                null,
                pointCb1,
                _installPreferences.LaunchOnStartup,
                (data) =>
                {
                    lock (_guiSynchronizeMutex) _installPreferences.LaunchOnStartup = data.Status;
                },
                lbWidth, TextFontFamily,
                Resources.ui_controls_checkbox_checked,
                Resources.ui_controls_checkbox_unchecked,
                _guiSynchronizeMutex,
                lbHeight
                );

            pointCb1 = new Point(pointCb1.X + lbWidth, pointCb1.Y);

            var pointCb2 = new Point(pointCb1.X + 5, pointCb1.Y);

            LabeledCheckbox cb2 = LabeledCheckbox.CreateLabeledCheckbox(
                cmockStr /*  It's for the labels to use the same  */,
                LabeledCheckbox.CB_STARTUP_SECURE_SEARCH_ENABLE_TEXT,
                null,
                pointCb2,
                _installPreferences.EnableSecureSearch,
                (data) =>
                {
                    lock (_guiSynchronizeMutex) _installPreferences.EnableSecureSearch = data.Status;
                },
                lbWidth - 5, TextFontFamily,
                Resources.ui_controls_checkbox_checked,
                Resources.ui_controls_checkbox_unchecked,
                _guiSynchronizeMutex,
                lbHeight);

            // The third checkbox sits one column width after the second column start, which gives
            // x = left + 2 × lbWidth.
            pointCb1 = new Point(pointCb1.X + lbWidth, pointCb1.Y);

            LabeledCheckbox cb3 = LabeledCheckbox.CreateLabeledCheckbox(
                cmockStr /*  It's for the labels to use the same  */,
                "Install the Easy Ad Blocker extension",
                null,
                pointCb1,
                _installPreferences.InstallEabChromeExtension,
                (data) =>
                {
                    lock (_guiSynchronizeMutex) _installPreferences.InstallEabChromeExtension = data.Status;
                },
                lbWidth, TextFontFamily,
                Resources.ui_controls_checkbox_checked,
                Resources.ui_controls_checkbox_unchecked,
                _guiSynchronizeMutex,
                lbHeight);

            _fontsControls.Add(cb2._label);
            _fontsControls.Add(cb3._label);
            _fontsControls.Add(cb1._label);

            AddControlToState(cb1, State.License);
            AddControlToState(cb2, State.License);
            AddControlToState(cb3, State.License);
        }

        private void SaveInstallPreferencesSilent()
        {
            try
            {
                InstallPreferencesUtils.SaveInstallPreferences(_installPreferences);
            }
            catch (Exception e)
            {
                UpdateInstallLog("ERROR", "Install preferences saving failed " + e.Message, null);
            }
        }

        /// <summary>
        /// Runs on the UI thread, so the install call below blocks the window until it returns.
        /// This is why the log text warns that the window may show "not responding".
        /// </summary>
        private void NmOnNavigated(object sender, NavigatedEventArgs e)
        {
            UiShowState(e.State);
            UiChangeSubtitle(e.State);

            // Sets the flag that stops a late licence download from overwriting the text.
            if (e.State == State.License)
                _licenseStateReached = true;

            if (e.State == State.Installing)
            {
                // Navigation is disabled before the install starts so it cannot be triggered
                // twice.
                nm.Installing();
                // Preferences are saved before the install so the install step can read the chosen
                // options; a failure here is only logged.
                SaveInstallPreferencesSilent();
                try
                {
                    Installer.InstallUpdateInternal(true, true);
                    // On success this moves the wizard on to the Finish page by itself.
                    nm.Installed();
                }
                catch (Exception exx)
                {
                    UpdateInstallLog("ERROR", "Install failure " + exx.Message, null);
                    UpdateInstallLog("INFO",
                        "Please retry again in a few moments. Contact us at " + ContactEmail +
                        " for a prompt resolution.", null);
                    Installer.NotifyError("Failed UI install: " + exx.GetType().FullName + exx.Message + ";;;" + exx.StackTrace);
                    ShowInstallFailureDialog();
                    // On failure the navigation buttons are hidden, so the wizard stays on the log
                    // page and can only be closed.
                    nm.InstallError(exx);
                }
            }
        }

        private void ShowInstallFailureDialog()
        {
            MessageBox.Show(
                "Unfortunately there was a problem connecting to the server. Please check your Internet connection, temporarily disable your Firewall or try again in case the Server is temporarily unavailable.",
                "Server unreachable",
                MessageBoxButtons.OK);
        }

        private void UiChangeSubtitle(State state)
        {
            HeaderLabel.Text = state == State.License ? "Easy Ad Blocker - License Agreement" : "Easy Ad Blocker";
        }

        private void UiShowState(State s)
        {
            foreach (var listOfControls in StateControlsMap.Values)
                foreach (Control control in listOfControls)
                    control.Hide();

            foreach (Control control in StateControlsMap[s])
                control.Show();
        }

        public static string GetTYPUrl()
        {
            // The instance id is escaped because it becomes a query string value.
            return "https://www.vendor.example/installed/?iid=" + Uri.EscapeDataString(RegistryUtils.GetSetInstanceId());
        }
    }
}
