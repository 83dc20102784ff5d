using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Melsania;
using Melsania.UI;
using installer.Properties;

namespace installer
{
    public partial class SimpleInstaller
    {
        #region SIZE UTIL METHODS
        private int GetCenterHeight()
        {
            // Centre height is what is left between the fixed 70 px header and the 70 px footer.
            return GetInnerHeight() - (HeaderHeight + FooterHeight);
        }

        private int GetInnerWidth()
        {
            return this.ClientSize.Width;
        }

        private int GetInnerHeight()
        {
            return this.ClientSize.Height;
        }
        #endregion

        #region RESIZE THINGS

        private Rectangle? _footerRectangle = null;

        /// <summary>
        /// The rectangles below are computed once and cached, so they keep the client size the form
        /// had on first use. A later resize will not move them.
        /// </summary>
        private Rectangle GetFooterRectangle()
        {
            if (_footerRectangle == null)
            {
                _footerRectangle = new Rectangle(new Point(0, GetCenterRectangle().Y + GetCenterRectangle().Height),
                        new Size(GetInnerWidth(), FooterHeight));
            }

            return _footerRectangle.Value;
        }

        private Rectangle? _centerRectangleAfterPadding = null;

        /// <summary>
        /// Example: a centre area of 0,70,W,H becomes 30,100,W-60,H-60 after the 30 px padding on
        /// each side.
        /// </summary>
        private Rectangle GetCenterRectangleAfterPadding()
        {
            if (_centerRectangleAfterPadding == null)
            {
                _centerRectangleAfterPadding = new Rectangle(
                    new Point(GetCenterRectangle().X + Padding, GetCenterRectangle().Y + Padding),
                    new Size(GetCenterRectangle().Width - (Padding * 2), GetCenterRectangle().Height - (Padding * 2))
                );
            }

            return _centerRectangleAfterPadding.Value;
        }

        private Rectangle? _centerRectangle = null;

        private Rectangle GetCenterRectangle()
        {
            if (_centerRectangle == null)
            {
                _centerRectangle = new Rectangle(new Point(0, HeaderHeight), new Size(GetInnerWidth(), GetCenterHeight()));
            }

            return _centerRectangle.Value;
        }

        private Rectangle? _headerRectangle = null;

        private Rectangle GetHeaderRectangle()
        {
            if (_headerRectangle == null)
            {
                _headerRectangle = new Rectangle(new Point(0, 0), new Size(GetInnerWidth(), HeaderHeight));
            }

            return _headerRectangle.Value;
        }
        #endregion

        /// <summary>
        /// Moves through the fixed linked list Welcome → License → Installing → Finish, and raises
        /// Navigated after each move.
        /// </summary>
        private class NavigationManager
        {
            private const int ButtonsPadding = 10;
            private const int ButtonWidth = 140;
            private readonly int ButtonHeight;
            private readonly Rectangle LeftButtonRectangle;
            private readonly Rectangle RightButtonRectangle;

            private Button PreviousButton;
            private Button NextButton;
            private bool InstallCompleted;
            private StateLL CurrentState;

            private Dictionary<State, string> NextButtonStateTextMap = new Dictionary<State, string>();

            public event EventHandler<NavigatedEventArgs> Navigated;

