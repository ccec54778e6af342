/*
 * Class attribute that carries a name, a style and help text; the parameterless constructor leaves
 * all three unset.
 */
using System;

namespace TimeTraveler
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BandObjectAttribute : Attribute
    {
        public BandObjectAttribute()
        {

        }

        public BandObjectAttribute(string name, BandObjectStyle style)
        {
            Name = name;
            Style = style;
        }
        public BandObjectStyle Style;
        public string Name;
        public string HelpText;
    }
}
