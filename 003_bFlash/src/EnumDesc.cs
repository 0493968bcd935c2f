/*
 * Maps enum members to and from readable text taken from their DescriptionAttribute, falling back
 * to the member name when there is none. It reflects over the enum's static fields, so it works
 * for any enum, and GetValue accepts either a member name or a description.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace welsaLix.Common {
	public static class EnumDesc {  //https://stackoverflow.com/questions/1415140/can-my-enums-have-friendly-names
		public static string GetDescription<T>(T value) => DescriptionOf(typeof(T), value.ToString());

		#region DescriptionOf

		/// <summary>
		/// Returns the first DescriptionAttribute text of the field called name. A name with no
		/// matching field, such as a combined flags value printed as "A, B", or any reflection
		/// error leaves name unchanged.
		/// </summary>
		static string DescriptionOf(Type enumType, string name) {
			try {
				if (enumType.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?
							.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attr &&
						attr.Length > 0)
					name = attr[0].Description;
			} catch { }

			return name;
		}

		public static string[] GetDescriptions<T>() {
			Type enumType = typeof(T);
			string[] enumNames = Enum.GetNames(enumType);
			var descriptions = new string[enumNames.Length];

			for (int i = 0; i < enumNames.Length; i++) {
				descriptions[i] = DescriptionOf(enumType, enumNames[i]);
			}

			return descriptions;
		}
		#endregion

		public static T GetValue<T>(string description) => (T)GetValue(typeof(T), description);

		#region GetValue

		/// <summary>
		/// Each field is checked by its name and then by its descriptions, in field order, so the
		/// first field that matches either way wins. Null is returned when none matches.
		/// </summary>
		static object GetValue(Type type, string description) {
			FieldInfo[] fieldInfos = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

			for (int i = 0; i < fieldInfos.Length; i++) {
				FieldInfo fieldInfo = fieldInfos[i];
				object oInfo = fieldInfo.GetValue(fieldInfo.Name);

				if (fieldInfo.Name == description)
					return oInfo;

				var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);

				if (attributes != null) {
					foreach (DescriptionAttribute attribute in attributes) {
						if (attribute.Description == description)
							return oInfo;
					}
				}
			}

			return null;
		}
		#endregion

	}
}
