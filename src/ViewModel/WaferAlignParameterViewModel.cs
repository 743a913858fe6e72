/*
 * Recipe tab view model for the wafer alignment parameter: it builds a fresh instance through
 * Initial(2) and injects no extra properties.
 */
using MwFramework.ManagerService;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class WaferAlignParameterViewModel : RecipeTabModelBase<Parameter.WaferAlignParameter>
    {
        public string FileName => "WaferAlignParameter.xml";


        public override Parameter.WaferAlignParameter GetInstance()
        {
            var parameter = new Parameter.WaferAlignParameter();
            parameter.Initial(2);
            return parameter;
        }

        public override void InjectProperties()
        {
        }
    }
}