            public NavigationManager(Control.ControlCollection controls, Rectangle container, FontFamily buttonsTextFontFamily)
            {
                CurrentState = InitStateLL();

                ButtonHeight = container.Height - (ButtonsPadding*2);
                LeftButtonRectangle = new Rectangle(new Point(container.X + ButtonsPadding, container.Y + ButtonsPadding), new Size(ButtonWidth,
                    ButtonHeight));
                RightButtonRectangle = new Rectangle(
                    new Point(container.X + container.Width - ButtonsPadding - ButtonWidth, container.Y + ButtonsPadding),
                    new Size(ButtonWidth, ButtonHeight));

                NextButtonStateTextMap[State.Welcome] = "Next >";
                NextButtonStateTextMap[State.Finish] = "Finish";
                NextButtonStateTextMap[State.Installing] = "Next >";
                // The "&" is doubled so the button shows a literal ampersand instead of treating
                // the next letter as a mnemonic.
                NextButtonStateTextMap[State.License] = LicenseButtonText.Replace("&", "&&");

                PreviousButton = new CustomButton(buttonsTextFontFamily, FooterTextSizeEm, FontStyle.Regular, "< Previous",
                    LeftButtonRectangle.Location, LeftButtonRectangle.Size)
                {
                    Enabled = false
                };
                PreviousButton.Visible = false;
                PreviousButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

                _fontsControls.Add(PreviousButton);

                NextButton = new CustomButton(buttonsTextFontFamily, FooterTextSizeEm, FontStyle.Bold, "Next >", RightButtonRectangle.Location,
                    RightButtonRectangle.Size)
                {
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };

                _fontsControls.Add(NextButton);

                NextButton.Click += NextButtonOnClick;
                PreviousButton.Click += PreviousButtonOnClick;

                controls.Add(NextButton);
                controls.Add(PreviousButton);
            }

            protected virtual void OnNavigated(NavigatedEventArgs e)
            {
                EventHandler<NavigatedEventArgs> handler = Navigated;
                if (handler != null) handler(this, e);
            }

            private void PreviousButtonOnClick(object sender, EventArgs e)
            {
                StateLL prevState = CurrentState.Previous;
                if (prevState == null) return;
                CurrentState = prevState;

                UI_UpdateButtons();

                OnNavigated(new NavigatedEventArgs(prevState.State));
            }

            private void NextButtonOnClick(object sender, EventArgs e)
            {
                StateLL nextState = CurrentState.Next;

                // A missing next state means the user clicked Finish, so the thank-you page is
                // opened and the application exits.
                if (nextState == null)
                {
                    /* End of circuit */
                    Process.Start(GetTYPUrl());
                    Application.Exit();
                    return;
                }

                CurrentState = nextState;

                UI_UpdateButtons();

                OnNavigated(new NavigatedEventArgs(nextState.State));
            }

            private void UI_UpdateButtons()
            {
                // Once the install has completed, going back is never offered again.
                PreviousButton.Visible = InstallCompleted == false && CurrentState.Previous != null;
                PreviousButton.Enabled = InstallCompleted == false && CurrentState.Previous != null;

                NextButton.Text = NextButtonStateTextMap[CurrentState.State];
            }

            private StateLL InitStateLL()
            {
                var InitState = new StateLL(State.Welcome);
                var FinishState = new StateLL(State.Finish);
                var InstallingState = new StateLL(State.Installing);
                var LicenseState = new StateLL(State.License);

                InitState.Next = LicenseState;
                LicenseState.Previous = InitState;

                LicenseState.Next = InstallingState;
                InstallingState.Previous = LicenseState;

                InstallingState.Next = FinishState;
                FinishState.Previous = InstallingState;

                return InitState;
            }

            public void Installing()
            {
                NextButton.Enabled = false;
                PreviousButton.Enabled = false;
            }

            public void Installed()
            {
                InstallCompleted = true;

                NextButton.Enabled = true;

                CompletedInstallCommonBehaviour();
                // The button is re-enabled first because PerformClick does nothing on a disabled
                // button.
                NextButton.PerformClick();
            }

            public void InstallError(Exception exception)
            {
                NextButton.Hide();
                PreviousButton.Hide();

                CompletedInstallCommonBehaviour();
            }

            private void CompletedInstallCommonBehaviour()
            {
                
            }
        }

        private class StateLL
        {
            public State State { get; }

            public StateLL Previous { get; set; }

            public StateLL(State state)
            {
                State = state;
            }

            public StateLL Next { get; set; }
        }

        private class NavigatedEventArgs : EventArgs
        {
            public State State { get; }

            public NavigatedEventArgs(State state)
            {
                State = state;
            }
        }

        private enum State
        {
            Welcome,
            License,
            Installing,
            Finish
        }
    }
}
