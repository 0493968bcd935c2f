/*
 * Edits one alarm condition for a measurement: an operator and a severity picked by their enum
 * descriptions, and an operand that is either typed as a number or picked from the measurement's
 * conversion table. The constructor uses the table type to choose which of the two inputs is
 * shown. When editing, it also preselects the entry that matches the stored raw operand.
 * btnOk_Click converts the chosen texts back into raw values on Condition, which is the caller's
 * own object when one was passed in.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using bravelia.ASAP2;
using bravelia.Comm;
using bravelia.Helpers;

namespace welsaLix.Common {
	/// <summary>
	/// DlgAlarmEdit.xaml の相互作用ロジック
	/// </summary>
	public sealed partial class DlgAlarmEdit:ModalDialogBase {
		private A2LMEASUREMENT					gauge;
		public ProjectStore.AlarmCondition		Condition;
		private double							value;
		private string							opText;
		private readonly string[]				opItems;
		private string							severityText;
		private readonly string[]				severityItems;
		private string							verbalText;
		private readonly string[]				verbalItems;

		internal DlgAlarmEdit(Window owner, A2LMEASUREMENT gauge,
			ProjectStore.AlarmCondition condition):base(owner) {
			InitializeComponent();
			this.gauge		=	gauge;
			DataContext		=	this;
			// A null condition means add mode, so one null test picks both the title and a fresh
			// AlarmCondition.
			Title			=	this.GetResourceStr(condition==null ? "addAlarmTitle" : "editAlarmTitle");
			Condition		=	condition ?? new ProjectStore.AlarmCondition();
			//---
			opItems			=	new List<string>(EnumDesc.GetDescriptions<AlarmOperator>())
								.ToArray();
			OpText			=	EnumDesc.GetDescription(Condition.Operator);
			//---
			severityItems	=	new List<string>(EnumDesc.GetDescriptions<AlarmSeverity>())
								.ToArray();
			SeverityText	=	EnumDesc.GetDescription(Condition.Severity);
			//---
			A2LCOMPU_TAB_BASE	c	=	gauge.RefCompuMethod.RefCompuTab;
			bool				raw	=	false;
			switch (c) {
				case A2LCOMPU_TAB taba: {
				// Tables without interpolation keep numeric entry of the raw operand, so no value
				// list is built and verbalItems stays null.
				if (gauge.RefCompuMethod.ConversionType==CompuMethodType.TAB_NOINTP) {
					raw	=	true;
					break;
				}
				//---
				nudValue.Visibility	=	Visibility.Hidden;
				//---
				List<string>	values	=	new List<string>();
				// Values are written with the round-trip "R" format and the invariant culture, so
				// btnOk_Click can parse them back exactly and the edit-mode preselection produces
				// identical strings.
				foreach (double v in taba.Values.Values)
					values.Add(v.ToString("R", CultureInfo.InvariantCulture));
				verbalItems	=	values.ToArray();
				break;
				}
				//---
				case A2LCOMPU_VTAB vtaba: {
				nudValue.Visibility	=	Visibility.Hidden;
				verbalItems			=	new List<string>(vtaba.Verbs.Values).ToArray();
				break;
				}
				//---
				case A2LCOMPU_VTAB_RANGE rtaba: {
				nudValue.Visibility	=	Visibility.Hidden;
				//---
				List<string>	values	=	new List<string>();
				foreach (string r in rtaba.Verbs.Keys)
					values.Add(r);
				verbalItems			=	values.ToArray();
				break;
				}
				//---
				default: {
				raw	=	true;
				break;
				}
			}
			//---
			if (raw) {
				cmbValue.Visibility			=	Visibility.Hidden;
				// Numeric entry shows as many decimals as the measurement defines, e.g.
				// DecimalCount 2 gives the format "F2".
				nudValue.FormatString		=	string.Format("F{0}", gauge.DecimalCount);
				Value						=	Condition.Operand;
			}
			//---
			if (VerbalItems!=null && VerbalItems.Length>0)
				VerbalText				=	VerbalItems[0];
			if (condition!=null && VerbalItems!=null && VerbalItems.Length>0) {
				switch (c) {
					case A2LCOMPU_TAB taba: {
					// Keys are compared with the operand by exact double equality, and the match
					// is formatted like the list items so the combo can select it.
					foreach (var kvp in taba.Values)
						if (kvp.Key==Condition.Operand)
							VerbalText	=	kvp.Value.ToString("R", CultureInfo.InvariantCulture);
					break;
					}
					case A2LCOMPU_VTAB vtaba: {
					// The loop does not stop at a match, so if several entries give the same raw
					// value, the last one is selected.
					foreach (string s in VerbalItems)
						if (vtaba.toRaw(s)==Condition.Operand)
							VerbalText	=	s;
					break;
					}
					case A2LCOMPU_VTAB_RANGE rtaba: {
					foreach (string s in VerbalItems)
						if (rtaba.toRaw(s)==Condition.Operand)
							VerbalText	=	s;
					break;
					}
				}
			}
		}

		public double Value {
			get { return value; }
			set { this.value = value; }
		}

		public string OpText {
			get { return opText; }
			set { opText = value; }
		}

		public string[] OpItems {
			get { return opItems; }
		}

		public string SeverityText {
			get { return severityText; }
			set { severityText = value; }
		}

		public string[] SeverityItems {
			get { return severityItems; }
		}

		public string VerbalText {
			get { return verbalText; }
			set { verbalText = value; }
		}

		public string[] VerbalItems {
			get { return verbalItems; }
		}

		public override void btnOk_Click(object sender, RoutedEventArgs e) {
			base.btnOk_Click(sender, e);
			Condition.Operator				=	EnumDesc.GetValue<AlarmOperator>(OpText);
			Condition.Severity				=	EnumDesc.GetValue<AlarmSeverity>(SeverityText);
			// A visible numeric box means the constructor chose raw entry, so Value is taken as
			// the operand directly.
			if (nudValue.Visibility==Visibility.Visible) {
				Condition.Operand			=	Value;
				return;
			}
			//---
			if (VerbalItems.Length==0)
				return;
			//---
			switch (gauge.RefCompuMethod.RefCompuTab) {
				case A2LCOMPU_TAB taba: {
				double parsedValue			=	double.Parse(VerbalText, NumberStyles.Float,
												CultureInfo.InvariantCulture);
				// When several keys share the parsed physical value, the first key in the table's
				// enumeration order becomes the operand.
				Condition.Operand			=	taba.Values.First(kvp=>kvp.Value==parsedValue).Key;
				break;
				}
				//---
				case A2LCOMPU_VTAB vtaba: {
				Condition.Operand			=	vtaba.toRaw(VerbalText);
				break;
				}
				//---
				case A2LCOMPU_VTAB_RANGE rtaba: {
				Condition.Operand			=	rtaba.toRaw(VerbalText);
				break;
				}
			}
		}
	}
}
