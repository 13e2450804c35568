/*
 * Holds one saved connection's settings and turns them to and from a short address string.
 * FixTypes trims the URL and derives the query type from the connection type. AddressAsString
 * writes the server address for RENLEFEN and MDFSelect entries, and ParseAddress reads a RENLEFEN
 * address back, switching the entry to RENLEFEN.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using Six;

namespace BraroNex
{
    public enum ConnectionType { OLEDB, IQ, RENLEFEN, MDFSelect}
    public enum QueryType { IQ, RENLEFEN, MDF}

    [Serializable]
    public class PhoneBookEntry
    {
        public ConnectionType type = ConnectionType.RENLEFEN;
        public QueryType queryType = QueryType.RENLEFEN;

        public string Name;
        public string Username;
        public string Password;
        public string Url;
        public string TicketUrl;
        public string renlefenServer;
        public int renlefenPort;
        public string renlefenUsername;
        public string renlefenPassword;
        public int Version = 2;

        public string mdfSelectServer;
        public string mdfSelectUsername;
        public string mdfSelectPassword;

        public bool renlefenCompression;
        public string oledbConnstr;
        public bool Favorite;
        public string Group;

        public PhoneBookEntry Clone()
        {
            PhoneBookEntry clone = new PhoneBookEntry();
            // Reflection reads every instance field, public or not, so the copy covers all fields
            // without naming them one by one.
            foreach(var field in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                field.SetValue(clone, field.GetValue(this));
            }
            return clone;
        }

        public void FixTypes()
        {
            // Only one trailing slash is cut, so "x//" becomes "x/".
            if(Url != null && Url.EndsWith("/"))
                Url = Url.Substring(0, Url.Length - 1);

            switch (type)
            {
                case ConnectionType.IQ: queryType = QueryType.IQ; break;
                // OLEDB connections are queried the RENLEFEN way.
                case ConnectionType.OLEDB: queryType = QueryType.RENLEFEN; break;
                case ConnectionType.RENLEFEN: queryType = QueryType.RENLEFEN; break;
                case ConnectionType.MDFSelect: queryType = QueryType.MDF; break;
            }
        }

        public string AddressAsString()
        {
            // Version 1 output keeps the compression flag, for example server "h", port 5000 and
            // compression on give "v1:h:5000,c". Version 2 output gives "h:5000".
            if(type == ConnectionType.RENLEFEN)
            {
                if(Version == 1)
                    return string.Format("v1:{0}:{1},{2}", renlefenServer, renlefenPort, renlefenCompression ? 'c' : 'u');

                return string.Format("{0}:{1}", renlefenServer, renlefenPort);
            }

            if (type == ConnectionType.MDFSelect)
                return mdfSelectServer;

            // Entries of any other type have no address text here.
            return "??";
        }

        public void ParseAddress(string adr)
        {
            // Any address parsed here turns the entry into RENLEFEN, whatever its type was before.
            type = ConnectionType.RENLEFEN;

            // For "v1:h:5000,c", splitting on ':' gives "v1", "h" and "5000,c", and the last part
            // splits to port 5000 and flag "c".
            if (adr.StartsWith("v1:"))
            {
                this.Version = 1;
                string[] parts1 = adr.Split(':');
                string[] parts2 = parts1[2].Split(',');
                this.renlefenServer = parts1[1];
                this.renlefenPort = int.Parse(parts2[0]);
                // A missing flag, or any flag other than "c", means no compression.
                this.renlefenCompression = parts2.Length > 1 && parts2[1] == "c";
            }
            else
            {
                this.Version = 2;
                string[] parts1 = adr.Split(':');
                this.renlefenServer = parts1[0];
                // int.Parse throws if the port part is not a number.
                this.renlefenPort = int.Parse(parts1[1]);
            }
        }
    }
}
