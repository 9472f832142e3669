// Stand-in for the test executive host program that loads the FBDIMM app: it connects the scope
// stand-in, starts the app, shows its Set Up tab and runs test plans. See README.md.
//   AteHost.exe [--plan FILE] [--scope FILE] [--report DIR]
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AgilentATE.Framework.FW;
using AgtAppUtilClass;
using TestStepLib;
using TestStepLib.Objects;
using TestStepLib.ReportHeader;
using TestStepLib.Steps;

namespace AutomatedTestEngine
{
	public class Host
	{
		private static readonly string[] s_astrRegistrationSteps = { "CUST_CancelChecker", "CUST_EDR", "CUST_GetMeasStatsStep", "CUST_ReportMeasStep" };

		public readonly Assembly App;
		public readonly AppEventSink Sink;
		public readonly CustomDeviceDescription Tab;
		public readonly Form Window;
		public readonly ArrayList Filters = new ArrayList();
		private Evaluator m_Eval = new Evaluator();
		private readonly string m_strDefaultsFile;	// the app's settings defaults

		[STAThread]
		public static int Main(string[] astrArgs)
		{
			string strPlan = null, strScope = null, strReport = "report";
			for (int i = 0; i + 1 < astrArgs.Length; i += 2)
			{
				if (astrArgs[i] == "--plan") strPlan = astrArgs[i + 1];
				else if (astrArgs[i] == "--scope") strScope = astrArgs[i + 1];
				else if (astrArgs[i] == "--report") strReport = astrArgs[i + 1];
			}
			Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e) { e.Cancel = true; TestStep.CancelRequested = true; };

			Host host = new Host(strScope, strReport);
			int nResult = 0;
			if (strPlan == null)
				Application.Run(host.Window);
			else
				nResult = host.RunPlan(strPlan) ? 0 : 1;
			host.Exit();
			return nResult;
		}

		// Connects the scope, starts the app and shows its Set Up tab.
		public Host(string strScopeFile, string strReportDir)
		{
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			string strAppDir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
			Directory.CreateDirectory(strReportDir);
			Settings.GetInstance().AppDir = strAppDir;
			Settings.GetInstance().ReportFilesDir = Path.GetFullPath(strReportDir);
			UserMsg.LogFile = Path.Combine(strReportDir, "RunLog.txt");
			m_strDefaultsFile = Path.Combine(strAppDir, "FBDIMM.cfg");
			Config.GetInstance().Load(m_strDefaultsFile);
			IO.Scope = new Sicl(strScopeFile, Path.Combine(strReportDir, "ScopeTranscript.txt"));

			App = Assembly.LoadFrom(Path.Combine(strAppDir, "FBDIMM.dll"));
			foreach (Type type in App.GetTypes())
			{
				if (type.IsSubclassOf(typeof(AppEventSink)))
					Sink = (AppEventSink) Activator.CreateInstance(type);
			}
			Sink.OnAppStartup();

			foreach (Type type in App.GetTypes())
			{
				if (type.IsDefined(typeof(ATEApplicationAttribute), false))
					Tab = (CustomDeviceDescription) Activator.CreateInstance(type);
			}
			Tab.TestFilterChanged += new TestFilterChangedHandler(OnTestFilterChanged);
			Tab.RefreshControlsFromSettings();
			Print("Startup filter", Tab.GetStartupFilter());

			Window = new Form();
			Window.Text = "FBDIMM Compliance - Set Up";
			Window.ClientSize = new System.Drawing.Size(Tab.Width, Tab.Height);
			Tab.Dock = DockStyle.Fill;
			Window.Controls.Add(Tab);
			Window.Show();
			Application.DoEvents();
		}

		public void Exit()
		{
			if (!Window.IsDisposed) Window.Close();
			Sink.OnAppExit();
		}

		private void OnTestFilterChanged(TestFilter filter, bool bResetRequired, CancelEventArgs e)
		{
			Print("Test filter", filter);
		}

		private void Print(string strWhat, TestFilter filter)
		{
			Filters.Add(filter);
			Console.WriteLine(strWhat + ": " + filter.Name + ": " + string.Join(",", Array.ConvertAll(filter.TestIDs, n => n.ToString())));
		}

