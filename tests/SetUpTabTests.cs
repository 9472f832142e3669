/*
 * Drives the Set Up tab inside a host shared by every test of the "in-process" collection,
 * changing its controls as a user would and checking the models, the configuration and the test
 * filters that follow. Because the host is shared, most tests first choose AMB, Data and 3.2 Gb/s
 * to start from a known state, and handlers or checkbox changes that would leak are undone.
 * Prompts go to the console, so a helper feeds canned answers and captures what was written. Runs
 * that need a full plan use the host process instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Agilent.Velmevio.Apps.FBDIMM;
using AutomatedTestEngine;
using TestStepLib;
using Xunit;

namespace FBDIMM.Tests
{
	// Jobs 2 to 5: the Set Up tab as the host creates it, worked through its controls.
	[Collection("in-process")]
	public class SetUpTabTests
	{
		/// <summary>
		/// Tests in this collection share the one host, and xUnit runs them one at a time rather
		/// than in parallel.
		/// </summary>
		private Host m_Host = InProcess.Host;

		private T Find<T>(string strName) where T : Control
		{
			// Searches child controls at every depth and takes the first match; a missing name
			// throws instead of returning null.
			return (T) m_Host.Tab.Controls.Find(strName, true)[0];
		}

		// What a user does: picks a choice in the drop-down.
		private TestFilter Choose(string strOptionSet, string strChoice)
		{
			PersistentOptionSet option = Find<PersistentOptionSet>(strOptionSet);
			ComboBox combo = (ComboBox) option.Controls[0];
			int nFilters = m_Host.Filters.Count;
			// A choice that is not offered gives index -1, which clears the selection.
			combo.SelectedIndex = Array.IndexOf(option.Choices, strChoice);
			// A new filter is reported only when the count grew, so a cancelled or unchanged
			// choice returns null.
			return m_Host.Filters.Count > nFilters ? (TestFilter) m_Host.Filters[m_Host.Filters.Count - 1] : null;
		}

		private static void Raise(Control control, string strEvent)
		{
			// The On<Event> methods of Control are protected, so they are reached by reflection to
			// fire an event such as Leave.
			typeof(Control).GetMethod("On" + strEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
		}

		private static string Answering(string strAnswers, Action action)
		{
			// Prompts are written to the console and read from it, so both are redirected and then
			// restored in the finally block, even if the action throws.
			TextWriter savedOut = Console.Out;
			TextReader savedIn = Console.In;
			StringWriter told = new StringWriter();
			Console.SetOut(told);
			Console.SetIn(new StringReader(strAnswers));
			try { action(); }
			finally { Console.SetOut(savedOut); Console.SetIn(savedIn); }
			return told.ToString();
		}

		private void ChooseAmbData()
		{
			// Sets all three choices, so tests on the shared host begin from AMB data at 3.2 Gb/s
			// whatever the last test left.
			Choose("optFixture", "AMB");
			Choose("optSignal", "Data");
			Choose("optDataRate", "3.2Gb/s");
		}

		[Fact]
		public void ChoosingFixtureSignalAndSpeedRaisesTheirFilterAndSyncsTheModels()
		{
			ChooseAmbData();
			TestFilter filter = Choose("optFixture", "Motherboard");
			// Each filter name joins device, signal and speed; the motherboard data list starts at
			// 30000.
			Assert.Equal("Device=MOTHERBOARD, Signal=DATA, Speed=3.2Gbs", filter.Name);
			Assert.Equal(30000, filter.TestIDs[0]);
			Assert.Contains(30800, filter.TestIDs);	// deep memory
			Assert.Equal(FBDType.EFixture.MOTHERBOARD, DutModel.I().Fixture);
			Assert.Equal("Motherboard", Config.GetInstance().GetVariable("Fixture"));
			Assert.False(Find<GroupBox>("grpDutControlPanel").Enabled);

			filter = Choose("optSignal", "Clock");
			Assert.Equal("Device=MOTHERBOARD, Signal=REF_CLOCK, Speed=133MHz", filter.Name);
			Assert.Equal(new[] { 10000, 12400, 12600, 10300 }, filter.TestIDs.Take(4));
			Assert.Equal(FBDType.ESignal.REF_CLOCK, DutModel.I().Signal);
			// Picking Clock replaces the rate choices with clock frequencies.
			Assert.Equal(new[] { "133MHz", "167MHz", "200MHz" }, Find<PersistentOptionSet>("optDataRate").Choices);

			filter = Choose("optDataRate", "200MHz");
			Assert.Equal("Device=MOTHERBOARD, Signal=REF_CLOCK, Speed=200MHz", filter.Name);
			Assert.Equal(new[] { 10200, 12500 }, filter.TestIDs.Take(2));
			// A 200 MHz clock maps to the 4.8 Gb/s speed, and the unit interval is its period, 5
			// ns.
			Assert.Equal(FBDType.ESpeed.Gbs_4_8, AppModel.I().Speed);
			Assert.Equal(1 / 200e6, AppModel.I().UnitInterval);
		}

		[Fact]
		public void EachFixtureAndSignalHasItsOwnTestsAndPicture()
		{
			ChooseAmbData();
			PictureBox picture = Find<PictureBox>("pictureBox1");
			Image ambPicture = picture.Image;
			Assert.NotNull(ambPicture);
			// The picture object changes with the fixture.
			Assert.Equal("Device=DIMM, Signal=DATA, Speed=3.2Gbs", Choose("optFixture", "DIMM").Name);
			Assert.NotSame(ambPicture, picture.Image);
			TestFilter filter = Choose("optSignal", "Clock");
			Assert.Equal("Device=DIMM, Signal=CLEAN_CLOCK, Speed=133MHz", filter.Name);
			Assert.Equal(new[] { 1, 300, 305 }, filter.TestIDs.Take(3));
			Assert.Equal(new[] { 100, 300 }, Choose("optDataRate", "167MHz").TestIDs.Take(2));
			// Returning to Data after 167 MHz lands on 4.0 Gb/s, the data rate in the same
			// position as the clock rate.
			Assert.Equal("Device=DIMM, Signal=DATA, Speed=4.0Gbs", Choose("optSignal", "Data").Name);
			Assert.Equal(new[] { "3.2Gb/s", "4.0Gb/s", "4.8Gb/s" }, Find<PersistentOptionSet>("optDataRate").Choices);
			Assert.Equal("4.0Gb/s", Find<PersistentOptionSet>("optDataRate").GetValueString());
		}

		[Fact]
		public void DutControlIsOfferedOnlyForDataOnAnAmbOrDimm()
		{
			ChooseAmbData();
			Assert.True(DutModel.I().DutSupportsCtc);
			Assert.True(Find<GroupBox>("grpDutControlPanel").Enabled);
			Assert.True(Find<Button>("btnStartIbist").Enabled);
			Assert.False(Find<GroupBox>("grpSigTest").Enabled);

			// Clearing the checkbox turns DUT control off and disables the buttons that depend on
			// it.
			Find<CheckBox>("pchkEnableDutControl").Checked = false;
			Assert.False(DutModel.I().DutControlEnabled);
			Assert.False(Find<Button>("btnStartIbist").Enabled);
			Assert.False(Find<CheckBox>("pchkAutomateDutCommands").Enabled);

			// Only data on an AMB or DIMM supports DUT control; a clock signal or a motherboard
			// does not, and a motherboard enables the SigTest group instead.
			Choose("optSignal", "Clock");
			Assert.False(DutModel.I().DutSupportsCtc);
			Assert.False(Find<GroupBox>("grpDutControlPanel").Enabled);
			Choose("optSignal", "Data");
			Choose("optFixture", "Motherboard");
			Assert.False(DutModel.I().DutSupportsCtc);
			Assert.True(Find<GroupBox>("grpSigTest").Enabled);
		}

		[Fact]
		public void ACancelFromTheHostKeepsTheOldChoice()
		{
			ChooseAmbData();
			// Setting Cancel in the handler rejects the change; the finally block removes the
			// handler so it cannot affect later tests.
			TestFilterChangedHandler cancel = (filter, bReset, e) => e.Cancel = true;
			m_Host.Tab.TestFilterChanged += cancel;
			try { Choose("optFixture", "DIMM"); }
			finally { m_Host.Tab.TestFilterChanged -= cancel; }
			Assert.Equal("AMB", Find<PersistentOptionSet>("optFixture").GetValueString());
			Assert.Equal(FBDType.EFixture.AMB, DutModel.I().Fixture);
		}

		[Fact]
		public void ViewRestrictionsTellsWhyJitterTestsAreMissing()
		{
			LinkLabel link = Find<LinkLabel>("llRestrictions");
			Assert.False(link.Visible);	// the scope has deep memory
			// The click handler is protected, so it is invoked by reflection with a null link; the
			// warning is given even while the link is hidden.
			string strTold = Answering("", () => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(null) }));
			Assert.Contains("[Warning] Jitter tests are not available", strTold);
		}

		[Fact]
		public void FileSettingsReachTheDutModelAndTheSettings()
		{
			ChooseAmbData();
			Find<CheckBox>("pchkEnableDutControl").Checked = true;
			TextBox environment = Find<TextBox>("txtEnvironment");
			environment.Text = "other_env.py";
			// Text is committed when the box loses focus, so Leave is raised after each change.
			Raise(environment, "Leave");
			Assert.Equal("other_env.py", DutModel.I().Environment);
			environment.Text = "";
			Raise(environment, "Leave");
			Assert.Equal("other_env.py", DutModel.I().Environment);	// an empty name is ignored

			TextBox sigTest = Find<TextBox>("txtSigTestLocation");
			sigTest.Text = "/opt/sigtest/SigTest.exe";
			Raise(sigTest, "Leave");
			Assert.Equal("/opt/sigtest/SigTest.exe", Config.GetInstance().GetVariable("SigTest"));
			TextBox template = Find<TextBox>("txtSigTestTemplateLocation");
			template.Text = "/opt/sigtest/FBD_SSC.dat";
			Raise(template, "Leave");
			Assert.Equal("/opt/sigtest/FBD_SSC.dat", Config.GetInstance().GetVariable("SigTestTemplate"));

			// The environment's Select opens in the app's ctc folder, where the environment files live.
			string strFolder = null;
			Func<Control, Control> folderBox = null;
			// Declared first and assigned here so the lambda can call itself, searching the
			// dialog's controls depth-first for the folder box.
			folderBox = c => c.GetType().Name == "DirComboBox" ? c : c.Controls.Cast<Control>().Select(folderBox).FirstOrDefault(x => x != null);
			// The folder dialog is modal, and its click does not return until the dialog closes.
			// This Forms timer fires on the UI thread within the dialog's message loop, one second
			// in.
			Timer close = new Timer { Interval = 1000 };
			// The dialog is taken as the last open form. The folder text is read before the dialog
			// is closed, which lets the click below return.
			close.Tick += (s, e) => { close.Stop(); Form dialog = Application.OpenForms.Cast<Form>().Last(); strFolder = folderBox(dialog).Text; dialog.Close(); };
			close.Start();
			Find<Button>("btnEnvironment").PerformClick();
			Assert.Equal("ctc", strFolder);
		}

		[Fact]
		public void DutButtonsReachTheFailureDialogAndCarryOnByPrompts()
		{
			ChooseAmbData();
			Find<CheckBox>("pchkEnableDutControl").Checked = true;
			// Aborted at the failure dialog: the user is told that nothing was done.
			Assert.Contains("[Error] The AMB was not reset: ", Answering("Abort\n", () => Find<Button>("btnResetAmb").PerformClick()));
			Assert.Contains("[Error] IBIST was not started: ", Answering("Abort\n", () => Find<Button>("btnStartIbist").PerformClick()));
			// Ignore continues in manual mode: the reset becomes a prompt to the user, answered
			// OK, and DUT control is switched off.
			string strTold = Answering("Ignore\nOK\n", () => Find<Button>("btnResetAmb").PerformClick());
			Assert.Contains("[Ask] DUT Control Problem: Could not initialize DUT console.", strTold);
			Assert.Contains("Click 'Ignore' to continue in manual mode", strTold);
			Assert.Contains("[Ask] Configure DUT: Reset the AMB. [OK/Cancel]", strTold);
			Assert.False(DutModel.I().DutControlEnabled);
			m_Host.Tab.Refresh();	// the repaint shows DUT control off
			Assert.False(Find<CheckBox>("pchkEnableDutControl").Checked);

			Find<CheckBox>("pchkEnableDutControl").Checked = true;
			// Ignore, then OK to the configure prompt and OK to the IBIST parameters, which state
			// the swing, deemphasis and pattern of the chosen setup.
			strTold = Answering("Ignore\nOK\nOK\n", () => Find<Button>("btnStartIbist").PerformClick());
			Assert.Contains("Start IBIST with the following parameters:\n\nSwing size = regular\nDeemphasis level = 3.5dB\nPattern = 0x0002CD0D", strTold);
			m_Host.Tab.Refresh();

			Find<CheckBox>("pchkEnableDutControl").Checked = true;
			// Ignoring a console restart also turns DUT control off, which disables the restart
			// button.
			strTold = Answering("Ignore\n", () => Find<Button>("btnRestartConsole").PerformClick());
			Assert.Contains("[Answer] Ignore", strTold);
			Assert.False(DutModel.I().DutControlEnabled);
			Assert.False(Find<Button>("btnRestartConsole").Enabled);
		}

		[Fact]
		public void CheckBoxesReachTheModels()
		{
			ChooseAmbData();
			Find<CheckBox>("pchkEnableDutControl").Checked = true;
			Find<CheckBox>("pchkAutomateDutCommands").Checked = false;
			Assert.False(DutModel.I().AutomateDutControl);
			Find<CheckBox>("pchkAutomateDutCommands").Checked = true;
			Assert.True(DutModel.I().AutomateDutControl);
			Find<CheckBox>("pchkKeepConsoleOnTop").Checked = true;
			Assert.True(DutModel.I().KeepConsoleOnTop);
			Find<CheckBox>("pchkVerifySpeed").Checked = false;
			Assert.False(AppModel.I().VerifySpeed);
			Assert.Equal("False", Config.GetInstance().GetVariable("pchkVerifySpeed"));
			// Rechecks the box so later tests on the shared host keep speed verification on.
			Find<CheckBox>("pchkVerifySpeed").Checked = true;
		}

		[Fact]
		public void ReportHeaderListsTheTestEnvironment()
		{
			HostRun run = HostRun.Start(Data.Plan + "set pcboOverallDeviceID=AMB-0042\nset pcboOverallDeviceDescription=lab bench 3\ntest 20300 Idle CustVxIdleDiffTest\n",
				Data.Scope + Data.IdleResults, "OK\n");
			// With no SigTest paths set, both fields print empty; the environment file is
			// jedec_env.py. The next line of output is a prompt.
			Assert.Contains("Report header: Test Environment\n  SigTest.exe = \n  SigTest Template = \n  Device ID = AMB-0042\n" +
				"  User Description = lab bench 3\n  Environment File = jedec_env.py\n[Ask]", run.Output);
		}
	}
}
