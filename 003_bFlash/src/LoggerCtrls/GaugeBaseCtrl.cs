/*
 * Hosts one measured value as a gauge in a logger group, keeping its display settings in the
 * gauge's configuration object and drawing the measurement's unit and default precision from the
 * measurement reference. Subclasses supply the drawing through UpdateValue and bind to Value,
 * Label, UILabel and Unit, because the control is its own DataContext. The group-aware constructor
 * builds a context menu whose actions, like a double-click, go back to the owning group for
 * configuring, reordering or removing the gauge. Decimal count and width can be set at three
 * levels: group settings override gauge values, which override the measurement defaults.
 */
using bravelia.ASAP2;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using welsaLix.Protocols;

namespace welsaLix.Common.LoggerCtrls
{
   public abstract class GaugeBaseCtrl : UserControl, INotifyPropertyChanged
   {
      internal const string DecimalCountSettingKey = "GaugeDecimalCount";
      internal const string WidthSettingKey = "GaugeWidth";

      protected internal const string NO_VALUE = "---";
      /// <summary>
      /// Shared by every instance; CreateContextMenu takes the icons in order by index, one per
      /// menu item, so adding a menu item needs another entry here.
      /// </summary>
      private static readonly BitmapImage[] menuIcons;
      private GroupCtrl ownerGroup;
      private string valueText;
      private int arraySize;
      private readonly ProjectStore.MGauge gaugeCfg;
      private readonly A2LMEASUREMENT measurementRef;

      public abstract void UpdateValue(double numValue, string value = null);

      static GaugeBaseCtrl()
      {
         Assembly assembly = Assembly.GetExecutingAssembly();
         menuIcons = new[]
         {
            new BitmapImage(new Uri(assembly.GetResourceUri("name.png" ))),
            new BitmapImage(new Uri(assembly.GetResourceUri("name.png" ))),
            new BitmapImage(new Uri(assembly.GetResourceUri("name.png" ))),
            new BitmapImage(new Uri(assembly.GetResourceUri("name.png" )))
         };
      }


      /// <summary>
      /// Leaves ownerGroup and measurementRef null and shows placeholder text, so members that use
      /// them, such as IsMeasurable, Unit or the context menu, are not usable on an instance built
      /// this way.
      /// </summary>
      public GaugeBaseCtrl()
      {
         Margin = new Thickness(1.333333333333333, 1, 1, 1.333333333333333);
         DataContext = this;
         gaugeCfg = new ProjectStore.MGauge { Label = "B1", DecimalCount = 0 };
         valueText = "00000000";
      }


      public GaugeBaseCtrl(GroupCtrl groupCtrl, A2LMEASUREMENT measurement, ProjectStore.MGauge gauge = null)
      {
         ownerGroup = groupCtrl;
         Margin = new Thickness(1.333333333333333, 1, 1, 1.333333333333333);
         // A gauge configuration passed in keeps its stored label, precision, width and alarms;
         // without one a fresh configuration is built from the measurement.
         gaugeCfg = gauge ?? new ProjectStore.MGauge(default, measurement, 0, 0);
         DataContext = this;
         measurementRef = measurement;
         // Array measurements get one gauge per element, and UILabel uses this size to show which
         // element the gauge is.
         arraySize = measurement.getArraySize();

         CreateContextMenu();
      }


      public event PropertyChangedEventHandler PropertyChanged;

