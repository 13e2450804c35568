// Stand-in for the attribute command-line parser package that sixpq uses: its exceptions.
using System;

namespace CommandLineParser.Exceptions
{
    /// <summary>
    /// The command line could not be parsed.
    /// </summary>
    public class CommandLineException : Exception
    {
        public CommandLineException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One argument is wrong. Message is a format string whose {0} is the argument's name.
    /// </summary>
    public class CommandLineArgumentException : CommandLineException
    {
        public CommandLineArgumentException(string message, string argument) : base(message)
        {
            Argument = argument;
        }

        public string Argument { get; private set; }
    }
}
