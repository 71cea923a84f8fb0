// The host's part, as Android does it: the app's files folder exists from install on, then the launcher
// creates and resumes MainActivity, and the process lives until it is stopped.
using System;
using System.IO;
using System.Threading;
using DrataNor.Viewer;

Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
var activity = new MainActivity();
activity.PerformCreate(null);
activity.PerformResume();
Thread.Sleep(Timeout.Infinite);