      protected internal void OnPropertyChanged(string property) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property)); }

      public ProjectStore.MGauge Gauge { get { return gaugeCfg; } }

      public A2LMEASUREMENT Measurement { get { return measurementRef; } }

      public bool IsMeasurable { get { return ownerGroup.A2LData.IsBasicRegister(Measurement, Gauge.Index); } }

      public string Value
      {
         get { return valueText; }
         set
         {
            valueText = value;
            OnPropertyChanged("Value");
         }
      }

      public string Label
      {
         get
         {
            if (!string.IsNullOrEmpty(Gauge.Label))
            {
               return Gauge.Label;
            }

            // An empty label falls back to the measurement's reference name.
            return Gauge.A2LRef;
         }
         set
         {
            ResetWidths();
            // Storing null when the text matches the reference name keeps the label following that
            // name rather than a fixed copy of it.
            Gauge.Label = value == Gauge.A2LRef ? null : value;
            OnPropertyChanged("Label");
         }

      }

      public string UILabel
      {
         get
         {
            // For example, Label "Temp", Index 2 and arraySize 8 give "Temp 03/08"; a scalar or
            // parameterless instance shows only Label.
            return arraySize <= 1 ? Label : string.Format("{0} {1:00}/{2:00}", Label, Gauge?.Index + 1, arraySize);
         }
      }

      public string Unit { get { return Measurement.Unit; } }

      public int DecimalCount
      {
         get
         {
            // A negative stored count means "use the measurement's own precision".
            if (Gauge.DecimalCount < 0)
            {
               return Measurement.DecimalCount;
            }

            return Gauge.DecimalCount;
         }
         set
         {
            // A value equal to the measurement's precision is stored as -1 so it keeps following
            // that default; other values are clamped to 0..15. For example, with a measurement
            // precision of 3, setting 3 stores -1 and setting 20 stores 15.
            Gauge.DecimalCount = (value < 0 || value == Measurement.DecimalCount ? -1 : Math.Min(15, Math.Max(0, value)));
            ResetWidths();
         }
      }

      public int MaximumWidth
      {
         get { return Gauge.MaxWidth; }
         set
         {
            Gauge.MaxWidth = Math.Max(0, value);
            ResetWidths();
         }
      }

      public override void OnApplyTemplate()
      {
         base.OnApplyTemplate();
         ResetWidths();
      }

      /// <summary>
      /// Resolves the precision to render with: a non-negative group setting wins; otherwise this
      /// works like the DecimalCount getter.
      /// </summary>
      internal int GetDecimalCount()
      {
         int displayGaugeStateDecCount = -1;
         if (ownerGroup?.Settings != null)
         {
            displayGaugeStateDecCount = (int)ownerGroup?.Settings?[DecimalCountSettingKey];
         }

         if (displayGaugeStateDecCount < 0)
         {
            if (Gauge.DecimalCount < 0)
            {
               return Measurement.DecimalCount;
            }
            else
            {
               return Gauge.DecimalCount;
            }
         }

         return displayGaugeStateDecCount;
      }

      public void ResetWidths()
      {
         int width = 0;

         if (ownerGroup?.Settings != null)
         {
            width = (int)ownerGroup.Settings[WidthSettingKey];
         }
         // A non-zero group width pins the gauge to exactly that width.
         MaxWidth = MinWidth = width;

         if (width == 0)
         {
            // With no group width the gauge's own maximum fixes both bounds, e.g. 120 gives Min =
            // Max = 120, while 0 leaves it free to size between 0 and unbounded.
            MaxWidth = (Gauge.MaxWidth > 0 ? Gauge.MaxWidth : double.PositiveInfinity);
            MinWidth = (Gauge.MaxWidth > 0 ? Gauge.MaxWidth : 0);
         }
      }

      void CreateContextMenu()
      {
         var contextMenu = new ContextMenu();
         int iconIndex = 0;
         var itemConfigure = new MenuItem { Header = ownerGroup.GetResourceStr("welsaLix.Common.ConfigureGaugeMenuItem") };
         itemConfigure.Icon = new Image { Source = menuIcons[iconIndex++] };
         itemConfigure.Click += GaugeConfigureClick;
         contextMenu.Items.Add(itemConfigure);

         var itemLeft = new MenuItem { Header = ownerGroup.GetResourceStr("welsaLix.Common.MoveGaugeLeftMenuItem") };
         itemLeft.Icon = new Image { Source = menuIcons[iconIndex++] };
         itemLeft.Click += GaugeMoveLeftClick;
         contextMenu.Items.Add(itemLeft);

         var itemRight = new MenuItem { Header = ownerGroup.GetResourceStr("welsaLix.Common.MoveGaugeRightMenuItem") };
         itemRight.Icon = new Image { Source = menuIcons[iconIndex++] };
         itemRight.Click += GaugeMoveRightClick;
         contextMenu.Items.Add(itemRight);

         contextMenu.Items.Add(new Separator());

         var itemRemove = new MenuItem { Header = ownerGroup.GetResourceStr("welsaLix.Common.RemoveGaugeMenuItem") };
         itemRemove.Icon = new Image { Source = menuIcons[iconIndex++] };
         itemRemove.Click += GaugeRemoveClick;
         contextMenu.Items.Add(itemRemove);

         ContextMenu = contextMenu;
      }


      void ConfigureGauge()
      {
         var dlg = new DlgCfgGauge(Window.GetWindow(this), this);
         // The dialog is modal, so the checks below run only after it closes.
         dlg.ShowDialog();
         if (dlg.IsAlarmChanged)
         {
            // Alarms are kept ordered by ascending severity after any edit in the dialog.
            Gauge.Alarms.Sort((first, second) =>
            {
               return first.Severity.CompareTo(second.Severity);
            });
         }

         if (dlg.IsChanged || dlg.IsAlarmChanged)
         {
            // Elements of an array measurement are shown as sibling gauges, and the group is asked
            // to carry the changed settings over to them.
            if (Measurement.getArraySize() > 1)
            {
               ownerGroup.SyncSiblingGauges(this);
            }
            ownerGroup?.RaiseStateChanged(GroupState.GaugeChanged);
         }
      }


      protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
      {
         base.OnPreviewMouseDoubleClick(e);

         ConfigureGauge();
      }


      void GaugeConfigureClick(object sender, RoutedEventArgs e) { ConfigureGauge(); }

      void GaugeMoveLeftClick(object sender, RoutedEventArgs e) { ownerGroup?.ReorderGauge(this, false); }

      void GaugeMoveRightClick(object sender, RoutedEventArgs e) { ownerGroup?.ReorderGauge(this, true); }

      void GaugeRemoveClick(object sender, RoutedEventArgs e) { ownerGroup?.RemoveGaugeControl(this); }
   }
}
