/*
 * Keeps the open characteristic panes for the emulator, tracks which one is active, and picks a
 * small tree icon for ASAP2 nodes. OpenDocument passes every new pane the memory data stored by
 * ResetContext, so a pane opened before the first ResetContext gets null. OpenCharacteristic
 * resolves a view's A2L reference and hands the characteristic to OpenDocument. OpenDocument
 * chooses the pane view model, adds it to Documents, makes it active and raises DocumentOpened.
 * CloseDocument and CloseAllDocuments remove panes and raise DocumentClosed for each one.
 * Documents is an observable collection, so bound views see each add and remove.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System;
using welsaLix.Common;
using System.ComponentModel;
using bravelia.ASAP2;

namespace welsaLix.Emulator
{
    internal sealed class EmulatorData : welsaLix.Common.ViewModelBase
    {
        /// <summary>
        /// Read-only reference: bindings hold this same instance, so it is cleared and refilled but
        /// never replaced.
        /// </summary>
        private readonly ObservableCollection<CharacteristicPaneViewModel> documents = new ObservableCollection<CharacteristicPaneViewModel>();

        /// <summary>
        /// Fourteen shared icons, loaded once from embedded resources. GetTypeIcon indexes into
        /// them with fixed offsets, so the order of entries is part of that method's contract.
        /// </summary>
        private static readonly BitmapImage[] DocIcon = new BitmapImage[]
        {
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Folder-Closed-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Folder-Open-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Curve-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Record-Single-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Table-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Surface-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Table_Virtual-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Record-Single-Virtual-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Curve-Virtual-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Enumeration-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/Category-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/SingleNode_Red-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/SingleNode_Green-16x16.png"))),
            new BitmapImage(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetResourceUri("EmbeddedImages/SingleNode_Blue-16x16.png")))
        };

        /// <summary>
        /// Memory image given to each pane OpenDocument creates; only ResetContext sets it.
        /// </summary>
        private EmulatorMemoryData ecu;

        private object activedocument;

        public EmulatorData()
        {
        }

        public ObservableCollection<CharacteristicPaneViewModel> Documents
        {
            get
            {
                return this.documents;
            }
        }

        public object ActiveDocument
        {
            get
            {
                return this.activedocument;
            }
            set
            {
                base.SetValue<object>("ActiveDocument", ref this.activedocument, value, false);
            }
        }

        /// <summary>
        /// Raised after the pane is added and made active; the argument carries the new pane.
        /// </summary>
        public event EventHandler<DocumentChangeEventArgs> DocumentOpened;

        public event EventHandler<DocumentChangeEventArgs> DocumentClosed;

        /// <summary>
        /// Chooses the icon by node kind, testing the cases in order, so the first matching type
        /// wins. A characteristic maps its CharType onto indices 8 to 13: VALUE gives 8, MAP gives
        /// 8 + 4 = 12 and CUBOID gives 13, while any other type throws NotSupportedException. Axis
        /// points and record layouts, and compu methods and tables, use pairs of entries chosen by
        /// i: COMPU_METHOD with i = 1 gives 4 + 1 = 5. A ref-base or reference node of another type
        /// returns null, and any other node kind throws.
        /// </summary>
        internal static BitmapImage GetTypeIcon(A2LNODE node, int i = 0)
        {
            BitmapImage bitmapImage = null;
            switch (node)
            {
                case A2LCHARACTERISTIC a2LCHARACTERISTIC:
                    {
                        int num = 8;
                        switch (a2LCHARACTERISTIC.CharType)
                        {
                            case bravelia.ASAP2.CHAR_TYPE.VALUE:
                                bitmapImage = EmulatorData.DocIcon[num];
                                break;
                            case bravelia.ASAP2.CHAR_TYPE.ASCII:
                                bitmapImage = EmulatorData.DocIcon[num + 1];
                                break;
                            case bravelia.ASAP2.CHAR_TYPE.VAL_BLK:
                                bitmapImage = EmulatorData.DocIcon[num + 2];
                                break;
                            case bravelia.ASAP2.CHAR_TYPE.CURVE:
                                bitmapImage = EmulatorData.DocIcon[num + 3];
                                break;
                            case bravelia.ASAP2.CHAR_TYPE.MAP:
                                bitmapImage = EmulatorData.DocIcon[num + 4];
                                break;
                            case bravelia.ASAP2.CHAR_TYPE.CUBOID:
                                bitmapImage = EmulatorData.DocIcon[num + 5];
                                break;
                            default:
                                bravelia.ASAP2.CHAR_TYPE charType = ((bravelia.ASAP2.A2LCHARACTERISTIC)node).CharType;
                                throw new System.NotSupportedException(charType.ToString());
                        }
                        break;
                    }
                case A2LREFBASE _:
                    switch (node.Type)
                    {
                        case A2LType.AXIS_PTS:
                            bitmapImage = EmulatorData.DocIcon[i];
                            break;
                        case A2LType.RECORD_LAYOUT:
                            bitmapImage = EmulatorData.DocIcon[2 + i];
                            break;
                    }
                    break;
                case A2LREFERENCE _:
                    switch (node.Type)
                    {
                        case A2LType.COMPU_METHOD:
                            bitmapImage = EmulatorData.DocIcon[4 + i];
                            break;
                        case A2LType.COMPU_VTAB:
                            bitmapImage = EmulatorData.DocIcon[6 + i];
                            break;
                    }
                    break;
                default:
                    throw new System.NotSupportedException(node.Type.ToString());
            }
            return bitmapImage;
        }

        /// <summary>
        /// Switches to another memory image and drops every open pane without raising
        /// DocumentClosed, so listeners are not told about these removals.
        /// </summary>
        public void ResetContext(EmulatorMemoryData ecu)
        {
            this.ecu = ecu;
            this.Documents.Clear();
        }

        internal void OpenCharacteristic(welsaLix.Common.A2LData project, EmulatorProject.View view)
        {
            bravelia.ASAP2.A2LRECORD_LAYOUT_REF layoutRef;
            // A view whose A2L reference is not in the project's characteristic dictionary is
            // ignored without any message.
            if (!project.Project.CharDict.TryGetValue(view.A2LRef, out layoutRef))
            {
                return;
            }
            // An entry that is found but is not a characteristic makes this cast throw
            // InvalidCastException.
            bravelia.ASAP2.A2LCHARACTERISTIC ch = (bravelia.ASAP2.A2LCHARACTERISTIC)layoutRef;

            this.OpenDocument(ch, view);
        }

        /// <summary>
        /// A plain value whose compu method converts through a verbal or non-interpolated table
        /// gets a tab pane with a list of choices. Any other plain value gets a single-value pane,
        /// and an ASCII string gets a text pane. Every other characteristic type (blocks, curves,
        /// maps and higher) gets the multi-value grid pane. Nothing checks for an already open
        /// pane, so opening the same characteristic twice adds two panes.
        /// </summary>
        internal void OpenDocument(bravelia.ASAP2.A2LCHARACTERISTIC ch, EmulatorProject.View view)
        {
            CharacteristicPaneViewModel documentObject;
            switch (ch.CharType)
            {
                case bravelia.ASAP2.CHAR_TYPE.VALUE:
                    switch (ch.RefCompuMethod.ConversionType)
                    {
                        case CONVERSION_TYPE.TAB_NOINTP:
                        case CONVERSION_TYPE.TAB_VERB:
                            documentObject = new TabValueViewModel(this.ecu, ch, view);
                            break;
                        default:
                            documentObject = new SingleValueViewModel(this.ecu, ch, view);
                            break;
                    }
                    break;
                case bravelia.ASAP2.CHAR_TYPE.ASCII:
                    documentObject = new AsciiDocument(this.ecu, ch, view);
                    break;
                default:
                    documentObject = new DocumentMultiValues(this.ecu, ch, view);
                    break;
            }
            // The pane is in Documents before ActiveDocument points at it.
            this.Documents.Add(documentObject);
            this.ActiveDocument = documentObject;
            // The handler is copied to a local, so a subscriber removed between the null check and
            // the call cannot make it null.
            EventHandler<DocumentChangeEventArgs> handler = this.DocumentOpened;
            if (handler == null)
            {
                return;
            }
            handler(this, new DocumentChangeEventArgs(documentObject));
        }

        /// <summary>
        /// Finds the first pane whose view references the characteristic's name. Enumerable.First
        /// throws InvalidOperationException when none matches. ActiveDocument is not changed here
        /// and can still name the removed pane.
        /// </summary>
        internal void CloseDocument(bravelia.ASAP2.A2LCHARACTERISTIC characteristic)
        {
            CharacteristicPaneViewModel document = System.Linq.Enumerable.First<CharacteristicPaneViewModel>(this.Documents, doc => doc.View.A2LRef == characteristic.Name);
            this.Documents.Remove(document);
            EventHandler<DocumentChangeEventArgs> handler = this.DocumentClosed;
            if (handler == null)
            {
                return;
            }
            handler(this, new DocumentChangeEventArgs(document));
        }

        internal void CloseAllDocuments()
        {
            // Enumerates a copy made by ToList, because removing from the observable collection
            // while enumerating it directly would throw InvalidOperationException.
            foreach (CharacteristicPaneViewModel documentObject in System.Linq.Enumerable.ToList<CharacteristicPaneViewModel>(this.Documents))
            {
                this.Documents.Remove(documentObject);
                EventHandler<DocumentChangeEventArgs> handler = this.DocumentClosed;
                if (handler == null)
                {
                    continue;
                }
                // Each pane is announced right after its own removal, so a listener sees the
                // collection already without it.
                handler(this, new DocumentChangeEventArgs(documentObject));
            }
        }
    }
}
