using System.Collections;
using System.Linq;
using System.Reflection;

namespace MqUtilsNET
{
    /// <summary>Reads public properties by name through reflection.</summary>
    public static class ObjectPropertiesCollection
    {
        /// <summary>
        /// The value at a dotted path ("Os.Version") from obj; null when a step is null or no
        /// such property exists.
        /// </summary>
        public static object GetPropValue(string path, object obj)
        {
            foreach (string name in (path ?? "").Split('.'))
            {
                if (obj == null)
                {
                    return null;
                }
                PropertyInfo prop = obj.GetType().GetProperty(name);
                if (prop == null)
                {
                    return null;
                }
                obj = prop.GetValue(obj, null);
            }
            return obj;
        }

        /// <summary>True for collections; a string is not one.</summary>
        public static bool IsList(this object value)
        {
            return value is IEnumerable && !(value is string);
        }

        /// <summary>The first element of the collection value of prop on obj, or null.</summary>
        public static object FirstInCollection<T>(this T obj, PropertyInfo prop, object value)
        {
            var items = (value ?? prop.GetValue(obj, null)) as IEnumerable;
            return items?.Cast<object>().FirstOrDefault();
        }
    }
}
