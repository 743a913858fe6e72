/*
 * An observable collection of light values that is itself a recipe parameter. Clone builds a new
 * list holding a clone of each light, so editing the copy's lights leaves the original untouched.
 */
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    /// <summary>
    /// 参数列表
    /// </summary>
    public class LightValueListParameter : ObservableCollectionExtension<LightValueParameter>, IRecipeParameter, ICimHelper
    {

        public IRecipeParameter Clone()
        {
            var newprm = new LightValueListParameter();
            foreach (var item in this)
            {
                newprm.Add(item.Clone() as LightValueParameter);
            }
            return newprm;
        }


        [CimIgnore]
        public string FileName => "";


        public void Write()
        {

        }



        /// <summary>
        /// The dictionary comes from CimHelper.PorpertiesValue applied to the collection object.
        /// </summary>
        public CimPorperty GetPorperties()
        {
            var cimHelper = new CimHelper();
            var cim = new CimPorperty()
            {
                Dic = cimHelper.PorpertiesValue(this),
                Obj = this
            };
            return cim;
        }
    }
}
