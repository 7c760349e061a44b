/*
 * Runs the clock app end to end through Phone.Run with scripted input, then asserts on the printed
 * screens and on the scheduled-alarm store. The constructor fixes the culture to invariant and
 * removes the "styleAlarm" action, so each test starts with no alarm and predictable formats. The
 * ad timing test instead opens the app and fires the global timer by hand.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using clock;
using Microsoft.Phone.Scheduler;
using WindowsPhone;
using Xunit;

namespace tests {
    public class ClockTests {
        const string AlarmSet = "Alarm1: Alarm will ring at:";

        public ClockTests() {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            ScheduledActionService.Remove("styleAlarm");
        }

        static string[] Screens(string output) {
            // Splits on the "--- " marker each screen starts with and drops the text before the
            // first one, so index 0 is the first screen.
            return output.Split("--- ").Skip(1).ToArray();
        }

        [Fact]
        public void ClockFaceShowsTimeWithoutSecondsAndLongDate() {
            // The time is read before and after the run, so the test still passes if the minute
            // changes during it.
            var before = DateTime.Now.ToString("HH:mm");
            var screen = Phone.Run("screen\n");
            // The second line of the screen is the H1 time line.
            Assert.Contains(screen.Split('\n')[1], new[] { "H1: " + before, "H1: " + DateTime.Now.ToString("HH:mm") });
            Assert.Contains("DateTB: " + DateTime.Now.ToLongDateString() + "\n", screen);
        }

        [Fact]
        public void ListedMarkerMovesFromTimeToItsBox() {
            // In ko-KR the time shows without an AM/PM marker, and the marker appears in its own
            // box.
            CultureInfo.CurrentCulture = new CultureInfo("ko-KR");
            var screen = Phone.Run("screen\n");
            Assert.Matches(@"H1: \d{1,2}:\d\d\n", screen);
            Assert.Matches("(amTB: 오전|pmTB: 오후)\n", screen);
        }

        [Fact]
        public void AboutShowsTitleVersionAndPlatform() {
            var screens = Screens(Phone.Run("tap about\nback\n"));
            Assert.StartsWith("About", screens[0]);
            Assert.Contains("appNameTB: Perfect Time\nversionTB: Version 1.0.0.0\ntb2: Designed for Windows Phone\n", screens[0]);
            Assert.StartsWith("MainPage", screens[1]);
        }

        [Fact]
        public void AlarmStatusShowsScheduledAlarmOnEveryStart() {
            Assert.Contains("Alarm1: no alarm set\n", Phone.Run("screen\n"));
            // 6.5 hours after tomorrow's midnight is 06:30.
            ScheduledActionService.Add(new Alarm("styleAlarm") { BeginTime = DateTime.Today.AddDays(1).AddHours(6.5) });
            Assert.Contains(AlarmSet + "06:30 (repeats daily)\n", Phone.Run("screen\n"));
        }

        [Fact]
        public void SetAlarmSavesPickedTimeAndCancelKeepsIt() {
            var screens = Screens(Phone.Run("tap setAlarm\ntap setTimePicker\n23:59\ntap OK\ntap setAlarm\ntap Cancel\n"));
            Assert.Contains("appbar: OK | Cancel\n", screens[0]);
            Assert.Contains(AlarmSet + "23:59", screens[2]);
            // Index 3 is the alarm page opened again, now offering Delete because an alarm exists.
            // Index 4 is the main page after Cancel, still showing 23:59.
            Assert.Contains("23:59\nappbar: OK | Delete | Cancel\n", screens[3]);
            Assert.Contains(AlarmSet + "23:59", screens[4]);
            Assert.Equal(DateTime.Today.AddHours(23).AddMinutes(59), ScheduledActionService.Find("styleAlarm").BeginTime);
        }

        [Fact]
        public void EarlierTimeBeginsTomorrowAndSavingAgainReplacesTheAlarm() {
            // 00:00 is earlier than now, so the second alarm begins at midnight tomorrow. Single
            // shows it replaced the first alarm rather than joining it.
            Phone.Run("tap setAlarm\ntap setTimePicker\n23:59\ntap OK\ntap setAlarm\ntap setTimePicker\n00:00\ntap OK\n");
            var alarm = ScheduledActionService.GetActions<ScheduledNotification>().Single();
            Assert.Equal(DateTime.Today.AddDays(1), alarm.BeginTime);
        }

        [Fact]
        public void DeleteAsksThenOkRemovesAndCancelKeeps() {
            ScheduledActionService.Add(new Alarm("styleAlarm") { BeginTime = DateTime.Today.AddDays(1).AddHours(6.5) });
            // The typed "cancel" and "ok" answer the MessageBox prompt.
            var output = Phone.Run("tap setAlarm\ntap Delete\ncancel\ntap setAlarm\ntap Delete\nok\ntap setAlarm\n");
            var screens = Screens(output);
            Assert.Contains("Delete Alarm: Confirm you want to delete the alarm", screens[0]);
            Assert.Contains(AlarmSet + "06:30", screens[1]);
            Assert.Contains("Alarm1: no alarm set\n", screens[3]);
            Assert.Contains("appbar: OK | Cancel\n", screens[4]);
        }

        [Fact]
        public void AdShowsTenSecondsAfterLoadForAboutEightSeconds() {
            Phone.Open();
            var adv = (UIElement)Emulator.Frame.Page.FindName("adv");
            // Not hit-testable, so the shown ad asks no server.
            adv.IsHitTestVisible = false;
            // Each call fires the app's global timer n more times and reports the ad's visibility.
            // The ad is hidden after 9 ticks, shown at the 10th, still shown after 16, and hidden
            // again at the 17th.
            Func<int, Visibility> tick = n => {
                for (int i = 0; i < n; i++) GlobalVariables.timer.OnTick();
                return adv.Visibility;
            };
            Assert.Equal(Visibility.Collapsed, tick(9));
            Assert.Equal(Visibility.Visible, tick(1));
            Assert.Equal(Visibility.Visible, tick(6));
            Assert.Equal(Visibility.Collapsed, tick(1));
        }

        [Fact]
        public void ScreenStaysOnWhileCharging() {
            // External power turns idle detection off; battery power turns it back on.
            var screens = Screens(Phone.Run("power external\npower battery\n"));
            Assert.Contains("idle detection: Disabled\n", screens[0]);
            Assert.Contains("idle detection: Enabled\n", screens[1]);
        }

        [Fact]
        public void ThemePicksItsImages() {
            var dark = Phone.Run("screen\n");
            // The extra "light" argument starts the app with the light theme.
            var light = Phone.Run("screen\n", "light");
            Assert.Matches("image1: image\n(.|\n)*image3: image\n", dark);
            Assert.DoesNotContain("image2", dark);
            Assert.Matches("image2: image\n(.|\n)*image4: image\n", light);
            Assert.DoesNotContain("image1", light);
        }
    }
}
