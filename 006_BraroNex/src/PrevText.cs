/*
 * A serializable pair of a text value and its timestamp.
 */
using System;
using System.Xml.Serialization;
using System.Drawing.Design;

namespace BraroNex
{
    [Serializable()]
    class PrevText
    {
        public string Value;
        public DateTime TimeStamp;
    }
}
