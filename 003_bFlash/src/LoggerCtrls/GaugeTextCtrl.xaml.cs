/*
 * Shows a gauge's value as text and colours it by the gauge's alarm state. Each UpdateValue call
 * sets Value, then selects a brush pair from a shared table by alarm severity. When a later value
 * no longer triggers the alarm, the normal colours come back. The control also keeps its minimum
 * width from dropping below its widest rendered width.
 */
using bravelia.ASAP2;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace welsaLix.Common.LoggerCtrls
{
   public sealed partial class GaugeTextCtrl : GaugeBaseCtrl
   {
      /// <summary>
      /// Rows are indexed by alarm severity cast to int, with row 0 as the normal state; column 0
      /// is the foreground and column 1 the background. With three rows, severities must map to
      /// 0..2.
      /// </summary>
      static readonly Brush[][] stateBrushes;
      /// <summary>
      /// Holds the alarm that last coloured the gauge, so that the next value without an alarm
      /// knows it has to restore the normal colours.
      /// </summary>
      private ProjectStore.AlarmCondition lastAlarm;
      private Brush bgValue;
      private Brush fgValue;

      static GaugeTextCtrl()
      {
         stateBrushes = new Brush[3][]
         {
            new Brush[]
            {
               new SolidColorBrush(Color.FromRgb(43, 44, 45)),
               new SolidColorBrush(Color.FromRgb(22, 22, 22))
            },
            new Brush[]
            {
               new SolidColorBrush(Color.FromRgb(43, 44, 45)),
               new SolidColorBrush(Color.FromRgb(43, 46, 46))
            },
            new Brush[]
            {
               new SolidColorBrush(Colors.White),
               new SolidColorBrush(Color.FromRgb(47, 48, 49))
            }
         };
      }



      public GaugeTextCtrl()
      {
         InitializeComponent();

         DataContext = this;
         FgValue = stateBrushes[0][0];
         BgValue = stateBrushes[0][1];
      }


      public GaugeTextCtrl(GroupCtrl groupCtrl, A2LMEASUREMENT measurement, ProjectStore.MGauge gauge) : base(groupCtrl, measurement, gauge)
      {
         InitializeComponent();

         if (Gauge.MaxWidth > 0)
         {
            // Assigning the property runs ResetWidths again now that the template's content
            // exists.
            MaximumWidth = Gauge.MaxWidth;
         }

         FgValue = stateBrushes[0][0];
         BgValue = stateBrushes[0][1];
         lblLabel.ToolTip = measurement.Name + Environment.NewLine + measurement.getDescriptionAndAnnotation(false, 85537);

         // Starts with the no-value text and normal colours until the first sample arrives.
         UpdateValue(double.NaN, null);
      }


      public Brush BgValue
      {
         get { return bgValue; }
         set
         {
            bgValue = value;
            OnPropertyChanged(nameof(BgValue));
         }
      }

      public Brush FgValue
      {
         get { return fgValue; }
         set
         {
            fgValue = value;
            OnPropertyChanged(nameof(FgValue));
         }
      }


      protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
      {
         base.OnRenderSizeChanged(sizeInfo);

         if (sizeInfo.WidthChanged)
         {
            // Raising MinWidth to the new width stops the gauge from shrinking when shorter values
            // arrive, which avoids layout jitter; ResetWidths clears this.
            MinWidth = Math.Max(ActualWidth, sizeInfo.NewSize.Width);
         }
      }

      public override void UpdateValue(double numValue, string value = null)
      {
         if (double.IsNaN(numValue))
         {
            Value = NO_VALUE;
            FgValue = stateBrushes[0][0];
            BgValue = stateBrushes[0][1];
            return;
         }

         Value = value;
         ProjectStore.AlarmCondition ac = double.IsNaN(numValue) ? null : Gauge.IsAlarmHit(numValue);
         if (ac != null)
         {
            FgValue = stateBrushes[(int)ac.Severity][0];
            BgValue = stateBrushes[(int)ac.Severity][1];
            lastAlarm = ac;
            return;
         }

         // Normal brushes are put back only when leaving an alarm state, so repeated values
         // without an alarm leave the brushes untouched.
         if (lastAlarm != null)
         {
            FgValue = stateBrushes[0][0];
            BgValue = stateBrushes[0][1];
         }

         lastAlarm = null;
      }
   }
}
