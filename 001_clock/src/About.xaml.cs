/*
 * Fills the About page's text blocks with localized strings and with the running assembly's
 * version, which it cuts out of the assembly's full name.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using clock.Localization;

namespace clock
{
    public partial class About : PhoneApplicationPage
    {
        // Constructor
        public About()
        {
            InitializeComponent();

            //Get the current version
            string appManifestName = Assembly.GetExecutingAssembly().FullName;
            // A full name has the form "clock, Version=a.b.c.d, Culture=…", so the text after the
            // first '=' and before the next comma is the version.
            versionTB.Text = AppResources.versionTX + appManifestName.Split('=')[1].Split(',')[0];

            appNameTB.Text = AppResources.appTitle;
            tb2.Text = AppResources.forWPTX;
        }
    }
} 
