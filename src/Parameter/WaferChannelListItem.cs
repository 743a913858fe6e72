/*
 * Holds a recipe's wafer channel layout as a three-level tree: a list of channels, each with a
 * list of sub streets, each with a list of dies. WaferChannelListItem is the root and the only
 * level with a file name. It also carries the commands that add or remove sub streets in the
 * selected channel and dies in that channel's selected sub street. After each such change the
 * command renumbers SubIndex or DieNo from zero, and the row commands publish a
 * SubStreetRefreshEvent with the new row count. Each level tracks a selected child and a flag that
 * is recomputed from list membership whenever the selection changes. Clone copies the tree level
 * by level into new objects, but it copies no selections. Initial replaces the channel list with
 * seeded defaults.
 */
using System;
using System.Windows.Input;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Common.Command;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.WaferCalibration.Event;
using System.Xml.Serialization;
using Stylet;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    public class WaferChannelListItem : PropertyChangedBase, IRecipeParameter, ICimHelper
    {
        [XmlIgnore]
        [CimIgnore]
        public ICommand AddRowCommand { get; set; }

        [XmlIgnore]
        [CimIgnore]
        public ICommand DeleteRowCommand { get; set; }

        [XmlIgnore]
        [CimIgnore]
        public ICommand AddDieCommand { get; set; }

        [XmlIgnore]
        [CimIgnore]
        public ICommand DeleteDieCommand { get; set; }
        /// <summary>
        /// True only while SelectedWaferChannelItem is an element of WaferChannelList; its value
        /// comes from the SelectedWaferChannelItem setter.
        /// </summary>
        private bool _isChannelSelected = false;
        [XmlIgnore]
        [CimIgnore]
        public bool IsChannelSelected
        {
            get => _isChannelSelected;
            set
            {
                if (_isChannelSelected != value)
                {
                    _isChannelSelected = value;
                    OnPropertyChanged(nameof(IsChannelSelected));
                }
            }
        }

        /// <summary>
        /// The commands are created once per instance, so every clone and every deserialized copy
        /// gets its own set bound to itself.
        /// </summary>
        public WaferChannelListItem()
        {
            AddRowCommand = new DelegateCommand(AddRow);
            DeleteRowCommand = new DelegateCommand(DeleteRow);
            AddDieCommand = new DelegateCommand(AddDie);
            DeleteDieCommand = new DelegateCommand(DeleteDie);
            if (WaferChannelList.Count != 0)
            {
                SelectedWaferChannelItem = WaferChannelList[0];
            }
        }

        /// <summary>
        /// Works on whichever channel is currently selected. The new row goes at the end, and the
        /// loop then rewrites every SubIndex to its position. Example: rows 0 and 1 plus one add
        /// gives SubIndex 0, 1, 2, and the event carries 3.
        /// </summary>
        private void AddRow(object obj)
        {
            SubStreetItem sub = new SubStreetItem();
            SelectedWaferChannelItem.SubStreetList.SubStreetList.Add(sub);
            for (int i = 0; i < SelectedWaferChannelItem.SubStreetList.SubStreetList.Count; i++)
            {
                SelectedWaferChannelItem.SubStreetList.SubStreetList[i].SubIndex = i;
            }

            IoC.Get<IEventAggregator>().Publish(new SubStreetRefreshEvent(SelectedWaferChannelItem.SubStreetList.SubStreetList.Count));
        }

        private void DeleteRow(object obj)
        {
            // Removal happens only if the selected sub street really is in the list. On success,
            // the selection is replaced with a fresh item outside the list, so IsSubStreetSelected
            // turns false. Renumbering and the event still run when nothing was removed.
            SubStreetItem subStreetItem = SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem;
            if (SelectedWaferChannelItem.SubStreetList.SubStreetList.Remove(subStreetItem))
            {
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem = new SubStreetItem();
            }

            for (int i = 0; i < SelectedWaferChannelItem.SubStreetList.SubStreetList.Count; i++)
            {
                SelectedWaferChannelItem.SubStreetList.SubStreetList[i].SubIndex = i;
            }
            IoC.Get<IEventAggregator>().Publish(new SubStreetRefreshEvent(SelectedWaferChannelItem.SubStreetList.SubStreetList.Count));
        }

        /// <summary>
        /// The die goes into the selected sub street of the selected channel, and every DieNo is
        /// then reset to its position, so numbers stay 0..n-1 with no gaps.
        /// </summary>
        private void AddDie(object obj)
        {
            DieItem die = new DieItem();
            SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Add(die);
            for (int i = 0; i < SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Count; i++)
            {
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList[i].DieNo = i;
            }

        }

        private void DeleteDie(object obj)
        {
            // The selection is set to null only after a successful removal. DieList.Contains(null)
            // then makes IsDieSelected false. The surviving dies are renumbered from zero, so
            // deleting die 1 of 0, 1, 2 leaves 0, 1.
            DieItem dieItem = SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem;
            if (SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Remove(dieItem))
            {
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem = null;
            }

            for (int i = 0; i < SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Count; i++)
            {
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList[i].DieNo = i;
            }

        }

        /// <summary>
        /// The only collection serialized at this level; the selection and the commands are
        /// XmlIgnore.
        /// </summary>
        private ObservableCollectionExtension<WaferChannelItem> _waferChannelList = new ObservableCollectionExtension<WaferChannelItem>();

        public ObservableCollectionExtension<WaferChannelItem> WaferChannelList
        {
            get => _waferChannelList;
            set
            {
                if (_waferChannelList != value)
                {
                    _waferChannelList = value;
                    OnPropertyChanged(nameof(WaferChannelList));
                }
            }
        }

        /// <summary>
        /// Starts as a standalone item that is not in the list, so the row and die commands have a
        /// target before anything is selected.
        /// </summary>
        private WaferChannelItem _selectedWaferChannelItem = new WaferChannelItem();
        [XmlIgnore]
        [CimIgnore]
        public WaferChannelItem SelectedWaferChannelItem
        {
            get => _selectedWaferChannelItem;
            set
            {
                if (_selectedWaferChannelItem != value)
                {
                    _selectedWaferChannelItem = value;
                    OnPropertyChanged(nameof(SelectedWaferChannelItem));
                    // Membership is checked by Contains on the collection, so a value that is not
                    // one of the listed channels reports no selection.
                    IsChannelSelected = WaferChannelList.Contains(SelectedWaferChannelItem);
                }
            }
        }

        private int _selectedIndex = 0;
        [CimIgnore]
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // A -1 (no selection) is turned into 0 whenever channels exist, so the view always
                // keeps one channel selected. Example: with two channels, setting -1 stores 0 and
                // selects channel [0].
                if (value == -1 && _waferChannelList.Count > 0)
                {
                    value = 0;
                }

                _selectedIndex = value;

                // An index at or past the end is stored but selects nothing. Example: 5 with two
                // channels keeps the old SelectedWaferChannelItem. The change notification is
                // raised even if the value did not change.
                if (_selectedIndex != -1 && _waferChannelList != null && _waferChannelList.Count > 0)
                {
                    if (_selectedIndex < _waferChannelList.Count)
                    {
                        SelectedWaferChannelItem = _waferChannelList[_selectedIndex];
                    }
                }
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        /// <summary>
        /// Only the channel list is copied, each channel through its own Clone. The copy's
        /// selection stays the constructor's standalone item, and SelectedIndex stays 0 without
        /// being applied.
        /// </summary>
        public IRecipeParameter Clone()
        {
            WaferChannelListItem waferChannelListItem = new WaferChannelListItem();

            foreach (var item in _waferChannelList)
            {
                waferChannelListItem.WaferChannelList.Add(item.Clone() as WaferChannelItem);
            }
            return waferChannelListItem;
        }

        /// <summary>
        /// Clears the list and builds channelNum channels. Channel i gets ChannelType i and Angle
        /// 90*i, so the default two give 0 and 90. channelNum must be at least 1, because the last
        /// step reads WaferChannelList[0].
        /// </summary>
        public void Initial(int channelNum = 2)
        {
            WaferChannelList.Clear();
            for (int i = 0; i < channelNum; i++)
            {
                WaferChannelItem channel = new WaferChannelItem();
                channel.ChannelType = (SemiTermDef.EChannelType)i;
                channel.Angle = 90 * i;
                DieItem die = new DieItem();
                // Channel 0 is 3.98 wide by 4.025 high, and every later channel swaps the two, so
                // a third channel would also be 4.025 by 3.98 at 180. Each channel's single die
                // matches its block size.
                if (i == 0)
                {
                    channel.DieBlockWidth = 3.98;
                    channel.DieBlockHeight = 4.025;
                    die.Width = 3.98;
                    die.Height = 4.025;
                }
                else
                {
                    channel.DieBlockWidth = 4.025;
                    channel.DieBlockHeight = 3.98;
                    die.Width = 4.025;
                    die.Height = 3.980;
                }

                // Each seeded channel gets exactly one sub street with one die. The die is
                // preselected, and SubIndex and DieNo are left at 0.
                DieListItem dieList = new DieListItem();
                dieList.DieList.Add(die);
                dieList.SelectedDieItem = dieList.DieList[0];
                SubStreetItem subStreetItem = new SubStreetItem();
                subStreetItem.DieList = dieList;

                SubStreetListItem subStreetListItem = new SubStreetListItem();
                subStreetListItem.SubStreetList.Add(subStreetItem);
                channel.SubStreetList = subStreetListItem;
                WaferChannelList.Add(channel);
            }

            SelectedWaferChannelItem = WaferChannelList[0];
        }

        [CimIgnore]
        public string FileName { get { return "WaferChannelListItem.xml"; } }

        public void Write()
        {
        }

        /// <summary>
        /// Builds a CimPorperty from CimHelper.PorpertiesValue applied to this object and attaches
        /// the object itself; the child classes below repeat the same pattern.
        /// </summary>
        public CimPorperty GetPorperties()
        {
            CimHelper cimHelper = new CimHelper();
            CimPorperty cim = new CimPorperty();
            cim.Dic = cimHelper.PorpertiesValue(this);
            cim.Obj = this;
            return cim;
        }

    }

    /// <summary>
    /// One channel of the layout: its orientation angle, die block size, cutline width and sub
    /// street rows.
    /// </summary>
    public class WaferChannelItem : ViewModelBase, IRecipeParameter, ICimHelper
    {
        SemiTermDef.EChannelType _channelType = default(SemiTermDef.EChannelType);
        public SemiTermDef.EChannelType ChannelType
        {
            get => _channelType;
            set
            {
                if (_channelType != value)
                {
                    _channelType = value;
                    RaisePropertyChanged("ChannelType");
                }
            }
        }

        /// <summary>
        /// The default of -68 applies only to channels not built by Initial, which sets 90*i
        /// instead.
        /// </summary>
        private double _angle = -68;
        public double Angle
        {
            get => _angle;
            set
            {
                if (_angle != value)
                {
                    _angle = value;
                    RaisePropertyChanged("Angle");
                }
            }
        }

        private double _dieBlockWidth = 3.98;
        public double DieBlockWidth
        {
            get => _dieBlockWidth;
            set
            {
                if (_dieBlockWidth != value)
                {
                    _dieBlockWidth = value;

                    RaisePropertyChanged("DieBlockWidth");
                }
            }
        }

        private double _dieBlockHeight = 4.025;

        public double DieBlockHeight
        {
            get => _dieBlockHeight;
            set
            {
                if (_dieBlockHeight != value)
                {
                    _dieBlockHeight = value;
                    RaisePropertyChanged("DieBlockHeight");
                }
            }
        }

        private double _cutlineWidth = 0.07;
        public double CutlineWidth
        {
            get => _cutlineWidth;
            set
            {
                if (_cutlineWidth != value)
                {
                    _cutlineWidth = value;
                    RaisePropertyChanged("CutlineWidth");
                }
            }
        }
        private SubStreetListItem _subStreetList = new SubStreetListItem();

        public SubStreetListItem SubStreetList
        {
            get => _subStreetList;
            set
            {
                if (_subStreetList != value)
                {
                    _subStreetList = value;
                    RaisePropertyChanged(nameof(SubStreetList));
                }
            }
        }


        /// <summary>
        /// Copies the scalar fields directly and deep-copies the sub street tree. If the source
        /// list is null, the copy keeps its own default empty list.
        /// </summary>
        public IRecipeParameter Clone()
        {

            WaferChannelItem waferChannelItem = new WaferChannelItem();
            waferChannelItem.ChannelType = ChannelType;
            waferChannelItem.Angle = _angle;
            waferChannelItem.DieBlockHeight = _dieBlockHeight;
            waferChannelItem.DieBlockWidth = _dieBlockWidth;
            waferChannelItem.CutlineWidth = _cutlineWidth;
            if (_subStreetList != null)
            {
                waferChannelItem.SubStreetList = new SubStreetListItem();
                waferChannelItem.SubStreetList = _subStreetList.Clone() as SubStreetListItem;
            }
            return waferChannelItem;
        }


        [CimIgnore]
        public string FileName { get { return ""; } }

        public void Write()
        {
        }

        public CimPorperty GetPorperties()
        {
            CimHelper cimHelper = new CimHelper();
            CimPorperty cim = new CimPorperty();
            cim.Dic = cimHelper.PorpertiesValue(this);
            cim.Obj = this;
            return cim;
        }
    }

    /// <summary>
    /// Rows of one channel, plus the row currently chosen in the view. Only the collection is
    /// serialized.
    /// </summary>
    public class SubStreetListItem : ViewModelBase, IRecipeParameter, ICimHelper
    {

        private ObservableCollectionExtension<SubStreetItem> _subStreetList = new ObservableCollectionExtension<SubStreetItem>();
        /// <summary>
        /// A standalone item outside the list, so IsSubStreetSelected starts false until a listed
        /// row is chosen.
        /// </summary>
        private SubStreetItem _selectedSubStreetItem = new SubStreetItem();
        private bool _isSubStreetSelected = false;
        [XmlIgnore]
        [CimIgnore]
        public bool IsSubStreetSelected
        {
            get => _isSubStreetSelected;
            set
            {
                if (_isSubStreetSelected != value)
                {
                    _isSubStreetSelected = value;
                    RaisePropertyChanged(nameof(IsSubStreetSelected));
                }
            }
        }
        public ObservableCollectionExtension<SubStreetItem> SubStreetList
        {
            get => _subStreetList;
            set
            {
                if (_subStreetList != value)
                {
                    _subStreetList = value;
                    RaisePropertyChanged(nameof(SubStreetList));
                }
            }
        }
        [XmlIgnore]
        [CimIgnore]
        public SubStreetItem SelectedSubStreetItem
        {
            get => _selectedSubStreetItem;
            set
            {
                if (_selectedSubStreetItem != value)
                {
                    _selectedSubStreetItem = value;
                    RaisePropertyChanged(nameof(SelectedSubStreetItem));
                    // Recomputed on every selection change, so after DeleteRow swaps in a fresh
                    // item it reads false.
                    IsSubStreetSelected = SubStreetList.Contains(_selectedSubStreetItem);
                }
            }
        }

        /// <summary>
        /// Copies the rows only; the copy's selection is its own standalone item.
        /// </summary>
        public IRecipeParameter Clone()
        {

            SubStreetListItem subStreetListItem = new SubStreetListItem();

            foreach (var item in _subStreetList)
            {
                subStreetListItem.SubStreetList.Add(item.Clone() as SubStreetItem);
            }
            return subStreetListItem;
        }

        [CimIgnore]
        public string FileName { get { return ""; } }

        public void Write()
        {
        }

        public CimPorperty GetPorperties()
        {
            CimHelper cimHelper = new CimHelper();
            CimPorperty cim = new CimPorperty();
            cim.Dic = cimHelper.PorpertiesValue(this);
            cim.Obj = this;
            return cim;
        }
    }

    /// <summary>
    /// One sub street row: its position, its Y index, its dies, and whether it needs the city-wall
    /// cut.
    /// </summary>
    public class SubStreetItem : ViewModelBase, IRecipeParameter, ICimHelper
    {
        private int _subIndex = 0;
        public int SubIndex
        {
            get => _subIndex;
            set
            {
                if (_subIndex != value)
                {
                    _subIndex = value;
                    RaisePropertyChanged(nameof(SubIndex));
                }
            }
        }
        private double _index_y = 0;

        public double Index_Y
        {
            // Reads are rounded to four decimals while the field keeps full precision. Example: a
            // stored 1.234567 reads as 1.2346. The setter compares against the unrounded field.
            get => Math.Round(_index_y, 4);
            set
            {
                if (_index_y != value)
                {
                    _index_y = value;
                    RaisePropertyChanged(nameof(Index_Y));
                }
            }
        }

        private DieListItem _dieList = new DieListItem();

        public DieListItem DieList
        {
            get => _dieList;
            set
            {
                if (_dieList != value)
                {
                    _dieList = value;
                    RaisePropertyChanged(nameof(DieList));
                }
            }
        }

        private bool _isNeedCityWallCut = false;

        public bool IsNeedCityWallCut
        {
            get => _isNeedCityWallCut;
            set
            {
                if (_isNeedCityWallCut != value)
                {
                    _isNeedCityWallCut = value;
                    RaisePropertyChanged(nameof(IsNeedCityWallCut));
                }
            }
        }

        /// <summary>
        /// Copies the raw _index_y instead of the rounded Index_Y, so the clone keeps full
        /// precision. The die list is deep-copied through DieListItem.Clone.
        /// </summary>
        public IRecipeParameter Clone()
        {

            SubStreetItem subStreetItem = new SubStreetItem();
            subStreetItem.SubIndex = _subIndex;
            subStreetItem.Index_Y = _index_y;
            subStreetItem.IsNeedCityWallCut = _isNeedCityWallCut;

            if (_dieList != null)
            {
                subStreetItem.DieList = new DieListItem(); ;
                subStreetItem.DieList = _dieList.Clone() as DieListItem;

            }

            return subStreetItem;
        }

        [CimIgnore]
        public string FileName { get { return ""; } }

        public void Write()
        {
        }

        public CimPorperty GetPorperties()
        {
            CimHelper cimHelper = new CimHelper();
            CimPorperty cim = new CimPorperty();
            cim.Dic = cimHelper.PorpertiesValue(this);
            cim.Obj = this;
            return cim;
        }
    }

    /// <summary>
    /// Dies of one sub street, plus the die chosen in the view.
    /// </summary>
    public class DieListItem : ViewModelBase, IRecipeParameter, ICimHelper
    {
        private ObservableCollectionExtension<DieItem> _dieList = new ObservableCollectionExtension<DieItem>();
        /// <summary>
        /// A standalone die outside the list, so IsDieSelected starts false; DeleteDie later sets
        /// the selection to null.
        /// </summary>
        private DieItem _selectedDieItem = new DieItem();
        private bool _isDieSelected = false;
        [XmlIgnore]
        public bool IsDieSelected
        {
            get => _isDieSelected;
            set
            {
                if (_isDieSelected != value)
                {
                    _isDieSelected = value;
                    RaisePropertyChanged(nameof(IsDieSelected));
                }
            }
        }
        public ObservableCollectionExtension<DieItem> DieList
        {
            get => _dieList;
            set
            {
                if (_dieList != value)
                {
                    _dieList = value;
                    RaisePropertyChanged(nameof(DieList));
                }
            }
        }
        [XmlIgnore]
        [CimIgnore]
        public DieItem SelectedDieItem
        {
            get => _selectedDieItem;
            set
            {
                if (_selectedDieItem != value)
                {
                    _selectedDieItem = value;
                    RaisePropertyChanged(nameof(SelectedDieItem));
                    // Contains also handles null, giving false after DeleteDie clears the
                    // selection.
                    IsDieSelected = DieList.Contains(_selectedDieItem);
                }
            }
        }
        /// <summary>
        /// Copies the dies only; the copy keeps its own standalone selected die.
        /// </summary>
        public IRecipeParameter Clone()
        {
            DieListItem dieListItem = new DieListItem();

            foreach (var item in _dieList)
            {
                dieListItem.DieList.Add(item.Clone() as DieItem);
            }
            return dieListItem;
        }

        [CimIgnore]
        public string FileName { get { return ""; } }

        public void Write()
        {
        }

        public CimPorperty GetPorperties()
        {
            CimHelper cimHelper = new CimHelper();
            CimPorperty cim = new CimPorperty();
            cim.Dic = cimHelper.PorpertiesValue(this);
            cim.Obj = this;
            return cim;
        }
    }

    /// <summary>
    /// One die: its number within the row, its size and its X index. Defaults match channel 0's
    /// block size.
    /// </summary>
    public class DieItem : ViewModelBase, IRecipeParameter, ICimHelper
    {
        private int _dieNo = 0;

        public int DieNo
        {
            get => _dieNo;
            set
            {
                if (_dieNo != value)
                {
                    _dieNo = value;
                    RaisePropertyChanged(nameof(DieNo));
                }
            }
        }

        private double _width = 3.98;

        public double Width
        {
            // Like Index_Y, Width, Height and Index_X are rounded to four decimals only on read;
            // the stored fields are not changed.
            get => Math.Round(_width, 4);
            set
            {
                if (_width != value)
                {
                    _width = value;
                    RaisePropertyChanged(nameof(Width));
                }
            }
        }

        private double _height = 4.025;

        public double Height
        {
            get => Math.Round(_height, 4);
            set
            {
                if (_height != value)
                {
                    _height = value;
                    RaisePropertyChanged(nameof(Height));
                }
            }
        }

        private double _index_x = 0;

        public double Index_X
        {
            get => Math.Round(_index_x, 4);
            set
            {
                if (_index_x != value)
                {
                    _index_x = value;
                    RaisePropertyChanged(nameof(Index_X));
                }
            }
        }

        /// <summary>
        /// A new item with the same values, so it shares no PropertyChanged subscribers with the
        /// original.
        /// </summary>
        public IRecipeParameter Clone()
        {
            // Uses the raw fields, so the copy keeps full precision instead of the four-decimal
            // values the getters return.
            return new DieItem { DieNo = _dieNo, Width = _width, Height = _height, Index_X = _index_x };
        }

        [CimIgnore]
        public string FileName { get { return ""; } }

        public void Write()
        {
        }

        public CimPorperty GetPorperties()
        {
            CimHelper cimHelper = new CimHelper();
            CimPorperty cim = new CimPorperty();
            cim.Dic = cimHelper.PorpertiesValue(this);
            cim.Obj = this;
            return cim;
        }
    }
}
