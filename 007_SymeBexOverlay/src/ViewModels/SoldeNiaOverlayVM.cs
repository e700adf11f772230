/*
 * Keeps a collection of overlay view models in step with a character-generator object and an XML
 * settings document. To add an overlay, the code picks a type from OverlayTypes and a free ID from
 * GetID, then builds the instance through SimpleIoc off the UI thread. The overlay is recorded in
 * settings with a "type" attribute, its events are hooked up, and a matching item is created in
 * charGen. Later edits to an overlay's marked properties go through NewOverlay_PropertyChanged
 * into Update, which writes them as charGen item properties. Loading copies a template into
 * Settings\<SettingsID>.xml and rebuilds the overlays from its entries; saving copies that file
 * back out.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MLCHARGENLib;
using Microsoft.Win32;
using MPLATFORMLib;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Messaging;
using SoldeNia.WPF.Shared.Notifications;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Overlay.ViewModels.Overlays;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using DataIOCollectionVM = SoldeNia.WPF.Infrastructure.Communication.DataIOCollectionVM;

namespace SymeBex.Overlay.ViewModels
{
    public class SoldeNiaOverlayVM : ObservableObject, INotifier, INotifiable, ILogDataContainer
    {
        /// <summary>
        /// Character-generator instance that every item create, update, show, z-order and remove
        /// call goes through; the overlay collection is only a view of it.
        /// </summary>
        private readonly CoMLCharGenClass charGen;
        private readonly DataIOCollectionVM dataCollection;
        private readonly IEnumerable<string> dataDefinitions;
        private readonly IDispatcher dispatcher;

        private RelayCommand<Type> addCmd;
        private RelayCommand clearCmd;
        private RelayCommand hideAllCmd;
        /// <summary>
        /// True from the start to the end of Add(BaseOverlayVM), set through the dispatcher; AddCmd
        /// can execute only while it is false.
        /// </summary>
        private bool isAdding;
        private RelayCommand loadCmd;
        private RelayCommand replicateCmd;
        private RelayCommand saveCmd;
        private RelayCommand<string> selectionChangedCmd;
        private ISettingsService settings;
        private RelayCommand showAllCmd;
        /// <summary>
        /// One SubCXDoc on "MatcherProperties.xml", created with this object, which every overlay
        /// built in AddAsync(Type, string, ISettingsService) receives under the parameter name
        /// "matcherProperties".
        /// </summary>
        private readonly ISettingsService matcherProperties = new SubCXDoc("MatcherProperties.xml",false);
        bool isEnabled = true;
        string selectedOverlay = string.Empty;
        public ObservableCollection<BaseOverlayVM> Overlays { get; } = new ObservableCollection<BaseOverlayVM>();

        public SoldeNiaOverlayVM(CoMLCharGenClass overlay, ISettingsService settings, string id, IEnumerable<IMPlugins> plugins, IEnumerable<IPreviewInput> inputs, IDispatcher dispatcher, DataIOCollectionVM dataCollection, IEnumerable<string> dataDefinitions)
        {
            this.charGen = overlay;
            this.settings = settings;
            this.dispatcher = dispatcher;
            this.dataCollection = dataCollection;
            this.dataDefinitions = dataDefinitions;

            // Assigns the field, not the property, so the setter's AddAsync call does not fire
            // during construction; with the current OverlayTypes the first name is "TextVM".
            selectedOverlay = OverlayTypes.Count() > 0 ? OverlayTypes.First().Name : string.Empty;

            SettingsID = (SettingsID)id;
            ID = id;
            foreach (IMPlugins plugin in plugins)
            {
                plugin.PluginsAdd(charGen, 0);
            }

            foreach (var input in inputs)
            {
                // The handler re-adds charGen only when the event reports true, and only to the
                // plugin that is the same object as the raising input; a plugin that is no such
                // input is never re-added.
                input.IsStartedChanged += (s, e) =>
                {
                    if (e == true)
                    {
                        plugins.FirstOrDefault(pl => pl == s)?.PluginsAdd(charGen, 0);
                    }
                };
            }
        }

        #region Properties 
        /// <summary>
        /// Created lazily on first access; each execution adds an overlay of the given Type under a
        /// fresh ID from GetID.
        /// </summary>
        public RelayCommand<Type> AddCmd => addCmd ?? (addCmd = new RelayCommand<Type>(async (o) => await AddAsync(o), (o) => !isAdding));
        public CoMLCharGenClass CharGen
        {
            get { return charGen; }
        }
        public RelayCommand ClearCmd => clearCmd ?? (clearCmd = new RelayCommand(RemoveAll));
        public RelayCommand HideAllCmd => hideAllCmd ?? (hideAllCmd = new RelayCommand(HideAll));
        public string ID { get; set; }
        public bool IsEnabled
        {
            get => isEnabled;
            set => Set(ref isEnabled, value);
        }
        public RelayCommand LoadCmd => loadCmd ?? (loadCmd = new RelayCommand(() =>
                                     {
                                         OpenFileDialog openFileDialog = new OpenFileDialog { Filter = "SoldeNia Template files (*.xml;*.xml)|*.xml;*.xml" };
                                         // ShowDialog returns a nullable bool, so .Value is read;
                                         // loading is started without awaiting, so the dialog
                                         // handler returns at once.
                                         if (openFileDialog.ShowDialog().Value == true)
                                         {
                                             _ = LoadAsync(openFileDialog.FileName);
                                         }
                                     }));
        public IEnumerable<ILogData> LogDataContainer => Overlays;
        /// <summary>
        /// A new array is built on each access; names are matched against Type.Name, so lookups
        /// need the full name with its "VM" suffix, such as "DateTimeVM".
        /// </summary>
        public IEnumerable<Type> OverlayTypes => new[] { typeof(TextVM), typeof(RecordingTimerVM), typeof(ProjectOverlayVM), typeof(ProjectHeaderOverlayVM), typeof(DateTimeVM), typeof(LogoVM), typeof(ShapeVM), typeof(DataVM) };
        public RelayCommand ReplicateCmd => replicateCmd ?? (replicateCmd = new RelayCommand(() =>
                                     {
                                         // Broadcasts the current settings file path as an
                                         // APP_SETTINGS message; other instances load it in
                                         // ReceiveNotification, while this instance ignores its
                                         // own message.
                                         Notify?.Invoke(this, new NotifyEventArgs((settings as SubCXDoc).FileName, MessageTypes.APP_SETTINGS, typeof(SoldeNiaOverlayVM)));
                                     }));
        public RelayCommand SaveCmd => saveCmd ??= new RelayCommand(() =>
                                     {
                                         SaveFileDialog saveFileDialog = new SaveFileDialog { Filter = "SoldeNia Template files (*.xml;*.xml)|*.xml;*.xml" };
                                         if (saveFileDialog.ShowDialog().Value == true)
                                         {
                                             Save(saveFileDialog.FileName);
                                         }
                                     });
        public string SelectedOverlay
        {
            get => selectedOverlay;
            set
            {
                // Only a real change of value starts an add; the value is looked up as a
                // Type.Name, so it must look like "LogoVM" and not "Logo".
                if (Set(ref selectedOverlay, value))
                {
                    _ = AddAsync(value);
                }
            }
        }
        public RelayCommand<string> SelectionChangedCmd => selectionChangedCmd ?? (selectionChangedCmd = new RelayCommand<string>(async s =>
                                     {
                                     }));
        public ISettingsService Settings => settings;
        public SettingsID SettingsID { get; set; }
        public RelayCommand ShowAllCmd => showAllCmd ?? (showAllCmd = new RelayCommand(ShowAll));
        #endregion

        #region Events 
        public event EventHandler<ILogData> LogAdded;
        public event EventHandler<ILogData> LogChanged;
        public event EventHandler<NotifyEventArgs> Notify;
        #endregion

        #region Public Methods 
        /// <summary>
        /// Returns the first OverlayPropertyTypeAttribute, inherited ones included; First throws
        /// when none exists, so callers check ContainsAttribute beforehand.
        /// </summary>
        public static OverlayPropertyTypes GetOverlayPropertyType(PropertyInfo property)
        {
            var attributes = property.GetCustomAttributes(typeof(OverlayPropertyTypeAttribute), true);
            var attribute = (OverlayPropertyTypeAttribute)attributes.First();
            return attribute.PropertyType;
        }

        public async Task AddAsync(BaseOverlayVM overlay)
        {
            // IDs must be unique within Overlays; a second overlay with an existing ID throws
            // ArgumentException before any settings or charGen change.
            if (Overlays.Any(o => o.ID == overlay.ID))
            {
                throw new ArgumentException("An overlay with the specified ID already exists in this collection");
            }
            await Add(overlay);
        }
        public void AddOverlayToModel(string id, string desc)
        {
            charGen.AddNewItem(desc, 0, 0, 1, 1, ref id);
        }
        /// <summary>
        /// Sorts existing IDs and returns the first zero-padded slot that breaks the sequence, else
        /// the next one. Example: Overlay000, Overlay001, Overlay003 → at i=2 "Overlay002" ≠
        /// "Overlay003", so "Overlay002"; with no overlays, count 0 gives "Overlay000".
        /// </summary>
        public string GetID(string header = "Overlay")
        {
            List<BaseOverlayVM> items = Overlays.OrderBy(a => a.SettingsID.ID).ToList();
            string result = items.Count.ToString("000");
            for (int i = 0; i < items.Count; i++)
            {
                if ((header + i.ToString("000")) != items[i].SettingsID.ID)
                {
                    result = i.ToString("000");
                    break;
                }
            }
            return header + result;
        }
        public void HideAll()
        {
            // Walks every charGen item by index, header background and text items included, and
            // sets each to hidden; ShowAll does the same with 1.
            charGen.GetItemsCount(out int count);
            string id = default;
            for (int i = 0; i < count; i++)
            {
                charGen.GetItem(i, ref id);
                charGen.ShowItem(id, 0, 0);
            }
        }
        public Task LoadAsync()
        {
            // Reloads from the file the settings document currently has open; a null name makes
            // the copy in LoadAsync(string) fail and return.
            return LoadAsync((settings as SubCXDoc)?.FileName);
        }
        public async Task LoadAsync(string path)
        {
            // The working file is relative to the current directory and named after SettingsID,
            // for example Settings\Overlay1.xml.
            string xmlPath = "Settings\\" + (string)SettingsID + ".xml";
            VerifyLoadFiles(xmlPath);
            // When the chosen path already is the working file (exact string match), overlays are
            // neither cleared nor copied and the file is simply reopened and replayed.
            if (path != xmlPath)
            {
                if (Overlays.Any())
                {
                    RemoveAll();
                }
                try
                {
                    // Overwrites the working file; any copy failure returns without loading, after
                    // existing overlays have already been removed.
                    File.Copy(path, xmlPath, true);
                }
                catch
                {
                    return;
                }
            }
            (settings as SubCXDoc).Open(xmlPath, false);
            await LoadAsync(settings);
        }
        public void ReceiveNotification(object sender, NotifyEventArgs e)
        {
            if (sender != this)
            {
                // Only APP_SETTINGS messages from other senders trigger a load of the path carried
                // in the message; the task is discarded, so its exceptions are not observed here.
                _ = e.MessageType switch
                {
                    MessageTypes.APP_SETTINGS => LoadAsync(e.Message),
                    _ => Task.CompletedTask
                };
            }
        }
        public void RemoveOverlayFromModel(string id)
        {
            // Any exception from RemoveItem is swallowed, so removing the view model continues
            // even when the charGen item cannot be removed.
            try
            {
                charGen.RemoveItem(id, 0);
            }
            catch (Exception)
            {
            }
        }
        public void Save(string filename)
        {
            var path = (settings as SubCXDoc).FileName;

            // Copies the working settings file exactly as it is on disk and does not call
            // SaveSettings first; with no working file nothing is written.
            if (!File.Exists(path))
            {
                return;
            }
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            File.Copy(path, filename);
        }
        public void SaveSettings()
        {
            // Each overlay writes its own settings; this method only fans the call out.
            foreach (var overlay in Overlays)
            {
                overlay.SaveSettings();
            }
        }
        public void ShowAll()
        {
            charGen.GetItemsCount(out int count);
            string id = default;
            for (int i = 0; i < count; i++)
            {
                charGen.GetItem(i, ref id);
                charGen.ShowItem(id, 1, 0);
            }
        }

        /// <summary>
        /// Has no await, so it runs to completion synchronously; every exception, including parse
        /// and overflow errors from bad values, is swallowed by the catch.
        /// </summary>
        public async Task Update(string id, OverlayEventArgs e)
        {
            if (e.Overlay is ProjectHeaderOverlayVM)
            {
                // Header overlays own two charGen items; property edits go to the text item named
                // header_text plus the overlay ID, not to the passed id.
                id = $"header_text{e.Overlay.ID}";
            }
            try
            {
                switch (e.Type)
                {
                    case OverlayPropertyTypes.Text:
                        UpdateText(id, e.Value);
                        // Text changes for DateTimeVM, RecordingTimerVM or overlays not in the
                        // collection stop here, so LogChanged is not raised for them.
                        if (e.Overlay is DateTimeVM || e.Overlay is RecordingTimerVM || !Overlays.Contains(e.Overlay))
                        {
                            return;
                        }
                        break;
                    case OverlayPropertyTypes.PositionX:
                        // Only one axis changes per event, so the other coordinate is read back
                        // from charGen's current base props.
                        UpdatePosition(id, Convert.ToInt32(e.Value), GetProps(id).ptPos.y);
                        break;
                    case OverlayPropertyTypes.PositionY:
                        UpdatePosition(id, GetProps(id).ptPos.x, Convert.ToInt32(e.Value));
                        break;
                    case OverlayPropertyTypes.FillColor:
                        charGen.SetItemProperties(id, "graphics::color", e.Value, string.Empty, 0);
                        break;
                    case OverlayPropertyTypes.TextColor:
                        charGen.SetItemProperties(id, "text::color", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;
                    case OverlayPropertyTypes.BGColor:
                        charGen.SetItemProperties(id, "cg-props::bg-color", e.Value, string.Empty, 0);
                        // After the property write, the base props are written again with the
                        // unchanged position and the item is shown.
                        var pos = GetProps(id);
                        UpdatePosition(id, pos.ptPos.x, pos.ptPos.y);
                        charGen.ShowItem(id, 1, 0);
                        break;
                    case OverlayPropertyTypes.Transparency:
                        // The value is parsed as a double and passed to Numbers.ConvertRange with
                        // source range 0–100 and target range 0–255 before being stored as
                        // cg-props::alpha.
                        charGen.SetItemProperties(id, "cg-props::alpha", Numbers.ConvertRange(double.Parse(e.Value), 0, 100, 0, 255).ToString(), string.Empty, 0);
                        pos = GetProps(id);
                        UpdatePosition(id, pos.ptPos.x, pos.ptPos.y);
                        charGen.ShowItem(id, 1, 0);
                        break;
                    case OverlayPropertyTypes.Anchor:
                        charGen.SetItemProperties(id, "anchor::screen", e.Value, string.Empty, 0);
                        break;
                    case OverlayPropertyTypes.Font:
                        charGen.SetItemProperties(id, "text::font", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;
                    case OverlayPropertyTypes.FontSize:
                        charGen.TextGetProps(id, out CG_TEXT_PROPS tprops);
                        // Convert.ToInt16 accepts only values that fit a short; larger sizes throw
                        // and the update is dropped by the catch.
                        tprops.nFontHeight = Convert.ToInt16(e.Value);
                        charGen.TextSetProps(id, ref tprops, 1, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;
                    case OverlayPropertyTypes.StrokeColor:
                        charGen.SetItemProperties(id, "text::outline-color", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;
                    case OverlayPropertyTypes.StrokeThickness:
                        charGen.SetItemProperties(id, "text::outline", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;
                    case OverlayPropertyTypes.Shape:
                        charGen.SetItemProperties(id, "graphics::type", e.Value, string.Empty, 0);
                        break;
                    case OverlayPropertyTypes.Width:
                        charGen.SetItemProperties(id, "cg-props::width", e.Value, string.Empty, 0);
                        break;
                    case OverlayPropertyTypes.Height:
                        charGen.SetItemProperties(id, "cg-props::height", e.Value, string.Empty, 0);
                        break;
                    case OverlayPropertyTypes.Logo:
                        charGen.SetItemProperties(id, "img::path", e.Value, string.Empty, 0);
                        break;
                    case OverlayPropertyTypes.BorderThickness:
                        charGen.SetItemProperties(id, "graphics::outline", e.Value, string.Empty, 0);
                        break;
                    case OverlayPropertyTypes.BorderColor:
                        charGen.SetItemProperties(id, "graphics::outline-color", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.DepthValue:
                    case OverlayPropertyTypes.MinimumDepth:
                    case OverlayPropertyTypes.MaximumDepth:
                    case OverlayPropertyTypes.DepthLine:
                    case OverlayPropertyTypes.DepthScale:
                    case OverlayPropertyTypes.HeadingDegrees:
                    case OverlayPropertyTypes.TurnCounter:
                    case OverlayPropertyTypes.Altitude:
                    case OverlayPropertyTypes.AltitudeLine:
                    case OverlayPropertyTypes.MaxAltitude:
                    case OverlayPropertyTypes.MinAltitude:
                    case OverlayPropertyTypes.DepthOutlineColor:
                        // These property types return without any charGen write and without
                        // raising LogChanged.
                        return;
                }
                // Property types with no case fall through to here as well; the argument is the
                // collection's instance with the same ID, or null if none matches.
                LogChanged?.Invoke(this, Overlays.FirstOrDefault(o => o.ID == e.Overlay.ID));
            }
            catch (Exception)
            {
            }
        }
        public void UpdateText(string id, string desc)
        {
            // The text goes through Strings.ToLiteral and is written by a read-modify-write of the
            // item's text props, so other text props keep their values.
            var str = Strings.ToLiteral(desc);

            charGen.TextGetProps(id, out CG_TEXT_PROPS p);
            p.bsTextString = str;
            charGen.TextSetProps(id, ref p, 1, 0);
        }
        internal void UpdatePosition(string id, int x, int y)
        {
            // Reads the full base props and replaces only ptPos, so visibility and the other base
            // fields are written back unchanged.
            charGen.GetItemBaseProps(id, out _, out CG_ITEM_PROPS props);
            props.ptPos = new tagPOINT
            {
                x = x,
                y = y
            };
            charGen.SetItemBaseProps(id, ref props, 0);
        }
        #endregion

        #region Private Methods
        async Task Add(string overlayType, string id)
        {
            // Resolves the name with an exact Type.Name match and passes the result on to the Type
            // overload of AddAsync.
            await AddAsync(GetOverlayType(overlayType), id, settings);                }
        async Task Add(BaseOverlayVM overlay)
        {
                    dispatcher.Invoke(() =>
                { 
                    isAdding = true;
                });
                    Type type = overlay.GetType();
                    ((settings as SubCXDoc)).Update(overlay.ID, null, new Dictionary<string, string> { { "type", type.Name.Substring(0,type.Name.Length-2) } },true);
            // Events are attached and the overlay is added to the collection before its charGen
            // items exist.
            AttachEvents(overlay);
            dispatcher.Invoke(() => Overlays.Add(overlay));
            if (overlay is ProjectHeaderOverlayVM header)
            {
                var id = overlay.ID;
                var background = $"header_background{id}";
                // The header background is a black rectangle of 3840×2160 that is created visible,
                // with the text item created after it.
                var description = $"<graphics type='rect' width='3840' height='2160' round-corners='0' color='Black(226)'/>";
                charGen.AddNewItem(description, 0, 0, 1, 1, ref background);
                var text = $"header_text{id}";
                charGen.AddNewItem($"{overlay}", 0, 0, 0, 1, ref text);
                charGen.SetItemAnchorPos(text, default(eCG_Align), default(eCG_Align));
                header.ShowRequested += ProjectHeaderOverlay_ShowRequested;
                Console.WriteLine();
            }
            else
            {
                AddOverlayToModel(overlay.ID, $"{overlay}");
            }

            // Settings are loaded after the charGen item exists, so property changes raised during
            // loading can reach Update and find their item.
            await overlay.LoadSettingsAsync();
            // Minimizes every other overlay so that the new one is the only expanded one.
            SetCurrent(overlay);
            LogAdded?.Invoke(this, overlay);
            dispatcher.Invoke(() =>
            {
                isAdding = false;
            });
        }

        async Task AddAsync(string overlayType)
        {
            await Add(overlayType, GetID());
        }
        async Task AddAsync(Type overlayType)
        {
                    // The ID is taken from GetID at call time, so it fills the lowest free slot.
                    await AddAsync(overlayType, GetID(),settings);
        }
        async Task AddAsync(string overlayType, string id, ISettingsService settings)
        {
            var stringType = overlayType == "Rectangle" || overlayType == "Ellipse"
                ? "Shape" 
                : overlayType;
            var type = OverlayTypes.FirstOrDefault(o => o.Name == stringType);
            // A name that matches no Type.Name in OverlayTypes adds nothing and raises no error.
            if (type != null)
            {
                await AddAsync(type, id, settings);
            }
        }

        async Task AddAsync(Type overlayType, string id, ISettingsService settings)
        {
                await Task.Run(async () =>
                {
                    // Runs on the thread pool; the first argument is the last character of
                    // SettingsID.ID, and the array holds the constructor values in order: id,
                    // owner ID, settings, an empty communicator list, the shared
                    // matcherProperties, the data collection and the definitions.
                    BaseOverlayVM overlay = SimpleIoc.Default.CreateInstance(SettingsID.ID.Substring(SettingsID.ID.Length - 1), overlayType, new object[] { id, ID, settings, new ICommunicator[] { }, new IOCParameter("matcherProperties", matcherProperties), dataCollection, dataDefinitions }) as BaseOverlayVM;
                    // Collection changes inside Add go through the dispatcher because this
                    // continuation is not on the UI thread.
                    await Add(overlay);
                });
        }
        void AttachEvents(BaseOverlayVM newOverlay)
        {
            // Changes on any component are routed to NewOverlay_PropertyChanged, which treats the
            // sender as the overlay to update.
            foreach (var component in newOverlay.Components)
            {
                component.PropertyChanged += NewOverlay_PropertyChanged;
            }
            newOverlay.OverlaySetup(this);
            // OwnerID is the last character of this object's ID, e.g. "Overlay1" → "1".
            newOverlay.OwnerID = ID.Last().ToString();
            newOverlay.Moved += NewOverlay_Moved;
            newOverlay.Closed += Overlay_Close;
        }
        Type GetOverlayType(string overlayType)
        {
            return OverlayTypes.FirstOrDefault(o => o.Name == overlayType);
        }
        CG_ITEM_PROPS GetProps(string id)
        {
            charGen.GetItemBaseProps(id, out string _, out CG_ITEM_PROPS props);
            return props;
        }
        /// <summary>
        /// Every "SoldeNia" entry without a "type" attribute is skipped. The others are recreated
        /// under their stored names as IDs.
        /// </summary>
        async Task LoadAsync(ISettingsService settingsService)
        {
            // The file being replayed also has its folder's Overlay*.xml files shifted before its
            // entries are read.
            VerifyLoadFiles((settingsService as SubCXDoc)?.FileName);
            var results = settingsService.LoadAll("SoldeNia");
            foreach (var result in results)
            {
                var type = result.Attributes.FirstOrDefault(a => a.Key == "type").Value;
                if (type == null)
                {
                    continue;
                }
                // Entries are awaited one by one, so overlays are created and added in the order
                // the settings document lists them.
                await AddAsync($"{type}VM", result.Name, settingsService);
            }
        }
        void MoveToBack(BaseOverlayVM o)
        {
                // Back means the start of the collection, the top of the settings document and a
                // z-order of -10000; MoveToFront uses the end, the bottom and +10000.
                Overlays.Remove(o);
                Overlays.Insert(0, o);
                (settings as SubCXDoc)?.MoveToTop(o.SettingsID.ID);
            charGen.ChangeItemZOrder(o.SettingsID.ID, -10000);
        }
        void MoveToFront(BaseOverlayVM o)
        {
                Overlays.Remove(o);
                Overlays.Add(o);
                (settings as SubCXDoc)?.MoveToBottom(o.SettingsID.ID);
            charGen.ChangeItemZOrder(o.SettingsID.ID, 10000);
        }
        void NewOverlay_Moved(object sender, Directions e)
        {
            if (e == Directions.ToFront)
            {
                MoveToFront(sender as BaseOverlayVM);
            }
            else
            {
                MoveToBack(sender as BaseOverlayVM);
            }
        }
        void NewOverlay_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var item = sender as BaseOverlayVM;
            var id = item.SettingsID;
            var name = e.PropertyName;

            // Uses reflection on the sender; only properties marked with
            // OverlayPropertyTypeAttribute are forwarded, and their value is passed on as a
            // string.
            PropertyInfo property = sender.GetProperty(name);
            if (property.ContainsAttribute<OverlayPropertyTypeAttribute>())
            {
                var type = GetOverlayPropertyType(property);
                var val = property.GetValue(sender).ToString();
                // Update runs synchronously, so charGen has the new value before UpdateCallback
                // runs.
                _ = Update((string)id, new OverlayEventArgs(item, type, val));
                item.UpdateCallback(this);
            }
        }
        void Overlay_Close(object sender, EventArgs e)
        {
            RemoveOverlay(sender as BaseOverlayVM);
        }
        void Plugin_IsStartedChanged(object sender, bool? e)
        {
            // A null state disables this view model; any non-null state, true or false, enables
            // it.
            if (e == null)
            {
                IsEnabled = false;
                return;
            }
            IsEnabled = true;
        }
        void ProjectHeaderOverlay_ShowRequested(object sender, EventArgs e)
        {
            var header = sender as BaseOverlayVM;
            if (header == null)
            {
                return;
            }
            var overlayId = header.ID;
            var backgroundId = $"header_background{overlayId}";
            charGen.GetItemBaseProps(backgroundId, out string description, out CG_ITEM_PROPS backgroundProps);
            // Each header item's visibility flips on its own: 1 becomes 0 and any other value
            // becomes 1, so items that differ stay different after the toggle.
            backgroundProps.bShowItem = (backgroundProps.bShowItem == 1) ? 0 : 1;
            charGen.SetItemBaseProps(backgroundId, ref backgroundProps, 0);

            var textId = $"header_text{overlayId}";
            charGen.GetItemBaseProps(textId, out description, out CG_ITEM_PROPS textProps);
            textProps.bShowItem = (textProps.bShowItem == 1) ? 0 : 1;
            charGen.SetItemBaseProps(textId, ref textProps, 0);
        }
        void RemoveAll()
        {
            if (this.Overlays.Count == 0)
            {
                return;
            }
            // Iterates over a copy because RemoveOverlay removes entries from Overlays during the
            // loop.
            var items = this.Overlays.ToList();
            foreach (var overlay in items)
            {
                overlay.Close();
                RemoveOverlay(overlay);
            }
        }
        void RemoveEvents(BaseOverlayVM oldOverlay)
        {
            foreach (var component in oldOverlay.Components)
            {
                component.PropertyChanged -= NewOverlay_PropertyChanged;
            }
            oldOverlay.Moved -= NewOverlay_Moved;
            oldOverlay.Closed -= Overlay_Close;
        }
        void RemoveOverlay(BaseOverlayVM overlayControl)
        {
            var settingsId = overlayControl.SettingsID;
            // Handlers are detached first, so changes raised while the overlay is torn down no
            // longer reach Update.
            RemoveEvents(overlayControl);
            overlayControl.Remove();

            if (overlayControl is ProjectHeaderOverlayVM header)
            {
                header.ShowRequested -= ProjectHeaderOverlay_ShowRequested;
                // Header items are removed by the names built from the SettingsID string, with the
                // same prefixes used when they were created.
                var backgroundId = $"header_background{(string)settingsId}";
                var textId = $"header_text{(string)settingsId}";
                RemoveOverlayFromModel(backgroundId);
                RemoveOverlayFromModel(textId);
            }
            else
            {
                RemoveOverlayFromModel(settingsId.ID);
            }
            // The collection entry goes last, through the dispatcher, after the charGen items are
            // gone.
            dispatcher.Invoke<bool>(() => Overlays.Remove(overlayControl));
        }
        void SetCurrent(BaseOverlayVM newOverlay)
        {
            // Works on a copy, and each Minimize runs through the dispatcher.
            var overlays = this.Overlays.ToList();
            foreach (var overlay in overlays)
            {
                if (overlay != newOverlay)
                {
                    dispatcher.Invoke(() =>
                    {
                        overlay.Minimize();
                    });
                }
            }
        }
        void VerifyLoadFiles(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            var file = new FileInfo(path);
            // Collects the XML files in the target file's folder whose names start with "Overlay";
            // Where never yields null, so the check below never returns.
            IEnumerable<FileInfo> matches = file.Directory.GetFiles().Where(s => s.Name.StartsWith("Overlay") && s.Extension == ".xml");
            if (matches == null)
            {
                return;
            }
            // When Overlay0.xml exists, every numbered file shifts up by one. Example: Overlay0
            // and Overlay1 give count 2; i=2 copies 1→2, i=1 replaces 1 with 0, then Overlay0 is
            // deleted, leaving Overlay1 and Overlay2.
            if (matches.Select(f => f.Name).Contains("Overlay0.xml"))
            {
                for (int i = matches.Count(); i > 0; i--)
                {
                    if (File.Exists($"{file.DirectoryName}\\Overlay{i}.xml"))
                    {
                        File.Delete($"{file.DirectoryName}\\Overlay{i}.xml");
                    }
                    // A missing Overlay(i-1).xml makes File.Copy throw, and the exception goes to
                    // the caller.
                    File.Copy($"{file.DirectoryName}\\Overlay{i - 1}.xml", $"{file.DirectoryName}\\Overlay{i}.xml");
                }
                File.Delete($"{file.DirectoryName}\\Overlay0.xml");
            }
        }
        #endregion
    }
}