		// Plan lines: version X.Y | set NAME=VALUE | trials N | test ID NAME STEP [FIELD=VALUE ...] [limit VAR MIN MAX]
		public bool RunPlan(string strPlanFile)
		{
			string strVersion = null;
			int nTrials = 1;
			ListDictionary settings = new ListDictionary();
			ArrayList tests = new ArrayList();	// of object[] { Test, step class, fields }
			foreach (string strLine in File.ReadAllLines(strPlanFile))
			{
				string[] astrWords = strLine.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (astrWords.Length < 2 || astrWords[0].StartsWith("#")) continue;
				if (astrWords[0] == "version") strVersion = astrWords[1];
				else if (astrWords[0] == "trials") nTrials = int.Parse(astrWords[1]);
				else if (astrWords[0] == "set")
				{
					string strSetting = strLine.Trim().Substring(3).Trim();
					int nEquals = strSetting.IndexOf('=');
					settings[strSetting.Substring(0, nEquals).Trim()] = strSetting.Substring(nEquals + 1).Trim();
				}
				else if (astrWords[0] == "test") tests.Add(ParseTest(astrWords));
				else throw new FormatException("Unknown plan line: " + strLine);
			}

			if (strVersion != null && !Sink.OnLoadProject(new Version(strVersion)))
				Console.WriteLine("Project version " + strVersion + " refused by the app: its settings are not applied.");
			else
			{
				Config.GetInstance().Load(m_strDefaultsFile);	// a project holds every setting
				Tab.LoadProject(settings);
			}
			Application.DoEvents();
			if (tests.Count == 0) return true;
			foreach (ReportHeaderGroup group in Tab.GetReportHeaderGroups())
			{
				Console.WriteLine("Report header: " + group.GroupName);
				foreach (ReportHeaderItem item in group.ReportHeaderItems)
					Console.WriteLine("  " + item.Name + " = " + item.Value);
			}

			TestStep[] aRegistered = new TestStep[s_astrRegistrationSteps.Length];
			Test first = (Test) ((object[]) tests[0])[0];
			for (int i = 0; i < aRegistered.Length; i++)
			{
				aRegistered[i] = NewStep(s_astrRegistrationSteps[i]);
				Perform(aRegistered[i], first);
			}

			bool bAllPassed = true;
			SetRunFlags(true, false);
			string strFailure = Perform(NewStep("CUST_PreRun"), first);
			if (strFailure != null)
			{
				Console.WriteLine("Run aborted: PreRun " + strFailure);
				return false;
			}

			for (int nTrial = 1; nTrial <= nTrials; nTrial++)
			{
				Perform(NewStep("CUST_PreTrial"), first);
				for (int i = 0; i < tests.Count; i++)
				{
					object[] aTest = (object[]) tests[i];
					Test test = (Test) aTest[0];
					test.Trial = nTrial;
					test.Report.Clear();
					test.Images.Clear();
					foreach (TestStep registered in aRegistered) registered.Test = test;
					SetRunFlags(nTrial == 1 && i == 0, nTrial == nTrials && i == tests.Count - 1);

					TestStep step = NewStep((string) aTest[1]);
					foreach (DictionaryEntry field in (Hashtable) aTest[2])
						step.GetType().GetField((string) field.Key).SetValue(step, field.Value);
					string strResult = Perform(NewStep("CUST_PreTest"), test);
					if (strResult == null) strResult = Perform(step, test);
					string strPostTest = Perform(NewStep("CUST_PostTest"), test);
					if (strResult == null) strResult = strPostTest;
					bAllPassed &= Report(test, strResult);
					m_Eval.Changed.Clear();
				}
			}
			return bAllPassed;
		}

		// FirstTestRun and LastTestRun, which the host sets, are not listed with a test's variables.
		private void SetRunFlags(bool bFirst, bool bLast)
		{
			m_Eval.SetVar("FirstTestRun", bFirst ? 1 : 0);
			m_Eval.SetVar("LastTestRun", bLast ? 1 : 0);
			m_Eval.Changed.Remove("FirstTestRun");
			m_Eval.Changed.Remove("LastTestRun");
		}

		private object[] ParseTest(string[] astrWords)
		{
			Test test = new Test();
			test.Header.ID = int.Parse(astrWords[1]);
			test.Header.Name = astrWords[2];
			Hashtable fields = new Hashtable();
			for (int i = 4; i < astrWords.Length; i++)
			{
				if (astrWords[i] == "limit")
				{
					test.Compliance.Variable = astrWords[i + 1];
					test.Compliance.PassLimits.DoubleMin = double.Parse(astrWords[i + 2], CultureInfo.InvariantCulture);
					test.Compliance.PassLimits.DoubleMax = double.Parse(astrWords[i + 3], CultureInfo.InvariantCulture);
					break;
				}
				int nEquals = astrWords[i].IndexOf('=');
				fields[astrWords[i].Substring(0, nEquals)] = astrWords[i].Substring(nEquals + 1);
			}
			return new object[] { test, astrWords[3], fields };
		}

		private TestStep NewStep(string strClass)
		{
			Type type = App.GetType("Agilent.Velmevio.Apps.FBDIMM." + strClass, true);
			TestStep step = (TestStep) Activator.CreateInstance(type);
			step.Eval = m_Eval;
			return step;
		}

		// Null when the step succeeded, else why not.
		private static string Perform(TestStep step, Test test)
		{
			step.Test = test;
			try
			{
				return step.ImplementPerformStep() ? null : "failed";
			}
			catch (TestCancelledException e)
			{
				return "cancelled (" + e.Message + ")";
			}
			catch (Exception e)
			{
				return "error (" + e.GetType().Name + ": " + e.Message + ")";
			}
			finally
			{
				Application.DoEvents();
			}
		}

		// Prints the test's verdict, variables, report lines and images; true when it passed.
		private bool Report(Test test, string strFailure)
		{
			string strVerdict = strFailure == null ? "PASS" : "FAIL: step " + strFailure;
			ComplianceStep compliance = test.GetLastComplianceStep();
			if (strFailure == null && compliance.Variable != null)
			{
				if (!m_Eval.Changed.Contains(compliance.Variable))
					strVerdict = "FAIL: " + compliance.Variable + " was not measured";
				else
				{
					double nValue = m_Eval.GetVar(compliance.Variable);
					bool bPass = nValue >= compliance.PassLimits.DoubleMin && nValue <= compliance.PassLimits.DoubleMax;
					strVerdict = (bPass ? "PASS: " : "FAIL: ") + compliance.Variable + " = " + nValue.ToString("R") +
						" within [" + compliance.PassLimits.DoubleMin + ", " + compliance.PassLimits.DoubleMax + "]" + (bPass ? "" : " is false");
				}
			}

			Console.WriteLine("Test " + test.Header.ID + " " + test.Header.Name + " (trial " + test.Trial + "): " + strVerdict);
			foreach (string strName in m_Eval.Changed)
				Console.WriteLine("  " + strName + " = " + m_Eval.GetVar(strName).ToString("R"));
			foreach (string strLine in test.Report)
				Console.WriteLine("  report: " + strLine);
			foreach (string strImage in test.Images)
				Console.WriteLine("  image: " + strImage);
			return strVerdict.StartsWith("PASS");
		}
	}
}
