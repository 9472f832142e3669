/*
 * Converts bit type, de-emphasis and swing from their strings and, when all three are known, sets
 * up the model's mask test for iTxRx. Only if that succeeds does it run the inherited mask test,
 * waiting on *OPC? after each stage.
 */
using System;
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CustMaskTest : RunMaskTestStep
	{
		public string iTxRx;
		public string iDeemphasisLevel;
		public string iSwing;
		public string iBitType;
		
		public override bool ImplementPerformStep()
		{
			bool bRet = false;
			try
			{
				FBDType.EBitType eBitType = FBDType.ToEBitType(iBitType);
				FBDType.EDeemphasis eDeemphasis = FBDType.ToEDeemphasis(iDeemphasisLevel);
				FBDType.ESwing eSwing = FBDType.ToESwing(iSwing);

				// Any UNKNOWN value skips both stages and the step returns false.
				if (eBitType != FBDType.EBitType.UNKNOWN
				    && eDeemphasis != FBDType.EDeemphasis.UNKNOWN
				    && eSwing != FBDType.ESwing.UNKNOWN)
				{
					bRet = AppModel.I().MaskTest(iTxRx, eBitType, eSwing, eDeemphasis);
					Scope.Query("*OPC?");

					if (bRet)
					{
						// The inherited step runs with no image requested.
						NeedImage = false;
						bRet = base.ImplementPerformStep();
						Scope.Query("*OPC?");
					}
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
