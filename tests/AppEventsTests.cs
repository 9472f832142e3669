using Xunit;

namespace FBDIMM.Tests
{
	// Job 1: app start (scope capabilities), project version check, exit.
	public class AppEventsTests
	{
		[Fact]
		public void StartProbesTheScopeAndDeepMemoryOffersTheJitterTests()
		{
			HostRun run = HostRun.Start("", Data.Scope);
			Assert.Equal(0, run.ExitCode);
			// "> " lines are sent to the scope and "< " lines are its answers. Removing \r lets
			// the expected multi-line sequence match either line ending.
			Assert.Contains("> :ACQ:POIN 2E+09\n> :ACQ:POIN?\n< 8000000\n> :ACQ:POIN 128000", run.Transcript.Replace("\r", ""));
			Assert.Contains("> :ACQ:SRATE 40000000000\n> :ACQ:SRATE?\n< 40E9", run.Transcript.Replace("\r", ""));
			Assert.Contains("Startup filter: Device=AMB, Signal=DATA, Speed=3.2Gbs: 20000,", run.Output);
			Assert.Contains(",21425,21600,21605,21610,21615,21620,21625,21900,", run.Output);
		}

		[Fact]
		public void WithoutDeepMemoryTheJitterTestsAreLeftOut()
		{
			// The appended :ACQ:POIN? line overrides the deep-memory answer with 1000000. So 21425
			// must sit right next to 21900, with the 216xx IDs gone.
			HostRun run = HostRun.Start("", Data.Scope + ":ACQ:POIN? = 128000 | 1000000\n");
			Assert.Contains(",21425,21900,", run.Output);
			Assert.DoesNotContain("21600", run.Output);
		}

		[Fact]
		public void ProjectsBefore151AreRefusedAndTheirSettingsIgnored()
		{
			// The version line decides whether later set lines count. With 1.50 the Fixture is not
			// applied, so MOTHERBOARD never appears, while 1.51 and 2.0 apply theirs.
			HostRun run = HostRun.Start("version 1.50\nset Fixture=Motherboard\n", Data.Scope);
			Assert.Contains("Project version 1.50 refused by the app: its settings are not applied.", run.Output);
			Assert.DoesNotContain("MOTHERBOARD", run.Output);

			run = HostRun.Start("version 1.51\nset Fixture=Motherboard\n", Data.Scope);
			Assert.DoesNotContain("refused", run.Output);
			Assert.Contains("Test filter: Device=MOTHERBOARD, Signal=DATA, Speed=3.2Gbs: 30000,", run.Output);

			run = HostRun.Start("version 2.0\nset Fixture=DIMM\n", Data.Scope);
			Assert.Contains("Test filter: Device=DIMM, Signal=DATA", run.Output);
		}

		[Fact]
		public void ExitClosesTheDutConnectionAndEndsCleanly()
		{
			HostRun run = HostRun.Start(Data.Plan, Data.Scope);
			Assert.Equal(0, run.ExitCode);
			Assert.DoesNotContain("Exception", run.Output);
		}
	}
}
