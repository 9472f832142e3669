/*
 * Hands the pre-trial step to the application model and returns its result unchanged.
 */
using TestStepLib.Steps;
using static TestStepLib.Settings;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_PreTrial : TestStep
	{
		public override bool ImplementPerformStep()
		{
			return AppModel.I().PreTrial();
		}
	}
}
