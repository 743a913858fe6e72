using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;


namespace Zallavo.SemiFramework.WaferCalibration.Interfaces
{
    /// <summary>
    /// CIM配方忽略
    /// </summary>
    public class CimIgnoreAttribute : Attribute
    {
        /// <summary>
        /// Properties with this attribute are skipped entirely by PorpertiesValue, both when read
        /// and when written.
        /// </summary>
        public CimIgnoreAttribute() { }
    }

    /// <summary>
    /// Flattens an object graph into recipe key/value strings and can write such values back.
    /// </summary>
    public class CimHelper
    {
        /// <summary>
        /// 实体对象与Recipe直接互转
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="recipevalue"></param>
        /// <param name="info"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool SetValue(string keyName, Dictionary<string, string> recipevalue, PropertyInfo info, Object obj)
        {
            string value;
            // A missing key leaves the property unchanged and still returns true. A value that
            // fails to parse or convert throws.
            if (recipevalue.TryGetValue(keyName, out value))
            {
                if (info.PropertyType.IsEnum)
                {
                    // Enum values are parsed by name (or numeric string). PorpertiesValue emits
                    // numbers, and Enum.Parse accepts those too.
                    System.Enum enumValue = (System.Enum)Enum.Parse(info.PropertyType, value);
                    info.SetValue(obj, Convert.ChangeType(enumValue, info.PropertyType), null);
                }
                else
                {
                    // The type's converter also reads nullable and struct values such as points.
                    info.SetValue(obj, TypeDescriptor.GetConverter(info.PropertyType).ConvertFromString(value), null);
                }
                return true;

            }
            else
            {
                return true;
            }


        }

        /// <summary>
        /// Cim协议平台值转换
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="isSet"></param>
        /// <param name="recipevalue"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public Dictionary<string, string> PorpertiesValue(object obj, bool isSet = false, Dictionary<string, string> recipevalue = null, string prefix = "")
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // DeclaredOnly leaves out inherited properties, so base-class members are neither
            // exported nor set.
            PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (PropertyInfo item in properties)
            {

                if (item.GetCustomAttribute(typeof(CimIgnoreAttribute), true) == null)
                {
                    if (item.PropertyType.IsValueType || item.PropertyType == typeof(string))
                    {
                        string Keyname = prefix + item.Name;
                        // When writing, each value is set from the dictionary first, so the
                        // exported entry reflects the updated value. A read-only property is
                        // only exported.
                        if (isSet == true && item.CanWrite)
                        {
                            this.SetValue(Keyname, recipevalue, item, obj);
                        }
                        // Enums are exported as their integer value, not their name, so combined
                        // flags, undefined values and aliases export too.
                        if (item.PropertyType.IsEnum)
                        {
                            dictionary.Add(Keyname, Convert.ToInt32(item.GetValue(obj)).ToString());
                        }
                        else
                        {
                            // A null string or nullable value is exported as an empty string.
                            dictionary.Add(Keyname, Convert.ToString(item.GetValue(obj)));
                        }

                    }
                    else if (typeof(ICollection).IsAssignableFrom(item.PropertyType))
                    {
                        IEnumerable coll = item.GetValue(obj) as IEnumerable;
                        if (coll == null)
                        {
                            continue;
                        }

                        // Collection elements are numbered from 1. For example, the second
                        // element's Name under Items with prefix P- becomes "P-Items[2]-Name".
                        // A string, number or null element gives its own value, as "P-Items[2]".
                        int i = 0;
                        foreach (object element in coll)
                        {
                            i += 1;
                            if (element == null || element is IConvertible)
                            {
                                dictionary.Add($"{prefix}{item.Name}[{i}]", Convert.ToString(element));
                                continue;
                            }
                            Dictionary<string, string> dictionaries = PorpertiesValue(element, isSet, recipevalue, $"{prefix}{item.Name}[{i}]-");
                            foreach (var entry in dictionaries)
                            {
                                // Add throws on a duplicate key. Distinct property names and
                                // indices keep the keys unique.
                                dictionary.Add(entry.Key, entry.Value);
                            }
                        }
                    }
                    else
                    {

                        object value = item.GetValue(obj);
                        if (value == null)
                        {
                            continue;
                        }
                        // Nested objects extend the prefix with "Name-". Null references are
                        // skipped and add no keys.
                        Dictionary<string, string> dictionaries = PorpertiesValue(value, isSet, recipevalue, prefix + item.Name + "-");
                        foreach (var entry in dictionaries)
                        {
                            dictionary.Add(entry.Key, entry.Value);
                        }
                    }
                }
            }
            return dictionary;
        }


        public static int GetEnumValue(Type enumType, string enumName)
        {
            try
            {
                if (!enumType.IsEnum) throw new ArgumentException("enumType必须是枚举类型");
                Array arr = Enum.GetValues(enumType);
                Hashtable hash = new Hashtable();
                // Each value is cast to int, so enums whose underlying type is not int fail here.
                // An unknown name makes hash[enumName] null, and the unboxing cast throws.
                foreach (int value in arr)
                {
                    hash.Add(Enum.GetName(enumType, value), value);
                }
                return (int)hash[enumName];
            }
            catch (Exception ex)
            {

                throw ex;
            }

        }
    }

    /// <summary>
    /// Pairs a flattened dictionary with the object it came from.
    /// </summary>
    public class CimPorperty
    {
        public Dictionary<string, string> Dic { get; set; } = new Dictionary<string, string>();
        public object Obj { get; set; } = null;
    }
}
