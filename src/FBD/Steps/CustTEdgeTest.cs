/*
 * Converts swing and de-emphasis from their strings and, when both are known, runs the model's
 * edge test for iEdge, then waits on *OPC?.
 */
using System;
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CustTEdgeTest : TestStep
	{
		public string iEdge;
		public string iSwing;		
		public string iDeemphasisLevel;
		
		public override bool ImplementPerformStep()
		{
			bool bRet = false;
			try 
			{
				FBDType.ESwing eSwing = FBDType.ToESwing(iSwing);
				FBDType.EDeemphasis eDeemphasis = FBDType.ToEDeemphasis(iDeemphasisLevel);
				// If either value is UNKNOWN, no test runs and the step returns false.
				if (eSwing != FBDType.ESwing.UNKNOWN 
				    && eDeemphasis != FBDType.EDeemphasis.UNKNOWN)
				{
					bRet = AppModel.I().TEdgeTest(iEdge, eSwing, eDeemphasis, false);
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
