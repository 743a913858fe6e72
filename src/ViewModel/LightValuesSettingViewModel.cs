/*
 * Holds a light value list and the currently selected light value for view binding, raising a
 * change notification carrying the property name on each assignment.
 */
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoFramework.Core.Common;
using MwFramework.Controls.PatternTemplate;

using MwFramework.Controls.UIControl;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class LightValuesSettingViewModel:ViewModelBase
    {
        private LightValueListParameter _lightValueList;
        private LightValueParameter _selectedLightValue;

        public LightValueParameter SelectedLightValue
        {
            get
            {
                return this._selectedLightValue;
            }
            set
            {
                // Not checked against LightValueList, so the selection may hold any value.
                _selectedLightValue = value;
                // Raised even when the same value is reassigned; the string must match the
                // property name for bound views to refresh.
                RaisePropertyChanged("SelectedLightValue");
            }
        }
        public LightValueListParameter LightValueList
        {
            get
            {
                return this._lightValueList;
            }
            set
            {
                _lightValueList = value;
                // Replacing the whole list notifies bindings.
                RaisePropertyChanged("LightValueList");
            }
        }
    }
}
