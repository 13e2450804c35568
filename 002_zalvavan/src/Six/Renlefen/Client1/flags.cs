namespace Six.Renlefen.Client1
{
    using System;

    /// <summary>
    /// Specifies options to use when generating/accepting format information.<br/>
    /// The <see cref="AcceptFormat"/> enumeration is used by <see cref="IRenlefenStreamingClient.Get"/>, for
    /// example.
    /// </summary>
    /// <remarks>
    /// The following table shows each of member in the <strong>AcceptFormat</strong> enum and
    /// their respective values.
    /// <list class="table">
    /// <listheader>
    ///     <term>Field name</term>
    ///     <description>Decimal and hexadecimal representation</description>
    /// </listheader>
    /// <item>
    ///  <term>Table</term>
    /// <description>1 0x1</description>
    /// </item>
    /// <item>
    ///  <term>Text</term>
    /// <description>2 0x2</description>
    /// </item>
    /// <item>
    ///  <term>Xml</term>
    /// <description>4 0x4</description>
    /// </item>
    /// </list>
    /// </remarks>
    [FlagsAttribute]
    public enum AcceptFormat
    {
        /// <summary>
        /// Flag values are powers of two so formats can be combined, for example Table | Xml is 5.
        /// </summary>
        Table = 1,
        Text = 2,
        Xml = 4,
        Html = Text,
        MeriddianW3Cv20150213 = Xml
    };
    
    /// <summary>
    /// Specify field flags indicating the properties of a given field as descsribed in the StreamSQL documentation.<br/>
    /// The <see cref="FieldFlags"/> enumeration is used by <see cref="FieldLayout.Flags"/>, for example.
    /// </summary>
    /// <remarks>
    /// The following table shows each of member in the <strong>FieldFlags</strong> enum and
    /// their respective values.
    /// <list class="table">
    /// <listheader>
    ///     <term>Field name</term>
    ///     <description>Numeric value</description>
    /// </listheader>
    /// <item>
    ///  <term>Hidden</term>
    /// <description>1</description>
    /// </item>
    /// <item>
    ///  <term>Key</term>
    /// <description>2</description>
    /// </item>
    /// <item>
    ///  <term>Sort</term>
    /// <description>4</description>
    /// </item>
    /// <item>
    ///  <term>SortRev</term>
    /// <description>8</description>
    /// </item>
    /// <item>
    ///  <term>Updateable</term>
    /// <description>16</description>
    /// </item>
    /// <item>
    ///  <term>NoNull</term>
    /// <description>32</description>
    /// </item>
    /// <item>
    ///  <term>NoBland</term>
    /// <description>64</description>
    /// </item>
    /// <item>
    ///  <term>UpdateOnly</term>
    /// <description>128</description>
    /// </item>
    /// </list>
    /// </remarks>
    [FlagsAttribute]
    public enum FieldFlags
    {
        /// <summary>
        /// Each bit is independent; for example Key | Sort | NoNull is 2 + 4 + 32 = 38.
        /// </summary>
        Hidden = 1,
        Key = 2,
        Sort = 4,
        SortRev = 8,
        Updateable = 16,
        NoNull = 32,
        NoBland = 64,
        UpdateOnly = 128,
        NoFlags = 0,
        KeyField = Key
    };
    
    /// <summary>
    /// Represents all possible field types. Corresponds to the description in the StreamSQL
    /// documentation.<br/>
    /// <see cref="FieldType"/> enumeration is used by <see cref="FieldLayout.Type"/>, for example.
    /// </summary>
    /// <remarks>
    /// The following table shows each of member in the <strong>FieldType</strong> enum and
    /// their respective values.
    /// <list class="table">
    /// <listheader>
    ///     <term>Field name</term>
    ///     <description>Numeric value</description>
    /// </listheader>
    /// <item>
    ///  <term>Bool</term>
    /// <description>0</description>
    /// </item>
    /// <item>
    ///  <term>UInt8</term>
    /// <description>1</description>
    /// </item>
    /// <item>
    ///  <term>UInt16</term>
    /// <description>2</description>
    /// </item>
    /// <item>
    ///  <term>UInt32</term>
    /// <description>3</description>
    /// </item>
    /// <item>
    ///  <term>Int16</term>
    /// <description>4</description>
    /// </item>
    /// <item>
    ///  <term>Int32</term>
    /// <description>5</description>
    /// </item>
    /// <item>
    ///  <term>Decimal</term>
    /// <description>6</description>
    /// </item>
    /// <item>
    ///  <term>String</term>
    /// <description>7</description>
    /// </item>
    /// <item>
    ///  <term>Timestamp</term>
    /// <description>8</description>
    /// </item>
    /// <item>
    ///  <term>DictionaryStringList</term>
    /// <description>9</description>
    /// </item>
    /// <item>
    ///  <term>Symbol</term>
    /// <description>9</description>
    /// </item>
    /// <item>
    ///  <term>Link</term>
    /// <description>10</description>
    /// </item>
    /// <item>
    ///  <term>Time</term>
    /// <description>11</description>
    /// </item>
    /// <item>
    ///  <term>Date</term>
    /// <description>12</description>
    /// </item>
    /// <item>
    ///  <term>DictionaryString</term>
    /// <description>13</description>
    /// </item>
    /// <item>
    ///  <term>Blob</term>
    /// <description>14</description>
    /// </item>
    /// <item>
    ///  <term>LongIndicator</term>
    /// <description>15</description>
    /// </item>
    /// </list>
    /// </remarks>
    public enum FieldType
    {
        /// <summary>
        /// Values are implicit after Bool, so inserting or reordering a member shifts every value
        /// after it.
        /// </summary>
        Bool = 0,
        UInt8,
        UInt16,
        UInt32,
        Int16,
        Int32,
        Decimal,
        String,
        Timestamp,
        /// <summary>
        /// Takes the implicit value 9, the same as Symbol, so the two names compare equal and
        /// converting 9 to text gives only one of them.
        /// </summary>
        DictionaryStringList,
        /// <summary>
        /// The explicit 9 duplicates DictionaryStringList, and the members after it continue at 10.
        /// </summary>
        Symbol = 9,
        Link,
        Time,
        Date,
        DictionaryString,
        Blob,
        LongIndicator,
        DateTime05 = Timestamp,
        DateTime22 = Time,
        DateTime13 = Date
    };
    
    /// <summary>
    /// Specifies the type of authentication performed when logging in a session.
    /// </summary>
    /// <remarks>
    /// The following table shows each of member in the <strong>RenlefenSessionLoginType</strong> enum and
    /// their respective values.
    /// <list class="table">
    /// <listheader>
    ///     <term>Field name</term>
    ///     <description>Numeric value</description>
    /// </listheader>
    /// <item>
    ///  <term>Unknown</term>
    /// <description>0</description>
    /// </item>
    /// <item>
    ///  <term>Password</term>
    /// <description>1</description>
    /// </item>
    /// <item>
    ///  <term>Ticket</term>
    /// <description>2</description>
    /// </item>
    /// <item>
    ///  <term>Emergency</term>
    /// <description>3</description>
    /// </item>
    /// </list>
    /// </remarks>
    public enum RenlefenSessionLoginType
    {
        /// <summary>
        /// Zero is Unknown, so an unset field of this type reads as Unknown.
        /// </summary>
        Unknown = 0,
        Password,
        Ticket,
        Emergency
    };
    
    /// <summary>
    /// Specifies the kind of update received for a record.
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// The order fixes the numbers, New 0 through Initial 3, so members must not be reordered.
        /// </summary>
        New = 0,
        Change,
        Delete,
        Initial,
        Insert = New,
        Update = Change,
        Add = Initial
    }
    
    
}
