// Stand-in for the attribute command-line parser package that sixpq uses: the parser. Arguments
// are declared by attributes on the target's fields; words that are no argument are additional
// arguments. Only what sixpq's Program.cs calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;

namespace CommandLineParser
{
    public class AdditionalArgumentsSettings
    {
        public bool AcceptAdditionalArguments { get; set; }

        private string[] m_additionalArguments = new string[0];

        /// <summary>
        /// The words of the last parse that no argument took; never null.
        /// </summary>
        public string[] AdditionalArguments
        {
            get { return m_additionalArguments; }
            internal set { m_additionalArguments = value; }
        }
    }

    public class CommandLineParser
    {
        private readonly List<KeyValuePair<ArgumentAttribute, FieldInfo>> m_arguments = new List<KeyValuePair<ArgumentAttribute, FieldInfo>>();
        private object m_target;

        public CommandLineParser()
        {
            AdditionalArgumentsSettings = new AdditionalArgumentsSettings();
        }

        public bool ShowUsageOnEmptyCommandline { get; set; }
        public bool CheckMandatoryArguments { get; set; }
        public AdditionalArgumentsSettings AdditionalArgumentsSettings { get; private set; }

        /// <summary>
        /// Registers the fields of target that carry an argument attribute.
        /// </summary>
        public void ExtractArgumentAttributes(object target)
        {
            m_target = target;
            // This stub scans only fields, unlike the real library, which also fills properties
            // that carry argument attributes, as the attributes' AttributeUsage allows.
            foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (ArgumentAttribute a in f.GetCustomAttributes(typeof(ArgumentAttribute), true))
                    m_arguments.Add(new KeyValuePair<ArgumentAttribute, FieldInfo>(a, f));
            }
        }

        public void ParseCommandLine(string[] args)
        {
            if (args.Length == 0 && ShowUsageOnEmptyCommandline)
                ShowUsage();

            var seen = new HashSet<ArgumentAttribute>();
            var additional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string word = args[i];
                KeyValuePair<ArgumentAttribute, FieldInfo> arg;
                if (!Find(word, out arg))
                {
                    if (word.Length > 1 && word[0] == '-' && !char.IsDigit(word[1]))
                        throw new CommandLineException(string.Format("Unknown argument {0}", word));
                    if (!AdditionalArgumentsSettings.AcceptAdditionalArguments)
                        throw new CommandLineException(string.Format("Unexpected word {0}", word));
                    additional.Add(word);
                    continue;
                }
                string value = null;
                if (arg.Key.TakesValue)
                {
                    if (i + 1 >= args.Length)
                        throw new CommandLineArgumentException("Value for argument {0} is missing", arg.Key.Name);
                    value = args[++i];
                }
                try
                {
                    arg.Value.SetValue(m_target, arg.Key.Convert(value));
                }
                catch (FormatException)
                {
                    throw new CommandLineArgumentException("Bad value for argument {0}", arg.Key.Name);
                }
                seen.Add(arg.Key);
            }

            if (CheckMandatoryArguments)
            {
                foreach (var a in m_arguments)
                {
                    if (!a.Key.Optional && !seen.Contains(a.Key))
                        throw new CommandLineArgumentException("Argument {0} is mandatory", a.Key.Name);
                }
            }
            AdditionalArgumentsSettings.AdditionalArguments = additional.ToArray();
        }

        private bool Find(string word, out KeyValuePair<ArgumentAttribute, FieldInfo> found)
        {
            foreach (var a in m_arguments)
            {
                if ((word.Length == 2 && word[0] == '-' && word[1] == a.Key.ShortName) ||
                    (!string.IsNullOrEmpty(a.Key.LongName) && word == "--" + a.Key.LongName))
                {
                    found = a;
                    return true;
                }
            }
            found = default(KeyValuePair<ArgumentAttribute, FieldInfo>);
            return false;
        }

        /// <summary>
        /// Lists the arguments with their descriptions on the console.
        /// </summary>
        public void ShowUsage()
        {
            Console.WriteLine("Usage:");
            foreach (var a in m_arguments)
            {
                string name = "-" + a.Key.ShortName;
                if (!string.IsNullOrEmpty(a.Key.LongName))
                    name += ", --" + a.Key.LongName;
                if (a.Key.TakesValue)
                    name += " value";
                Console.WriteLine("\t{0}{1}\t{2}", name, a.Key.Optional ? " (optional)" : "", a.Key.Description);
            }
        }
    }
}
