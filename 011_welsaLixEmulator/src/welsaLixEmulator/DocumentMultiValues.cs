/*
 * Backs the grid pane for characteristics with several values, such as blocks, curves, maps and
 * cuboids. It wraps a DataGridViewModel for the values and adds per-axis edit rights, visibility,
 * captions and a live operating point. The constructor reads the axes once, records which axes
 * carry an input measurement and fixes their edit rights. UpdateOperatingPoint takes measurement
 * readings from a comm master, stores the changed ones with formatted text and re-raises the axis
 * captions that GetDescription builds; ResetOperatingPoint clears them again. The ellipse or
 * crosshair choice lives in a static field shared by every pane of this type.
 */
using welsaLix.Common;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace welsaLix.Emulator
{
    internal sealed class DocumentMultiValues : CharacteristicPaneViewModel
    {
        /// <summary>
        /// Index 0 is shown while the 3D view is hidden and index 1 while it is visible; see
        /// SplitterIcon.
        /// </summary>
        private static readonly BitmapImage[] icons;

        /// <summary>
        /// Static, so changing the style in one pane changes it for all of them, but only the pane
        /// whose setter ran raises PropertyChanged.
        /// </summary>
        private static bool isellipsestyle;

        /// <summary>
        /// One slot per axis, not per measurement; null when no axis has a measurement.
        /// </summary>
        private double[] operatingPoint;

        /// <summary>
        /// Formatted text for each slot of OperatingPoint; a null entry means no reading has been
        /// stored.
        /// </summary>
        private string[] operatingpointstr;

        private readonly DataGridViewModel value;

        /// <summary>
        /// Measurements of the axes in axis order, skipping axes without one, so a position in this
        /// list need not match an axis index.
        /// </summary>
        private readonly IList<bravelia.ASAP2.A2LMEASUREMENT> measurelist;

        /// <summary>
        /// Edit rights per axis, fixed at construction; false for axes the characteristic does not
        /// have.
        /// </summary>
        private readonly bool canEdit__xaxis;

        private readonly bool canEdit__yaxis;

        private readonly bool canEdit__zaxis;

        static DocumentMultiValues()
        {
            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            DocumentMultiValues.icons = new BitmapImage[]
            {
                new BitmapImage(new System.Uri(executingAssembly.GetResourceUri("EmbeddedImages/arrow-out-16x16.png"))),
                new BitmapImage(new System.Uri(executingAssembly.GetResourceUri("EmbeddedImages/arrow-in-16x16.png")))
            };
        }

        public DocumentMultiValues(EmulatorMemoryData ecu, bravelia.ASAP2.A2LCHARACTERISTIC a2lChar, EmulatorProject.View view) : base(a2lChar, view)
        {
            this.value = new DataGridViewModel(ecu, a2lChar);
            this.measurelist = this.GetMeasureList();
            // The arrays are sized by axis count, so UpdateOperatingPoint and GetDescription can
            // index them by axis number. Each point starts at 2147483647.0. A reading counts as
            // unchanged only when it equals the stored value, so the first real reading is stored
            // unless it is exactly that number.
            if (this.MeasureList.Count > 0)
            {
                this.OperatingPoint = new double[this.value.AxisDescs.Count];
                for (int i = this.OperatingPoint.Length - 1; i >= 0; i--)
                {
                    this.OperatingPoint[i] = 2147483647.0;
                }
                this.OperatingPointStr = new string[this.value.AxisDescs.Count];
            }
            // Each axis present takes its edit right from its own descriptor: index 0 is the X
            // axis, 1 the Y axis and 2 the Z axis.
            if (this.value.AxisDescs.Count > 2)
            {
                this.canEdit__zaxis = this.GetCanEditAxis(this.value.AxisDescs[2]);
            }
            if (this.value.AxisDescs.Count > 1)
            {
                this.canEdit__yaxis = this.GetCanEditAxis(this.value.AxisDescs[1]);
            }
            if (this.value.AxisDescs.Count > 0)
            {
                this.canEdit__xaxis = this.GetCanEditAxis(this.value.AxisDescs[0]);
            }
        }

        public double[] OperatingPoint
        {
            get
            {
                return this.operatingPoint;
            }
            private set
            {
                this.operatingPoint = value;
            }
        }

        public string[] OperatingPointStr
        {
            get
            {
                return this.operatingpointstr;
            }
            private set
            {
                this.operatingpointstr = value;
            }
        }

        public DataGridViewModel Value
        {
            get
            {
                return this.value;
            }
        }

        public IList<bravelia.ASAP2.A2LMEASUREMENT> MeasureList
        {
            get
            {
                return this.measurelist;
            }
        }

        /// <summary>
        /// Setting either style property raises change for both, because they are two views of one
        /// flag.
        /// </summary>
        public bool IsEllipseStyle
        {
            get
            {
                return DocumentMultiValues.isellipsestyle;
            }
            set
            {
                DocumentMultiValues.isellipsestyle = value;
                this.OnPropertyChanged("IsEllipseStyle");
                this.OnPropertyChanged("IsCrosshairStyle");
            }
        }

        public bool IsCrosshairStyle
        {
            get
            {
                return !DocumentMultiValues.isellipsestyle;
            }
            set
            {
                DocumentMultiValues.isellipsestyle = !value;
                this.OnPropertyChanged("IsCrosshairStyle");
                this.OnPropertyChanged("IsEllipseStyle");
            }
        }

        /// <summary>
        /// Computed from the view on each read; this class raises no change notification for it.
        /// </summary>
        public Visibility Visibility => this.View.Is3DViewHidden ? Visibility.Collapsed : Visibility.Visible;

        public bool AreValuesReadonly
        {
            get
            {
                return !this.CanEditValues;
            }
        }

        public bool CanEditXAxis
        {
            get
            {
                return this.canEdit__xaxis;
            }
        }

        public bool CanEditYAxis
        {
            get
            {
                return this.canEdit__yaxis;
            }
        }

        public bool CanEditZAxis
        {
            get
            {
                return this.canEdit__zaxis;
            }
        }

        public System.Windows.Media.Brush ValuesBackground
        {
            get
            {
                if (this.CanEditValues)
                {
                    return System.Windows.Media.Brushes.White;
                }
                return System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// An editable Z axis gets the inactive-caption gradient and a 4-unit border (see
        /// ZAxisBorderThickness); a read-only one gets the control brush and a 1-unit border.
        /// </summary>
        public System.Windows.Media.Brush ZAxisBackground
        {
            get
            {
                if (!this.canEdit__zaxis)
                {
                    return System.Windows.SystemColors.ControlBrush;
                }
                return System.Windows.SystemColors.GradientInactiveCaptionBrush;
            }
        }

        public System.Windows.Thickness ZAxisBorderThickness
        {
            get
            {
                if (!this.canEdit__zaxis)
                {
                    return new System.Windows.Thickness(1.0);
                }
                return new System.Windows.Thickness(4.0);
            }
        }

        /// <summary>
        /// Relies on the numeric order of CHAR_TYPE: any type ordered before CURVE hides the X
        /// axis, before MAP the Y axis, and before CUBOID the Z axis.
        /// </summary>
        public Visibility XAxisVisibility
        {
            get
            {
                if (this.value.characteristic.CharType < bravelia.ASAP2.CHAR_TYPE.CURVE)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility YAxisVisibility
        {
            get
            {
                if (this.value.characteristic.CharType < bravelia.ASAP2.CHAR_TYPE.MAP)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility ZAxisVisibility
        {
            get
            {
                if (this.value.characteristic.CharType < bravelia.ASAP2.CHAR_TYPE.CUBOID)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The X and Z captions join their parts with a space, the Y caption with a carriage
        /// return.
        /// </summary>
        public string XAxisDescription
        {
            get
            {
                return this.GetDescription(0, ' ');
            }
        }

        public string YAxisDescription
        {
            get
            {
                return this.GetDescription(1, '\r');
            }
        }

        public string ZAxisDescription
        {
            get
            {
                return this.GetDescription(2, ' ');
            }
        }

        public BitmapImage SplitterIcon
        {
            get
            {
                if (!this.View.Is3DViewHidden)
                {
                    return DocumentMultiValues.icons[1];
                }
                return DocumentMultiValues.icons[0];
            }
        }

        /// <summary>
        /// Fixed axes are never editable. Standard and rescale axes share the characteristic's own
        /// read-only flag. Common axes follow the referenced axis points and curve axes follow the
        /// referenced curve; each counts as editable when no reference is set. Any other axis type
        /// throws NotSupportedException, which makes the constructor fail.
        /// </summary>
        private bool GetCanEditAxis(bravelia.ASAP2.A2LAXIS_DESCR axisDescr)
        {
            bravelia.ASAP2.AXIS_TYPE axisType = axisDescr.AxisType;
            switch (axisType)
            {
                case bravelia.ASAP2.AXIS_TYPE.FIX_AXIS:
                    return false;
                case bravelia.ASAP2.AXIS_TYPE.STD_AXIS:
                case bravelia.ASAP2.AXIS_TYPE.RES_AXIS:
                    return !((bravelia.ASAP2.A2LRECORD_LAYOUT_REF)base.Node).isReadOnly();
                case bravelia.ASAP2.AXIS_TYPE.COM_AXIS:
                    {
                        bravelia.ASAP2.A2LAXIS_PTS axisPts = axisDescr.RefAxisPtsRef;
                        if (axisPts != null)
                        {
                            return !axisPts.isReadOnly();
                        }
                        return true;
                    }
                case bravelia.ASAP2.AXIS_TYPE.CURVE_AXIS:
                    {
                        bravelia.ASAP2.A2LRECORD_LAYOUT_REF curveAxis = axisDescr.RefCurveAxisRef;
                        if (curveAxis != null)
                        {
                            return !curveAxis.isReadOnly();
                        }
                        return true;
                    }
            }

            throw new System.NotSupportedException(axisDescr.AxisType.ToString());
        }

        /// <summary>
        /// Forwards to the grid model and passes the flag on as its simulate argument.
        /// </summary>
        public override void RefreshValues(bool bSimulate = false)
        {
            this.value.ReloadValues(bSimulate);
        }

        private List<bravelia.ASAP2.A2LMEASUREMENT> GetMeasureList()
        {
            var ret = new List<bravelia.ASAP2.A2LMEASUREMENT>();
            foreach (bravelia.ASAP2.A2LAXIS_DESCR axisDescr in this.value.AxisDescs)
            {
                bravelia.ASAP2.A2LMEASUREMENT measurement = axisDescr.RefMeasurement;
                if (measurement != null)
                {
                    ret.Add(measurement);
                }
            }
            return ret;
        }

        /// <summary>
        /// Puts every slot back to the starting value and clears its text, re-raises the captions
        /// of the axes this type shows, then reloads the grid. Returns at once when no axis has a
        /// measurement, because the arrays were never created.
        /// </summary>
        public override void ResetOperatingPoint()
        {
            if (this.OperatingPoint == null)
            {
                return;
            }
            int i;
            for (i = this.OperatingPoint.Length - 1; i >= 0; i--)
            {
                this.OperatingPoint[i] = 2147483647.0;
                this.OperatingPointStr[i] = null;
            }
            // Only the captions of shown axes are re-raised; any other type falls through with no
            // notification.
            bravelia.ASAP2.CHAR_TYPE charType = this.value.Value.CharType;
            switch (charType)
            {
                case bravelia.ASAP2.CHAR_TYPE.CUBOID:
                case bravelia.ASAP2.CHAR_TYPE.CUBE_4:
                case bravelia.ASAP2.CHAR_TYPE.CUBE_5:
                    this.OnPropertyChanged("YAxisDescription");
                    this.OnPropertyChanged("XAxisDescription");
                    this.OnPropertyChanged("ZAxisDescription");
                    break;
                case bravelia.ASAP2.CHAR_TYPE.MAP:
                    this.OnPropertyChanged("XAxisDescription");
                    this.OnPropertyChanged("YAxisDescription");
                    break;
                case bravelia.ASAP2.CHAR_TYPE.CURVE:
                    this.OnPropertyChanged("XAxisDescription");
                    break;
            }
            this.RefreshValues(false);
        }

        /// <summary>
        /// Works on copies of both arrays and assigns them back only when a reading changed, so the
        /// properties get new instances instead of being edited in place. The setters raise no
        /// notification, so the caption events at the end carry the update. These events are raised
        /// on every call, even when nothing changed.
        /// </summary>
        public void UpdateOperatingPoint(bravelia.Comm.CommMaster xcpMaster)
        {
            if (this.MeasureList.Count == 0)
            {
                return;
            }
            int index = 0;
            bool changed = false;
            double[] newPoint = new double[this.OperatingPoint.Length];
            // BlockCopy counts bytes: Buffer.ByteLength gives eight per double, so a three-axis
            // point copies 24 bytes.
            Buffer.BlockCopy(this.OperatingPoint, 0, newPoint, 0, Buffer.ByteLength(newPoint));
            string[] newPointStr = (string[])this.OperatingPointStr.Clone();
            foreach (bravelia.ASAP2.A2LMEASUREMENT a2lmeasurement in this.MeasureList)
            {
                xcpMaster.getDAQPhysValue(a2lmeasurement, out double physValue);
                // Measurements come in list order, so index skips axes without one to reach the
                // axis this measurement belongs to. With axes X (measured), Y (not measured) and Z
                // (measured), the first reading lands in slot 0, and the second skips slot 1 to
                // land in slot 2.
                while (this.value.AxisDescs[index].RefMeasurement is null)
                {
                    index++;
                }
                // index moves past this axis on both branches, so the next measurement searches
                // from the following axis.
                if (physValue == newPoint[index])
                {
                    index++;
                }
                else
                {
                    changed = true;
                    newPoint[index] = physValue;
                    // The decimal count comes from a per-axis application setting whose name ends
                    // in a character offset by the axis index; a negative setting falls back to
                    // the measurement's own DecimalCount.
                    int decimals = (int)Properties.Settings.Default.PropertyValues[string.Format("OperatingPoint_{0}", (char)('\u0072' + index))].PropertyValue;

                    if (decimals < 0)
                    {
                        decimals = a2lmeasurement.DecimalCount;
                    }

                    newPointStr[index++] = bravelia.ASAP2.A2LCONVERSION_REF.toStringValue(physValue, bravelia.Helpers.ValueObjectFormat.Common, a2lmeasurement.DataType, a2lmeasurement.RefCompuMethod, decimals);
                }
            }
            if (changed)
            {
                this.OperatingPoint = newPoint;
                this.OperatingPointStr = newPointStr;
            }
            switch (this.value.Value.CharType)
            {
                case bravelia.ASAP2.CHAR_TYPE.CUBOID:
                case bravelia.ASAP2.CHAR_TYPE.CUBE_4:
                case bravelia.ASAP2.CHAR_TYPE.CUBE_5:
                    this.OnPropertyChanged("YAxisDescription");
                    this.OnPropertyChanged("XAxisDescription");
                    this.OnPropertyChanged("ZAxisDescription");
                    break;
                case bravelia.ASAP2.CHAR_TYPE.MAP:
                    this.OnPropertyChanged("XAxisDescription");
                    this.OnPropertyChanged("YAxisDescription");
                    break;
                case bravelia.ASAP2.CHAR_TYPE.CURVE:
                    this.OnPropertyChanged("XAxisDescription");
                    break;
            }
        }

        /// <summary>
        /// Returns an empty caption for types without axes or for an axis index beyond the
        /// descriptors. Otherwise it joins the axis unit, then the measurement name and
        /// operating-point text in brackets. With unit rpm, measurement N, point 1500 and a space
        /// as sep, the result is "rpm [N 1500]". Without a unit it is "[N 1500]", and with no
        /// measurement just "rpm".
        /// </summary>
        private string GetDescription(int i, char sep = ' ')
        {
            if (this.value.Value.CharType < bravelia.ASAP2.CHAR_TYPE.CURVE || i >= this.value.AxisDescs.Count)
            {
                return string.Empty;
            }

            StringBuilder stringBuilder = new StringBuilder();
            string text = this.value.Value.UnitAxis[i];
            if (!string.IsNullOrEmpty(text))
            {
                stringBuilder.Append(text);
            }
            bravelia.ASAP2.A2LMEASUREMENT refMeasurement = this.value.AxisDescs[i].RefMeasurement;
            if (refMeasurement != null)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(sep);
                }
                stringBuilder.Append('[');
                stringBuilder.Append(refMeasurement.Name ?? "");
                // OperatingPointStr is created whenever any axis has a measurement, so this branch
                // always has the array.
                string pointText = this.OperatingPointStr[i];
                if (!string.IsNullOrEmpty(pointText))
                {
                    // The builder already holds at least '[' here, so the separator is always
                    // written before the point text.
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(sep);
                    }
                    stringBuilder.Append(pointText ?? "");
                }
                stringBuilder.Append(']');
            }
            return stringBuilder.ToString();
        }
    }
}
