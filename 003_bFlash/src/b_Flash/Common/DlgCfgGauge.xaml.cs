/*
 * Shows and edits the display settings and alarm list of one gauge control. The constructor
 * snapshots the gauge's stored properties first so that Cancel can write them back. Label, decimal
 * and width changes are applied to the gauge as they happen. Alarms appear through AlarmCondition
 * wrappers held in alarmConditions at the same indices as gauge.Gauge.Alarms. Add and delete
 * change both lists together, while an edit changes the wrapped object in place. IsChanged and
 * IsAlarmChanged report to the caller what was modified.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using bravelia.ASAP2;
using bravelia.Comm;
using bravelia.Helpers;

namespace welsaLix.Common {
	/// <summary>
	/// DlgCfgGauge.xaml の相互作用ロジック
	/// </summary>
	public sealed partial class DlgCfgGauge:ModalDialogBase {
		private string										formatAlarm;
		private bool										isDeleteEditEnabled;
		private ProjectStore.MGauge							oldProps;
		private LoggerCtrls.GaugeBaseCtrl					gauge;
		/// <summary>
		/// Wraps a stored alarm for the list box and formats it from the measurement's conversion
		/// table each time Text is read.
		/// </summary>
		internal sealed class AlarmCondition {
			private bravelia.ASAP2.A2LMEASUREMENT	measurement;
			internal ProjectStore.AlarmCondition	condition;
			private string						format;

			public string Text {
				get {
					// Starts from the raw operand with the measurement's decimal count, e.g.
					// operand 3 with DecimalCount 1 gives "3.0"; a table may then replace this
					// with a physical form.
					string operand	=	condition.Operand.ToString(string.Format("F{0}", measurement.DecimalCount),
											CultureInfo.InvariantCulture);
					switch (measurement.RefCompuMethod.RefCompuTab) {
						case A2LCOMPU_TAB taba: {
						// Table keys are looked up as float, so the double operand is converted
						// first; a missing key leaves the numeric text in place.
						if ((measurement.RefCompuMethod==null ||
								measurement.RefCompuMethod.ConversionType!=CompuMethodType.TAB_NOINTP) &&
							taba.Values.TryGetValue(Convert.ToSingle(condition.Operand), out double p))
							operand		=	p.ToString(CultureInfo.InvariantCulture);
						break;
						}

						case A2LCOMPU_VTAB vtaba: {
						operand		=	vtaba.toPhysical(condition.Operand);
						break;
						}

						case A2LCOMPU_VTAB_RANGE rtaba: {
						operand		=	rtaba.toPhysical(condition.Operand);
						break;
						}
					}
					// The resource format receives the operator's description as {0} and the
					// operand text as {1}.
					return string.Format(format,
						EnumDesc.GetDescription(condition.Operator),
						operand);
				}
			}

			public string Severity {
				get { return condition.Severity.ToString(); }
			}

			internal AlarmCondition(bravelia.ASAP2.A2LMEASUREMENT measurement,
				ProjectStore.AlarmCondition condition, string format) {
				this.measurement	=	measurement;
				this.condition		=	condition;
				this.format			=	format;
			}
		}

		internal ObservableCollection<AlarmCondition>	alarmConditions;
		private bool alarmChanged;

		internal DlgCfgGauge(Window owner, LoggerCtrls.GaugeBaseCtrl gauge):base(owner) {
			// Taken before any control is set up; this is the state that Cancel restores.
			oldProps	=	new ProjectStore.MGauge(gauge.Gauge);
			InitializeComponent();
			DataContext	=	this;
			Title		=	this.GetResourceStr("gaugeProp");
			//---
			lblDesc1.Text		=	gauge.Measurement.Name;
			if (!string.IsNullOrEmpty(gauge.Measurement.Description))
				lblDesc1.Text	+=	"\r\n" + gauge.Measurement.Description;
			lblDesc2.Text		=	string.Format(this.GetResourceStr("gaugeDesc2"),
										gauge.Measurement.LowerLimit,
										gauge.Measurement.UpperLimit,
										gauge.Measurement.Unit
										);
			//---
			Gauge		=	gauge;
			formatAlarm	=	this.GetResourceStr("formatAlarm");
			List<AlarmCondition>	ac	=	new List<AlarmCondition>();
			foreach (ProjectStore.AlarmCondition c in gauge.Gauge.Alarms) {
				ac.Add(new AlarmCondition(gauge.Measurement, c, formatAlarm));
			}
			// Built once from the stored alarms; every later change must keep this collection and
			// gauge.Gauge.Alarms aligned index for index.
			alarmConditions		=	new ObservableCollection<AlarmCondition>(ac);
			lbAlarms.ItemsSource= alarmConditions;
			if (alarmConditions.Count>0)
				lbAlarms.SelectedIndex	=	0;
			//---
			OnPropertyChanged("IsOkEnabled");
		}

		public LoggerCtrls.GaugeBaseCtrl Gauge {
			get { return gauge; }
			set { gauge = value; }
		}

		public bool IsDeleteEditEnabled {
			get { return isDeleteEditEnabled; }
			private set {
				isDeleteEditEnabled	=	value;
				OnPropertyChanged("IsDeleteEditEnabled");
			}
		}

		internal bool IsAlarmChanged {
			get { return alarmChanged; }
			private set { alarmChanged = value; }
		}
		private bool isChanged;
		internal bool IsChanged {
			get { return isChanged; }
			private set { isChanged = value; }
		}

		private void ModalDialogBase_Loaded(object sender, RoutedEventArgs e) {
			// Clears any change flag raised by text or value events fired while the controls were
			// being filled, so only later edits count.
			IsChanged				=	false;
		}

		private void btnAdd_Click(object sender, RoutedEventArgs e) {
			DlgAlarmEdit	dlg		=	new DlgAlarmEdit(this, gauge.Measurement, null);
			if (dlg.ShowDialog()!=true)
				return;
			//---
			gauge.Gauge.Alarms.Add(dlg.Condition);
			// The condition was already added to the stored list, and its wrapper is added here at
			// the same index; the new last item is then selected.
			alarmConditions.Add(new AlarmCondition(gauge.Measurement, dlg.Condition, formatAlarm));
			lbAlarms.SelectedIndex	=	alarmConditions.Count-1;
			IsAlarmChanged			=	true;
		}

		private void btnEdit_Click(object sender, RoutedEventArgs e) {
			if (lbAlarms.SelectedIndex<0)
				return;
			//---
			ProjectStore.AlarmCondition	condition
				= alarmConditions[lbAlarms.SelectedIndex].condition;
			// DlgAlarmEdit writes into this same condition object, so no replacement is needed;
			// Refresh makes the list re-read each wrapper's Text.
			DlgAlarmEdit	dlg		=	new DlgAlarmEdit(this, gauge.Measurement, condition);
			if (dlg.ShowDialog()!=true)
				return;
			//---
			IsAlarmChanged			=	true;
			lbAlarms.Items.Refresh();
		}

		private void btnDelete_Click(object sender, RoutedEventArgs e) {
			int		index	=	lbAlarms.SelectedIndex;
			if (index<0 || index>=alarmConditions.Count)
				return;
			alarmConditions.RemoveAt(index);
			// The same index is removed from both lists, which keeps them aligned; selection then
			// moves to the first remaining alarm or clears.
			gauge.Gauge.Alarms.RemoveAt(index);
			lbAlarms.SelectedIndex	=	alarmConditions.Count>0 ? 0 : -1;
		}

		private void lbAlarms_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			IsDeleteEditEnabled	=	lbAlarms.SelectedIndex<0 ? false : true;
		}

private void lbAlarms_MouseDoubleClick(object sender,MouseButtonEventArgs e) {
	if (lbAlarms.SelectedIndex<0)
		return;
	//---
	btnEdit_Click(sender, e);
}

		private void btnDefault_Click(object sender, RoutedEventArgs e) {
			// Label and decimals return to the measurement's own values and widths are reset;
			// OkButtonIsDefault is raised so its bindings re-read.
			gauge.Label						=	gauge.Measurement.Name;
			gauge.DecimalCount				=	gauge.Measurement.DecimalCount;
			gauge.MaximumWidth				=	0;
			gauge.ResetWidths();
			//---
			IsChanged						=	true;
			OnPropertyChanged("OkButtonIsDefault");
		}

		private void tbLabel_TextChanged(object sender, TextChangedEventArgs e) {
			IsChanged		=	true;
		}

		private void nud_ValueChanged(object sender,
RoutedPropertyChangedEventArgs<object> e) {
			IsChanged		=	true;
		}

		public override void btnCancel_Click(object sender, RoutedEventArgs e) {
			// Writes the snapshot back to the stored gauge and to the control, and clears both
			// change flags so the caller sees nothing as modified.
			gauge.Gauge.SetProperties(oldProps);
			gauge.Label				=	oldProps.Label;
			gauge.DecimalCount		=	oldProps.DecimalCount;
			gauge.MaximumWidth		=	oldProps.MaxWidth;
			IsChanged				=	IsAlarmChanged	=	false;
			base.btnCancel_Click(sender, e);
		}
	}
}
