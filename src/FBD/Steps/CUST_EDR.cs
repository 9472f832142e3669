/*
 * Running the step only stores this instance in s_obj; Execute then runs the inherited
 * dynamic-range enhancement on the given channel set, which also serves as the base variables.
 */
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_EDR : EnhanceDynamicRangeStep
	{
		public static CUST_EDR s_obj = null;
		public override bool ImplementPerformStep()
		{
			s_obj = this;
			return true;
		}

		public bool Execute(string strChannelSet, bool bUseDigitize, bool bFunctionSource)
		{
			// In digitize mode the scope trigger sweep is set to AUTO before the base step runs.
			if (bUseDigitize)
			{
				Scope.Output(":TRIG:SWE AUTO");			
			}

			ChanSet = strChannelSet;
			BaseVariables = strChannelSet;
			UseDigitize = bUseDigitize;
			FunctionSource = bFunctionSource;
			bool bRet = base.ImplementPerformStep();
			// Status listeners are notified after the base step completes.
			FireStatusChanged("");
			return bRet;
		}
	}
}
