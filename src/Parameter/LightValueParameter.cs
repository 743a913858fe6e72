/*
 * A single named light setting with an integer value, used as an entry of LightValueListParameter.
 * Its setters raise change notifications only when the value actually changes.
 */
using ZallavoFramework.Core.Common;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    public class LightValueParameter : ViewModelBase, IRecipeParameter, ICimHelper
    {
        private string _name = "";

        /// <summary>
        /// Name is left out of the CIM dictionary, so only Value is reported there.
        /// </summary>
        [CimIgnore]
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        private int _value = 0;
        public int Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Clone reads the backing fields directly. The result is an independent instance with the
        /// same name and value.
        /// </summary>
        public IRecipeParameter Clone()
        {
            var newprm = new LightValueParameter();
            newprm.Name = this._name;
            newprm.Value = this._value;
            return newprm;
        }


        [CimIgnore]
        public string FileName => "";


        public void Write()
        {

        }

               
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
