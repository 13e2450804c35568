/*
 * Sends a query to a Renlefen server and prints the first table of the returned DataSet as
 * tab-separated text. Run binds the switches to the attributed fields, joins the remaining words
 * from the fourth onward into the query, and picks one of two clients by address prefix. It then
 * chooses columns and writes an optional header line and one line per row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Six.Renlefen.Client1;
using Six.Renlefen.Client;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;
using CommandLineParser;
using System.Linq;

namespace sixpq
{
    class Program
    {
        /// <summary>
        /// Takes a comma-separated list of column names; an empty value means all columns of the
        /// result table in their order.
        /// </summary>
        [ValueArgument(typeof(string), 'f', "", Description = "Fields", Optional = true)]
        public string fields = "";

        [SwitchArgument('h', false, Description = "Don't output column headers", Optional = true)]
        public bool noheaders;

        static void Main(string[] args)
        {
            Program p = new Program();
            p.Run(args);
        }

        void Run(string[] args)
        {
            CommandLineParser.CommandLineParser parser = new CommandLineParser.CommandLineParser();
            // Binds the attributed fields of this instance, so ParseCommandLine fills fields and
            // noheaders.
            parser.ExtractArgumentAttributes(this);
            parser.ShowUsageOnEmptyCommandline = true;
            parser.CheckMandatoryArguments = true;
            // Words not matched to a switch are collected rather than rejected; they replace args
            // below.
            parser.AdditionalArgumentsSettings.AcceptAdditionalArguments = true;

            try
            {
                parser.ParseCommandLine(args);
            }
            catch (CommandLineArgumentException ex)
            {
                Console.WriteLine(ex.Message, ex.Argument);
                return;
            }
            catch (CommandLineException ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }

            args = parser.AdditionalArgumentsSettings.AdditionalArguments;

            // Address, username, password and at least one query word are required.
            if (parser.AdditionalArgumentsSettings.AdditionalArguments.Length < 4)
            {
                Console.WriteLine("Syntax: SIXPQ address username password prl");
                Console.WriteLine("Address format: v1|v2:ip:port[,c|u] example: v2:192.168.111.222:938,c");
                return;
            }

            string prl = "";
            // The query may span several arguments, joined from index 3 with single spaces, e.g.
            // "select", "a", "from", "b" gives "select a from b".
            for (int i = 3; i < args.Length; i++)
            {
                if (prl.Length != 0)
                    prl += " ";
                prl += args[i];
            }
            // Turns each backslash-quote pair into a plain quote, so \"x\" becomes "x".
            prl = prl.Replace("\\\"", "\"");

            System.Data.DataSet ds;

            // A "v2:" prefix picks the session-based client and is stripped before use; any other
            // address goes whole to RenlefenRequestClient.Create.
            if (args[0].StartsWith("v2:"))
            {
                using (Client c = new Client())
                {
                    try
                    {
                        using (ISession s = c.CreateSession(args[0].Substring(3), null))
                        {
                            s.Connect();
                            // Connect runs before Login, and both run before the requester is
                            // created from the session.
                            s.Login(new ClassicLogin(args[1], args[2]));

                            using (ISnapshotRequester requester = s.CreateSnapshotRequester())
                            {
                                // Waits at most 60 seconds for the snapshot.
                                ds = requester.Query(prl, TimeSpan.FromSeconds(60));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: {0}", ex.Message);
                        return;
                    }
                }
            }
            else
            {
                using (RenlefenRequestClient src = RenlefenRequestClient.Create(args[0], args[1], args[2]))
                {
                    try
                    {
                        ds = src.Query(prl);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: {0}", ex.Message);
                        return;
                    }
                }
            }



            List<int> fieldList = new List<int>();
            if (String.IsNullOrEmpty(fields))
            {
                // Without -f every column ordinal is taken, in table order.
                fieldList.AddRange(from c in ds.Tables[0].Columns.Cast<System.Data.DataColumn>() select c.Ordinal);
            }
            else
            {
                string[] fieldNames = fields.Split(",".ToCharArray());
                // Output order follows the -f list; unknown names are dropped silently and
                // repeated names repeat the column, e.g. "b,zz,a" over columns a,b gives ordinals
                // 1,0.
                fieldList.AddRange(from f in fieldNames where ds.Tables[0].Columns.Contains(f) select ds.Tables[0].Columns[f].Ordinal);
            }

            StringBuilder sb = new StringBuilder();

            if (!noheaders)
            {
                foreach (int i in fieldList)
                {
                    if (sb.Length > 0)
                        sb.Append("\t");
                    sb.AppendFormat("{0}", ds.Tables[0].Columns[i].ColumnName);
                }
                Console.WriteLine(sb.ToString());
            }

            foreach (System.Data.DataRow r in ds.Tables[0].Rows)
            {
                // A new builder for each row, with a first flag rather than a length check, so a
                // row whose first value is empty still gets its tabs.
                sb = new StringBuilder();
                bool first = true;
                foreach (int i in fieldList)
                {
                    if (!first)
                        sb.Append("\t");
                    first = false;

                    // DBNull cells print as <NULL>; other values are appended through their string
                    // form.
                    if (r.IsNull(ds.Tables[0].Columns[i].Ordinal))
                        sb.Append("<NULL>");
                    else
                        sb.Append(r[ds.Tables[0].Columns[i].Ordinal]);
                }
                Console.WriteLine(sb.ToString());
            }
        }
    }
}
