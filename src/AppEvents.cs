namespace Agilent.Velmevio.Apps.FBDIMM
{
    using System;
    using System.Windows.Forms;

    using TestStepLib.Objects;
    using AgtAppUtilClass;


	public class AppEvents : AppEventSink
	{
		// All the event handlers will go here.
		public override void OnAppStartup()
		{
			// load all the things
			AppModel.I();

			// This runs after AppModel.I(), whose first call builds the single AppModel and
			// queries the scope.
			DutModel.I();

            // This will create the instance of the jitter filter so the software will crash first thing if there is an installation problem
            MatLabJitterFilter.I();

		} // OnAppStartup



		public override bool OnLoadProject(System.Version appVersion)
		{
            // Version 1.51 changed the format of the browser hash table
            // the browser hash table now contains a hash table so we need to flush project files of versions < 1.51

            if (appVersion.Major > 1)
            {
                return true;
            }

            // Example: 1.50 is refused, while 1.51 and 2.0 are accepted.
            if (appVersion.Major == 1 && appVersion.Minor >= 51)
            {
                return true;
            }

			return false;
		}

		public override void OnAppExit()
		{

			// The DUT is shut down before the jitter filter is freed.
			DutModel.I().OnAppExit();

            // Free up any memory allocated for the jitter filter
            MatLabJitterFilter.I().Terminate();
        } // OnAppExit
        
    } // AppEvents
} // Agilent.Velmevio.Apps.FBDIMM
