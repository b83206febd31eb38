// Stand-in for 7 Days to Die: reading the game's XML attributes.
using System.Xml.Linq;

public static partial class XmlExtensions
{
    // The attribute's value, or an empty string when the element lacks it.
    public static string GetAttribute(this XElement _element, string _name)
    {
        XAttribute attribute = _element.Attribute(_name);
        return attribute == null ? string.Empty : attribute.Value;
    }
}
