/*
 * Lets the user choose the time of a daily alarm named "styleAlarm" and save, replace or delete it
 * through ScheduledActionService. The constructor builds the application bar. If the notification
 * list that MainPage's Loaded handler stored is non-empty, it preloads the picker with the
 * existing alarm's time and adds a delete button. Saving first removes any existing alarm, because
 * the service does not accept a second action with the same name, and then adds the new one. Every
 * button ends by going back to the previous page.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using clock.Localization;
using System.Linq;

namespace clock
{
    public partial class SetAlarm : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the picked time, moved a day ahead if needed, until AddAlarm reads it.
        /// </summary>
        private DateTime settime;
        // Constructor
        public SetAlarm()
        {
            InitializeComponent();

            // Set up application-bar buttons, both with text and icons.
            PrepareApplicationBar();

            ApplicationTitle.Text = AppResources.appTitle;
            PageTitle.Text = AppResources.setNewTX;
            timeTB.Text = AppResources.timeTX;
        }

        private void PrepareApplicationBar()
        {
            // Create a new instance of ApplicationBar.
            this.ApplicationBar = new ApplicationBar();

            // Enable the application-bar buttons, which are hidden initially.
            this.ApplicationBar.IsVisible = true;

            // Three new instances of ApplicationBarIconButton.
            ApplicationBarIconButton save =
                new ApplicationBarIconButton(new Uri("/Toolkit.Content/save.png", UriKind.Relative));
            save.Text = AppResources.saveBtnTX;
            save.Click += new EventHandler(save_Click);

            ApplicationBarIconButton cancel =
                new ApplicationBarIconButton(new Uri("/Toolkit.Content/ApplicationBar.Cancel.png", UriKind.Relative));
            cancel.Text = AppResources.cancelBtnTX;
            cancel.Click += new EventHandler(cancel_Click);

            ApplicationBarIconButton reset =
                new ApplicationBarIconButton(new Uri("/Toolkit.Content/appbar.delete.rest.png", UriKind.Relative));
            reset.Text = AppResources.deleteBtnTX;
            reset.Click += new EventHandler(reset_Click);

            this.ApplicationBar.Buttons.Add(save);

            // Relies on GlobalVariables.notifications having been filled by MainPage before this
            // page opens.
            if (GlobalVariables.notifications.Count() > 0)
            {
                ScheduledAction myAlarm = ScheduledActionService.Find("styleAlarm");

                setTimePicker.Value = myAlarm.BeginTime;
                // The delete button is added only when an alarm exists, so the bar shows save,
                // delete and cancel in that order.
                this.ApplicationBar.Buttons.Add(reset);  
            }

            this.ApplicationBar.Buttons.Add(cancel);
        }

        //***********************************************
        //  Method: cancel Button Click
        //***********************************************
        private void cancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        //***********************************************
        //  Method: reset Button Click
        //***********************************************
        private void reset_Click(object sender, EventArgs e)
        {
            MessageBoxResult messageBoxResult = MessageBox.Show(AppResources.MsgResetMsg1TX, AppResources.MsgResetMsg2TX, MessageBoxButton.OKCancel);
            if (messageBoxResult == MessageBoxResult.OK)
            {
                ResetAlarm();
            }
            // Goes back whether or not the user confirmed the deletion.
            NavigationService.GoBack();
        }

        //***********************************************
        //  Method: save Button Click
        //***********************************************
        private void save_Click(object sender, EventArgs e)
        {

            // Removing first keeps the Add call from clashing with the existing "styleAlarm".
            if (GlobalVariables.notifications.Count() > 0)
            {
                ResetAlarm();
            }

            this.settime = setTimePicker.Value.Value;

            // Moves a time that has already passed to the next day. For example, at 14:00 a pick
            // of 07:30 today becomes 07:30 tomorrow, so the first ring falls in the future.
            if (this.settime < DateTime.Now)
            {
                this.settime = this.settime.AddDays(1);
            }

            AddAlarm();
            NavigationService.GoBack();
        }



        private void AddAlarm()
        {
            Alarm styleAlarm = new Alarm("styleAlarm");
            styleAlarm.Sound = new Uri("/Ringtones/Ring01.wma", UriKind.Relative);
            styleAlarm.BeginTime = this.settime;
            // A daily recurrence makes the alarm ring at the same time each day from BeginTime on.
            styleAlarm.RecurrenceType = RecurrenceInterval.Daily;
            ScheduledActionService.Add(styleAlarm);
        }

        private void ResetAlarm()
        {
            // Removes the action by name. save_Click and reset_Click call this only when the
            // notification list is non-empty.
            ScheduledActionService.Remove("styleAlarm");
        }
    }
}
