/*
 * Each test starts the program through Pad, drives Form1's controls, and checks what the window
 * shows while the serial port class in the build answers with the mount's computed replies.
 * Leaving the using block disposes the Pad, which exits by File > Exit unless the UI thread has
 * already failed, then asserts that Main ended and that nothing escaped its message loop.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Guide_Test.Tests
{
    public class PadTests
    {
        /// <summary>
        /// The BackColor a mode lamp label has when lit, compared against lblUtil, lblTrack and
        /// lblGuide below.
        /// </summary>
        static readonly Color LEDon = Color.FromArgb(255, 255, 96, 96);

        [Fact]
        public void WindowOpensAsMainBuildsIt()
        {
            using (Pad pad = new Pad())
            {
                Assert.Equal("Sky Tracker Control Pad V2.0", pad.Call(() => pad.Form.Text));
                Assert.NotNull(pad.Call(() => pad.Form.Icon));
                // The leading space is part of the shown text; Pad's constructor waits for this
                // same value before any test goes on.
                Assert.Equal(" Not Connected", pad.Text("tbVersion"));
            }
        }

        [Fact]
        public void ExitClosesTheWindow()
        {
            using (Pad pad = new Pad())
            {
                pad.Exit();
                // The join proves Main returned, so Dispose then finds the thread dead and does
                // not press Exit a second time.
                Assert.True(pad.UiThread.Join(5000));
                Assert.True(pad.Form.IsDisposed);
            }
        }

        [Fact]
        public void InstructionsLieInTheFolderTheProgramStartsFrom()
        {
            string folder = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
            string pdf = Path.Combine(folder, "Ctrl_Pad_Instructions.pdf");
            // The folder comes from where the assembly holding Form1 was loaded; every PDF begins
            // with the ASCII header "%PDF-", so a text read is enough to match it.
            Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
        }

        [Fact]
        public void ConnectReadsVersionRatesAndMode()
        {
            using (Pad pad = new Pad())
            {
                pad.Connect();
                // The mount's firmware string "Ver 2.0" comes back prefixed, and both rates are
                // the 120 the port starts with.
                Assert.Equal("SkyTracker Ver 2.0", pad.Text("tbVersion"));
                Assert.Equal("120 arc-sec / sec", pad.Text("lblAZrate"));
                Assert.Equal("120 arc-sec / sec", pad.Text("lblELrate"));
                Assert.Equal(LEDon, pad.Call(() => pad.Field<Label>("lblUtil").BackColor));
                Assert.False(pad.Call(() => pad.Field<Button>("btnConnect").Enabled));
            }
        }

        [Fact]
        public void DisconnectClosesTheLine()
        {
            using (Pad pad = new Pad())
            {
                pad.ConnectAndTrack();
                pad.Click("btnGoTo");
                pad.UntilText("tbStatus", " Slew in Progress.");
                pad.Click("btnDisconnect");
                Assert.Equal(" Not Connected", pad.Text("tbVersion"));
                Assert.True(pad.Call(() => pad.Field<Button>("btnConnect").Enabled));

                // Neither the slew poll nor the timeout of a reply still awaited goes on after it.
                Thread.Sleep(700);
                // A null Failure means no exception left the UI thread while the wait ran.
                Assert.Null(pad.Failure);
                // Connect and Disconnect run in one UI call, so replies to what Connect wrote
                // arrive after the port closed, and the port drops replies while it is closed.
                pad.Call(() => { pad.Field<Button>("btnConnect").PerformClick(); pad.Field<Button>("btnDisconnect").PerformClick(); return 0; });
                Thread.Sleep(1200);
                Assert.Equal(" Not Connected", pad.Text("tbVersion"));
                // A refused Standby shows the form also treats the line as closed, not only the
                // version box.
                Assert.StartsWith("You must connect", pad.Refused("btnStandby"));
            }
        }

        [Fact]
        public void ModeButtonsSwitchTheMount()
        {
            using (Pad pad = new Pad())
            {
                pad.ConnectAndTrack();
                Assert.Equal(LEDon, pad.Call(() => pad.Field<Label>("lblTrack").BackColor));
                pad.Click("btnGuide");
                // From guide, the first Standby press drops to Utility and only a second press
                // reaches Standby.
                pad.UntilText("tbStatus", " Tracking & Guide Rate");
                Assert.Equal(LEDon, pad.Call(() => pad.Field<Label>("lblGuide").BackColor));
                pad.Click("btnStandby");
                pad.UntilText("tbStatus", " Utility Mode");
                pad.Click("btnStandby");
                pad.UntilText("tbStatus", " Standby Mode");
            }
        }

        [Fact]
        public void GoToTypedTargetSlewsThere()
        {
            using (Pad pad = new Pad())
            {
                pad.ConnectAndTrack();
                pad.Call(() => pad.Field<CheckBox>("cbUseTarget").Checked = true);
                // The port parses these as the target and, a second after the go-to, sets the
                // position to them and returns to tracking mode, reporting 05.500 and -07.25.
                pad.Set("tbRA", "5.5");
                pad.Set("tbDec", "-7.25");
                pad.Click("btnGoTo");
                pad.UntilText("tbStatus", " Slew in Progress.");
                pad.UntilText("tbStatus", " Tracking Mode");
                pad.Click("btnPosition");
                pad.UntilText("tbScopePosition", "RA: 05.500, Dec: -07.25");
            }
        }

        [Fact]
        public void ScopePositionReadsTheUnitAndHandsTheBusBack()
        {
            using (Pad pad = new Pad())
            {
                pad.Connect();
                pad.Click("btnPosition");
                // The mount starts at RA 0 and Dec 90, formatted as "00.000" and "+90.00"; the
                // working mode switch afterwards shows the position unit released the bus after
                // its report.
                pad.UntilText("tbScopePosition", "RA: 00.000, Dec: +90.00");
                pad.Click("btnUtilTrack");
                pad.UntilText("tbStatus", " Tracking Mode");
            }
        }

        [Fact]
        public void GuideRateButtonsStepTheRates()
        {
            using (Pad pad = new Pad())
            {
                pad.Connect();
                pad.Click("btnAZfaster");
                // Each press steps one axis by 30 arc-sec/sec: 120 to 150, 120 to 90, and back,
                // leaving the other axis alone.
                pad.UntilText("lblAZrate", "150 arc-sec / sec");
                Assert.Equal("120 arc-sec / sec", pad.Text("lblELrate"));
                pad.Click("btnELslower");
                pad.UntilText("lblELrate", "90 arc-sec / sec");
                pad.Click("btnELfaster");
                pad.UntilText("lblELrate", "120 arc-sec / sec");
                pad.Click("btnAZslower");
                pad.UntilText("lblAZrate", "120 arc-sec / sec");
                Assert.Equal("120 arc-sec / sec", pad.Text("lblELrate"));
            }
        }

        [Fact]
        public void ArrowsMoveTheScopeTheRightWay()
        {
            using (Pad pad = new Pad())
            {
                pad.Connect();
                // Down comes first because Dec is clamped at 90, so Up from the start would not
                // move. One second at 120 arc-sec/sec lowers Dec by 120/3600, about 0.033, to near
                // 89.967.
                pad.Hold("Down_PB", 1000);
                double[] down = pad.Position();
                Assert.InRange(down[1], 89.9, 89.99);
                pad.Hold("Up_PB", 500);
                Assert.True(pad.Position()[1] > down[1]);
                // Right comes before Left because RA wraps into 0 to 24; one second adds
                // 120/54000, about 0.0022 hours, and half a second left takes back about 0.0011.
                pad.Hold("Right_PB", 1000);
                double[] right = pad.Position();
                Assert.InRange(right[0], 0.001, 0.01);
                pad.Hold("Left_PB", 500);
                double[] left = pad.Position();
                Assert.InRange(left[0], 0.0001, right[0] - 0.0001);
            }
        }

        [Fact]
        public void ConnectRefusesTheTitleEntry()
        {
            using (Pad pad = new Pad())
            {
                // With no port picked the combo box holds its title entry, so Connect is refused
                // and the window stays disconnected.
                Assert.StartsWith("You must select a Valid COM port", pad.Refused("btnConnect"));
                Assert.Equal(" Not Connected", pad.Text("tbVersion"));
                Assert.True(pad.Call(() => pad.Field<Button>("btnConnect").Enabled));
            }
        }

        [Fact]
        public void GoToRefusesBadTargets()
        {
            using (Pad pad = new Pad())
            {
                pad.ConnectAndTrack();
                pad.Call(() => pad.Field<CheckBox>("cbUseTarget").Checked = true);
                // 24 is refused as RA, -90 as Dec, and "1O" ends in a letter O, so the text does
                // not parse as a number.
                pad.Set("tbRA", "24");
                pad.Set("tbDec", "10");
                Assert.Equal("RA out of range.", pad.Refused("btnGoTo"));
                pad.Set("tbRA", "5");
                pad.Set("tbDec", "-90");
                Assert.Equal("Declination out of range.", pad.Refused("btnGoTo"));
                pad.Set("tbDec", "1O");
                Assert.Equal("RA or Dec incorrectly formatted.", pad.Refused("btnGoTo"));
                Thread.Sleep(500);
                // After the wait the status is still tracking, so none of the refused presses
                // started a slew.
                Assert.Equal(" Tracking Mode", pad.Text("tbStatus"));
            }
        }

        [Fact]
        public void ScopePositionIsRefusedWhileSlewing()
        {
            using (Pad pad = new Pad())
            {
                pad.ConnectAndTrack();
                pad.Click("btnGoTo");
                pad.UntilText("tbStatus", " Slew in Progress.");
                // The port's slew lasts one second, so this press lands while it runs.
                Assert.Equal("Cannot Read Position While Slewing", pad.Refused("btnPosition"));
            }
        }

        [Fact]
        public void MissingVersionIsToleratedAndConnectGoesOn()
        {
            using (Pad pad = new Pad())
            {
                // A mount whose firmware reports no version answers V with a bare return.
                object port = pad.Field<object>("serialPort1");
                // An empty firmware string makes the port answer V with a bare carriage return.
                port.GetType().GetField("firmware", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(port, "");
                pad.Connect();
                Assert.Equal("Version not reported", pad.Text("tbVersion"));
                Assert.Equal("120 arc-sec / sec", pad.Text("lblELrate"));
            }
        }
    }
}
