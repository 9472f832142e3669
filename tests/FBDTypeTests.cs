/*
 * Calls FBDType directly in this test process to check text and enum conversions, IBIST pattern
 * limits and the error test on results. It joins the non-parallel in-process collection because
 * Told swaps the process-wide Console.Out.
 */
using System;
using System.IO;
using Agilent.Velmevio.Apps.FBDIMM;
using Xunit;

namespace FBDIMM.Tests
{
	// The conversions and IBIST pattern rules every job's parameters pass through.
	[Collection("in-process")]
	public class FBDTypeTests
	{
		public FBDTypeTests()
		{
			Assert.NotNull(InProcess.Host);
		}

		/// <summary>
		/// Captures what the action writes to the console. The old writer is restored in finally,
		/// even when the action throws.
		/// </summary>
		private static string Told(Action action)
		{
			TextWriter saved = Console.Out;
			StringWriter told = new StringWriter();
			Console.SetOut(told);
			try { action(); }
			finally { Console.SetOut(saved); }
			return told.ToString();
		}

		[Fact]
		public void NamesConvertToEnumsAndUnknownNamesAreReported()
		{
			Assert.Equal(FBDType.ESwing.LARGE, FBDType.ToESwing("LARGE"));
			Assert.Equal(FBDType.ESwing.LARGE, FBDType.ToESwing(FBDType.ToString(FBDType.ESwing.LARGE)));	// "large"
			Assert.Equal(FBDType.EDeemphasis.dB6_0, FBDType.ToEDeemphasis("dB6_0"));
			Assert.Equal(FBDType.ESignalHalf.NEGATIVE, FBDType.ToESignalHalf("NEGATIVE"));
			FBDType.ESwing eSwing = FBDType.ESwing.LARGE;
			// An unknown name gives UNKNOWN and writes an internal error line instead of throwing.
			string strTold = Told(() => eSwing = FBDType.ToESwing("HUGE"));
			Assert.Equal(FBDType.ESwing.UNKNOWN, eSwing);
			Assert.Contains("[INTERNAL_ERROR_LEVEL] Unknown Swing parameter: HUGE", strTold);
		}

		[Fact]
		public void EnumsConvertToTheirTexts()
		{
			Assert.Equal("3.5dB", FBDType.ToString(FBDType.EDeemphasis.dB3_5));
			Assert.Equal("regular", FBDType.ToString(FBDType.ESwing.REGULAR));
			Assert.Equal("4.8Gbs", FBDType.ToString(FBDType.ESpeed.Gbs_4_8, FBDType.ESignal.DATA));
			Assert.Equal("167MHz", FBDType.ToString(FBDType.ESpeed.Gbs_4_0, FBDType.ESignal.REF_CLOCK));
			Assert.Equal("3.20GHz", FBDType.ToString(3.2, FBDType.ESignal.DATA));
			Assert.Equal("133.00MHz", FBDType.ToString(133.0, FBDType.ESignal.CLEAN_CLOCK));
		}

		[Fact]
		public void IbistPatternsAboveTwentyFourBitsAreRefused()
		{
			FBDType.IbistPattern pattern = new FBDType.IbistPattern("0x00AAAAAA");
			Assert.True(pattern.IsValid);
			Assert.Equal(0xAAAAAAUL, pattern.AsUlong);
			Assert.True(pattern.Equals(new FBDType.IbistPattern("0x00AAAAAA")));

			// 0x01000000 needs 25 bits. The pattern is refused, reads back as 0xFF000000, and the
			// refusal is printed.
			string strTold = Told(() => pattern = new FBDType.IbistPattern("0x01000000"));
			Assert.False(pattern.IsValid);
			Assert.Equal("0xFF000000", pattern.AsString);
			Assert.Contains("Invalid IBIST pattern: \"0x01000000\"", strTold);
			Told(() => pattern = new FBDType.IbistPattern("zz"));
			Assert.False(pattern.IsValid);
		}

		[Fact]
		public void ResultsBelowTheWarningLevelAreErrors()
		{
			// ERROR_ results count as errors, while INFO_ results and SUCCESS do not.
			Assert.True(FBDType.ResultIsError(FBDType.EResult.ERROR_BAD_PARAMETER));
			Assert.True(FBDType.ResultIsError(FBDType.EResult.ERROR_RETRY));
			Assert.False(FBDType.ResultIsError(FBDType.EResult.INFO_NO_ACTION_TAKEN));
			Assert.False(FBDType.ResultIsError(FBDType.EResult.SUCCESS));
		}
	}
}
