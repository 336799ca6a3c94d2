// Stand-in for the product's XmlManagedMsg library, which maps its message classes to and from XML.
// Each public field is an element named after it; a list is one element per item; enums go by name;
// a field that the XML lacks is left as it was (a list stays null).
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace XmlManagedMsg
{
    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            return toElement(message.GetType().Name.Split('`')[0], message).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement toElement(string name, object value)
        {
            XElement element = new XElement(name);
            if (value is IList list)
            {
                foreach (object item in list)
                {
                    element.Add(toElement(item.GetType().Name, item));
                }
            }
            else if (value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else
            {
                foreach (FieldInfo field in value.GetType().GetFields())
                {
                    object fieldValue = field.GetValue(value);
                    if (fieldValue is IList items)
                    {
                        foreach (object item in items)
                        {
                            element.Add(toElement(field.Name, item));
                        }
                    }
                    else if (fieldValue != null)
                    {
                        element.Add(toElement(field.Name, fieldValue));
                    }
                }
            }
            return element;
        }
    }

    public static class XMLDecoder
    {
        public static void ReadXml(string xml, object target)
        {
            fill(XElement.Parse(xml), target);
        }

        private static void fill(XElement element, object target)
        {
            foreach (FieldInfo field in target.GetType().GetFields())
            {
                if (element.Element(field.Name) == null)
                {
                    continue;
                }
                if (typeof(IList).IsAssignableFrom(field.FieldType))
                {
                    IList list = (IList)Activator.CreateInstance(field.FieldType);
                    foreach (XElement item in element.Elements(field.Name))
                    {
                        list.Add(toValue(item, field.FieldType.GetGenericArguments()[0]));
                    }
                    field.SetValue(target, list);
                }
                else
                {
                    field.SetValue(target, toValue(element.Element(field.Name), field.FieldType));
                }
            }
        }

        private static object toValue(XElement element, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, element.Value.Trim());
            }
            if (type == typeof(string) || type.IsPrimitive)
            {
                return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
            }
            object value = Activator.CreateInstance(type);
            fill(element, value);
            return value;
        }
    }
}
