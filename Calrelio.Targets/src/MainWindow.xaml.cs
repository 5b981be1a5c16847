/*
 * Backs a WPF window that keeps four stores: presets (a description with lower and upper limits),
 * devices reached over serial or TCP, six layout integers and registration details. Each store is
 * saved as a length-prefixed binary file under a machine-wide application data folder.
 * Window_Loaded creates the collections, hooks their handlers and loads the files. Dialogs then
 * edit _presetList, which is copied into a description-sorted list after each change. Marking a
 * preset used gives it an ordinal and puts it in a list of at most ten, which the send handlers
 * write to the chosen device and wait for acknowledgment. Per-store dirty flags combine into
 * IsDirty, which drives the save prompt on close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Calrelio.Targets.Views;

namespace Calrelio.Targets
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Private Fields

        /// <summary>
        /// Each name is joined to _saveDirectory. Each file holds one store in its own field order,
        /// written by a Save method and read back by the Load method with the same layout.
        /// </summary>
        private const string _presetFilename = "presets.b";
        private const string _configFilename = "config.cfg";
        private const string _deviceFilename = "devices.b";
        private const string _registrationFilename = "reg.b";

        /// <summary>
        /// Master list of presets in insertion order. Its CollectionChanged handler hooks each
        /// preset's PropertyChanged while the preset is in this list, and marks the presets dirty
        /// on every change.
        /// </summary>
        private ObservableCollection<Preset> _presetList;
        /// <summary>
        /// A sorted snapshot of _presetList, rebuilt as a new collection after each add, edit,
        /// delete and load rather than updated in place. SelectedPresetIndex is used as a position
        /// in this list.
        /// </summary>
        private ObservableCollection<Preset> _presetOrderedDescriptionList;
        /// <summary>
        /// Holds presets whose IsUsed is true, at most ten. Each has an Ordinal numbered from 1
        /// upward, which the send handlers transmit as the device slot. Items stay in the order
        /// they were added; only the grid's view is sorted by Ordinal.
        /// </summary>
        private ObservableCollection<Preset> _presetOrderedOrdinalList;

        /// <summary>
        /// Grid-style row index. It is -1 when no row is selected, and UpdateAEDUI acts on its
        /// sign.
        /// </summary>
        private int _selectedPresetIndex;

        private ObservableCollection<Device> _deviceList;


        /// <summary>
        /// Set only while UpdateItemChange copies IsUsed onto an edited preset. Without it,
        /// Preset_PropertyChanged would treat the copy as a new use and append it again with a
        /// fresh ordinal.
        /// </summary>
        private bool _suppressIsUsedEvent = false;

        /// <summary>
        /// Holds the six layout values as last loaded or saved. SaveConfiguration copies the public
        /// properties into it before writing.
        /// </summary>
        private Configuration _config;
        private Device _selectedDevice;

        /// <summary>
        /// One flag per persisted store. A save clears its own flag only after every write
        /// succeeded, and IsDirty ORs all four flags.
        /// </summary>
        private bool _presetsDirty = false;
        private bool _configDirty = false;
        private bool _devicesDirty = false;

        /// <summary>
        /// Assigned in Window_Loaded before any load. Every file path and the help path are built
        /// under it, so none of them is valid before the window has loaded.
        /// </summary>
        private string _saveDirectory;

        private string _configString;

        private bool _allowEditDelete;

        private bool _isPresetSelected = false;

        /// <summary>
        /// Backing values for the six layout properties. Their setters mark the configuration dirty
        /// only when the value actually changes.
        /// </summary>
        private int _menuBand;
        private int _configBand;
        private int _actionBand;
        private int _menuIndex;
        private int _configIndex;
        private int _actionIndex;

        /// <summary>
        /// Filled by LoadRegistration from the file or from defaults. The registration dialog edits
        /// a copy, and an accepted result is merged back in place with CopyFrom.
        /// </summary>
        private Registration _registration;
        private bool _isRegistrationDirty = false;
        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Collections, files and the DataContext are all set up in Window_Loaded rather than here.
        /// Properties that read the lists are therefore usable only after the window has loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
        #endregion Constructors

        #region Events

        /// <summary>
        /// Raised through FirePropertyChanged. Because the window is its own DataContext, its XAML
        /// bindings listen on this event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<Preset> PresetOrderedDescriptionList
        {
            get { return _presetOrderedDescriptionList; }
            // Replacing the whole collection and raising the change is how the bound grid picks up
            // a new sort order after each preset edit.
            set { _presetOrderedDescriptionList = value; FirePropertyChanged("PresetOrderedDescriptionList"); }
        }

        public ObservableCollection<Preset> PresetOrderedOrdinalList
        {
            get { return _presetOrderedOrdinalList; }
            set { _presetOrderedOrdinalList = value; FirePropertyChanged("PresetOrderedOrdinalList"); }
        }

        public int SelectedPresetIndex
        {
            get { return _selectedPresetIndex; }
            set
            {
                _selectedPresetIndex = value;
                FirePropertyChanged("SelectedPresetIndex");
                // Runs after the notification, so the edit/delete state follows every selection
                // change, including a reset to -1.
                UpdateAEDUI();
            }
        }

        public bool IsDirty
        {
            // Has no backing field. Each of the four private dirty setters raises "IsDirty", so
            // bindings re-read this value whenever any flag changes.
            get { return IsPresetsDirty || IsConfigDirty || IsDevicesDirty || IsRegistrationDirty; }
        }

        public bool AllowEditDelete
        {
            get
            {
                return _allowEditDelete;
            }

            set
            {
                _allowEditDelete = value;
                FirePropertyChanged("AllowEditDelete");
            }
        }

        public string ConfigString
        {
            get { return _configString; }
            set { _configString = value; FirePropertyChanged("ConfigString"); }
        }

        public int MenuBand
        {
            get { return _menuBand; }
            set
            {
                // The equality guard stops a same-value assignment from marking the configuration
                // dirty. ConfigBand, ConfigIndex, ActionBand, ActionIndex and MenuIndex below
                // follow the same pattern.
                if (_menuBand != value)
                {
                    _menuBand = value;
                    FirePropertyChanged("MenuBand");
                    IsConfigDirty = true;
                }
            }
        }

        public int MenuIndex
        {
            get { return _menuIndex; }
            set
            {
                if (_menuIndex != value)
                {
                    _menuIndex = value;
                    FirePropertyChanged("MenuIndex");
                    IsConfigDirty = true;
                }
            }
        }

        public int ConfigBand
        {
            get { return _configBand; }
            set
            {
                if (_configBand != value)
                {
                    _configBand = value;
                    FirePropertyChanged("ConfigBand");
                    IsConfigDirty = true;
                }
            }
        }

        public int ConfigIndex
        {
            get { return _configIndex; }
            set
            {
                if (_configIndex != value)
                {
                    _configIndex = value;
                    FirePropertyChanged("ConfigIndex");
                    IsConfigDirty = true;
                }
            }
        }

        public int ActionBand
        {
            get { return _actionBand; }
            set
            {
                if (_actionBand != value)
                {
                    _actionBand = value;
                    FirePropertyChanged("ActionBand");
                    IsConfigDirty = true;
                }
            }
        }

        public int ActionIndex
        {
            get { return _actionIndex; }
            set
            {
                if (_actionIndex != value)
                {
                    _actionIndex = value;
                    FirePropertyChanged("ActionIndex");
                    IsConfigDirty = true;
                }
            }
        }

        public int OrderedPresetCount
        {
            get
            {
                // Derived from the ordinal list on each read.
                // PresetOrderedOrdinalList_CollectionChanged raises its change, and
                // IsOrderedPresetEmpty's, so bindings to both stay current.
                return PresetOrderedOrdinalList.Count;
            }
        }
        
        public bool IsOrderedPresetEmpty
        {
            get { return OrderedPresetCount == 0; }
        }

        public bool IsPresetSelected
        {
            get { return _isPresetSelected; }
            set
            {
                if (_isPresetSelected != value)
                {
                    _isPresetSelected = value;
                    FirePropertyChanged("IsPresetSelected");
                }
            }
        }

        public ObservableCollection<Device> DeviceList
        {
            get { return _deviceList; }
            set
            {
                if (_deviceList != value)
                {
                    _deviceList = value;
                    FirePropertyChanged("DeviceList");
                }
            }
        }
        
        public Device SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                // The comparison is by reference. configButton_Click replaces an edited device
                // with a new copy, so the list then holds a different object from one selected
                // earlier.
                if (_selectedDevice != value)
                {
                    _selectedDevice = value;
                    FirePropertyChanged("SelectedDevice");
                }
            }
        }
        #endregion Public Properties

        #region Private Properties

        private bool IsPresetsDirty
        {
            get { return _presetsDirty; }
            // Raises "IsDirty" on every assignment, even an unchanged one, so the aggregate is
            // re-read after each save and load.
            set { _presetsDirty = value; FirePropertyChanged("IsDirty"); }
        }

        private bool IsConfigDirty
        {
            get { return _configDirty; }
            set { _configDirty = value; FirePropertyChanged("IsDirty"); }
        }

        private bool IsDevicesDirty
        {
            get { return _devicesDirty; }
            set { _devicesDirty = value; FirePropertyChanged("IsDirty"); }
        }

        private bool IsRegistrationDirty
        {
            get { return _isRegistrationDirty; }
            set { _isRegistrationDirty = value; FirePropertyChanged("IsDirty"); }
        }
        #endregion Private Properties

        #region Preset Methods
        private void FirePropertyChanged(string propertyName)
        {
            // The event has no subscribers until bindings attach, hence the null check before
            // raising it.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private IEnumerable<Preset> OrderByDescriptions()
        {
            // OrderBy on strings uses the default comparer, which compares in the current culture.
            // The sort is stable, so equal descriptions keep their _presetList order.
            return _presetList.OrderBy(x => x.Description);
        }


        private void addPresetButton_Click(object sender, RoutedEventArgs e)
        {
            PresetWindow pw;

            try
            {
                // Only the dialog's construction is guarded. If it fails, its message is shown and
                // no list is touched.
                pw = new PresetWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }

            pw.WindowTitle = "190 Targets - Adding New Preset";
            pw.Owner = this;
            pw.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            bool? result = pw.ShowDialog();

            // ShowDialog returns false or null when the dialog is dismissed. Only an explicit true
            // commits the new preset.
            if (result.HasValue && result.Value)
            {
                // An exact, case-sensitive match on Description, so "Bolts" and "bolts" count as
                // different presets.
                IEnumerable<Preset> items = _presetList.Where(x => x.Description == pw.Preset.Description);
                if (items != null && items.Count() != 0)
                {
                    MessageBox.Show("The preset already exists.  All presets must be unique.");
                    return;
                }
                
                // Adding fires _presetList_CollectionChanged, which hooks this preset's
                // PropertyChanged and sets the presets dirty.
                _presetList.Add(pw.Preset);
                
                PresetOrderedDescriptionList = new ObservableCollection<Preset>(OrderByDescriptions());

                presetSelectionGrid.Focus();
                // Selecting pw.Preset finds its row because the rebuilt sorted list holds the same
                // Preset objects, not copies.
                presetSelectionGrid.SelectedItem = pw.Preset;
            }
        }


        private void editPresetButton_Click(object sender, RoutedEventArgs e)
        {
            // A negative index means no row is selected. The context-menu Edit item reaches this
            // same check.
            if(presetSelectionGrid.SelectedIndex < 0)
            {
                return;
            }

            Preset item = (Preset) presetSelectionGrid.SelectedItem;


            PresetWindow pw = new PresetWindow();

            pw.WindowTitle = "190 Targets - Editing Preset";
            // The dialog works on a copy, so cancelling leaves the stored preset unchanged.
            pw.Preset = item.Copy();
            pw.Owner = this;
            pw.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            bool? result = pw.ShowDialog();

            if (result.HasValue && result.Value)
            {
                // Remove and then Add pass through the CollectionChanged handler: the old object
                // is unhooked and the new one hooked. The edited preset moves to the end of
                // _presetList.
                _presetList.Remove(item);
                _presetList.Add(pw.Preset);

                // Only a preset that is in use needs its slot carried over. UpdateItemChange gives
                // the replacement the same Ordinal and IsUsed and swaps it into the ordinal list.
                if(PresetOrderedOrdinalList.Contains(item))
                {
                    UpdateItemChange(item, pw.Preset);                    
                }

                PresetOrderedDescriptionList = new ObservableCollection<Preset>(OrderByDescriptions());

                presetSelectionGrid.Focus();
                presetSelectionGrid.SelectedItem = pw.Preset;
            }
        }

        private void deletePresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (presetSelectionGrid.SelectedIndex < 0)
            {
                return;
            }

            string msg = "Are you sure you want to delete the following preset?\r\n\r\n";

            Preset item = (Preset) presetSelectionGrid.SelectedItem;

            msg += item.Description;

            MessageBoxResult result = MessageBox.Show(msg, "Confirm Delete Preset",
                                  MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

            if (result == MessageBoxResult.Yes)
            {
                // Removing from _presetList first unhooks the preset's PropertyChanged. The
                // ordinal list therefore has to be fixed directly by RemoveFromOrderedOrdinalList,
                // not through IsUsed.
                _presetList.Remove(item);

                if (PresetOrderedOrdinalList.Contains(item))
                {
                    RemoveFromOrderedOrdinalList(item);
                }

                PresetOrderedDescriptionList = new ObservableCollection<Preset>(OrderByDescriptions());

                presetSelectionGrid.Focus();
                presetSelectionGrid.SelectedIndex = -1;
            }
        }

        #endregion Preset Methods

        #region Private Methods


        /// <summary>
        /// Keeps the ordinal list in step with each preset's IsUsed flag. Setting it true assigns a
        /// free ordinal and appends the preset; setting it false removes the preset and closes the
        /// gap in the numbering. Other property names are ignored.
        /// </summary>
        private void Preset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(_suppressIsUsedEvent)
            {
                return;
            }

            Preset p = (Preset) sender;

            if (e.PropertyName == "IsUsed")
            {
                if (p.IsUsed)
                {
                    // find next available ordinal
                    int index = PresetOrderedOrdinalList.Count + 1;
                    // The search starts at Count + 1 and moves past taken numbers. With ordinals
                    // 1, 2 and 3 in use, Count is 3, so 4 is tried first and is free.
                    while(PresetOrderedOrdinalList.Where(x => x.Ordinal == index).Count() > 0)
                    {
                        index++;
                    }

                    // found an available ordinal
                    p.Ordinal = index;
                    PresetOrderedOrdinalList.Add(p);

                    // Enforces the ten-entry cap: an eleventh preset is appended and then its
                    // IsUsed is reset. That reset re-enters this handler unsuppressed, and its
                    // else branch removes the preset, renumbers and refreshes the grid, so
                    // returning here skips a second refresh.
                    if (PresetOrderedOrdinalList.Count > 10)
                    {
                        p.IsUsed = false;
                        return;
                    }
                }
                else
                {
                    int index = p.Ordinal;

                    // Presets after the removed one move up one slot. Removing ordinal 2 from 1,
                    // 2, 3, 4 leaves 1, 3, 4, which become 1, 2, 3.
                    if(index >= 0)
                    {
                        PresetOrderedOrdinalList.Remove(p);

                        foreach(Preset nextP in PresetOrderedOrdinalList)
                        {
                            if(nextP.Ordinal > index)
                            {
                                nextP.Ordinal -= 1;
                            }
                        }
                    }
                }

                // OrderBy returns a new lazily sorted sequence. Assigning it redraws the grid in
                // ordinal order without reordering the collection itself.
                selectionOrderGrid.ItemsSource = PresetOrderedOrdinalList.OrderBy(x => x.Ordinal);
            }
        }

        /// <summary>
        /// Runs for every change to _presetList, including each preset added by LoadPresets. Only
        /// Add and Remove change the hooks, but every action, Replace and Reset included, marks the
        /// presets dirty.
        /// </summary>
        private void _presetList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Preset p in e.NewItems)
                    {
                        p.PropertyChanged += new PropertyChangedEventHandler(Preset_PropertyChanged);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Preset p in e.OldItems)
                    {
                        p.PropertyChanged -= Preset_PropertyChanged;
                    }
                    break;
            }

            IsPresetsDirty = true;
        }
        
        /// <summary>
        /// Up/down and renumbering change Ordinal values but not positions in the collection, so
        /// the sorted view has to be reassigned to show the new order.
        /// </summary>
        private void UpdatePresetOrderedOrdinalList()
        {
            selectionOrderGrid.ItemsSource = PresetOrderedOrdinalList.OrderBy(x => x.Ordinal);
        }

        /// <summary>
        /// Does the same renumbering as the IsUsed-false branch of Preset_PropertyChanged, for
        /// presets already unhooked. Since p is removed first, removing ordinal 3 from 1 to 4 turns
        /// the 4 into 3.
        /// </summary>
        private void RemoveFromOrderedOrdinalList(Preset p)
        {
            int index = p.Ordinal;

            PresetOrderedOrdinalList.Remove(p);

            foreach (Preset nextP in PresetOrderedOrdinalList)
            {
                if (nextP.Ordinal >= index)
                {
                    nextP.Ordinal -= 1;
                }
            }

            UpdatePresetOrderedOrdinalList();
        }

        private void UpdateItemChange(Preset orig, Preset newPreset)
        {
            // Setting IsUsed on the new preset would otherwise run Preset_PropertyChanged and give
            // it a second entry with a new ordinal.
            _suppressIsUsedEvent = true;

            newPreset.Ordinal = orig.Ordinal;
            newPreset.IsUsed = orig.IsUsed;

            // The swap leaves the count unchanged, so the ten-entry cap is never reached here.
            PresetOrderedOrdinalList.Remove(orig);
            PresetOrderedOrdinalList.Add(newPreset);

            _suppressIsUsedEvent = false;

            UpdatePresetOrderedOrdinalList();
        }

        private void UpdateOrdinalUI()
        {
            // Both buttons depend only on whether a row is selected. The top and bottom edges are
            // handled inside the click handlers.
            if(selectionOrderGrid.SelectedItem == null)
            {
                upButton.IsEnabled = false;
                downButton.IsEnabled = false;
            }
            else
            {
                upButton.IsEnabled = true;
                downButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Moves the selected preset one slot earlier by swapping Ordinal with its neighbour. If
        /// the selected preset has 3, the preset holding 2 becomes 3 and the selected one becomes
        /// 2.
        /// </summary>
        private void upButton_Click(object sender, RoutedEventArgs e)
        {
            if(selectionOrderGrid.SelectedItem == null)
            {
                return;
            }

            Preset selectedPreset = (Preset) selectionOrderGrid.SelectedItem;

            int origInx = selectedPreset.Ordinal;

            if(origInx == 1)
            {
                // already at top
                selectionOrderGrid.Focus();
                return;
            }
            
            int newInx = origInx - 1;

            foreach(Preset nextP in PresetOrderedOrdinalList)
            {
                if(nextP.Ordinal == newInx)
                {
                    nextP.Ordinal = origInx;
                    break;
                }
            }

            selectedPreset.Ordinal = newInx;

            UpdatePresetOrderedOrdinalList();

            // Focus goes back to the grid so the selection stays active for the next move.
            selectionOrderGrid.Focus();            
        }

        /// <summary>
        /// Mirror of upButton_Click. The bottom is found by the absence of a neighbour, which works
        /// because ordinals run contiguously from 1 to Count.
        /// </summary>
        private void downButton_Click(object sender, RoutedEventArgs e)
        {
            if (selectionOrderGrid.SelectedItem == null)
            {
                return;
            }

            Preset selectedPreset = (Preset)selectionOrderGrid.SelectedItem;

            int origInx = selectedPreset.Ordinal;

            int newInx = origInx + 1;

            bool foundNewInx = false;

            foreach (Preset nextP in PresetOrderedOrdinalList)
            {
                if (nextP.Ordinal == newInx)
                {
                    nextP.Ordinal = origInx;
                    foundNewInx = true;
                    break;
                }
            }

            // The neighbour search runs before the selected preset changes, so at the bottom
            // nothing is modified.
            if(!foundNewInx)
            {
                // already at bottom
                selectionOrderGrid.Focus();
                return;
            }

            selectedPreset.Ordinal = newInx;

            UpdatePresetOrderedOrdinalList();

            selectionOrderGrid.Focus();            
        }

        private void selectionOrderGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateOrdinalUI();
        }

        /// <summary>
        /// The configuration dialog receives copies of the devices. On OK, changes are merged back
        /// using a new Device instance as the equality comparer.
        /// </summary>
        private void configButton_Click(object sender, RoutedEventArgs e)
        {
            string selDeviceName = SelectedDevice != null ? SelectedDevice.Name : "";

            ConfigurationWindow cw = new ConfigurationWindow(selDeviceName);

            foreach(Device d in DeviceList)
            {
                cw.DeviceList.Add(d.Copy());
            }

            cw.Owner = this;
            cw.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            bool? result = cw.ShowDialog();

            if (result.HasValue && result.Value)
            {
                // Except is lazy and reads DeviceList, so its results are copied into a list
                // before the next loop changes DeviceList during enumeration.
                IEnumerable<Device> changedDevicesIE = cw.DeviceList.Except(DeviceList, new Device());
                List<Device> changedDevices = new List<Device>();

                foreach(Device d in changedDevicesIE)
                {
                    changedDevices.Add(d);
                }

                foreach(Device d in changedDevices)
                {
                    // Names are matched ignoring case through ToUpper. SingleOrDefault throws if
                    // two existing devices share a name in that sense.
                    IEnumerable<Device> orig = DeviceList.Where(x => x.Name.ToUpper() == d.Name.ToUpper());

                    if (orig != null && orig.Count() > 0)
                    {
                        Device origD = orig.SingleOrDefault();
                        DeviceList.Remove(origD);
                    }

                    // A copy of the dialog's entry is stored, so the main list never shares
                    // objects with the dialog.
                    DeviceList.Add(d.Copy());
                    IsDevicesDirty = true;
                }

                // A second pass runs after the merge. Any existing device that matches no dialog
                // entry under the comparer, such as one deleted in the dialog, is removed.
                IEnumerable<Device> delsIE = DeviceList.Except(cw.DeviceList, new Device());
                List<Device> dels = new List<Device>();

                foreach (Device d in delsIE)
                {
                    dels.Add(d);
                }

                foreach (Device del in dels)
                {
                    DeviceList.Remove(del);
                    IsDevicesDirty = true;
                }
            }
        }

        /// <summary>
        /// Writes one record per device with no header or count. Fields go in order: Name,
        /// IsSerial, PortName, Baud, DataBits, Parity name, StopBits name, IpAddress, Port.
        /// LoadDevices reads them in that same order.
        /// </summary>
        private void SaveDevices()
        {
            string filename = Path.Combine(_saveDirectory, _deviceFilename);

            if (!Directory.Exists(_saveDirectory))
            {
                Directory.CreateDirectory(_saveDirectory);
            }

            BinaryWriter bw = null;
            try
            {
                // FileMode.Create truncates any existing file. With Unicode encoding, each string
                // is written as a length prefix followed by UTF-16 bytes.
                bw = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None), System.Text.Encoding.Unicode);

                foreach(Device d in DeviceList)
                {
                    bw.Write(d.Name);
                    bw.Write(d.IsSerial);
                    bw.Write(d.PortName);
                    bw.Write(d.Baud);
                    bw.Write(d.DataBits);
                    bw.Write(d.Parity.ToString());
                    bw.Write(d.StopBits.ToString());
                    bw.Write(d.IpAddress);
                    bw.Write(d.Port);
                }

                // Reached only when every write succeeded. A failure keeps the flag set, so
                // closing still offers to save.
                IsDevicesDirty = false;
            }
            catch(Exception ex)
            {
                string msg = "A system exception has caused a failure in saving the devices.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Closing the writer also closes the FileStream under it.
                if(bw != null)
                {
                    bw.Close();
                }
            }
        }

        /// <summary>
        /// Reads device records until the end of the stream; a missing file leaves the list
        /// unchanged. Each field is read only if bytes remain, so a truncated last record is still
        /// added with defaults for its missing fields.
        /// </summary>
        private void LoadDevices()
        {
            string filename = Path.Combine(_saveDirectory, _deviceFilename);

            if(!File.Exists(filename))
            {
                return;
            }

            BinaryReader br = null;
            try
            {
                br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None),
                                      System.Text.Encoding.Unicode);

                while(br.BaseStream.Position < br.BaseStream.Length)
                {
                    Device d = new Device();

                    if(br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.Name = br.ReadString();
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.IsSerial = br.ReadBoolean();
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.PortName = br.ReadString();
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.Baud = br.ReadInt32();
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.DataBits = br.ReadInt32();
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        // Enum.Parse reverses the ToString used in SaveDevices. An unknown name
                        // throws, the catch below reports it, and devices read before that stay in
                        // the list.
                        d.Parity = (Parity) Enum.Parse(typeof(Parity), br.ReadString());
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.StopBits = (StopBits)Enum.Parse(typeof(StopBits), br.ReadString());
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.IpAddress = br.ReadString();
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        d.Port = br.ReadInt32();
                    }

                    // Adds to the backing field, which is the same collection the DeviceList
                    // property returns.
                    _deviceList.Add(d);
                }

            }
            catch (Exception ex)
            {
                string msg = "A system exception has caused a failure in loading the devices.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if(br != null)
                {
                    br.Close();
                }
            }
        }

        /// <summary>
        /// Each record is the description string followed by the two limits. IsUsed and Ordinal are
        /// not saved, so the ordered list starts empty after each load.
        /// </summary>
        private void SavePresets()
        {
            // file is in a special location depending on the OS
            string filename = Path.Combine(_saveDirectory, _presetFilename);

            if (!Directory.Exists(_saveDirectory))
            {
                Directory.CreateDirectory(_saveDirectory);
            }

            // writer
            BinaryWriter bw = null;
            try
            {
                // initialize streams
                bw = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None),
                                      System.Text.Encoding.Unicode);

                foreach (Preset p in _presetList)
                {
                    bw.Write(p.Description);
                    bw.Write(p.LowerLimit);
                    bw.Write(p.UpperLimit);
                }

                IsPresetsDirty = false;
            }
            catch (Exception ex)
            {
                string msg = "A system exception has caused a failure in saving the preset values.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (bw != null)
                {
                    bw.Close();
                }
            }
        }

        /// <summary>
        /// Mirror of SavePresets. Each preset added goes through _presetList_CollectionChanged,
        /// which hooks it and marks the presets dirty; Window_Loaded clears that flag afterwards.
        /// </summary>
        private void LoadPresets()
        {
            // file is in a special location depending on the OS
            string filename = Path.Combine(_saveDirectory, _presetFilename);

            if (!File.Exists(filename))
            {
                return;
            }

            BinaryReader br = null;

            try
            {

                br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None),
                                      System.Text.Encoding.Unicode);

                while (br.BaseStream.Position < br.BaseStream.Length)
                {
                    Preset p = new Preset();

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        p.Description = br.ReadString();
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        // Read as a 4-byte float, the size and order in which SavePresets writes
                        // each limit.
                        p.LowerLimit = br.ReadSingle() ;
                    }

                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        p.UpperLimit = br.ReadSingle();
                    }

                    _presetList.Add(p);
                }

            }
            catch (Exception ex)
            {
                string msg = "A system exception has caused a failure in loading the preset values.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (br != null)
                {
                    br.Close();
                }
            }
        }

        /// <summary>
        /// Copies the six properties into _config, then writes them as six 4-byte integers, 24
        /// bytes in all, in the order LoadConfiguration reads them.
        /// </summary>
        private void SaveConfiguration()
        {
            // file is in a special location depending on the OS
            string filename = Path.Combine(_saveDirectory, _configFilename);

            if (!Directory.Exists(_saveDirectory))
            {
                Directory.CreateDirectory(_saveDirectory);
            }

            _config.MenuBand = MenuBand;
            _config.MenuIndex = MenuIndex;
            _config.ConfigBand = ConfigBand;
            _config.ConfigIndex = ConfigIndex;
            _config.ActionBand = ActionBand;
            _config.ActionIndex = ActionIndex;

            BinaryWriter bw = null;
            try
            {
                bw = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None),
                                      System.Text.Encoding.Unicode);

                bw.Write(_config.MenuBand);
                bw.Write(_config.MenuIndex);
                bw.Write(_config.ConfigBand);
                bw.Write(_config.ConfigIndex);
                bw.Write(_config.ActionBand);
                bw.Write(_config.ActionIndex);

                IsConfigDirty = false;
            }
            catch (Exception ex)
            {
                string msg = "A system exception has caused a failure in saving the configuration.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (bw != null)
                {
                    bw.Close();
                }
            }
        }

        /// <summary>
        /// A missing file gives defaults and sets the dirty flag, so closing offers to save and
        /// that save creates the file. Each field is read only if bytes remain, so a short file
        /// keeps the defaults for the rest.
        /// </summary>
        private void LoadConfiguration()
        {
            Configuration c = new Configuration();
            string filename = Path.Combine(_saveDirectory, _configFilename);

            if (!File.Exists(filename))
            {
                _config = c;
                IsConfigDirty = true;
                return;
            }

            BinaryReader br = null;

            try
            {

                br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None),
                                      System.Text.Encoding.Unicode);

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    c.MenuBand = br.ReadInt32();
                }

                if(br.BaseStream.Position < br.BaseStream.Length)
                {
                    c.MenuIndex = br.ReadInt32();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    c.ConfigBand = br.ReadInt32();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    c.ConfigIndex = br.ReadInt32();
                }

                if(br.BaseStream.Position < br.BaseStream.Length)
                {
                    c.ActionBand = br.ReadInt32();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    c.ActionIndex = br.ReadInt32();
                }

                _config = c;
                // A full read clears the flag. Window_Loaded keeps this value across the property
                // assignments that follow.
                IsConfigDirty = false;
            }
            catch (Exception ex)
            {
                string msg = "A system exception has caused a failure in loading the configuration.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // What was read before the failure stands in, the defaults for the rest.
                _config = c;
                IsConfigDirty = true;
            }
            finally
            {
                if (br != null)
                {
                    br.Close();
                }
            }

        }

        /// <summary>
        /// Order matters here. The collections and _saveDirectory must exist before any load, and
        /// the handler on _presetList must be attached before LoadPresets so loaded presets get
        /// hooked. The dirty flags are cleared at the end because loading sets some of them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _suppressIsUsedEvent = false;

            _presetList = new ObservableCollection<Preset>();
            PresetOrderedOrdinalList = new ObservableCollection<Preset>();
            // Subscribed once here. PresetOrderedOrdinalList is not replaced anywhere else in this
            // window, so the count notifications keep working.
            PresetOrderedOrdinalList.CollectionChanged += PresetOrderedOrdinalList_CollectionChanged;
            
            _saveDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // CommonApplicationData is the machine-wide folder shared by all users. The
            // application's own subfolder is appended to it.
            _saveDirectory = Path.Combine(_saveDirectory, "Calrelio Scale Mfg\\190 Targets");

            DeviceList = new ObservableCollection<Device>();

            // Binding to the window itself lets the XAML reach the properties declared here.
            this.DataContext = this;

            _presetList.CollectionChanged += _presetList_CollectionChanged;

            IsRegistrationDirty = false;

            LoadRegistration();

            LoadConfiguration();

            // don't want preferences to be saved if config settings are loaded and didn't exist
            bool savedState = IsConfigDirty;

            // Each setter marks the configuration dirty when the value differs. Loading MenuBand 3
            // over the initial 0 would set the flag even though the user changed nothing.
            MenuBand = _config.MenuBand;
            MenuIndex = _config.MenuIndex;
            ConfigBand = _config.ConfigBand;
            ConfigIndex = _config.ConfigIndex;
            ActionBand = _config.ActionBand;
            ActionIndex = _config.ActionIndex;

            IsConfigDirty = savedState;

            LoadDevices();

            LoadPresets();
            PresetOrderedDescriptionList = new ObservableCollection<Preset>(OrderByDescriptions());

            UpdateOrdinalUI();

            // The first device is preselected. With no devices, SelectedDevice stays null and both
            // send handlers refuse to run.
            if(DeviceList.Count() > 0)
            {
                SelectedDevice = DeviceList[0];
            }

            // Loading presets marked them dirty through CollectionChanged. Both flags are reset so
            // a freshly opened window reports no changes.
            IsPresetsDirty = false;
            IsDevicesDirty = false;
        }

        /// <summary>
        /// Prompts only when some store is dirty. Each save method catches and reports its own
        /// failure, so the close continues even if a save fails.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if(IsDirty)
            {
                string msg = "There have been changes made to configuration settings and/or presets.  Would you like to save them now?";

                MessageBoxResult result = MessageBox.Show(msg, "Save Before Close?",
                                                          MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SaveConfiguration();
                    SavePresets();
                    SaveDevices();
                    if (IsRegistrationDirty)
                    {
                        SaveRegistration();
                    }
                }
                else if (result == MessageBoxResult.No)
                {
                    // No closes the window without saving anything.
                    return;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    // Cancel keeps the window open with every dirty flag as it was.
                    e.Cancel = true;
                }                
            }
        }
        

        #endregion Private Methods

        /// <summary>
        /// Configuration, presets and devices are always written, whatever their flags.
        /// Registration is written only when it changed.
        /// </summary>
        private void saveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveConfiguration();
            SavePresets();
            SaveDevices();
            if (IsRegistrationDirty)
            {
                SaveRegistration();
            }
        }

        private void UpdateAEDUI()
        {
            // A selected index of -1 disables editing and deleting. Any row index enables them.
            if (SelectedPresetIndex >= 0)
            {
                AllowEditDelete = true;
                IsPresetSelected = true;
            }
            else
            {
                AllowEditDelete = false;
                IsPresetSelected = false;
            }
        }

        private void exitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Sends every preset in the ordinal list, one at a time, waiting for acknowledgment before
        /// the next. The first preset left unacknowledged ends the transfer.
        /// </summary>
        private void sendButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice == null)
            {
                MessageBox.Show("Cannot send preset(s).  No device selected.\r\nPlease choose a device from " +
                                "the device selection drop-down.");
                return;
            }

            Device d = SelectedDevice;

            
            this.Cursor = Cursors.Wait;

            Calrelio.IO.IConnection connection = null;

            try
            {
                // IsSerial picks the transport. IPAddress.Parse throws on text that is not an
                // address, and the catch below shows that message.
                if (d.IsSerial)
                {
                    connection =
                        new Calrelio.IO.SerialConnection(new Calrelio.IO.SerialConnectionSettings
                                                             {
                                                                 Port = d.PortName,
                                                                 Baud = d.Baud,
                                                                 DataBits = d.DataBits,
                                                                 Parity = d.Parity,
                                                                 StopBits = d.StopBits,
                                                                 Handshake = Handshake.None
                                                             }, true);
                }
                else
                {
                    connection =
                        new Calrelio.IO.TcpConnection(new Calrelio.IO.TcpConnectionSettings
                        {
                            Address = IPAddress.Parse(d.IpAddress),
                            Port = d.Port
                        }, true);      
                  }

                connection.Connect();
                // Waits one second after connecting before the first write.
                Thread.Sleep(1000);

                // "not ready" message
                string notReady = "\n?\r";

                // write message
                string writeString = "\nXl{0},{1},{2}\r"; // ordinal, lower, upper

                // j counts acknowledged presets. With five presets where the third times out, j is
                // 2 and the message reads "2 of 5". With an empty list both counts are 0 and
                // success is reported.
                int presetCount = PresetOrderedOrdinalList.Count;
                int j = 0; // total number of presets transferred

                // Presets go out in the collection's insertion order, not ordinal order. Each
                // message carries its own ordinal.
                foreach(Preset preset in PresetOrderedOrdinalList)
                {
                    // With ordinal 2, lower 1.5 and upper 2.25 this sends "\nXl2,1.5,2.25\r", in any
                    // culture, since commas separate the fields.
                    byte[] writeBytes = System.Text.Encoding.ASCII.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, writeString,
                                                                            preset.Ordinal, preset.LowerLimit, preset.UpperLimit));

                    connection.Write(writeBytes, 0, writeBytes.Length);

                    // waiting for transfer response
                    bool isUnacknowledged = true;

                    // Polls at most ten times with 100 ms sleeps, about one second per preset.
                    // isUnacknowledged stays true unless a reply starting with "\nID:" arrives.
                    for(int i = 0; i < 10; i ++)
                    {
                        if(!connection.IsDataAvailable)
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        byte[] response = connection.Read();

                        if(response == null || response.Length <= 0)
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        string responseStr = System.Text.Encoding.ASCII.GetString(response);

                        // Any reply beginning with this prefix counts as acknowledgment. A "not
                        // ready" reply and any other reply both just wait 100 ms and poll again,
                        // within the same ten tries.
                        if(responseStr.StartsWith("\nID:"))
                        {
                            // preset save recognized
                            isUnacknowledged = false;
                            break;
                        }
                        else if(responseStr == notReady)
                        {
                            // flash is busy
                            Thread.Sleep(100);
                        }
                        else
                        {
                            // not received, but didn't receive the appropriate "not ready" message
                            Thread.Sleep(100);
                        }

                    }

                    // Later presets are not attempted once one goes unacknowledged, so j equals
                    // the number of presets confirmed in sequence.
                    if(isUnacknowledged)
                    {
                        // not acknowledged, break the loop
                        break;
                    }

                    ++j;

                }

                if(j == presetCount)
                {
                    MessageBox.Show("All presets successfully transferred.",
                                    "Success",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                }
                else
                {
                    string msg = "There was an error in communicating with the device.\r\n" +
                                 "{0} of {1} presets transferred.";

                    MessageBox.Show(string.Format(msg, j, presetCount),
                                    "Unsuccessful",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);                
            }
            finally
            {
                // The settings or Connect may have thrown, so the link is closed only when it
                // exists and is open.
                if(connection != null && connection.IsConnected)
                {
                    connection.Disconnect();
                }                
            }

            // Every exception is caught above, so each path through this method reaches the cursor
            // reset.
            this.Cursor = Cursors.Arrow;
        }

        private void aboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutView dlg = new AboutView();
            dlg.Owner = this;
            dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Raises the changes for both derived count properties, which have no setters of their
        /// own.
        /// </summary>
        private void PresetOrderedOrdinalList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            FirePropertyChanged("OrderedPresetCount");
            FirePropertyChanged("IsOrderedPresetEmpty");
        }

        private void documentationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The help page is looked for under the same data folder as the saved files.
            // Process.Start opens it with the system's default program.
            string helpPath = Path.Combine(_saveDirectory, @"Help Pages\contents.html");
            System.Diagnostics.Process.Start(helpPath); 
        }

        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // lets a single click toggle the boolean data columns
            if(sender is DataGridCell)
            {
                DataGridCell cell = sender as DataGridCell;

                if(!cell.IsEditing)
                {
                    if(!cell.IsFocused)
                    {
                        cell.Focus();
                    }

                    if(cell.Column is DataGridCheckBoxColumn)
                    {
                        CheckBox c = cell.Content as CheckBox;

                        // GetValueOrDefault treats an indeterminate (null) box as unchecked, so
                        // one click sets it to checked.
                        if(c.IsChecked.GetValueOrDefault() && c.IsChecked.HasValue)
                        {
                            c.IsChecked = false;
                        }
                        else
                        {
                            c.IsChecked = true;
                        }

                        // The cell enters edit mode only after the box is toggled.
                        cell.IsEditing = true;
                    }
                }
            }
        }

        /// <summary>
        /// SelectedPresetIndex is used as a position in the description-sorted list, so the grid's
        /// index must follow that ordering. Setting IsUsed true runs Preset_PropertyChanged, which
        /// assigns an ordinal under the ten-entry cap.
        /// </summary>
        private void Context_Use_Click(object sender, RoutedEventArgs e)
        {
            if(SelectedPresetIndex >= 0)
            {
                Preset p = _presetOrderedDescriptionList[SelectedPresetIndex];

                if(p.IsUsed)
                {
                    // already used, cannot add
                    return;
                }

                p.IsUsed = true; // adds the item
            }
        }

        private void Context_AddPreset_Click(object sender, RoutedEventArgs e)
        {
            addPresetButton_Click(sender, e);
        }

        private void Context_EditPreset_Click(object sender, RoutedEventArgs e)
        {
            editPresetButton_Click(sender, e);
        }

        private void Context_DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            deletePresetButton_Click(sender, e);
        }

        // this is the right-click option
        private void Context_SendAndActivate_Click(object sender, RoutedEventArgs e)
        {
            // Sends only the selected preset, always to slot 1, then sends the activation message
            // once the device acknowledges it. The preset is found by SelectedPresetIndex in the
            // description-sorted list.
            if (SelectedPresetIndex < 0)
            {
                MessageBox.Show("Cannot send preset.  No preset selected.\r\nPlease select a preset and try again.");
                return;
            }

            if (SelectedDevice == null)
            {
                MessageBox.Show("Cannot send preset.  No device selected.\r\nPlease choose a device from " +
                                "the device selection drop-down.");
                return;
            }
            
            // the preset - if you can call it that
            Preset preset = _presetOrderedDescriptionList[SelectedPresetIndex];
            Device d = SelectedDevice;


            this.Cursor = Cursors.Wait;
            
            Calrelio.IO.IConnection connection = null;

            try
            {
                if (d.IsSerial)
                {
                    connection =
                        new Calrelio.IO.SerialConnection(new Calrelio.IO.SerialConnectionSettings
                        {
                            Port = d.PortName,
                            Baud = d.Baud,
                            DataBits = d.DataBits,
                            Parity = d.Parity,
                            StopBits = d.StopBits,
                            Handshake = Handshake.None
                        }, true);
                }
                else
                {
                    connection =
                        new Calrelio.IO.TcpConnection(new Calrelio.IO.TcpConnectionSettings
                        {
                            Address = IPAddress.Parse(d.IpAddress),
                            Port = d.Port
                        }, true);
                }

                connection.Connect();
                Thread.Sleep(1000);
                
                // "not ready" message
                string notReady = "\n?\r";

                // message
                string message = "\nXl1,{0},{1}\r";


                // Drains bytes already waiting before the write, so an earlier reply is not taken
                // as this preset's acknowledgment.
                if(connection.IsDataAvailable)
                {
                    connection.Read();
                }

                bool isUnacknowledged;

                // With lower 1.5 and upper 2.25 this sends "\nXl1,1.5,2.25\r". The invariant
                // culture keeps the decimal point from turning into a comma.
                byte[] writeBytes = System.Text.Encoding.ASCII.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, message,
                                                                        preset.LowerLimit, preset.UpperLimit));
                
                connection.Write(writeBytes, 0, writeBytes.Length);

                // waiting for transfer response
                isUnacknowledged = true;

                // Polls up to ten times, sleeping 200 ms when nothing is waiting and 100 ms after
                // a reply that is not an acknowledgment. The wait is at most about two seconds.
                for (int i = 0; i < 10; i++)
                {
                    if (connection.IsDataAvailable)
                    {
                        byte[] response = connection.Read();

                        if (response != null && response.Length > 0)
                        {
                            string responseStr = System.Text.Encoding.ASCII.GetString(response);

                            if(responseStr.StartsWith("\nID:"))
                            {
                                // preset save recognized, now let's activate it
                                writeBytes = System.Text.Encoding.ASCII.GetBytes("\nXi1\r");
                                // The activation message is written once and its reply is not
                                // awaited. Success is reported once the save is acknowledged.
                                connection.Write(writeBytes, 0, writeBytes.Length);

                                isUnacknowledged = false;
                                break;
                            }
                            else if(responseStr == notReady)
                            {
                                // flash is busy
                                Thread.Sleep(100);
                            }
                            else
                            {
                                // not received, but didn't receive the appropriate "not ready" message
                                Thread.Sleep(100);
                            }
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        Thread.Sleep(200);
                    }
                }

                if(!isUnacknowledged)
                {
                    MessageBox.Show("Presets successfully transferred to preset-slot 1.",
                                    "Success",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                }
                else
                {
                    string errormsg = "There was an error in communicating with the device.";

                    MessageBox.Show(errormsg,
                                    "Unsuccessful",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if(connection != null && connection.IsConnected)
                {
                    connection.Disconnect();
                }
            }

            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Prints the description-sorted presets on the printer the user picks. Cancelling the
        /// dialog prints nothing.
        /// </summary>
        private void printPresets_Click(object sender, RoutedEventArgs e)
        {
            // Configure printer job
            
            System.Windows.Controls.PrintDialog dlg = new System.Windows.Controls.PrintDialog();

            // Show the printer configuration dialog
            bool? result = dlg.ShowDialog();

            if (!(result.HasValue && result.Value))
            {
                return;
            }

            FlowDocument doc = new FlowDocument();
            doc.FontFamily = new System.Windows.Media.FontFamily("Courier New");
            doc.FontSize = 16;
            doc.PagePadding = new System.Windows.Thickness(96); // one inch
            doc.FontStyle = FontStyles.Normal;
            doc.PageWidth = dlg.PrintableAreaWidth;
            doc.PageHeight = dlg.PrintableAreaHeight;
            // Setting the column width to the printable width keeps the FlowDocument from
            // splitting the page into several columns.
            doc.ColumnWidth = dlg.PrintableAreaWidth;            

            Paragraph ptitle = new Paragraph();
            ptitle.TextIndent = 0;

            Run run = new Run("190 Targets - Presets\r\n\r\n");
            run.FontStyle = FontStyles.Italic;
            run.FontWeight = FontWeights.Bold;
            run.FontSize = 20;

            ptitle.Inlines.Add(run);

            // "Apples" with limits 1.5 and 2 prints "Apples" padded to 20 characters, a space, "
            // 1.5", two spaces, then "       2". The numbers use the current culture, unlike the
            // device messages.
            foreach (Preset p in PresetOrderedDescriptionList)
            {
                run = new Run(
                    string.Format("{0,-20} {1,8}  {2,8}\r\n",
                    p.Description,
                    p.LowerLimit,
                    p.UpperLimit));
                ptitle.Inlines.Add(run);
            }

            doc.Blocks.Add(ptitle);

            // The FlowDocument's paginator splits the text into pages of the printable size set
            // above.
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "190 Targets - Presets");
            

        }

        private void activateSelectedPreset_Click(object sender, RoutedEventArgs e)
        {
            Context_SendAndActivate_Click(sender, e);
        }

        /// <summary>
        /// The dialog edits a copy. An invalid result is dropped without a message, and a valid one
        /// is copied into the existing registration object.
        /// </summary>
        private void registrationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RegistrationView rv = new RegistrationView(_registration.CopyOf());
            rv.Owner = this;
            rv.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            bool? result = rv.ShowDialog();

            if(result.HasValue && result.Value)
            {
                Registration r = rv.CurrentRegistration;

                if(r.IsInvalid())
                {
                    return;
                }

                _registration.CopyFrom(ref r);

                IsRegistrationDirty = true;
            }
        }

        /// <summary>
        /// Reads six strings in the order SaveRegistration writes them. A missing file leaves a
        /// default Registration, and a short file keeps defaults for the fields it lacks.
        /// </summary>
        private void LoadRegistration()
        {
            Registration reg = new Registration();
            string filename = Path.Combine(_saveDirectory, _registrationFilename);

            if (!File.Exists(filename))
            {
                _registration = reg;
                return;
            }

            BinaryReader br = null;

            try
            {

                br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None),
                                      System.Text.Encoding.Unicode);

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    reg.Key = br.ReadString();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    reg.SalesOrder = br.ReadString();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    reg.StationId = br.ReadString();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    reg.Facility = br.ReadString();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    reg.City = br.ReadString();
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    reg.State = br.ReadString();
                }

                _registration = reg;
            }
            catch (Exception ex)
            {
                string msg = "A system exception has caused a failure in loading the registration.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (br != null)
                {
                    br.Close();
                }
            }

        }

        /// <summary>
        /// Writes Key, SalesOrder, StationId, Facility, City and State as length-prefixed strings.
        /// Both callers run it only when the registration is dirty.
        /// </summary>
        private void SaveRegistration()
        {
            // file is in a special location depending on the OS
            string filename = Path.Combine(_saveDirectory, _registrationFilename);

            if (!Directory.Exists(_saveDirectory))
            {
                Directory.CreateDirectory(_saveDirectory);
            }
            
            BinaryWriter bw = null;
            try
            {
                bw = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None),
                                      System.Text.Encoding.Unicode);

                bw.Write(_registration.Key);
                bw.Write(_registration.SalesOrder);
                bw.Write(_registration.StationId);
                bw.Write(_registration.Facility);
                bw.Write(_registration.City);
                bw.Write(_registration.State);

                IsRegistrationDirty = false;
            }
            catch (Exception ex)
            {
                string msg = "A system exception has caused a failure in saving the registration.";
                msg += "\r\n\r\n" + ex.Message;

                MessageBox.Show(msg, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (bw != null)
                {
                    bw.Close();
                }
            }
        }
    }
}
