/*
 * Passes this step's Eval and the step itself to the application model's pre-run routine and
 * returns its result.
 */
using AgilentATE.Framework.FW;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_PreRun : TestStep
	{
		public override bool ImplementPerformStep()
		{
			return AppModel.I().PreRun(Eval, this);
		}
	}
}
