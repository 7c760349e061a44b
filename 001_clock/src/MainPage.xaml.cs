/*
 * Shows a running clock with the date, the state of the alarm and an ad that appears now and then,
 * and links to the alarm and About pages. The constructor starts two DispatcherTimers. The fast
 * one runs OnTick, which rebuilds the hour-and-minute text and moves any AM/PM-style marker into
 * its own text block. The one-second timer runs OnTick2, which counts seconds in timeCounterWait
 * to show and hide the ad. The Loaded handler reads the scheduled notifications into
 * GlobalVariables for SetAlarm, resets the ad countdown and picks images for the light or dark
 * theme.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using clock.Localization;

namespace clock
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Kept so that OnTick can switch idle detection on each tick.
        /// </summary>
        PhoneApplicationService phoneAppService = PhoneApplicationService.Current;
        /// <summary>
        /// Counts seconds for the ad cycle; it is advanced only by OnTick2.
        /// </summary>
        private int timeCounterWait;
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            // Both timers start in the constructor, before Loaded, so the clock text and the ad
            // countdown are running by the time the page is shown.
            StartTimer();
            StartTimer2();
        }

        //***********************************************
        //  Method: loaded
        //  Info:   Page Loaded
        //***********************************************

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {

            // Reloaded each time the page loads, so a return from SetAlarm shows the alarm that
            // was just saved or deleted.
            GlobalVariables.notifications = ScheduledActionService.GetActions<ScheduledNotification>();

            // Resetting to 590 means the ad appears about ten seconds after each load, as traced
            // in OnTick2.
            timeCounterWait = 590;

            if (GlobalVariables.notifications.Count() <= 0)
            {
                Alarm1.Text = AppResources.noAlarmSet;
            }
            else
            {
                // The alarm is looked up by the name that SetAlarm.AddAlarm gives it.
                var alarmvar = ScheduledActionService.Find("styleAlarm");

                Alarm1.Text = AppResources.alarmSet + alarmvar.BeginTime.ToShortTimeString() + AppResources.repeatdailyTX;
            }


            // The platform's PhoneLightThemeVisibility resource is Visible under the light theme,
            // so images 2 and 4 show in the light theme and images 1 and 3 show in the dark one.
            if (((System.Windows.Visibility)Resources["PhoneLightThemeVisibility"]) == Visibility.Visible)
            {
                image1.Visibility = Visibility.Collapsed;
                image2.Visibility = Visibility.Visible;
                image3.Visibility = Visibility.Collapsed;
                image4.Visibility = Visibility.Visible;
            }
            else
            {
                image1.Visibility = Visibility.Visible;
                image2.Visibility = Visibility.Collapsed;
                image3.Visibility = Visibility.Visible;
                image4.Visibility = Visibility.Collapsed;
            }
        }

        //***********************************************
        //  Method: StartTimer
        //  Info:   sets up the clock internals
        //***********************************************
        private void StartTimer()
        {
            //FIRST TIMER const
            DispatcherTimer timerLocal = new DispatcherTimer();
            // A one-millisecond interval makes the timer tick as often as the dispatcher allows,
            // so the text changes as soon as the minute does.
            timerLocal.Interval = TimeSpan.FromMilliseconds(1);
            GlobalVariables.timer = timerLocal;

            GlobalVariables.timer.Tick += OnTick;
            GlobalVariables.timer.Start();

        }

        void OnTick(object sender, EventArgs e)
        {
            // While on external power, idle detection is disabled so the screen does not lock, and
            // on battery it is enabled again on the next tick.
            if ((DeviceStatus.PowerSource).ToString() == "External")
            {
                phoneAppService.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

            else
            {
                phoneAppService.UserIdleDetectionMode = IdleDetectionMode.Enabled;
            }

            //Declare VARS
            DateTime localPPTime = DateTime.Now;
            String localTimeLong = localPPTime.ToLongTimeString();

            // The pairs are morning and afternoon markers in several languages. When no marker
            // matches, as with a 24-hour format, the string goes on unchanged and amTB, pmTB and
            // space1 keep their current state.
            if (
                (localTimeLong.Contains("AM")) || (localTimeLong.Contains("PM")) ||
                (localTimeLong.Contains("de.")) || (localTimeLong.Contains("du.")) ||
                (localTimeLong.Contains("πμ")) || (localTimeLong.Contains("μμ")) ||
                (localTimeLong.Contains("dop.")) || (localTimeLong.Contains("odp.")) ||
                (localTimeLong.Contains("上午")) || (localTimeLong.Contains("下午")) ||
                (localTimeLong.Contains("오전")) || (localTimeLong.Contains("오후")) ||
                (localTimeLong.Contains("午前")) || (localTimeLong.Contains("午後")))
            {

                // These checks are not exclusive. Each one that matches sets its text block and
                // hides the other, so the last matching check decides which block is visible.
                if (localTimeLong.Contains("AM"))
                {
                    amTB.Text = "AM";
                    amTB.Visibility = Visibility.Visible;
                    pmTB.Visibility = Visibility.Collapsed;

                }

                if (localTimeLong.Contains("PM"))
                {
                    pmTB.Text = "PM";
                    pmTB.Visibility = Visibility.Visible;
                    amTB.Visibility = Visibility.Collapsed;
                }



                if (localTimeLong.Contains("dop."))
                {
                    amTB.Text = "dop.";
                    amTB.Visibility = Visibility.Visible;
                    pmTB.Visibility = Visibility.Collapsed;

                }

                if (localTimeLong.Contains("odp."))
                {
                    pmTB.Text = "odp.";
                    pmTB.Visibility = Visibility.Visible;
                    amTB.Visibility = Visibility.Collapsed;
                }



                if (localTimeLong.Contains("de."))
                {
                    amTB.Text = "de.";
                    amTB.Visibility = Visibility.Visible;
                    pmTB.Visibility = Visibility.Collapsed;

                }

                if (localTimeLong.Contains("du."))
                {
                    pmTB.Text = "du.";
                    pmTB.Visibility = Visibility.Visible;
                    amTB.Visibility = Visibility.Collapsed;
                }



                if (localTimeLong.Contains("πμ"))
                {
                    amTB.Text = "πμ";
                    amTB.Visibility = Visibility.Visible;
                    pmTB.Visibility = Visibility.Collapsed;

                }

                if (localTimeLong.Contains("μμ"))
                {
                    pmTB.Text = "μμ";
                    pmTB.Visibility = Visibility.Visible;
                    amTB.Visibility = Visibility.Collapsed;
                }




                if (localTimeLong.Contains("上午"))
                {
                    amTB.Text = "上午";
                    amTB.Visibility = Visibility.Visible;
                    pmTB.Visibility = Visibility.Collapsed;

                }

                if (localTimeLong.Contains("下午"))
                {
                    pmTB.Text = "下午";
                    pmTB.Visibility = Visibility.Visible;
                    amTB.Visibility = Visibility.Collapsed;
                }


                if (localTimeLong.Contains("午前"))
                {
                    amTB.Text = "午前";
                    amTB.Visibility = Visibility.Visible;
                    pmTB.Visibility = Visibility.Collapsed;

                }

                if (localTimeLong.Contains("午後"))
                {
                    pmTB.Text = "午後";
                    pmTB.Visibility = Visibility.Visible;
                    amTB.Visibility = Visibility.Collapsed;
                }


                if (localTimeLong.Contains("오전"))
                {
                    amTB.Text = "오전";
                    amTB.Visibility = Visibility.Visible;
                    pmTB.Visibility = Visibility.Collapsed;

                }

                if (localTimeLong.Contains("오후"))
                {
                    pmTB.Text = "오후";
                    pmTB.Visibility = Visibility.Visible;
                    amTB.Visibility = Visibility.Collapsed;
                }


                // Markers written after the time are removed with their leading space, and markers
                // written before it with their trailing space. The code below then drops the last
                // three characters (":ss"), so "10:42:07 AM" and "上午 10:42:07" both end up as
                // "10:42".
                localTimeLong = localTimeLong.Replace(" AM", "");
                localTimeLong = localTimeLong.Replace(" PM", "");
                localTimeLong = localTimeLong.Replace(" πμ", "");
                localTimeLong = localTimeLong.Replace(" μμ", "");
                localTimeLong = localTimeLong.Replace(" du.", "");
                localTimeLong = localTimeLong.Replace(" de.", "");
                localTimeLong = localTimeLong.Replace(" dop.", "");
                localTimeLong = localTimeLong.Replace(" odp.", "");
                localTimeLong = localTimeLong.Replace("上午 ", "");
                localTimeLong = localTimeLong.Replace("下午 ", "");
                localTimeLong = localTimeLong.Replace("午前 ", "");
                localTimeLong = localTimeLong.Replace("午後 ", "");
                localTimeLong = localTimeLong.Replace("오전 ", "");
                localTimeLong = localTimeLong.Replace("오후 ", "");
                // Made visible once a marker is found. It is never collapsed again in this page's
                // code.
                space1.Visibility = Visibility.Visible;
            }

            //Remove seconds
            localTimeLong = localTimeLong.Substring(0, (localTimeLong.Count() - 3));

            //add to TB
            H1.Text = localTimeLong;
            // The date is formatted on its own, with the current culture's long date pattern.
            DateTB.Text = localPPTime.ToLongDateString();
        }

        //***********************************************
        //  Method: StartTimer2
        //  Info:   sets up the time for showing the ad
        //***********************************************
        private void StartTimer2()
        {

            timeCounterWait = 590;

            //SECOND TIMER
            DispatcherTimer timerLocal = new DispatcherTimer();
            // The one-second interval lets timeCounterWait count seconds.
            timerLocal.Interval = TimeSpan.FromSeconds(1);
            // The shared field now points at this second timer. The first timer keeps ticking
            // because it was started and still has its OnTick handler.
            GlobalVariables.timer = timerLocal;

            GlobalVariables.timer.Stop();
            GlobalVariables.timer.Tick += OnTick2;
            GlobalVariables.timer.Start();
        }

        void OnTick2(object sender, EventArgs e)
        {

            // Trace from the reset value 590. The tenth tick reaches 600, the extra increment
            // makes it 601, and the ad shows. After that every tick adds 2, through 603, 605 and
            // so on, until 615 on the seventeenth tick hides the ad and resets the count to 0. The
            // next cycle then reaches 601 after 600 ticks.
            timeCounterWait++;

            if (timeCounterWait >= 600)
            {
                timeCounterWait++;
                adv.Visibility = Visibility.Visible;
            }

            // Only odd values occur above 600, so 615 is always hit exactly.
            if (timeCounterWait == 615)
            {
                adv.Visibility = Visibility.Collapsed;
                timeCounterWait = 0;
            }

        }

        //***********************************************
        //  Method: SetAlarm_Click
        //  Info:   Handles the set alarm button
        //***********************************************
        private void setAlarm_Click(object sender, MouseEventArgs e)
        {
            // The pack-style path points to the SetAlarm page inside the clock assembly.
            String fileLoc = String.Format(@"/clock;component/SetAlarm.xaml");
            NavigationService.Navigate(new Uri(fileLoc, UriKind.Relative));
        }
        private void about_Click(object sender, MouseEventArgs e)
        {
            String fileLoc = String.Format(@"/clock;component/About.xaml");
            NavigationService.Navigate(new Uri(fileLoc, UriKind.Relative));
        }
    }
}
