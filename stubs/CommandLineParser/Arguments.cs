// Stand-in for the attribute command-line parser package that sixpq uses: the argument attributes.
// Only what sixpq's Program.cs calls.
using System;

namespace CommandLineParser.Arguments
{
    /// <summary>
    /// Marks a field or property that one command-line argument, -shortName or --longName, fills.
    /// </summary>
    public abstract class ArgumentAttribute : Attribute
    {
        protected ArgumentAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public string Description { get; set; }
        public bool Optional { get; set; }

        /// <summary>
        /// True when the argument takes the next word as its value.
        /// </summary>
        internal abstract bool TakesValue { get; }

        internal abstract object Convert(string value);

        internal string Name
        {
            get { return string.IsNullOrEmpty(LongName) ? ShortName.ToString() : LongName; }
        }
    }

    /// <summary>
    /// An argument followed by a value of the given type: -f a,b.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ValueArgumentAttribute : ArgumentAttribute
    {
        private readonly Type m_type;

        public ValueArgumentAttribute(Type type, char shortName, string longName) : base(shortName, longName)
        {
            m_type = type;
        }

        internal override bool TakesValue { get { return true; } }

        internal override object Convert(string value)
        {
            return System.Convert.ChangeType(value, m_type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A switch: present means the opposite of its default value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SwitchArgumentAttribute : ArgumentAttribute
    {
        private readonly bool m_defaultValue;

        public SwitchArgumentAttribute(char shortName, bool defaultValue) : base(shortName, null)
        {
            m_defaultValue = defaultValue;
        }

        internal override bool TakesValue { get { return false; } }

        internal override object Convert(string value)
        {
            return !m_defaultValue;
        }
    }
}
