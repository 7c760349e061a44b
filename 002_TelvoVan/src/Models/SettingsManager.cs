using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace TelvoVan.Models {
    /// <summary>
    /// Keeps the installation id and any pending clicked ad id in settings.xml under its own folder
    /// in the app's isolated storage.
    /// </summary>
    internal static class SettingsManager {
        private const string StorageDirectory = "_TelvoVan";

        /// <summary>
        /// Gets the settings - takes the settings file and loads its content. Does not thow an exception if file does not exist - in this case crates and saves new settings
        /// </summary>
        public static ControlSettings GetSettings() {
            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();

            // A missing file means a first run, so a new installation id is created.
            if (!isoFile.FileExists(String.Concat(StorageDirectory, "/settings.xml"))) {
                // no file yet, creating one
                return CreateSettings();
            }
            else {
                try {
                    XmlSerializer serializer = new XmlSerializer(typeof(ControlSettings));

                    using (IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(String.Concat(StorageDirectory, "/settings.xml"), FileMode.Open, isoFile)) {
                        ControlSettings settings = (ControlSettings)serializer.Deserialize(isoStream);
                        isoStream.Close();

                        return settings;
                    }
                } catch {
                    // file is corrupted, replacing it
                    return CreateSettings();
                }
            }
        }

        /// <summary>
        /// Creates the settings and saves 'em
        /// </summary>
        private static ControlSettings CreateSettings() {
            ControlSettings output = new ControlSettings();
            output.InstallationId = Guid.NewGuid();// get a new installation id

            // If saving fails the id lasts only for this run and a new one is made next time.
            try {
                SaveSettings(output);
            } catch {
                //this should not fail, but if it does we will not handle it
            }

            return output;
        }

        /// <summary>
        /// Saves the settings.
        /// </summary>
        /// <param name="settings">The settings to save.</param>
        public static void SaveSettings(ControlSettings settings) {
            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();

            if (!isoFile.DirectoryExists(StorageDirectory)) {
                isoFile.CreateDirectory(StorageDirectory);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(ControlSettings));

            // Create truncates any existing file, so each save replaces the whole content.
            using (IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(String.Concat(StorageDirectory, "/settings.xml"), FileMode.Create, isoFile)) {
                serializer.Serialize(isoStream, settings);
                isoStream.Close();
            }
        }
    }
}
