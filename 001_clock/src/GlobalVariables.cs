/*
 * Static fields shared between the clock page and the alarm page.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Phone.Scheduler;

namespace clock
{
    public class GlobalVariables
    {
        public static DispatcherTimer timer;
        public static DispatcherTimer timer2;
        /// <summary>
        /// MainPage's Loaded handler fills this list, and SetAlarm reads it.
        /// </summary>
        public static IEnumerable<ScheduledNotification> notifications;
    }
}
