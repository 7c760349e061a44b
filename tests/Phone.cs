/*
 * Starts the clock through Emulator after deleting the ad settings file. Run plays a whole input
 * script and returns the output, while Open starts MainPage and leaves the dispatcher to the test.
 * Parallel tests are turned off because the emulator, Dispatcher.Current, the console and isolated
 * storage are shared.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using clock;
using WindowsPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests {
    /// <summary>Starts the clock as the phone does, with fresh ad settings.</summary>
    static class Phone {
        public static string Run(string input, params string[] args) {
            ClearSettings();
            var output = new StringWriter();
            Emulator.Run(new App(), args, new StringReader(input), output);
            return output.ToString();
        }

        /// <summary>Opens MainPage and leaves the dispatcher to the test.</summary>
        public static StringWriter Open() {
            ClearSettings();
            var output = new StringWriter();
            Emulator.Start(new App(), new string[0], new StringReader(""), output);
            return output;
        }

        public static void Pump(Func<bool> done, double seconds = 5) {
            var end = DateTime.Now.AddSeconds(seconds);
            // The deadline is checked only when the dispatcher evaluates the condition, so Pump
            // returns when done holds or time runs out.
            Dispatcher.Current.Run(() => done() || DateTime.Now > end);
        }

        static void ClearSettings() {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists("_TelvoVan/settings.xml")) store.DeleteFile("_TelvoVan/settings.xml");
        }
    }
}
