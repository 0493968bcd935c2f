using System;
using System.ComponentModel;

namespace welsaLix.Chart;

using System;
using System.Reflection;


/// <summary>
/// Some additional functionality for Enum class.
/// </summary>
public static class EnumDesc
{
    /// <summary>
    /// Gets description of the specified enum value
    /// </summary>
    /// <typeparam name="T">The type of the enum.</typeparam>
    /// <param name="value">The value.</param>
    /// <returns>Description of the specified enum value</returns>
    public static string GetDescription<T>(T value)
    {
        // Goes through the name from ToString. An undefined value has no matching field, so its
        // text comes back unchanged.
        return GetDescription(typeof(T), value.ToString());
    }

    /// <summary>
    /// Gets the description of an enum value
    /// </summary>
    /// <param name="enumType">Type of the enum.</param>
    /// <param name="value">The value.</param>
    /// <returns>the description</returns>
    private static string GetDescription(Type enumType, string value)
    {
        try
        {
            // Non-public fields are included. A null result leaves the attributes null below.
            MemberInfo member = enumType.GetField(value, BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField | BindingFlags.NonPublic);
            DescriptionAttribute[] attributes = member?.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            // The first DescriptionAttribute wins.
            if ((attributes != null) && (attributes.Length > 0))
                value = attributes[0].Description;
        }
        catch
        {
            // we tried, but could not find it
        }
        // Falls back to the member name when there is no description.
        return value;
    }

    /// <summary>
    /// Gets all enum descriptions
    /// </summary>
    /// <typeparam name="T">The type of enum</typeparam>        
    /// <returns>Enum description list</returns>
    public static string[] GetDescriptions<T>()
    {
        Type enumType = typeof(T);
        // The descriptions come back in the order of Enum.GetNames.
        string[] names = Enum.GetNames(enumType);
        string[] rVal = new string[names.Length];

        for (int i = 0; i < names.Length; i++)
            rVal[i] = GetDescription(enumType, names[i]);
        return rVal;
    }

    // Very Simple (no default values, no exception handling)
    // GetValue will return the enum object
    /// <summary>
    /// Gets the value.
    /// </summary>
    /// <param name="enumType">Type of the enum.</param>
    /// <param name="description">The description.</param>
    /// <returns></returns>
    private static object GetValue(Type enumType, string description)
    {
        // get fields
        FieldInfo[] fields = enumType.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField | BindingFlags.NonPublic);

        // loop through fields
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo fieldInfo = fields[i];
            // For static fields the object argument is ignored. Only static fields are listed, so
            // the enum's instance value__ field is never visited.
            var value = fieldInfo.GetValue(fieldInfo.Name);  // enum

            // check for field name match
            if (fieldInfo.Name == description)
                return value;

            // check for attributes
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes != null)
                // loop through attributes
                foreach (DescriptionAttribute attribute in attributes)
                    // check for attribute name match
                    if (attribute.Description == description)
                        return value;
        }
        // A non-matching text yields null. GetValue<T> then throws when it unboxes that null to an
        // enum type.
        return null;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    /// <typeparam name="T">The enum type</typeparam>
    /// <param name="description">The description.</param>
    /// <returns>the enum</returns>
    public static T GetValue<T>(string description)
    {
        return (T)GetValue(typeof(T), description);
    }
}
