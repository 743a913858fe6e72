/*
 * Holds bindable values for an auto-align test screen: the wafer centre and radius, the
 * low-magnification centre and its angle, and three plain angle values. The centre, radius and
 * angle properties round their values when read but store full precision. They raise a change
 * notice only when the stored value actually changes. AngleAdjust1, AngleAdjust2 and FinalAngle
 * neither round nor compare, so they notify on every set. The class does no calculation; it only
 * stores what other code assigns.
 */
using System;
using MwFramework.Controls.UIControl.ViewModel;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class AutoAlignTestViewModel : BaseViewModel
    {
        private double _waferCenter_Real_X = 0;
        /// <summary>
        /// 晶圆中心点X
        /// </summary>
        public double WaferCenter_Real_X
        {
            // Reading rounds to 5 decimals, so a stored 12.3456789 reads as 12.34568. The setter
            // compares against the unrounded field, so a new value that differs only past the
            // fifth decimal still raises a notice.
            get { return Math.Round(_waferCenter_Real_X, 5); }
            // The property name is passed as a literal string, so a renamed property must also get
            // its string updated, or bindings stop refreshing.
            set { if (_waferCenter_Real_X != value) { _waferCenter_Real_X = value; RaisePropertyChanged("WaferCenter_Real_X"); } }
        }

        private double _waferCenter_Real_Y = 0;
        /// <summary>
        /// 晶圆中心点Y
        /// </summary>
        public double WaferCenter_Real_Y
        {
            get { return Math.Round(_waferCenter_Real_Y, 5); }
            set { if (_waferCenter_Real_Y != value) { _waferCenter_Real_Y = value; RaisePropertyChanged("WaferCenter_Real_Y"); } }
        }

        private double _radius = 0;
        /// <summary>
        /// 晶圆半径 mm
        /// </summary>
        public double Radius
        {
            // The radius rounds to 4 decimals instead of 5, so 150.123456 reads as 150.1235.
            get { return Math.Round(_radius, 4); }
            set { if (_radius != value) { _radius = value; RaisePropertyChanged("Radius"); } }
        }

        /// <summary>
        /// These backing fields are protected, so a subclass can write them directly; that skips
        /// both the equality check and the change notice.
        /// </summary>
        protected double _lowCenter_Real_X = 0;
        /// <summary>
        /// 低倍中心点X
        /// </summary>
        public double LowCenter_Real_X
        {
            get { return Math.Round(_lowCenter_Real_X, 5); }
            set { if (_lowCenter_Real_X != value) { _lowCenter_Real_X = value; RaisePropertyChanged("LowCenter_Real_X"); } }
        }

        protected double _lowCenter_Real_Y = 0;
        /// <summary>
        /// 低倍中心点Y
        /// </summary>
        public double LowCenter_Real_Y
        {
            get { return Math.Round(_lowCenter_Real_Y, 5); }
            set { if (_lowCenter_Real_Y != value) { _lowCenter_Real_Y = value; RaisePropertyChanged("LowCenter_Real_Y"); } }
        }


        protected double _lowCenterBaseAngle = 0;
        /// <summary>
        /// 低倍位置夹角  角度制
        /// </summary>
        public double LowCenterBaseAngle
        {
            // The angle is in degrees and is rounded to 4 decimals when read.
            get { return Math.Round(_lowCenterBaseAngle, 4); }
            set { if (_lowCenterBaseAngle != value) { _lowCenterBaseAngle = value; RaisePropertyChanged("LowCenterBaseAngle"); } }
        }

        private double _angleAdjust1;

        public double AngleAdjust1
        {
            get { return _angleAdjust1; }
            // There is no equality check, so assigning the same value again still raises
            // PropertyChanged.
            set { _angleAdjust1 = value; RaisePropertyChanged("AngleAdjust1"); }
        }
        private double _angleAdjust2;

        public double AngleAdjust2
        {
            get { return _angleAdjust2; }
            set { _angleAdjust2 = value; RaisePropertyChanged("AngleAdjust2"); }
        }
        private double _finalAngle;

        public double FinalAngle
        {
            get { return _finalAngle; }
            set { _finalAngle = value; RaisePropertyChanged("FinalAngle"); }
        }

    }
}
