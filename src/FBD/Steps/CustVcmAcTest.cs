/*
 * Converts signal, swing and de-emphasis from their strings and runs the model's AC common-mode
 * test, then waits on *OPC?. Only swing and de-emphasis are passed to the test.
 */
using System;
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CustVcmAcTest : TestStep
	{
		public string iSignal = "DATA";
		public string iSwing = "UNKNOWN";
		public string iDeemphasisLevel = "UNKNOWN";
		
		public override bool ImplementPerformStep()
		{
			bool bRet = false;
			try 
			{
				FBDType.ESignal eSignal = FBDType.ToESignal(iSignal);
				FBDType.ESwing eSwing = FBDType.ToESwing(iSwing);
				FBDType.EDeemphasis eDeemphasis = FBDType.ToEDeemphasis(iDeemphasisLevel);
				// CLEAN_CLOCK and REF_CLOCK run the test even when swing or de-emphasis is
				// UNKNOWN; any other signal needs both known, otherwise the step returns false.
				if (eSignal == FBDType.ESignal.CLEAN_CLOCK
					|| eSignal == FBDType.ESignal.REF_CLOCK
					|| (eSwing != FBDType.ESwing.UNKNOWN 
				    	&& eDeemphasis != FBDType.EDeemphasis.UNKNOWN))
				{
					bRet = AppModel.I().VcmAcTest(eSwing, eDeemphasis);
					Scope.Query("*OPC?");
				}
			}
			catch (Exception)
			{
				AppModel.I().LogRunSettings("EX");
				throw;
			}

			return bRet;
		}
	}
}
