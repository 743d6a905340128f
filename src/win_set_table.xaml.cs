/*
 * Lets the user choose, for each of nineteen equipment type keys, which catalog properties fill
 * ten table slots and ten quick-view slots, along with show-name and show-unit flags. All of these
 * are kept as strings at fixed positions in GlobalProjectData.UserSetItem.Data. Each type's
 * address array becomes a label-to-address map through GridCatalog.LabelOf. The constructor turns
 * saved addresses into labels on PropertyRow collections, and the grids offer those labels in
 * combo lists whose commits are checked against each row's options. Switching tabs commits pending
 * edits, stores the on-screen flags for the mode being left, rebinds every grid to the other
 * mode's rows and restores that mode's flags. OK_Click turns labels back into addresses, writes
 * both slot sets and all flags, marks the quick view as configured, and asks the main window to
 * refresh items of the types shown in its data grid.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GlobalProjectData = OBLELIX.Models.AppSettings.GlobalProjectData;

namespace OBLELIX
{
    /// <summary>
    /// Interaction logic for win_set_table.xaml
    /// </summary>
    public partial class tableSetWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Drawing items handed in by the caller. They are read only in OK_Click, to choose which
        /// items the main window's data grid refreshes.
        /// </summary>
        private List<DrawingItem> allItems;
        /// <summary>
        /// Decides which row collections are bound and which flag dictionary Capture/Apply use. It
        /// starts at Table and changes only in the tab-switch handler.
        /// </summary>
        private TableSettingMode _currentSettingMode = TableSettingMode.Table;
        /// <summary>
        /// Stays false until the constructor's last step, so tab SelectionChanged events raised
        /// while the XAML loads do not run the mode-switch logic against maps and rows that are not
        /// built yet.
        /// </summary>
        private bool _settingsInitialized;
        /// <summary>
        /// Set by the first invalid value of a bulk paste so that later invalid cells of the same
        /// paste skip the warning dialog. It is cleared again through the dispatcher.
        /// </summary>
        private bool _propertyPasteWarningPending;
        /// <summary>
        /// Raised by the flag property setters, and only when a flag actually changes value.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;


        /// <summary>
        /// Catalog addresses a prli slot may choose from. BuildIndexMap keeps only addresses with a
        /// non-blank label, and when two addresses share a label the earlier one in this array
        /// wins, so reordering entries can change which address is saved.
        /// </summary>
        public static readonly int[] PrliPropertyAddresses =
        [
            3, 4, 7, 8, 9, 5, 10, 11, 216, 12,
            316, 13, 352, 353, 14, 15, 16, 17, 18, 54,
            342, 341, 20, 21, 25, 26, 23, 22, 24, 27,
            28, 29, 31, 32, 33, 35, 36, 41, 42, 40,
            38, 39, 43, 44, 45, 46, 47, 48, 49, 51,
            52, 53, 324, 321, 322, 323, 325, 85, 88, 89,
            102, 105
        ];

        /// <summary>
        /// Candidate addresses for prnn. The same filtering applies: blank labels are dropped and
        /// the first address of a repeated label is kept.
        /// </summary>
        public static readonly int[] PrnnPropertyAddresses =
        [
            3, 4, 7, 8, 9, 5, 10, 11, 216, 12,
            316, 13, 352, 353, 14, 15, 16, 17, 18, 20,
            21, 25, 26, 23, 22, 24, 27, 28, 29, 31,
            32, 33, 35, 36, 37, 38, 39, 40, 41, 42,
            43, 44
        ];

        /// <summary>
        /// Holds the same addresses as BranPropertyAddresses. The two types still get separate maps
        /// because labels are looked up per type key.
        /// </summary>
        public static readonly int[] BatlPropertyAddresses =
        [
            201, 1104, 1105, 1106, 999, 1000, 1001, 995, 996, 997,
            998
        ];

        /// <summary>
        /// Candidate addresses for pump. Its options list is built from whichever of these have a
        /// catalog label for "pump".
        /// </summary>
        public static readonly int[] PumpPropertyAddresses =
        [
            201, 1104, 1105, 1106, 1123, 1110, 1111, 1112, 1116, 1117,
            1118, 1119, 1133, 1134, 1135, 1136, 1137, 1138, 1139, 1140,
            1141, 1142, 1152, 1153, 1154, 1155, 1156, 1157, 1158, 1159,
            1160, 991, 992, 999, 1000, 1001, 996, 997, 998, 1108,
            1109, 1113, 1114, 1115, 1121, 1122, 1124, 1125
        ];

        public static readonly int[] BranPropertyAddresses =
        [
            201, 1104, 1105, 1106, 999, 1000, 1001, 995, 996, 997,
            998
        ];

        /// <summary>
        /// Candidate addresses for vdru. ColuPropertyAddresses holds the same list, and
        /// HdruPropertyAddresses differs only by lacking 994.
        /// </summary>
        public static readonly int[] VdruPropertyAddresses =
        [
            201, 1109, 994, 999, 1000, 1001, 996, 997, 998, 1111,
            1112, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 1010, 1011
        ];

        public static readonly int[] HdruPropertyAddresses =
        [
            201, 1109, 999, 1000, 1001, 996, 997, 998, 1111, 1112,
            1003, 1004, 1005, 1006, 1007, 1008, 1009, 1010, 1011
        ];

        public static readonly int[] ColuPropertyAddresses =
        [
            201, 1109, 994, 999, 1000, 1001, 996, 997, 998, 1111,
            1112, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 1010, 1011
        ];

        public static readonly int[] CompPropertyAddresses =
        [
            201, 1101, 1102, 1103, 1104, 1105, 1106, 1133, 1134, 1135,
            1136, 1137, 1138, 1139, 1140, 1141, 1142, 1152, 1153, 1154,
            1155, 1156, 1157, 1158, 1159, 1160, 981, 982, 983, 1001,
            996, 997, 998, 1108, 1109, 1127, 1126, 1121, 1122, 1124,
            1125
        ];

        public static readonly int[] HetsPropertyAddresses =
        [
            201, 1104, 1105, 1106, 991, 981, 982, 983, 1001, 996,
            997, 998, 1107, 1109, 1114, 1115
        ];

        public static readonly int[] HexrPropertyAddresses =
        [
            201, 1104, 1105, 1106, 1204, 1205, 1206, 1993, 1994, 994,
            995, 996, 997, 998, 999, 1000, 1001, 991, 992, 971,
            972, 981, 982, 983, 1107, 1109, 1114, 1115, 1207, 1209,
            1214, 1215
        ];

        /// <summary>
        /// Candidate addresses for tank. Like every array here, it only limits what the combo
        /// offers; saved data is re-checked against the resulting labels when loaded.
        /// </summary>
        public static readonly int[] TankPropertyAddresses =
        [
            201, 1109, 994, 981, 982, 983, 999, 1000, 1001, 996,
            997, 998, 1111, 1112, 1003, 1004, 1005, 1006, 1007, 1008,
            1009, 1010, 1011
        ];

        public static readonly int[] CvlvPropertyAddresses =
        [
            201, 1104, 1105, 1106, 1133, 1134, 1135, 1136, 1137, 1138,
            1139, 1140, 1141, 1142, 1152, 1153, 1154, 1155, 1156, 1157,
            1158, 1159, 1160, 991, 993, 994, 995, 996, 997, 998,
            999, 1000, 1001, 1107, 1108, 1109, 1110, 1111, 1112, 1113,
            1114, 1121, 1122, 1123, 1124, 1125
        ];

        public static readonly int[] FlowPropertyAddresses =
        [
            201, 1104, 1105, 1106, 1133, 1134, 1135, 1136, 1137, 1138,
            1139, 1140, 1141, 1142, 1152, 1153, 1154, 1155, 1156, 1157,
            1158, 1159, 1160, 991, 993, 994, 995, 996, 997, 998,
            999, 1000, 1001, 1107, 1109, 1114, 1115
        ];

        public static readonly int[] MvlvPropertyAddresses =
        [
            201, 1104, 1105, 1106, 1133, 1134, 1135, 1136, 1137, 1138,
            1139, 1140, 1141, 1142, 1152, 1153, 1154, 1155, 1156, 1157,
            1158, 1159, 1160, 993, 994, 995, 996, 997, 998, 999,
            1000, 1001, 1107, 1108, 1109, 1110, 1111, 1112, 1113, 1114,
            1121, 1122, 1123, 1124, 1125
        ];

        public static readonly int[] ChekPropertyAddresses =
        [
            201, 1104, 1105, 1106, 1133, 1134, 1135, 1136, 1137, 1138,
            1139, 1140, 1141, 1142, 1152, 1153, 1154, 1155, 1156, 1157,
            1158, 1159, 1160, 993, 994, 995, 996, 997, 998, 999,
            1000, 1001, 1107, 1109, 1114, 1115
        ];

        public static readonly int[] StraPropertyAddresses =
        [
            201, 1104, 1105, 1106, 1133, 1134, 1135, 1136, 1137, 1138,
            1139, 1140, 1141, 1142, 1152, 1153, 1154, 1155, 1156, 1157,
            1158, 1159, 1160, 991, 993, 994, 995, 996, 997, 998,
            999, 1000, 1001, 1107, 1109, 1114, 1115
        ];

        public static readonly int[] ReduPropertyAddresses =
        [
            201, 1104, 1105, 1106, 991, 993, 994, 995, 996, 997,
            998, 1000, 1001
        ];

        /// <summary>
        /// The opcc type has only five candidates, so its combo offers at most six entries once
        /// "&lt;empty&gt;" is added in front.
        /// </summary>
        public static readonly int[] OpccPropertyAddresses =
        [
            457, 11, 14, 19, 203
        ];

        /// <summary>
        /// Label-to-address maps built in the constructor from the arrays above. Their keys, after
        /// "&lt;empty&gt;", become the combo options, and OK_Click uses them to turn a chosen label
        /// back into an address. Being assigned only in the constructor, they must exist before
        /// GetTypeSettingsConfigs or LoadRowsFromData runs.
        /// </summary>
        private readonly Dictionary<string, int> PrliIndexMap;
        private readonly Dictionary<string, int> PrnnIndexMap;
        private readonly Dictionary<string, int> BatlIndexMap;
        private readonly Dictionary<string, int> PumpIndexMap;
        private readonly Dictionary<string, int> BranIndexMap;
        private readonly Dictionary<string, int> VdruIndexMap;
        private readonly Dictionary<string, int> HdruIndexMap;
        private readonly Dictionary<string, int> ColuIndexMap;
        private readonly Dictionary<string, int> CompIndexMap;
        private readonly Dictionary<string, int> HetsIndexMap;
        private readonly Dictionary<string, int> HexrIndexMap;
        private readonly Dictionary<string, int> TankIndexMap;
        private readonly Dictionary<string, int> CvlvIndexMap;
        private readonly Dictionary<string, int> FlowIndexMap;
        private readonly Dictionary<string, int> MvlvIndexMap;
        private readonly Dictionary<string, int> ChekIndexMap;
        private readonly Dictionary<string, int> ReduIndexMap;
        private readonly Dictionary<string, int> StraIndexMap;
        private readonly Dictionary<string, int> OpccIndexMap;


        /// <summary>
        /// Show-name flag for prli in whichever mode is active. This and the similar properties
        /// below hold only the on-screen state, while _tableDisplayOptions and
        /// _quickViewDisplayOptions keep each mode's own copy.
        /// </summary>
        private bool _PrlitempIsProperty;
        public bool PrlitempIsProperty
        {
            get => _PrlitempIsProperty;
            set
            {
                // Notifying only on a real change means ApplyCurrentDisplayOptionsToUi raises
                // nothing for flags that are equal in both modes.
                if (_PrlitempIsProperty != value)
                {
                    _PrlitempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrlitempIsProperty)));
                }
            }
        }

        /// <summary>
        /// Show-unit flag for prli. GetCurrentDisplayOptions reads it as ShowUnit and
        /// SetCurrentDisplayOptions writes it from showUnit.
        /// </summary>
        private bool _PrlitempIsUnit;
        public bool PrlitempIsUnit
        {
            get => _PrlitempIsUnit;
            set
            {
                if (_PrlitempIsUnit != value)
                {
                    _PrlitempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrlitempIsUnit)));
                }
            }
        }

        private bool _PrnntempIsProperty;
        public bool PrnntempIsProperty
        {
            get => _PrnntempIsProperty;
            set
            {
                if (_PrnntempIsProperty != value)
                {
                    _PrnntempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrnntempIsProperty)));
                }
            }
        }

        private bool _PrnntempIsUnit;
        public bool PrnntempIsUnit
        {
            get => _PrnntempIsUnit;
            set
            {
                if (_PrnntempIsUnit != value)
                {
                    _PrnntempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrnntempIsUnit)));
                }
            }
        }

        private bool _BatltempIsProperty;
        public bool BatltempIsProperty
        {
            get => _BatltempIsProperty;
            set
            {
                if (_BatltempIsProperty != value)
                {
                    _BatltempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatltempIsProperty)));
                }
            }
        }

        private bool _BatltempIsUnit;
        public bool BatltempIsUnit
        {
            get => _BatltempIsUnit;
            set
            {
                if (_BatltempIsUnit != value)
                {
                    _BatltempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatltempIsUnit)));
                }
            }
        }

        /// <summary>
        /// Pump flags follow the same pattern: the IsProperty flag is the ShowName half and the
        /// IsUnit flag is the ShowUnit half of the type's tuple.
        /// </summary>
        private bool _PumptempIsProperty;
        public bool PumptempIsProperty
        {
            get => _PumptempIsProperty;
            set
            {
                if (_PumptempIsProperty != value)
                {
                    _PumptempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PumptempIsProperty)));
                }
            }
        }

        private bool _PumptempIsUnit;
        public bool PumptempIsUnit
        {
            get => _PumptempIsUnit;
            set
            {
                if (_PumptempIsUnit != value)
                {
                    _PumptempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PumptempIsUnit)));
                }
            }
        }

        private bool _BrantempIsProperty;
        public bool BrantempIsProperty
        {
            get => _BrantempIsProperty;
            set
            {
                if (_BrantempIsProperty != value)
                {
                    _BrantempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BrantempIsProperty)));
                }
            }
        }

        private bool _BrantempIsUnit;
        public bool BrantempIsUnit
        {
            get => _BrantempIsUnit;
            set
            {
                if (_BrantempIsUnit != value)
                {
                    _BrantempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BrantempIsUnit)));
                }
            }
        }

        private bool _VdrutempIsProperty;
        public bool VdrutempIsProperty
        {
            get => _VdrutempIsProperty;
            set
            {
                if (_VdrutempIsProperty != value)
                {
                    _VdrutempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VdrutempIsProperty)));
                }
            }
        }

        private bool _VdrutempIsUnit;
        public bool VdrutempIsUnit
        {
            get => _VdrutempIsUnit;
            set
            {
                if (_VdrutempIsUnit != value)
                {
                    _VdrutempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VdrutempIsUnit)));
                }
            }
        }

        private bool _HdrutempIsProperty;
        public bool HdrutempIsProperty
        {
            get => _HdrutempIsProperty;
            set
            {
                if (_HdrutempIsProperty != value)
                {
                    _HdrutempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HdrutempIsProperty)));
                }
            }
        }

        private bool _HdrutempIsUnit;
        public bool HdrutempIsUnit
        {
            get => _HdrutempIsUnit;
            set
            {
                if (_HdrutempIsUnit != value)
                {
                    _HdrutempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HdrutempIsUnit)));
                }
            }
        }

        private bool _ColutempIsProperty;
        public bool ColutempIsProperty
        {
            get => _ColutempIsProperty;
            set
            {
                if (_ColutempIsProperty != value)
                {
                    _ColutempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColutempIsProperty)));
                }
            }
        }

        private bool _ColutempIsUnit;
        public bool ColutempIsUnit
        {
            get => _ColutempIsUnit;
            set
            {
                if (_ColutempIsUnit != value)
                {
                    _ColutempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColutempIsUnit)));
                }
            }
        }

        private bool _ComptempIsProperty;
        public bool ComptempIsProperty
        {
            get => _ComptempIsProperty;
            set
            {
                if (_ComptempIsProperty != value)
                {
                    _ComptempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ComptempIsProperty)));
                }
            }
        }

        private bool _ComptempIsUnit;
        public bool ComptempIsUnit
        {
            get => _ComptempIsUnit;
            set
            {
                if (_ComptempIsUnit != value)
                {
                    _ComptempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ComptempIsUnit)));
                }
            }
        }

        private bool _HetstempIsProperty;
        public bool HetstempIsProperty
        {
            get => _HetstempIsProperty;
            set
            {
                if (_HetstempIsProperty != value)
                {
                    _HetstempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HetstempIsProperty)));
                }
            }
        }

        private bool _HetstempIsUnit;
        public bool HetstempIsUnit
        {
            get => _HetstempIsUnit;
            set
            {
                if (_HetstempIsUnit != value)
                {
                    _HetstempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HetstempIsUnit)));
                }
            }
        }

        private bool _HexrtempIsProperty;
        public bool HexrtempIsProperty
        {
            get => _HexrtempIsProperty;
            set
            {
                if (_HexrtempIsProperty != value)
                {
                    _HexrtempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HexrtempIsProperty)));
                }
            }
        }

        private bool _HexrtempIsUnit;
        public bool HexrtempIsUnit
        {
            get => _HexrtempIsUnit;
            set
            {
                if (_HexrtempIsUnit != value)
                {
                    _HexrtempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HexrtempIsUnit)));
                }
            }
        }

        /// <summary>
        /// Tank flags, swapped between modes by the Capture/Apply pair just like the other types.
        /// </summary>
        private bool _TanktempIsProperty;
        public bool TanktempIsProperty
        {
            get => _TanktempIsProperty;
            set
            {
                if (_TanktempIsProperty != value)
                {
                    _TanktempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TanktempIsProperty)));
                }
            }
        }

        private bool _TanktempIsUnit;
        public bool TanktempIsUnit
        {
            get => _TanktempIsUnit;
            set
            {
                if (_TanktempIsUnit != value)
                {
                    _TanktempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TanktempIsUnit)));
                }
            }
        }

        private bool _CvlvtempIsProperty;
        public bool CvlvtempIsProperty
        {
            get => _CvlvtempIsProperty;
            set
            {
                if (_CvlvtempIsProperty != value)
                {
                    _CvlvtempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CvlvtempIsProperty)));
                }
            }
        }

        private bool _CvlvtempIsUnit;
        public bool CvlvtempIsUnit
        {
            get => _CvlvtempIsUnit;
            set
            {
                if (_CvlvtempIsUnit != value)
                {
                    _CvlvtempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CvlvtempIsUnit)));
                }
            }
        }

        private bool _FlowtempIsProperty;
        public bool FlowtempIsProperty
        {
            get => _FlowtempIsProperty;
            set
            {
                if (_FlowtempIsProperty != value)
                {
                    _FlowtempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowtempIsProperty)));
                }
            }
        }

        private bool _FlowtempIsUnit;
        public bool FlowtempIsUnit
        {
            get => _FlowtempIsUnit;
            set
            {
                if (_FlowtempIsUnit != value)
                {
                    _FlowtempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowtempIsUnit)));
                }
            }
        }

        private bool _MvlvtempIsProperty;
        public bool MvlvtempIsProperty
        {
            get => _MvlvtempIsProperty;
            set
            {
                if (_MvlvtempIsProperty != value)
                {
                    _MvlvtempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MvlvtempIsProperty)));
                }
            }
        }

        private bool _MvlvtempIsUnit;
        public bool MvlvtempIsUnit
        {
            get => _MvlvtempIsUnit;
            set
            {
                if (_MvlvtempIsUnit != value)
                {
                    _MvlvtempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MvlvtempIsUnit)));
                }
            }
        }

        private bool _ChektempIsProperty;
        public bool ChektempIsProperty
        {
            get => _ChektempIsProperty;
            set
            {
                if (_ChektempIsProperty != value)
                {
                    _ChektempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChektempIsProperty)));
                }
            }
        }

        private bool _ChektempIsUnit;
        public bool ChektempIsUnit
        {
            get => _ChektempIsUnit;
            set
            {
                if (_ChektempIsUnit != value)
                {
                    _ChektempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChektempIsUnit)));
                }
            }
        }

        private bool _StratempIsProperty;
        public bool StratempIsProperty
        {
            get => _StratempIsProperty;
            set
            {
                if (_StratempIsProperty != value)
                {
                    _StratempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StratempIsProperty)));
                }
            }
        }

        private bool _StratempIsUnit;
        public bool StratempIsUnit
        {
            get => _StratempIsUnit;
            set
            {
                if (_StratempIsUnit != value)
                {
                    _StratempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StratempIsUnit)));
                }
            }
        }

        private bool _RedutempIsProperty;
        public bool RedutempIsProperty
        {
            get => _RedutempIsProperty;
            set
            {
                if (_RedutempIsProperty != value)
                {
                    _RedutempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RedutempIsProperty)));
                }
            }
        }

        private bool _RedutempIsUnit;
        public bool RedutempIsUnit
        {
            get => _RedutempIsUnit;
            set
            {
                if (_RedutempIsUnit != value)
                {
                    _RedutempIsUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RedutempIsUnit)));
                }
            }
        }

        /// <summary>
        /// opcc has only a show-name flag. GetCurrentDisplayOptions reports its ShowUnit as false
        /// and SetCurrentDisplayOptions ignores the unit value, so a captured opcc entry always has
        /// ShowUnit false.
        /// </summary>
        private bool _OpcctempIsProperty;
        public bool OpcctempIsProperty
        {
            get => _OpcctempIsProperty;
            set
            {
                if (_OpcctempIsProperty != value)
                {
                    _OpcctempIsProperty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OpcctempIsProperty)));
                }
            }
        }

        /// <summary>
        /// Builds a new list on every call, pairing each type key with its table base index, its
        /// two row collections and its index map. Bases step by 15 from 701 to 971. From each base,
        /// +0 and +1 hold the show flags, +2 is read by OK_Click as the group visibility entry, and
        /// +3 to +12 are the ten table slots; the quick view uses the same layout 1000 higher. It
        /// reads the index map fields, so it must run after the constructor assigns them.
        /// </summary>
        private List<TypeSettingsConfig> GetTypeSettingsConfigs() => new()
        {
            new TypeSettingsConfig("prli", 701, PrliRows, QuickPrliRows, PrliIndexMap),
            new TypeSettingsConfig("prnn", 716, PrnnRows, QuickPrnnRows, PrnnIndexMap),
            new TypeSettingsConfig("batl", 731, BatlRows, QuickBatlRows, BatlIndexMap),
            new TypeSettingsConfig("pump", 746, PumpRows, QuickPumpRows, PumpIndexMap),
            new TypeSettingsConfig("bran", 761, BranRows, QuickBranRows, BranIndexMap),
            new TypeSettingsConfig("vdru", 776, VdruRows, QuickVdruRows, VdruIndexMap),
            new TypeSettingsConfig("hdru", 791, HdruRows, QuickHdruRows, HdruIndexMap),
            new TypeSettingsConfig("colu", 806, ColuRows, QuickColuRows, ColuIndexMap),
            new TypeSettingsConfig("comp", 821, CompRows, QuickCompRows, CompIndexMap),
            new TypeSettingsConfig("hets", 836, HetsRows, QuickHetsRows, HetsIndexMap),
            new TypeSettingsConfig("hexr", 851, HexrRows, QuickHexrRows, HexrIndexMap),
            new TypeSettingsConfig("tank", 866, TankRows, QuickTankRows, TankIndexMap),
            new TypeSettingsConfig("cvlv", 881, CvlvRows, QuickCvlvRows, CvlvIndexMap),
            new TypeSettingsConfig("flow", 896, FlowRows, QuickFlowRows, FlowIndexMap),
            new TypeSettingsConfig("mvlv", 911, MvlvRows, QuickMvlvRows, MvlvIndexMap),
            new TypeSettingsConfig("chek", 926, ChekRows, QuickChekRows, ChekIndexMap),
            new TypeSettingsConfig("stra", 941, StraRows, QuickStraRows, StraIndexMap),
            new TypeSettingsConfig("redu", 956, ReduRows, QuickReduRows, ReduIndexMap),
            new TypeSettingsConfig("opcc", 971, OpccRows, QuickOpccRows, OpccIndexMap)
        };


        public ObservableCollection<PropertyRow> PrliRows { get; } = [];
        public ObservableCollection<PropertyRow> PrnnRows { get; } = [];
        public ObservableCollection<PropertyRow> BatlRows { get; } = [];
        public ObservableCollection<PropertyRow> PumpRows { get; } = [];
        public ObservableCollection<PropertyRow> BranRows { get; } = [];
        public ObservableCollection<PropertyRow> VdruRows { get; } = [];
        public ObservableCollection<PropertyRow> HdruRows { get; } = [];
        public ObservableCollection<PropertyRow> ColuRows { get; } = [];
        public ObservableCollection<PropertyRow> CompRows { get; } = [];
        public ObservableCollection<PropertyRow> HetsRows { get; } = [];
        public ObservableCollection<PropertyRow> HexrRows { get; } = [];
        public ObservableCollection<PropertyRow> TankRows { get; } = [];
        public ObservableCollection<PropertyRow> CvlvRows { get; } = [];
        public ObservableCollection<PropertyRow> FlowRows { get; } = [];
        public ObservableCollection<PropertyRow> MvlvRows { get; } = [];
        public ObservableCollection<PropertyRow> ChekRows { get; } = [];
        public ObservableCollection<PropertyRow> ReduRows { get; } = [];
        public ObservableCollection<PropertyRow> StraRows { get; } = [];
        public ObservableCollection<PropertyRow> OpccRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickPrliRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickPrnnRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickBatlRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickPumpRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickBranRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickVdruRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickHdruRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickColuRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickCompRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickHetsRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickHexrRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickTankRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickCvlvRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickFlowRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickMvlvRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickChekRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickStraRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickReduRows { get; } = [];
        public ObservableCollection<PropertyRow> QuickOpccRows { get; } = [];


        /// <summary>
        /// One slot in a property grid. It carries both the label the user sees and the data
        /// position it is saved to.
        /// </summary>
        public class PropertyRow
        {
            /// <summary>
            /// Absolute position in UserSetItem.Data that this row saves to. For quick-view rows it
            /// is always in the quick-view range, even when the values were seeded from table
            /// slots.
            /// </summary>
            public int Index { get; set; }
            /// <summary>
            /// Slot number 1 to 10 shown in the read-only No column.
            /// </summary>
            public int SrNumber { get; set; }
            /// <summary>
            /// Combo choices: "&lt;empty&gt;" followed by the type's labels. All ten rows of one
            /// type and mode share the same list instance.
            /// </summary>
            public List<string> Options { get; set; } = new();
            /// <summary>
            /// The chosen label or "&lt;empty&gt;". On save, null, blank, "&lt;empty&gt;" or a
            /// label missing from the type's map is written as "&lt;empty&gt;".
            /// </summary>
            public string? Value { get; set; }
        }

        /// <summary>
        /// Table and QuickView edit separate slot sets and flag dictionaries. Selecting the tab at
        /// index 1 switches to QuickView.
        /// </summary>
        private enum TableSettingMode
        {
            Table,
            QuickView
        }

        /// <summary>
        /// Table-mode flags per type key, compared case-insensitively. The constructor fills an
        /// entry for every type, so the indexer reads in OK_Click cannot miss.
        /// </summary>
        private readonly Dictionary<string, (bool ShowName, bool ShowUnit)> _tableDisplayOptions =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Quick-view flags per type key. When the quick view has never been configured, each entry
        /// starts as a copy of the table flags.
        /// </summary>
        private readonly Dictionary<string, (bool ShowName, bool ShowUnit)> _quickViewDisplayOptions =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bundles what the load, capture, apply and save loops need for one type, so those loops
        /// walk a single list instead of nineteen cases.
        /// </summary>
        private sealed class TypeSettingsConfig
        {
            public string TypeKey { get; }
            public int TableBaseIndex { get; }
            /// <summary>
            /// For example, prli's base 701 gives 1701, so its quick-view flags sit at 1701 and
            /// 1702, its marker at 1703 and its slots at 1704 to 1713.
            /// </summary>
            public int QuickViewBaseIndex => TableBaseIndex + 1000;
            public ObservableCollection<PropertyRow> TableRows { get; }
            public ObservableCollection<PropertyRow> QuickViewRows { get; }
            public Dictionary<string, int> IndexMap { get; }

            public TypeSettingsConfig(
                string typeKey,
                int tableBaseIndex,
                ObservableCollection<PropertyRow> tableRows,
                ObservableCollection<PropertyRow> quickViewRows,
                Dictionary<string, int> indexMap)
            {
                TypeKey = typeKey;
                TableBaseIndex = tableBaseIndex;
                TableRows = tableRows;
                QuickViewRows = quickViewRows;
                IndexMap = indexMap;
            }
        }

        /// <summary>
        /// The order of steps matters. The catalog must be loaded before BuildIndexMap calls
        /// GridCatalog.LabelOf, the maps must exist before rows and configs use them, grids need
        /// columns before rows are bound, and _settingsInitialized is set last so earlier tab
        /// events are ignored.
        /// </summary>
        public tableSetWindow(List<DrawingItem> allItems)
        {
            // Pre-load the grid catalog so per-type dropdown lists read from memory.
            GridCatalogDefaults.EnsureLoaded();

            // Creates the named grids and tabs used below. Any tab SelectionChanged raised here is
            // absorbed by the _settingsInitialized guard.
            InitializeComponent();

            PrliIndexMap = BuildIndexMap("prli", PrliPropertyAddresses);
            PrnnIndexMap = BuildIndexMap("prnn", PrnnPropertyAddresses);
            BatlIndexMap = BuildIndexMap("batl", BatlPropertyAddresses);
            PumpIndexMap = BuildIndexMap("pump", PumpPropertyAddresses);
            BranIndexMap = BuildIndexMap("bran", BranPropertyAddresses);
            VdruIndexMap = BuildIndexMap("vdru", VdruPropertyAddresses);
            HdruIndexMap = BuildIndexMap("hdru", HdruPropertyAddresses);
            ColuIndexMap = BuildIndexMap("colu", ColuPropertyAddresses);
            CompIndexMap = BuildIndexMap("comp", CompPropertyAddresses);
            HetsIndexMap = BuildIndexMap("hets", HetsPropertyAddresses);
            HexrIndexMap = BuildIndexMap("hexr", HexrPropertyAddresses);
            TankIndexMap = BuildIndexMap("tank", TankPropertyAddresses);
            CvlvIndexMap = BuildIndexMap("cvlv", CvlvPropertyAddresses);
            FlowIndexMap = BuildIndexMap("flow", FlowPropertyAddresses);
            MvlvIndexMap = BuildIndexMap("mvlv", MvlvPropertyAddresses);
            ChekIndexMap = BuildIndexMap("chek", ChekPropertyAddresses);
            StraIndexMap = BuildIndexMap("stra", StraPropertyAddresses);
            ReduIndexMap = BuildIndexMap("redu", ReduPropertyAddresses);
            OpccIndexMap = BuildIndexMap("opcc", OpccPropertyAddresses);

            WinHelper.SetGlobalWindowOpenPosition(System.Windows.Application.Current.MainWindow, this, 405);
            this.allItems = allItems;
            // Reads slots and flags from project data. LoadDisplayOptionsFromData fills both flag
            // dictionaries, which ApplyCurrentDisplayOptionsToUi reads a few steps later.
            LoadRowsFromData();
            LoadDisplayOptionsFromData();
            DataContext = this;
            InitializePropertyGrids();
            // Starts in table mode, so the first binding and the first flags pushed to the screen
            // are the table's.
            _currentSettingMode = TableSettingMode.Table;
            BindRowsForCurrentMode();
            ApplyCurrentDisplayOptionsToUi();
            _settingsInitialized = true;
        }

        /// <summary>
        /// Pairs each address with its catalog label for the type, drops blank labels, groups by
        /// label and keeps the first address of each group. For example, if addresses 3 and 4 both
        /// had label L in that order, L maps to 3: a saved 4 still loads as L but is saved back as
        /// 3. Keys are compared case-sensitively, which is why the commit handler stores the list's
        /// exact spelling.
        /// </summary>
        private Dictionary<string, int> BuildIndexMap(string typeKey, int[] propertyAddresses)
        {
            return
                propertyAddresses
                .Select(addr => new
                {
                    Addr = addr,
                    Label = GridCatalog.LabelOf(typeKey, addr)
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Label))
                .GroupBy(x => x.Label)
                .ToDictionary(g => g.Key, g => g.First().Addr);
        }

        /// <summary>
        /// Fills ten table rows and ten quick-view rows per type from UserSetItem.Data, turning
        /// stored addresses into labels.
        /// </summary>
        private void LoadRowsFromData()
        {
            // Start and End are each type's table base +3 and +12 written out by hand. The Options
            // list is built once per type and shared by its ten table rows.
            var definitions = new (string TypeKey, int Start, int End, ICollection<PropertyRow> Rows, List<string> Options)[]
            {
                ("prli", 704, 713, PrliRows, new List<string> { "<empty>" }.Concat(PrliIndexMap.Keys).ToList()),
                ("prnn", 719, 728, PrnnRows, new List<string> { "<empty>" }.Concat(PrnnIndexMap.Keys).ToList()),
                ("batl", 734, 743, BatlRows, new List<string> { "<empty>" }.Concat(BatlIndexMap.Keys).ToList()),
                ("pump", 749, 758, PumpRows, new List<string> { "<empty>" }.Concat(PumpIndexMap.Keys).ToList()),
                ("bran", 764, 773, BranRows, new List<string> { "<empty>" }.Concat(BranIndexMap.Keys).ToList()),
                ("vdru", 779, 788, VdruRows, new List<string> { "<empty>" }.Concat(VdruIndexMap.Keys).ToList()),
                ("hdru", 794, 803, HdruRows, new List<string> { "<empty>" }.Concat(HdruIndexMap.Keys).ToList()),
                ("colu", 809, 818, ColuRows, new List<string> { "<empty>" }.Concat(ColuIndexMap.Keys).ToList()),
                ("comp", 824, 833, CompRows, new List<string> { "<empty>" }.Concat(CompIndexMap.Keys).ToList()),
                ("hets", 839, 848, HetsRows, new List<string> { "<empty>" }.Concat(HetsIndexMap.Keys).ToList()),
                ("hexr", 854, 863, HexrRows, new List<string> { "<empty>" }.Concat(HexrIndexMap.Keys).ToList()),
                ("tank", 869, 878, TankRows, new List<string> { "<empty>" }.Concat(TankIndexMap.Keys).ToList()),
                ("cvlv", 884, 893, CvlvRows, new List<string> { "<empty>" }.Concat(CvlvIndexMap.Keys).ToList()),
                ("flow", 899, 908, FlowRows, new List<string> { "<empty>" }.Concat(FlowIndexMap.Keys).ToList()),
                ("mvlv", 914, 923, MvlvRows, new List<string> { "<empty>" }.Concat(MvlvIndexMap.Keys).ToList()),
                ("chek", 929, 938, ChekRows, new List<string> { "<empty>" }.Concat(ChekIndexMap.Keys).ToList()),
                ("stra", 944, 953, StraRows, new List<string> { "<empty>" }.Concat(StraIndexMap.Keys).ToList()),
                ("redu", 959, 968, ReduRows, new List<string> { "<empty>" }.Concat(ReduIndexMap.Keys).ToList()),
                ("opcc", 974, 983, OpccRows, new List<string> { "<empty>" }.Concat(OpccIndexMap.Keys).ToList())
            };

            foreach (var def in definitions)
            {
                for (int index = def.Start; index <= def.End; index++)
                {
                    // Entries past the end of the list, null entries and missing text all read as
                    // "<empty>".
                    string rawValue =
                        GlobalProjectData.UserSetItem.Data.Count > index
                        ? GlobalProjectData.UserSetItem.Data[index]?.Trim() ?? "<empty>"
                        : "<empty>";

                    string mappedValue = "<empty>";

                    // A value is shown only when it parses as an integer whose label is in this
                    // type's options. Anything else, such as non-numeric text or an address with a
                    // blank label, leaves the row at "<empty>".
                    if (int.TryParse(rawValue, out int addr))
                    {
                        string label = GridCatalog.LabelOf(def.TypeKey, addr);
                        if (def.Options.Contains(label))
                        {
                            mappedValue = label;
                        }
                    }

                    // SrNumber counts from 1. For example, prli index 706 gives 706 - 704 + 1 = 3.
                    def.Rows.Add(new PropertyRow
                    {
                        Index = index,
                        SrNumber = index - def.Start + 1,
                        Value = mappedValue,
                        Options = def.Options
                    });
                }
            }

            // Quick-view rows are built per type from the config list, using the same
            // address-to-label check as the table rows.
            foreach (var cfg in GetTypeSettingsConfigs())
            {
                int tableStart = cfg.TableBaseIndex + 3;
                // A quick view that was never configured is seeded from the table slots. Before
                // the marker exists, prli reads Data[704..713] but its rows get Index 1704..1713,
                // so the first OK writes the table picks into the quick-view slots.
                int quickViewStart = IsQuickViewConfigured(cfg) ? cfg.QuickViewBaseIndex + 3 : tableStart;
                int quickViewTarget = cfg.QuickViewBaseIndex + 3;
                // A separate options list from the table rows' list, with the same content.
                var options = new List<string> { "<empty>" }.Concat(cfg.IndexMap.Keys).ToList();

                cfg.QuickViewRows.Clear();
                for (int row = 0; row < 10; row++)
                {
                    int index = quickViewStart + row;
                    string rawValue =
                        GlobalProjectData.UserSetItem.Data.Count > index
                        ? GlobalProjectData.UserSetItem.Data[index]?.Trim() ?? "<empty>"
                        : "<empty>";

                    string mappedValue = "<empty>";
                    if (int.TryParse(rawValue, out int addr))
                    {
                        string label = GridCatalog.LabelOf(cfg.TypeKey, addr);
                        if (options.Contains(label))
                        {
                            mappedValue = label;
                        }
                    }

                    // Index always points at the quick-view slot, whichever range the value was
                    // read from.
                    cfg.QuickViewRows.Add(new PropertyRow
                    {
                        Index = quickViewTarget + row,
                        SrNumber = row + 1,
                        Value = mappedValue,
                        Options = options
                    });
                }
            }
        }

        /// <summary>
        /// True only for an existing entry equal to "true" after trimming, ignoring case. A missing
        /// entry, null or any other text gives false.
        /// </summary>
        private static bool GetBoolAt(int index) =>
            GlobalProjectData.UserSetItem.Data.Count > index &&
            string.Equals(GlobalProjectData.UserSetItem.Data[index]?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Pads the list with empty strings until requiredIndex is a valid index. For example,
        /// Count 1000 and requiredIndex 1713 add 714 entries.
        /// </summary>
        private static void EnsureUserSetDataSize(int requiredIndex)
        {
            while (GlobalProjectData.UserSetItem.Data.Count <= requiredIndex)
            {
                GlobalProjectData.UserSetItem.Data.Add(string.Empty);
            }
        }

        /// <summary>
        /// True once OK_Click has written "configured" at quick base +2, for example Data[1703] for
        /// prli. Loading of both rows and flags switches on this marker.
        /// </summary>
        private static bool IsQuickViewConfigured(TypeSettingsConfig cfg) =>
            GlobalProjectData.UserSetItem.Data.Count > cfg.QuickViewBaseIndex + 2 &&
            string.Equals(GlobalProjectData.UserSetItem.Data[cfg.QuickViewBaseIndex + 2]?.Trim(), "configured", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads both modes' flags for every type. The quick-view flags come from their own entries
        /// only when the marker is present.
        /// </summary>
        private void LoadDisplayOptionsFromData()
        {
            foreach (var cfg in GetTypeSettingsConfigs())
            {
                var tableOptions = (
                    ShowName: GetBoolAt(cfg.TableBaseIndex),
                    ShowUnit: GetBoolAt(cfg.TableBaseIndex + 1));

                _tableDisplayOptions[cfg.TypeKey] = tableOptions;
                // An unconfigured quick view inherits the table flags, matching how its rows are
                // seeded from the table slots.
                _quickViewDisplayOptions[cfg.TypeKey] = IsQuickViewConfigured(cfg)
                    ? (ShowName: GetBoolAt(cfg.QuickViewBaseIndex), ShowUnit: GetBoolAt(cfg.QuickViewBaseIndex + 1))
                    : tableOptions;
            }
        }

        private (bool ShowName, bool ShowUnit) GetCurrentDisplayOptions(string typeKey)
        {
            // Maps each type key to its pair of flag properties. An unknown key reads as both
            // false.
            return typeKey switch
            {
                "prli" => (PrlitempIsProperty, PrlitempIsUnit),
                "prnn" => (PrnntempIsProperty, PrnntempIsUnit),
                "batl" => (BatltempIsProperty, BatltempIsUnit),
                "pump" => (PumptempIsProperty, PumptempIsUnit),
                "bran" => (BrantempIsProperty, BrantempIsUnit),
                "vdru" => (VdrutempIsProperty, VdrutempIsUnit),
                "hdru" => (HdrutempIsProperty, HdrutempIsUnit),
                "colu" => (ColutempIsProperty, ColutempIsUnit),
                "comp" => (ComptempIsProperty, ComptempIsUnit),
                "hets" => (HetstempIsProperty, HetstempIsUnit),
                "hexr" => (HexrtempIsProperty, HexrtempIsUnit),
                "tank" => (TanktempIsProperty, TanktempIsUnit),
                "cvlv" => (CvlvtempIsProperty, CvlvtempIsUnit),
                "flow" => (FlowtempIsProperty, FlowtempIsUnit),
                "mvlv" => (MvlvtempIsProperty, MvlvtempIsUnit),
                "chek" => (ChektempIsProperty, ChektempIsUnit),
                "stra" => (StratempIsProperty, StratempIsUnit),
                "redu" => (RedutempIsProperty, RedutempIsUnit),
                "opcc" => (OpcctempIsProperty, false),
                _ => (false, false)
            };
        }

        private void SetCurrentDisplayOptions(string typeKey, bool showName, bool showUnit)
        {
            // An unknown key matches no case and changes nothing.
            switch (typeKey)
            {
                case "prli":
                    PrlitempIsProperty = showName;
                    PrlitempIsUnit = showUnit;
                    break;
                case "prnn":
                    PrnntempIsProperty = showName;
                    PrnntempIsUnit = showUnit;
                    break;
                case "batl":
                    BatltempIsProperty = showName;
                    BatltempIsUnit = showUnit;
                    break;
                case "pump":
                    PumptempIsProperty = showName;
                    PumptempIsUnit = showUnit;
                    break;
                case "bran":
                    BrantempIsProperty = showName;
                    BrantempIsUnit = showUnit;
                    break;
                case "vdru":
                    VdrutempIsProperty = showName;
                    VdrutempIsUnit = showUnit;
                    break;
                case "hdru":
                    HdrutempIsProperty = showName;
                    HdrutempIsUnit = showUnit;
                    break;
                case "colu":
                    ColutempIsProperty = showName;
                    ColutempIsUnit = showUnit;
                    break;
                case "comp":
                    ComptempIsProperty = showName;
                    ComptempIsUnit = showUnit;
                    break;
                case "hets":
                    HetstempIsProperty = showName;
                    HetstempIsUnit = showUnit;
                    break;
                case "hexr":
                    HexrtempIsProperty = showName;
                    HexrtempIsUnit = showUnit;
                    break;
                case "tank":
                    TanktempIsProperty = showName;
                    TanktempIsUnit = showUnit;
                    break;
                case "cvlv":
                    CvlvtempIsProperty = showName;
                    CvlvtempIsUnit = showUnit;
                    break;
                case "flow":
                    FlowtempIsProperty = showName;
                    FlowtempIsUnit = showUnit;
                    break;
                case "mvlv":
                    MvlvtempIsProperty = showName;
                    MvlvtempIsUnit = showUnit;
                    break;
                case "chek":
                    ChektempIsProperty = showName;
                    ChektempIsUnit = showUnit;
                    break;
                case "stra":
                    StratempIsProperty = showName;
                    StratempIsUnit = showUnit;
                    break;
                case "redu":
                    RedutempIsProperty = showName;
                    RedutempIsUnit = showUnit;
                    break;
                case "opcc":
                    OpcctempIsProperty = showName;
                    break;
            }
        }

        /// <summary>
        /// Copies the on-screen flags of every type into the dictionary for the current mode. It
        /// must run before _currentSettingMode changes, or the flags would be stored under the mode
        /// being entered.
        /// </summary>
        private void CaptureCurrentDisplayOptions()
        {
            var target = _currentSettingMode == TableSettingMode.Table
                ? _tableDisplayOptions
                : _quickViewDisplayOptions;

            foreach (var cfg in GetTypeSettingsConfigs())
            {
                target[cfg.TypeKey] = GetCurrentDisplayOptions(cfg.TypeKey);
            }
        }

        /// <summary>
        /// Pushes the current mode's stored flags to the properties. A type missing from the
        /// dictionary keeps its on-screen flags, though after the constructor every type key is
        /// present.
        /// </summary>
        private void ApplyCurrentDisplayOptionsToUi()
        {
            var source = _currentSettingMode == TableSettingMode.Table
                ? _tableDisplayOptions
                : _quickViewDisplayOptions;

            foreach (var cfg in GetTypeSettingsConfigs())
            {
                if (source.TryGetValue(cfg.TypeKey, out var options))
                {
                    SetCurrentDisplayOptions(cfg.TypeKey, options.ShowName, options.ShowUnit);
                }
            }
        }

        /// <summary>
        /// Builds a new array of the nineteen named grids on each access. Order does not matter
        /// here, because every caller treats each grid the same way.
        /// </summary>
        private ShapeWinGrid[] PropertyGrids => new[]
        {
            PrliVariableGrid, PrnnVariableGrid, BatlVariableGrid, OpccVariableGrid,
            PumpVariableGrid, BranVariableGrid, VdruVariableGrid, HdruVariableGrid,
            ColuVariableGrid, CompVariableGrid, HetsVariableGrid, HexrVariableGrid,
            TankVariableGrid, CvlvVariableGrid, FlowVariableGrid, MvlvVariableGrid,
            ChekVariableGrid, StraVariableGrid, ReduVariableGrid
        };

        /// <summary>
        /// Gives each grid a read-only slot-number column and a combo column, hooks validation and
        /// pins the grid body to the top-left.
        /// </summary>
        private void InitializePropertyGrids()
        {
            foreach (var grid in PropertyGrids)
            {
                // The combo column takes its choices from each row's Options and shows a null
                // Value as "<empty>". The setter writes straight into the row, so edits stay in
                // the collection across mode switches.
                grid.SetColumns(new[]
                {
                    new ShapeWinGridColumn
                    {
                        Header = "No",
                        PropertyName = nameof(PropertyRow.SrNumber),
                        Width = 30,
                        IsReadOnly = true,
                        UseEmptyMarker = false,
                        TextAlignment = TextAlignment.Left
                    },
                    new ShapeWinGridColumn
                    {
                        Header = "Properties",
                        PropertyName = nameof(PropertyRow.Value),
                        Width = 270,
                        EditorType = ShapeWinGridType.ComboBox,
                        ItemsSourceGetter = row => ((PropertyRow)row).Options,
                        ComboButtonOnLeft = true,
                        TextAlignment = TextAlignment.Left,
                        FontWeight = FontWeights.Bold,
                        ValueGetter = row => ((PropertyRow)row).Value ?? "<empty>",
                        ValueSetter = (row, value) => ((PropertyRow)row).Value = value
                    }
                });
                // Every commit passes through the validator. OnClosed removes this handler again.
                grid.CellEditCommitting += PropertyGrid_CellEditCommitting;
                // Clears padding and border and aligns the body to the top-left. The type checks
                // leave grids alone whose body is not a ScrollViewer or whose content is not a
                // FrameworkElement.
                if (grid.BodyScrollViewer is ScrollViewer scroll)
                {
                    scroll.Padding = new Thickness(0);
                    scroll.BorderThickness = new Thickness(0);
                    scroll.HorizontalContentAlignment = HorizontalAlignment.Left;
                    scroll.VerticalContentAlignment = VerticalAlignment.Top;
                    if (scroll.Content is FrameworkElement border)
                    {
                        border.HorizontalAlignment = HorizontalAlignment.Left;
                        border.VerticalAlignment = VerticalAlignment.Top;
                    }
                }
            }
        }

        // Binds an ObservableCollection to the grid and sizes its height to the
        // currently active rows. 
        private static void BindPropertyRows(ShapeWinGrid grid, ObservableCollection<PropertyRow> rows)
        {
            grid.SetRows(rows);
            // For example, ten rows give a height of HeaderHeight + 10 × RowHeight, so the grid
            // fits its rows exactly.
            grid.Height = grid.HeaderHeight + rows.Count * grid.RowHeight;
        }

        /// <summary>
        /// Pushes any in-progress cell edit into its row before rows are read or swapped, so the
        /// last edit is not lost.
        /// </summary>
        private void CommitPropertyGridEdits()
        {
            foreach (var grid in PropertyGrids)
            {
                grid.CommitPendingEdit();
            }
        }

        // Restricts combo editors to the fixed parameter list: strings outside
        // the list are cancelled so no invalid value reaches the data.
        private void PropertyGrid_CellEditCommitting(object? sender, ShapeWinGridCellEditEventArgs e)
        {
            // An edit on something other than a PropertyRow cannot be checked against options, so
            // it is dropped.
            if (e.Row is not PropertyRow row)
            {
                e.Cancel = true;
                return;
            }

            // Blank input becomes "<empty>", which heads every options list, so clearing a cell is
            // always accepted.
            string enteredValue = string.IsNullOrWhiteSpace(e.NewValue)
                ? "<empty>"
                : e.NewValue.Trim();

            // The match ignores case, and the value is replaced with the list's own spelling so
            // OK_Click's case-sensitive map lookup succeeds.
            string? match = row.Options.FirstOrDefault(item =>
                string.Equals(item, enteredValue, StringComparison.OrdinalIgnoreCase));

            if (match is not null)
            {
                e.NewValue = match;
                return;
            }

            // No match: the edit is cancelled and the row keeps its previous value.
            e.Cancel = true;
            // Coalesce bulk-paste validation into one dialog: rows after the first
            // are skipped silently.
            if (e.IsBulkEdit && _propertyPasteWarningPending)
            {
                return;
            }
            // The first invalid value of a paste raises the flag before the dialog opens, so the
            // other invalid cells of that paste are skipped without a dialog.
            if (e.IsBulkEdit)
            {
                _propertyPasteWarningPending = true;
            }
            MessageBox.Show(
                "Please select a property from the list.\nValue: '" + enteredValue + "'\nInvalid pasted values are skipped.",
                "Table Property",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // The reset is queued on the dispatcher instead of done at once, so it takes effect
            // only after the current dispatcher work finishes.
            if (e.IsBulkEdit)
            {
                Dispatcher.BeginInvoke(new Action(() => _propertyPasteWarningPending = false));
            }
        }

        /// <summary>
        /// Unhooks the commit handler and disposes every grid when the window closes, whether
        /// through OK or otherwise.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            foreach (var grid in PropertyGrids)
            {
                grid.CellEditCommitting -= PropertyGrid_CellEditCommitting;
                grid.Dispose();
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Swaps the collection behind each grid, not its contents. Edits made in one mode stay in
        /// that mode's rows while the other mode is shown.
        /// </summary>
        private void BindRowsForCurrentMode()
        {
            bool isQuickView = _currentSettingMode == TableSettingMode.QuickView;

            BindPropertyRows(PrliVariableGrid, isQuickView ? QuickPrliRows : PrliRows);
            BindPropertyRows(PrnnVariableGrid, isQuickView ? QuickPrnnRows : PrnnRows);
            BindPropertyRows(BatlVariableGrid, isQuickView ? QuickBatlRows : BatlRows);
            BindPropertyRows(PumpVariableGrid, isQuickView ? QuickPumpRows : PumpRows);
            BindPropertyRows(BranVariableGrid, isQuickView ? QuickBranRows : BranRows);
            BindPropertyRows(VdruVariableGrid, isQuickView ? QuickVdruRows : VdruRows);
            BindPropertyRows(HdruVariableGrid, isQuickView ? QuickHdruRows : HdruRows);
            BindPropertyRows(ColuVariableGrid, isQuickView ? QuickColuRows : ColuRows);
            BindPropertyRows(CompVariableGrid, isQuickView ? QuickCompRows : CompRows);
            BindPropertyRows(HetsVariableGrid, isQuickView ? QuickHetsRows : HetsRows);
            BindPropertyRows(HexrVariableGrid, isQuickView ? QuickHexrRows : HexrRows);
            BindPropertyRows(TankVariableGrid, isQuickView ? QuickTankRows : TankRows);
            BindPropertyRows(CvlvVariableGrid, isQuickView ? QuickCvlvRows : CvlvRows);
            BindPropertyRows(FlowVariableGrid, isQuickView ? QuickFlowRows : FlowRows);
            BindPropertyRows(MvlvVariableGrid, isQuickView ? QuickMvlvRows : MvlvRows);
            BindPropertyRows(ChekVariableGrid, isQuickView ? QuickChekRows : ChekRows);
            BindPropertyRows(StraVariableGrid, isQuickView ? QuickStraRows : StraRows);
            BindPropertyRows(ReduVariableGrid, isQuickView ? QuickReduRows : ReduRows);
            BindPropertyRows(OpccVariableGrid, isQuickView ? QuickOpccRows : OpccRows);
        }

        private void SettingsModeTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so selection changes in inner controls such as
            // the combo editors bubble up here. Only the tab control's own event counts, and
            // nothing runs before the constructor finishes.
            if (!_settingsInitialized || !ReferenceEquals(e.OriginalSource, sender))
            {
                return;
            }

            // The order is commit, then capture, then switch. Pending edits and flags must land in
            // the mode being left before the rows and flags of the new mode are bound.
            CommitPropertyGridEdits();
            CaptureCurrentDisplayOptions();
            // Any index other than 1 means Table.
            _currentSettingMode = SettingsModeTabControl.SelectedIndex == 1
                ? TableSettingMode.QuickView
                : TableSettingMode.Table;
            MoveSharedSettingsContentToSelectedTab();
            BindRowsForCurrentMode();
            ApplyCurrentDisplayOptionsToUi();
        }

        /// <summary>
        /// One content element serves both tabs. WPF allows an element only one logical parent, so
        /// it is detached from whichever tab holds it before being given to the selected one.
        /// </summary>
        private void MoveSharedSettingsContentToSelectedTab()
        {
            if (SharedSettingsContent is null)
            {
                return;
            }

            if (TableModeTab.Content == SharedSettingsContent)
            {
                TableModeTab.Content = null;
            }

            if (QuickInfoModeTab.Content == SharedSettingsContent)
            {
                QuickInfoModeTab.Content = null;
            }

            // If no TabItem is selected, the content stays detached from both tabs.
            if (SettingsModeTabControl.SelectedItem is TabItem selectedTab)
            {
                selectedTab.Content = SharedSettingsContent;
            }
        }

        /// <summary>
        /// Saves table slots, quick-view slots and flags into UserSetItem.Data, refreshes the data
        /// grid for affected items, marks the project changed and closes.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Committing and capturing first makes sure the last cell edit and the flags of the
            // tab now showing are included in what is saved.
            CommitPropertyGridEdits();
            CaptureCurrentDisplayOptions();

            // Table rows per type with their maps, listed by hand. These are the same pairs that
            // GetTypeSettingsConfigs supplies.
            var allMaps = new (string TypeKey, IEnumerable<PropertyRow> Rows, Dictionary<string, int> IndexMap)[]
            {
                ("prli", PrliRows, PrliIndexMap),
                ("prnn", PrnnRows, PrnnIndexMap),
                ("batl", BatlRows, BatlIndexMap),
                ("pump", PumpRows, PumpIndexMap),
                ("bran", BranRows, BranIndexMap),
                ("vdru", VdruRows, VdruIndexMap),
                ("hdru", HdruRows, HdruIndexMap),
                ("colu", ColuRows, ColuIndexMap),
                ("comp", CompRows, CompIndexMap),
                ("hets", HetsRows, HetsIndexMap),
                ("hexr", HexrRows, HexrIndexMap),
                ("tank", TankRows, TankIndexMap),
                ("cvlv", CvlvRows, CvlvIndexMap),
                ("flow", FlowRows, FlowIndexMap),
                ("mvlv", MvlvRows, MvlvIndexMap),
                ("chek", ChekRows, ChekIndexMap),
                ("redu", ReduRows, ReduIndexMap),
                ("stra", StraRows, StraIndexMap),
                ("opcc", OpccRows, OpccIndexMap)
            };

            foreach (var map in allMaps)
            {
                foreach (var row in map.Rows)
                {
                    // Pads the list so the row's index exists before it is written.
                    while (GlobalProjectData.UserSetItem.Data.Count <= row.Index)
                    {
                        GlobalProjectData.UserSetItem.Data.Add(string.Empty);
                    }

                    // Labels are saved as addresses. For example, a prli label mapped to 7 writes
                    // "7" at the row's index, while blank, "<empty>" or a label not in the map
                    // writes "<empty>".
                    if (string.IsNullOrWhiteSpace(row.Value) || row.Value == "<empty>")
                    {
                        GlobalProjectData.UserSetItem.Data[row.Index] = "<empty>";
                    }
                    else if (map.IndexMap.TryGetValue(row.Value, out int addr))
                    {
                        GlobalProjectData.UserSetItem.Data[row.Index] = addr.ToString();
                    }
                    else
                    {
                        GlobalProjectData.UserSetItem.Data[row.Index] = "<empty>";
                    }
                }
            }

            // Quick-view rows are always written to their own range, including rows that were
            // seeded from the table.
            foreach (var cfg in GetTypeSettingsConfigs())
            {
                foreach (var row in cfg.QuickViewRows)
                {
                    EnsureUserSetDataSize(row.Index);

                    if (string.IsNullOrWhiteSpace(row.Value) || row.Value == "<empty>")
                    {
                        GlobalProjectData.UserSetItem.Data[row.Index] = "<empty>";
                    }
                    else
                    {
                        GlobalProjectData.UserSetItem.Data[row.Index] =
                            cfg.IndexMap.TryGetValue(row.Value, out int addr) ? addr.ToString() : "<empty>";
                    }
                }
            }

            foreach (var cfg in GetTypeSettingsConfigs())
            {
                var tableOpts = _tableDisplayOptions[cfg.TypeKey];
                var quickViewOpts = _quickViewDisplayOptions[cfg.TypeKey];

                // Extends the list to quick base +12 (1713 for prli), which covers every index
                // this loop writes.
                EnsureUserSetDataSize(cfg.QuickViewBaseIndex + 12);
                GlobalProjectData.UserSetItem.Data[cfg.TableBaseIndex] = tableOpts.ShowName ? "true" : "false";
                GlobalProjectData.UserSetItem.Data[cfg.TableBaseIndex + 1] = tableOpts.ShowUnit ? "true" : "false";
                GlobalProjectData.UserSetItem.Data[cfg.QuickViewBaseIndex] = quickViewOpts.ShowName ? "true" : "false";
                GlobalProjectData.UserSetItem.Data[cfg.QuickViewBaseIndex + 1] = quickViewOpts.ShowUnit ? "true" : "false";
                // The marker makes the next load read quick-view rows and flags from their own
                // entries instead of copying the table's.
                GlobalProjectData.UserSetItem.Data[cfg.QuickViewBaseIndex + 2] = "configured";
            }

            // Refresh all DrawingItems of types where "Show in data grid" is true
            var typesWithShowInGrid = new[]
            {
                new { TypeKey = "prli", VisibleIndex = 703 },
                new { TypeKey = "prnn", VisibleIndex = 718 },
                new { TypeKey = "batl", VisibleIndex = 733 },
                new { TypeKey = "pump", VisibleIndex = 748 },
                new { TypeKey = "bran", VisibleIndex = 763 },
                new { TypeKey = "vdru", VisibleIndex = 778 },
                new { TypeKey = "hdru", VisibleIndex = 793 },
                new { TypeKey = "colu", VisibleIndex = 808 },
                new { TypeKey = "comp", VisibleIndex = 823 },
                new { TypeKey = "hets", VisibleIndex = 838 },
                new { TypeKey = "hexr", VisibleIndex = 853 },
                new { TypeKey = "tank", VisibleIndex = 868 },
                new { TypeKey = "cvlv", VisibleIndex = 883 },
                new { TypeKey = "flow", VisibleIndex = 898 },
                new { TypeKey = "mvlv", VisibleIndex = 913 },
                new { TypeKey = "chek", VisibleIndex = 928 },
                new { TypeKey = "stra", VisibleIndex = 943 },
                new { TypeKey = "redu", VisibleIndex = 958 },
                new { TypeKey = "opcc", VisibleIndex = 973 }
            };

            // Each type is checked for group visibility, then its matching items are refreshed one
            // by one.
            foreach (var setting in typesWithShowInGrid)
            {
                // VisibleIndex is table base +2. Group visibility needs the text "visible" there,
                // ignoring case; this value is read here but not written by this window.
                bool grouped = GlobalProjectData.UserSetItem.Data.Count > setting.VisibleIndex &&
                               string.Equals(GlobalProjectData.UserSetItem.Data[setting.VisibleIndex]?.Trim(), "visible", StringComparison.OrdinalIgnoreCase);

                // Selects items whose second field starts with the type key, ignoring case, and
                // that have a third field to pass as the refresh key.
                var items = allItems.Where(i =>
                    i.Data.Count > 2 &&
                    !string.IsNullOrEmpty(i.Data[1]) &&
                    i.Data[1].StartsWith(setting.TypeKey, StringComparison.OrdinalIgnoreCase));

                foreach (var item in items)
                {
                    // An item also qualifies on its own when its field 419 reads "show", ignoring
                    // case and surrounding spaces.
                    bool individualShowInGrid = (item.Data.Count > 419 && string.Equals(item.Data[419]?.Trim(), "show", StringComparison.OrdinalIgnoreCase));
                    if (grouped || individualShowInGrid)
                    {
                        (System.Windows.Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(item.Data[2], true, true);
                    }
                }
            }

            // Marks the project changed, then closes with DialogResult true. Setting DialogResult
            // requires the window to have been opened with ShowDialog, since WPF throws otherwise.
            WinHelper.MarkDirty("Table / Quick View Settings Changed");
            this.DialogResult = true;
            Close();
        }
    }
}
