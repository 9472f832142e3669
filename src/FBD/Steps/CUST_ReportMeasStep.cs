/*
 * Running the step stores this instance in s_obj; Execute writes the actual descriptor and text
 * onto that stored instance, so the step must have run first, then runs the inherited report step.
 */
using AgilentATE.Framework.FW;
using TestStepLib.Steps;



namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_ReportMeasStep : ReportMeasStep
	{
		public static CUST_ReportMeasStep s_obj = null;
		public override bool ImplementPerformStep()
		{
			s_obj = this;
			return true;
		}
		public bool Execute(string strActualDescriptor, string strActualText)
		{
			s_obj.ActualDescriptor = strActualDescriptor;
			s_obj.ActualText = strActualText;
			return base.ImplementPerformStep();
		}
	}
}
