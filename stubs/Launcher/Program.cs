// The Android launcher's part: finds the activity marked MainLauncher in the app, creates it and
// calls its OnCreate as Android does, then runs the stand-in device, which reads commands from
// standard input and prints its screen.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using AndroidGeraet;

namespace Launcher
{
    static class Program
    {
        static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Assembly app = Assembly.Load("MobileKasseReports");
            Type activity = app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Geraet.Lauf(activity, Console.In, Console.Out);
        }
    }
}
