/*
 * Defines a parameter exported as IParameter through MEF, which holds one SemiConfigItem, and that
 * item: an alarm switch for thickness change plus thickness, angle and Y limits. Copy on the
 * parameter replaces its item with a clone of the source's item, while the item's own CopyFrom
 * overwrites fields in place. The item's setters notify only on real changes, but the parameter's
 * setter notifies on every assignment.
 */
using MwFramework.ManagerService;
using Stylet;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    [Export(typeof(IParameter))]
    public class SemiConfigParameter : ParameterBase, INotifyPropertyChanged
    {
        public SemiConfigItem SemiConfigItem { get => _semiConfigItem; set
            {
                _semiConfigItem = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SemiConfigItem)));
            }
        }
        /// <summary>
        /// source must be a SemiConfigParameter with a non-null item, or a null reference is
        /// dereferenced here. Assigning through the property raises PropertyChanged, so views bound
        /// to the old item can pick up the new object.
        /// </summary>
        public override void Copy(IParameter source)
        {
            SemiConfigParameter param = source as SemiConfigParameter;
            SemiConfigItem = param.SemiConfigItem.Clone() as SemiConfigItem;
        }

        private SemiConfigItem _semiConfigItem = new SemiConfigItem();
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SemiConfigItem : PropertyChangedBase, IParameterItem
    {
        public SemiConfigItem()
        {
            
        }

        private bool _isThicknessChangeAlarm = false;
        public bool IsThicknessChangeAlarm { get => _isThicknessChangeAlarm; set
            {
                if (_isThicknessChangeAlarm != value)
                {
                    _isThicknessChangeAlarm = value;
                    OnPropertyChanged(nameof(IsThicknessChangeAlarm));
                }
            }
        }

        private double _thicknessChangelimit = 0.02;

        public double ThicknessChangelimit
        {
            get => _thicknessChangelimit; set
            {
                if (_thicknessChangelimit != value)
                {
                    _thicknessChangelimit = value;
                    OnPropertyChanged(nameof(ThicknessChangelimit));
                }
            }
        }

        /// <summary>
        /// The angle limit defaults to 0.0002, against 0.001 for YLimit and 0.02 for
        /// ThicknessChangelimit.
        /// </summary>
        private double _angleLimit = 2 * 0.0001;

        public double AngleLimit
        {
            get => _angleLimit; set
            {
                if (_angleLimit != value)
                {
                    _angleLimit = value;
                    OnPropertyChanged(nameof(AngleLimit));
                }
            }
        }

        private double _yLimit = 1 * 0.001;

        public double YLimit
        {
            get => _yLimit; set
            {
                if (_yLimit != value)
                {
                    _yLimit = value;
                    OnPropertyChanged(nameof(YLimit));
                }
            }
        }

        /// <summary>
        /// Reads the backing fields and writes through the new item's setters; all four fields are
        /// value types, so the copy is fully independent of this item.
        /// </summary>
        public IParameterItem Clone()
        {
            var newItem = new SemiConfigItem();
            newItem.IsThicknessChangeAlarm = this._isThicknessChangeAlarm;
            newItem.ThicknessChangelimit = this._thicknessChangelimit;
            newItem.AngleLimit = this._angleLimit;
            newItem.YLimit = this._yLimit;

            return newItem;
        }

        /// <summary>
        /// Overwrites in place and keeps this object's identity, unlike the parameter's Copy, which
        /// swaps in a clone; each setter notifies only for values that differ.
        /// </summary>
        public void CopyFrom(SemiConfigItem item)
        {
            this.IsThicknessChangeAlarm = item.IsThicknessChangeAlarm;
            this.ThicknessChangelimit = item.ThicknessChangelimit;
            this.AngleLimit = item.AngleLimit;
            this.YLimit = item.YLimit;
        }
    }

}
