/*
 * Wraps a remote financial-data query service. A caller creates an instance with credentials and
 * endpoints, then calls Query, which gets an authentication ticket, sends the query as an HTTP GET
 * and turns the XML reply into a DataSet holding one table of typed columns. Tickets and query
 * results live in static dictionaries shared by all instances: tickets are keyed by endpoint and
 * credentials, results by the full query URL, and a static timer prunes expired entries from both
 * once a minute. A 403 from the query endpoint drops the shared ticket and repeats the query once
 * with a fresh one. Column types come from an XML schema the reply names, else from a built-in
 * field-name table, else object, and English field descriptions are loaded once from an embedded
 * gzipped resource.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Net;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using System.Xml.Schema;
using System.Web;

namespace Six.Utils.IQ
{
	/// <summary>
	/// SIX IQ wrappare.
	/// </summary>
	public class SIXIQ
	{
        /// <summary>
        /// Maps field names to the CLR type xml2ds gives a column when the reply carries no schema
        /// type for it. Names are compared case-sensitively, and names not listed here become
        /// object columns that keep their raw text. The chosen type also drives convertXmlData: a
        /// double entry makes "1.5" parse to 1.5 with the invariant culture, DateTime entries go
        /// through DateTime.Parse with the current culture, and the Java-prefixed entries parse as
        /// long. "Isin" and "ISIN" are separate entries because lookups are exact.
        /// </summary>
        static private readonly Dictionary<string, Type> m_fieldDefinitions = new Dictionary<string, Type>
                {
                    {"A", typeof (double)},
                    {"AccCorr", typeof (double)},
                    {"Acr", typeof (double)},
                    {"AEs", typeof (double)},
                    {"AFrw", typeof (double)},
                    {"AHi", typeof (double)},
                    {"AInt", typeof (double)},
                    {"AIntHi", typeof (double)},
                    {"AIntL1", typeof (double)},
                    {"AIntL2", typeof (double)},
                    {"AIntL3", typeof (double)},
                    {"AIntL4", typeof (double)},
                    {"AIntL5", typeof (double)},
                    {"AIntLo", typeof (double)},
                    {"AIntTk1", typeof (double)},
                    {"AIntTk2", typeof (double)},
                    {"AL1", typeof (double)},
                    {"AL2", typeof (double)},
                    {"AL3", typeof (double)},
                    {"AL4", typeof (double)},
                    {"AL5", typeof (double)},
                    {"AL6", typeof (double)},
                    {"AL7", typeof (double)},
                    {"AL8", typeof (double)},
                    {"AL9", typeof (double)},
                    {"AL10", typeof (double)},
                    {"AL11", typeof (double)},
                    {"AL12", typeof (double)},
                    {"AL13", typeof (double)},
                    {"AL14", typeof (double)},
                    {"AL15", typeof (double)},
                    {"AL16", typeof (double)},
                    {"AL17", typeof (double)},
                    {"AL18", typeof (double)},
                    {"AL19", typeof (double)},
                    {"AL20", typeof (double)},
                    {"ALo", typeof (double)},
                    {"APrm", typeof (double)},
                    {"APrmBlo", typeof (double)},
                    {"APrmNorm", typeof (double)},
                    {"APrmThe", typeof (double)},
                    {"AsMkt", typeof (string)},
                    {"ATk1", typeof (double)},
                    {"ATk2", typeof (double)},
                    {"AvgYld", typeof (double)},
                    {"B", typeof (double)},
                    {"BarHi", typeof (double)},
                    {"BarLo", typeof (double)},
                    {"Bal", typeof (double)},
                    {"BD", typeof (double)},
                    {"BD2", typeof (double)},
                    {"BDEs", typeof (double)},
                    {"BEs", typeof (double)},
                    {"Beta", typeof (double)},
                    {"BetVwapA", typeof (double)},
                    {"BetVwapB", typeof (double)},
                    {"BFrw", typeof (double)},
                    {"BHi", typeof (double)},
                    {"BInt", typeof (double)},
                    {"BIntD", typeof (double)},
                    {"BIntHi", typeof (double)},
                    {"BIntL1", typeof (double)},
                    {"BIntL2", typeof (double)},
                    {"BIntL3", typeof (double)},
                    {"BIntL4", typeof (double)},
                    {"BIntL5", typeof (double)},
                    {"BIntLo", typeof (double)},
                    {"BIntM", typeof (double)},
                    {"BIntTk1", typeof (double)},
                    {"BIntTk2", typeof (double)},
                    {"BIntW", typeof (double)},
                    {"BIntQ", typeof (double)},
                    {"BIntQ2", typeof (double)},
                    {"BIntY", typeof (double)},
                    {"BIntYLa", typeof (double)},
                    {"BL1", typeof (double)},
                    {"BL2", typeof (double)},
                    {"BL3", typeof (double)},
                    {"BL4", typeof (double)},
                    {"BL5", typeof (double)},
                    {"BL6", typeof (double)},
                    {"BL7", typeof (double)},
                    {"BL8", typeof (double)},
                    {"BL9", typeof (double)},
                    {"BL10", typeof (double)},
                    {"BL11", typeof (double)},
                    {"BL12", typeof (double)},
                    {"BL13", typeof (double)},
                    {"BL14", typeof (double)},
                    {"BL15", typeof (double)},
                    {"BL16", typeof (double)},
                    {"BL17", typeof (double)},
                    {"BL18", typeof (double)},
                    {"BL19", typeof (double)},
                    {"BL20", typeof (double)},
                    {"BLo", typeof (double)},
                    {"BM", typeof (double)},
                    {"BnchIdx", typeof (string)},
                    {"BnchIdxTSID", typeof(string)},
                    {"BPrm", typeof (double)},
                    {"BPrmBlo", typeof (double)},
                    {"BPrmNorm", typeof (double)},
                    {"BPrmThe", typeof (double)},
                    {"BQ", typeof (double)},
                    {"BQ2", typeof (double)},
                    {"Brkevn", typeof (double)},
                    {"BTk1", typeof (double)},
                    {"BTk2", typeof (double)},
                    {"Buyer", typeof (string)},
                    {"BW", typeof (double)},
                    {"BY", typeof (double)},
                    {"BY3", typeof (double)},
                    {"BY5", typeof (double)},
                    {"BYLa", typeof (double)},
                    {"BYPla", typeof (double)},
                    {"Calc", typeof (double)},
                    {"Cap", typeof (string)},
                    {"Cat", typeof (string)},
                    {"Ccy", typeof (string)},
                    {"CcyMltp", typeof (double)},
                    {"Ch", typeof (double)},
                    {"ChB", typeof (double)},
                    {"ChEs", typeof (double)},
                    {"ChInt", typeof (double)},
                    {"ChIntD", typeof (double)},
                    {"ChIntM", typeof (double)},
                    {"ChIntQ", typeof (double)},
                    {"ChIntQ2", typeof (double)},
                    {"ChIntW", typeof (double)},
                    {"ChIntY", typeof (double)},
                    {"ChIntYLa", typeof (double)},
                    {"ChM", typeof (double)},
                    {"ChMid", typeof (double)},
                    {"ChPdEs", typeof (double)},
                    {"ChPp", typeof (double)},
                    {"ChPpY1", typeof (double)},
                    {"ChPpY2", typeof (double)},
                    {"ChPpY3", typeof (double)},
                    {"ChPrdPp", typeof (double)},
                    {"ChPrdX", typeof (double)},
                    {"ChQ", typeof (double)},
                    {"ChQ2", typeof (double)},
                    {"ChSett", typeof (double)},
                    {"ChVltHis", typeof (double)},
                    {"ChW", typeof (double)},
                    {"ChXHiMNx", typeof (double)},
                    {"ChXHiQ2Nx", typeof (double)},
                    {"ChXHiQNx", typeof (double)},
                    {"ChXHiYNx", typeof (double)},
                    {"ChXLoMNx", typeof (double)},
                    {"ChXLoQ2Nx", typeof (double)},
                    {"ChXLoQNx", typeof (double)},
                    {"ChXLoYNx", typeof (double)},
                    {"ChXMNx", typeof (double)},
                    {"ChXQ2Nx", typeof (double)},
                    {"ChXQ3Nx", typeof (double)},
                    {"ChXQNx", typeof (double)},
                    {"ChXYNx", typeof (double)},
                    {"ChY", typeof (double)},
                    {"ChYLa", typeof (double)},
                    {"ChYLaX", typeof (double)},
                    {"ChYLaXHi", typeof (double)},
                    {"ChYLaXHiY1", typeof (double)},
                    {"ChYLaXHiY2", typeof (double)},
                    {"ChYLaXHiY3", typeof (double)},
                    {"ChYLaXLo", typeof (double)},
                    {"ChYLaXLoY1", typeof (double)},
                    {"ChYLaXLoY2", typeof (double)},
                    {"ChYLaXLoY3", typeof (double)},
                    {"ChYLaXY1", typeof (double)},
                    {"ChYLaXY2", typeof (double)},
                    {"ChYLaXY3", typeof (double)},
                    {"Cln", typeof (double)},
                    {"CntDn", typeof (double)},
                    {"CntSh", typeof (double)},
                    {"CntShOH", typeof (double)},
                    {"CntUnch", typeof (double)},
                    {"ContDescr", typeof (string)},
                    {"ContSz", typeof (double)},
                    {"CntUp", typeof (double)},
                    {"Corr", typeof (double)},
                    {"Cpn", typeof (double)},
                    {"Cty", typeof (string)},
                    {"Cvx", typeof (double)},
                    {"DbKey", typeof (string)},
                    {"Delta", typeof (double)},
                    {"DevPp", typeof (double)},
                    {"Divi", typeof (double)},
                    {"DiviAccr", typeof (double)},
                    {"DiviEarnFc", typeof (double)},
                    {"DiviFc", typeof (double)},
                    {"DiviXtr", typeof (double)},
                    {"DiviY", typeof (double)},
                    {"DiviY0", typeof (double)},
                    {"DiviY1", typeof (double)},
                    {"DiviY2", typeof (double)},
                    {"DiviY3", typeof (double)},
                    {"DiviYld", typeof (double)},
                    {"DiviYldFc", typeof (double)},
                    {"DiviYldY1", typeof (double)},
                    {"DiviYldY2", typeof (double)},
                    {"DiviYldY3", typeof (double)},
                    {"Drt", typeof (double)},
                    {"Dsp", typeof (double)},
                    {"Dur", typeof (double)},
                    {"Earn", typeof (double)},
                    {"EarnEquiFc", typeof (double)},
                    {"EarnFc", typeof (double)},
                    {"EarnFcY", typeof (string)},
                    {"EarnPd", typeof (double)},
                    {"EarnPdFc", typeof (double)},
                    {"EarnY0", typeof (double)},
                    {"EarnY1", typeof (double)},
                    {"EarnY2", typeof (double)},
                    {"EarnY3", typeof (double)},
                    {"Ebitda", typeof (double)},
                    {"EbitdaAct", typeof (double)},
                    {"EbitdaY1", typeof (double)},
                    {"EbitdaY2", typeof (double)},
                    {"EbitdaY3", typeof (double)},
                    {"Ebit", typeof (double)},
                    {"EbitAct", typeof (double)},
                    {"EbitY1", typeof (double)},
                    {"EbitY2", typeof (double)},
                    {"EbitY3", typeof (double)},
                    {"EndPrd", typeof (DateTime)},
                    {"EndTmDlv", typeof (DateTime)},
                    {"Equi", typeof (double)},
                    {"EquiCh", typeof (double)},
                    {"EquiFc", typeof (double)},
                    {"EventTy", typeof (string)},
                    {"ExpM", typeof (string)},
                    {"Flag", typeof (string)},
                    {"FuCpy", typeof (string)},
                    {"FuTy", typeof (string)},
                    {"Gamma", typeof (double)},
                    {"Id", typeof (string)},
                    {"Id1", typeof (string)},
                    {"Id2", typeof (string)},
                    {"Id3", typeof (string)},
                    {"InfoRto", typeof (double)},
                    {"InsClass", typeof (string)},
                    {"InsGrp", typeof (string)},
                    {"InsId", typeof (string)},
                    {"InsSubTy", typeof (string)},
                    {"InsTy_ALT", typeof (string)},
                    {"InsTy", typeof (string)},
                    {"IntBase", typeof (string)},
                    {"Isin", typeof (string)},
                    {"ISIN", typeof (string)},
                    {"IssAm", typeof (double)},
                    {"IssCcy", typeof (string)},
                    {"Issuer", typeof (string)},
                    {"Jensen", typeof (double)},
                    {"L", typeof (string)},
                    {"Lev", typeof (double)},
                    {"LiInfo", typeof (string)},
                    {"LiTy", typeof (string)},
                    {"LocCurRtCls", typeof (string)},
                    {"LocCurRtCost", typeof (string)},
                    {"LocCurRtCov", typeof (string)},
                    {"LP", typeof (string)},
                    {"MatCode", typeof (string)},
                    {"Max", typeof (double)},
                    {"Mdn", typeof (double)},
                    {"MGL", typeof (string)},
                    {"MIC", typeof (string)},
                    {"Mid", typeof (double)},
                    {"MidA", typeof (double)},
                    {"MidAInt", typeof (double)},
                    {"MidB", typeof (double)},
                    {"MidBInt", typeof (double)},
                    {"MidD", typeof (double)},
                    {"MidD2", typeof (double)},
                    {"MidHi", typeof (double)},
                    {"MidInt", typeof (double)},
                    {"MidIntD", typeof (double)},
                    {"MidIntD2", typeof (double)},
                    {"MidIntHi", typeof (double)},
                    {"MidIntLo", typeof (double)},
                    {"MidIntM", typeof (double)},
                    {"MidIntOp", typeof (double)},
                    {"MidIntQ", typeof (double)},
                    {"MidIntQ2", typeof (double)},
                    {"MidIntW", typeof (double)},
                    {"MidIntY", typeof (double)},
                    {"MidIntYLa", typeof (double)},
                    {"MidLo", typeof (double)},
                    {"MidM", typeof (double)},
                    {"MidOp", typeof (double)},
                    {"MidQ", typeof (double)},
                    {"MidQ2", typeof (double)},
                    {"MidW", typeof (double)},
                    {"MidY", typeof (double)},
                    {"MidYLa", typeof (double)},
                    {"Min", typeof (double)},
                    {"Mkt", typeof (string)},
                    {"MktVal", typeof (double)},
                    {"MLId", typeof (string)},
                    {"Mm", typeof (string)},
                    {"MmA", typeof (string)},
                    {"MmAL1", typeof (string)},
                    {"MmAL2", typeof (string)},
                    {"MmAL3", typeof (string)},
                    {"MmAL4", typeof (string)},
                    {"MmAL5", typeof (string)},
                    {"MmAL6", typeof (string)},
                    {"MmAL7", typeof (string)},
                    {"MmAL8", typeof (string)},
                    {"MmAL9", typeof (string)},
                    {"MmAL10", typeof (string)},
                    {"MmAL11", typeof (string)},
                    {"MmAL12", typeof (string)},
                    {"MmAL13", typeof (string)},
                    {"MmAL14", typeof (string)},
                    {"MmAL15", typeof (string)},
                    {"MmAL16", typeof (string)},
                    {"MmAL17", typeof (string)},
                    {"MmAL18", typeof (string)},
                    {"MmAL19", typeof (string)},
                    {"MmAL20", typeof (string)},
                    {"MmB", typeof (string)},
                    {"MmBL1", typeof (string)},
                    {"MmBL2", typeof (string)},
                    {"MmBL3", typeof (string)},
                    {"MmBL4", typeof (string)},
                    {"MmBL5", typeof (string)},
                    {"MmBL6", typeof (string)},
                    {"MmBL7", typeof (string)},
                    {"MmBL8", typeof (string)},
                    {"MmBL9", typeof (string)},
                    {"MmBL10", typeof (string)},
                    {"MmBL11", typeof (string)},
                    {"MmBL12", typeof (string)},
                    {"MmBL13", typeof (string)},
                    {"MmBL14", typeof (string)},
                    {"MmBL15", typeof (string)},
                    {"MmBL16", typeof (string)},
                    {"MmBL17", typeof (string)},
                    {"MmBL18", typeof (string)},
                    {"MmBL19", typeof (string)},
                    {"MmBL20", typeof (string)},
                    {"Mn", typeof (double)},
                    {"MnBD15", typeof (double)},
                    {"MnBD30", typeof (double)},
                    {"MnBD360", typeof (double)},
                    {"MnPd", typeof (double)},
                    {"MnPdD", typeof (double)},
                    {"MnVoD15", typeof (double)},
                    {"MnVoD30", typeof (double)},
                    {"MnVoD360", typeof (double)},
                    {"ModDur", typeof (double)},
                    {"MostTr", typeof (string)},
                    {"Nav", typeof (double)},
                    {"Nm", typeof (string)},
                    {"NmCty", typeof (string)},
                    {"Nmp", typeof (string)},
                    {"NmpMNx", typeof (string)},
                    {"NmpQ2Nx", typeof (string)},
                    {"NmpQ3Nx", typeof (string)},
                    {"NmpQNx", typeof (string)},
                    {"NmPrd", typeof (string)},
                    {"NmpYNx", typeof (string)},
                    {"Nms", typeof (string)},
                    {"NmSect", typeof (string)},
                    {"Note", typeof (string)},
                    {"NoteA", typeof (string)},
                    {"NoteB", typeof (string)},
                    {"NoteBro", typeof (string)},
                    {"NoteEmi", typeof (string)},
                    {"NoteOth", typeof (string)},
                    {"NoteText", typeof (string)},
                    {"NoteTextAct", typeof (string)},
                    {"NoteTextY1", typeof (string)},
                    {"NoteTextY2", typeof (string)},
                    {"NoteTextY3", typeof (string)},
                    {"Np", typeof (double)},
                    {"NpAct", typeof (double)},
                    {"NpY1", typeof (double)},
                    {"NpY2", typeof (double)},
                    {"NpY3", typeof (double)},
                    {"NtvCpyId", typeof (string)},
                    {"NtvCty", typeof (string)},
                    {"NtvDerId", typeof (string)},
                    {"NtvId", typeof (string)},
                    {"NtvMktId", typeof (string)},
                    {"NtvNms", typeof (string)},
                    {"NtvRecord", typeof (string)},
                    {"NtvSecId", typeof (string)},
                    {"NtvStkId", typeof (string)},
                    {"NumOptShr", typeof (double)},
                    {"OBRf", typeof (double)},
                    {"OrgId", typeof (string)},
                    {"PcCh", typeof (double)},
                    {"PcChB", typeof (double)},
                    {"PcChEs", typeof (double)},
                    {"PcChM", typeof (double)},
                    {"PcChPdEs", typeof (double)},
                    {"PcChPpY1", typeof (double)},
                    {"PcChPpY2", typeof (double)},
                    {"PcChPpY3", typeof (double)},
                    {"PcChPpYLaY1", typeof (double)},
                    {"PcChPpYLaY2", typeof (double)},
                    {"PcChPpYLaY3", typeof (double)},
                    {"PcChPrdPp", typeof (double)},
                    {"PcChQ", typeof (double)},
                    {"PcChQ2", typeof (double)},
                    {"PcChSett", typeof (double)},
                    {"PcChW", typeof (double)},
                    {"PcChY", typeof (double)},
                    {"PcChYLa", typeof (double)},
                    {"PcChYLaPp", typeof (double)},
                    {"PcCovA", typeof (double)},
                    {"PcCovB", typeof (double)},
                    {"PcCovTot", typeof (double)},
                    {"Pd", typeof (double)},
                    {"PdBms", typeof (double)},
                    {"PdD", typeof (double)},
                    {"PdDEs", typeof (double)},
                    {"PdD2", typeof (double)},
                    {"PdEarn", typeof (double)},
                    {"PdEarnAct", typeof (double)},
                    {"PdEarnApr", typeof (double)},
                    {"PdEarnAprY1", typeof (double)},
                    {"PdEarnAprY2", typeof (double)},
                    {"PdEarnAprY3", typeof (double)},
                    {"PdEarnAug", typeof (double)},
                    {"PdEarnAugY1", typeof (double)},
                    {"PdEarnAugY2", typeof (double)},
                    {"PdEarnAugY3", typeof (double)},
                    {"PdEarnDec", typeof (double)},
                    {"PdEarnDecY1", typeof (double)},
                    {"PdEarnDecY2", typeof (double)},
                    {"PdEarnDecY3", typeof (double)},
                    {"PdEarnFc", typeof (double)},
                    {"PdEarnFeb", typeof (double)},
                    {"PdEarnFebY1", typeof (double)},
                    {"PdEarnFebY2", typeof (double)},
                    {"PdEarnFebY3", typeof (double)},
                    {"PdEarnJan", typeof (double)},
                    {"PdEarnJanY1", typeof (double)},
                    {"PdEarnJanY2", typeof (double)},
                    {"PdEarnJanY3", typeof (double)},
                    {"PdEarnJul", typeof (double)},
                    {"PdEarnJulY1", typeof (double)},
                    {"PdEarnJulY2", typeof (double)},
                    {"PdEarnJulY3", typeof (double)},
                    {"PdEarnJun", typeof (double)},
                    {"PdEarnJunY1", typeof (double)},
                    {"PdEarnJunY2", typeof (double)},
                    {"PdEarnJunY3", typeof (double)},
                    {"PdEarnMar", typeof (double)},
                    {"PdEarnMarY1", typeof (double)},
                    {"PdEarnMarY2", typeof (double)},
                    {"PdEarnMarY3", typeof (double)},
                    {"PdEarnMay", typeof (double)},
                    {"PdEarnMayY1", typeof (double)},
                    {"PdEarnMayY2", typeof (double)},
                    {"PdEarnMayY3", typeof (double)},
                    {"PdEarnNov", typeof (double)},
                    {"PdEarnNovY1", typeof (double)},
                    {"PdEarnNovY2", typeof (double)},
                    {"PdEarnNovY3", typeof (double)},
                    {"PdEarnOct", typeof (double)},
                    {"PdEarnOctY1", typeof (double)},
                    {"PdEarnOctY2", typeof (double)},
                    {"PdEarnOctY3", typeof (double)},
                    {"PdEarnSep", typeof (double)},
                    {"PdEarnSepY1", typeof (double)},
                    {"PdEarnSepY2", typeof (double)},
                    {"PdEarnSepY3", typeof (double)},
                    {"PdEarnY1", typeof (double)},
                    {"PdEarnY2", typeof (double)},
                    {"PdEarnY3", typeof (double)},
                    {"PdEqui", typeof (double)},
                    {"PdEquiFc", typeof (double)},
                    {"PdEs", typeof (double)},
                    {"PdHi", typeof (double)},
                    {"PdHiAll", typeof (double)},
                    {"PdHiBms", typeof (double)},
                    {"PdHiEs", typeof (double)},
                    {"PdHiOff", typeof (double)},
                    {"PdHiY", typeof (double)},
                    {"PdHiYLa", typeof (double)},
                    {"PdInt", typeof (double)},
                    {"PdIntBro", typeof (double)},
                    {"PdIntD", typeof (double)},
                    {"PdIntHi", typeof (double)},
                    {"PdIntHiBro", typeof (double)},
                    {"PdIntHiY", typeof (double)},
                    {"PdIntHiYLa", typeof (double)},
                    {"PdIntHiOff", typeof (double)},
                    {"PdIntLo", typeof (double)},
                    {"PdIntLoBro", typeof (double)},
                    {"PdIntLoOff", typeof (double)},
                    {"PdIntLoY", typeof (double)},
                    {"PdIntLoYLa", typeof (double)},
                    {"PdIntM", typeof (double)},
                    {"PdIntOp", typeof (double)},
                    {"PdIntQ", typeof (double)},
                    {"PdIntQ2", typeof (double)},
                    {"PdIntTk1", typeof (double)},
                    {"PdIntTk2", typeof (double)},
                    {"PdIntW", typeof (double)},
                    {"PdIntY", typeof (double)},
                    {"PdIntYLa", typeof (double)},
                    {"PdLo", typeof (double)},
                    {"PdLoAll", typeof (double)},
                    {"PdLoBms", typeof (double)},
                    {"PdLoEs", typeof (double)},
                    {"PdLoOff", typeof (double)},
                    {"PdLoY", typeof (double)},
                    {"PdLoYLa", typeof (double)},
                    {"PdM", typeof (double)},
                    {"PdOff", typeof (double)},
                    {"PdOp", typeof (double)},
                    {"PdQ", typeof (double)},
                    {"PdQ2", typeof (double)},
                    {"PdSale", typeof (double)},
                    {"PdTk1", typeof (double)},
                    {"PdTk2", typeof (double)},
                    {"PdW", typeof (double)},
                    {"PdY", typeof (double)},
                    {"PdYLa", typeof (double)},
                    {"Pp", typeof (double)},
                    {"PpAct", typeof (double)},
                    {"PpApr", typeof (double)},
                    {"PpAprY1", typeof (double)},
                    {"PpAprY2", typeof (double)},
                    {"PpAprY3", typeof (double)},
                    {"PpAug", typeof (double)},
                    {"PpAugY1", typeof (double)},
                    {"PpAugY2", typeof (double)},
                    {"PpAugY3", typeof (double)},
                    {"PpDec", typeof (double)},
                    {"PpDecY1", typeof (double)},
                    {"PpDecY2", typeof (double)},
                    {"PpDecY3", typeof (double)},
                    {"PpFc", typeof (double)},
                    {"PpFeb", typeof (double)},
                    {"PpFebY1", typeof (double)},
                    {"PpFebY2", typeof (double)},
                    {"PpFebY3", typeof (double)},
                    {"PpHi", typeof (double)},
                    {"PpJan", typeof (double)},
                    {"PpJanY1", typeof (double)},
                    {"PpJanY2", typeof (double)},
                    {"PpJanY3", typeof (double)},
                    {"PpJul", typeof (double)},
                    {"PpJulY1", typeof (double)},
                    {"PpJulY2", typeof (double)},
                    {"PpJulY3", typeof (double)},
                    {"PpJun", typeof (double)},
                    {"PpJunY1", typeof (double)},
                    {"PpJunY2", typeof (double)},
                    {"PpJunY3", typeof (double)},
                    {"PpLo", typeof (double)},
                    {"PPM", typeof (string)},
                    {"PpMar", typeof (double)},
                    {"PpMarY1", typeof (double)},
                    {"PpMarY2", typeof (double)},
                    {"PpMarY3", typeof (double)},
                    {"PpMax", typeof (double)},
                    {"PpMaxY1", typeof (double)},
                    {"PpMaxY2", typeof (double)},
                    {"PpMaxY3", typeof (double)},
                    {"PpMay", typeof (double)},
                    {"PpMayY1", typeof (double)},
                    {"PpMayY2", typeof (double)},
                    {"PpMayY3", typeof (double)},
                    {"PPMCode", typeof (string)},
                    {"PpMdn", typeof (double)},
                    {"PpMdnY1", typeof (double)},
                    {"PpMdnY2", typeof (double)},
                    {"PpMdnY3", typeof (double)},
                    {"PpMin", typeof (double)},
                    {"PpMinY1", typeof (double)},
                    {"PpMinY2", typeof (double)},
                    {"PpMinY3", typeof (double)},
                    {"PpNov", typeof (double)},
                    {"PpNovY1", typeof (double)},
                    {"PpNovY2", typeof (double)},
                    {"PpNovY3", typeof (double)},
                    {"PpOct", typeof (double)},
                    {"PpOctY1", typeof (double)},
                    {"PpOctY2", typeof (double)},
                    {"PpOctY3", typeof (double)},
                    {"PpSep", typeof (double)},
                    {"PpSepY1", typeof (double)},
                    {"PpSepY2", typeof (double)},
                    {"PpSepY3", typeof (double)},
                    {"PpY1", typeof (double)},
                    {"PpY2", typeof (double)},
                    {"PpY3", typeof (double)},
                    {"PpYLa", typeof (double)},
                    {"Prd", typeof (string)},
                    {"PrvdId", typeof (string)},
                    {"PrvdNm", typeof (string)},
                    {"R2", typeof (double)},
                    {"RateTrVo", typeof (double)},
                    {"RcmdTy", typeof (string)},
                    {"RefCh", typeof (double)},
                    {"RefCurRtCls", typeof (string)},
                    {"RefCurRtCost", typeof (string)},
                    {"RefCurRtCov", typeof (string)},
                    {"RefInt", typeof (double)},
                    {"RefPcCh", typeof (double)},
                    {"RefPd", typeof (double)},
                    {"RefPdD", typeof (double)},
                    {"Reg", typeof (string)},
                    {"RelTwAvgSprd", typeof (double)},
                    {"RetD", typeof (double)},
                    {"RetDBaseCcy", typeof (double)},
                    {"RetM", typeof (double)},
                    {"RetMBaseCcy", typeof (double)},
                    {"RetQ", typeof (double)},
                    {"RetQ2", typeof (double)},
                    {"RetQBaseCcy", typeof (double)},
                    {"RetW", typeof (double)},
                    {"RetWBaseCcy", typeof (double)},
                    {"RetY", typeof (double)},
                    {"RetYBaseCcy", typeof (double)},
                    {"RetY3", typeof (double)},
                    {"RetY3BaseCcy", typeof (double)},
                    {"RetY5", typeof (double)},
                    {"RetY5BaseCcy", typeof (double)},
                    {"RetY10", typeof (double)},
                    {"RetY10BaseCcy", typeof (double)},
                    {"RetYLa", typeof (double)},
                    {"RetYLaBaseCcy", typeof (double)},
                    {"RetYPla", typeof (double)},
                    {"RetYPlaBaseCcy", typeof (double)},
                    {"RetYTD", typeof (double)},
                    {"RetYTDBaseCcy", typeof (double)},
                    {"Rho", typeof (double)},
                    {"Risk", typeof (double)},
                    {"RoundLot", typeof (double)},
                    {"Rsi", typeof (double)},
                    {"RsiDn", typeof (double)},
                    {"RsiUp", typeof (double)},
                    {"Sale", typeof (double)},
                    {"SaleAct", typeof (double)},
                    {"SaleY1", typeof (double)},
                    {"SaleY2", typeof (double)},
                    {"SaleY3", typeof (double)},
                    {"SaleYLa", typeof (double)},
                    {"Sd", typeof (double)},
                    {"SdBD15", typeof (double)},
                    {"SdBD30", typeof (double)},
                    {"SdBD360", typeof (double)},
                    {"SdPp", typeof (double)},
                    {"SdPpY1", typeof (double)},
                    {"SdPpY2", typeof (double)},
                    {"SdPpY3", typeof (double)},
                    {"SdVoD15", typeof (double)},
                    {"SdVoD30", typeof (double)},
                    {"SdVoD360", typeof (double)},
                    {"SdX", typeof (double)},
                    {"SdXMNx", typeof (double)},
                    {"SdXQ2Nx", typeof (double)},
                    {"SdXQ3Nx", typeof (double)},
                    {"SdXQNx", typeof (double)},
                    {"SdXY1", typeof (double)},
                    {"SdXY2", typeof (double)},
                    {"SdXY3", typeof (double)},
                    {"SdXYNx", typeof (double)},
                    {"Sect", typeof (string)},
                    {"Seller", typeof (string)},
                    {"Sett", typeof (double)},
                    {"SettD", typeof (double)},
                    {"Sharpes", typeof (double)},
                    {"Sponsor", typeof (string)},
                    {"Spr", typeof (double)},
                    {"SprPd", typeof (double)},
                    {"Src", typeof (string)},
                    {"Srv", typeof (string)},
                    {"StartPrd", typeof (DateTime)},
                    {"StartTmDlv", typeof (DateTime)},
                    {"Stif", typeof (double)},
                    {"Strk", typeof (double)},
                    {"Subj", typeof (string)},
                    {"Swpg", typeof (double)},
                    {"Swpt", typeof (double)},
                    {"Text", typeof (string)},
                    {"Theta", typeof (double)},
                    {"TickInd", typeof (string)},
                    {"Tm", typeof (DateTime)},
                    {"TmNav", typeof (DateTime)},
                    {"TrAm", typeof (double)},
                    {"TrAmAgg", typeof (double)},
                    {"TrAmBms", typeof (double)},
                    {"TrAmEs", typeof (double)},
                    {"TrAmLoc", typeof (double)},
                    {"TrAmOff", typeof (double)},
                    {"TrAmOffLoc", typeof (double)},
                    {"TrAmOS", typeof (double)},
                    {"TrAmOSLoc", typeof (double)},
                    {"TrAmUo", typeof (double)},
                    {"TrckErr", typeof (double)},
                    {"TrCro", typeof (string)},
                    {"Treynor", typeof (double)},
                    {"TrPd", typeof (double)},
                    {"TrPdInt", typeof (double)},
                    {"TrTy", typeof (string)},
                    {"TrVo", typeof (double)},
                    {"TrVoAgg", typeof (double)},
                    {"TrVoBms", typeof (double)},
                    {"TrVoCro", typeof (double)},
                    {"TrVoEs", typeof (double)},
                    {"TrVoInt", typeof (double)},
                    {"TrVoIntCro", typeof (double)},
                    {"TrVoIntOff", typeof (double)},
                    {"TrVoLoc", typeof (double)},
                    {"TrVoOff", typeof (double)},
                    {"TrVoOS", typeof (double)},
                    {"TrVoOSLoc", typeof (double)},
                    {"TrVoUo", typeof (double)},
                    {"TSID", typeof (string)},
                    {"TwAll", typeof (double)},
                    {"TwAmtTotA", typeof (double)},
                    {"TwAmtTotB", typeof (double)},
                    {"TwAmtTotMid", typeof (double)},
                    {"TwAvgBstA", typeof (double)},
                    {"TwAvgBstB", typeof (double)},
                    {"TwAvgSprd", typeof (double)},
                    {"TwBst", typeof (double)},
                    {"TwBstAAmt", typeof (double)},
                    {"TwBstAVol", typeof (double)},
                    {"TwBstBAmt", typeof (double)},
                    {"TwBstBVol", typeof (double)},
                    {"TwBstMidPdAmt", typeof (double)},
                    {"TwBstMidPdVol", typeof (double)},
                    {"TwCiA", typeof (double)},
                    {"TwCiB", typeof (double)},
                    {"TwCntBstA", typeof (double)},
                    {"TwCntBstB", typeof (double)},
                    {"TwCntBstMidPd", typeof (double)},
                    {"TwCntTotMid", typeof (double)},
                    {"TwTotCntA", typeof (double)},
                    {"TwTotCntB", typeof (double)},
                    {"TvwAvg", typeof (double)},
                    {"TwVolAllA", typeof (double)},
                    {"TwVolAllB", typeof (double)},
                    {"TwVolTotA", typeof (double)},
                    {"TwVolTotB", typeof (double)},
                    {"TwVolTotMid", typeof (double)},
                    {"TxnTm", typeof (DateTime)},
                    {"TxYLa", typeof (double)},
                    {"Ty1", typeof (string)},
                    {"Ty2", typeof (string)},
                    {"Ty3", typeof (string)},
                    {"Ty4", typeof (string)},
                    {"Ty5", typeof (string)},
                    {"Ty6", typeof (string)},
                    {"UnregIns", typeof (string)},
                    {"URL", typeof (string)},
                    {"Usec", typeof (string)},
                    {"UsecOrgId", typeof (string)},
                    {"UsecTSID", typeof (string)},
                    {"Val", typeof (double)},
                    {"Var", typeof (string)},
                    {"VarNm", typeof (string)},
                    {"VarTy", typeof (string)},
                    {"Vega", typeof (double)},
                    {"Ver", typeof (string)},
                    {"VltImpA", typeof (double)},
                    {"VltImpB", typeof (double)},
                    {"VoA", typeof (double)},
                    {"VoAL1", typeof (double)},
                    {"VoAL2", typeof (double)},
                    {"VoAL3", typeof (double)},
                    {"VoAL4", typeof (double)},
                    {"VoAL5", typeof (double)},
                    {"VoAL6", typeof (double)},
                    {"VoAL7", typeof (double)},
                    {"VoAL8", typeof (double)},
                    {"VoAL9", typeof (double)},
                    {"VoAL10", typeof (double)},
                    {"VoAL11", typeof (double)},
                    {"VoAL12", typeof (double)},
                    {"VoAL13", typeof (double)},
                    {"VoAL14", typeof (double)},
                    {"VoAL15", typeof (double)},
                    {"VoAL16", typeof (double)},
                    {"VoAL17", typeof (double)},
                    {"VoAL18", typeof (double)},
                    {"VoAL19", typeof (double)},
                    {"VoAL20", typeof (double)},
                    {"VoB", typeof (double)},
                    {"VoBL1", typeof (double)},
                    {"VoBL2", typeof (double)},
                    {"VoBL3", typeof (double)},
                    {"VoBL4", typeof (double)},
                    {"VoBL5", typeof (double)},
                    {"VoBL6", typeof (double)},
                    {"VoBL7", typeof (double)},
                    {"VoBL8", typeof (double)},
                    {"VoBL9", typeof (double)},
                    {"VoBL10", typeof (double)},
                    {"VoBL11", typeof (double)},
                    {"VoBL12", typeof (double)},
                    {"VoBL13", typeof (double)},
                    {"VoBL14", typeof (double)},
                    {"VoBL15", typeof (double)},
                    {"VoBL16", typeof (double)},
                    {"VoBL17", typeof (double)},
                    {"VoBL18", typeof (double)},
                    {"VoBL19", typeof (double)},
                    {"VoBL20", typeof (double)},
                    {"VltHisD", typeof (double)},
                    {"VltHis", typeof (double)},
                    {"VltHisHi", typeof (double)},
                    {"VltHisLo", typeof (double)},
                    {"WtBig", typeof (double)},
                    {"WtMid", typeof (double)},
                    {"WtSma", typeof (double)},
                    {"WtTot", typeof (double)},
                    {"X", typeof (double)},
                    {"XAct", typeof (double)},
                    {"XD", typeof (double)},
                    {"XD2", typeof (double)},
                    {"XFcHi", typeof (double)},
                    {"XFcLo", typeof (double)},
                    {"XHi", typeof (double)},
                    {"XHiAll", typeof (double)},
                    {"XHiMNx", typeof (double)},
                    {"XHiQ2Nx", typeof (double)},
                    {"XHiQ3Nx", typeof (double)},
                    {"XHiQNx", typeof (double)},
                    {"XHiY1", typeof (double)},
                    {"XHiY2", typeof (double)},
                    {"XHiY3", typeof (double)},
                    {"XHiYNx", typeof (double)},
                    {"XLo", typeof (double)},
                    {"XLoAll", typeof (double)},
                    {"XLoMNx", typeof (double)},
                    {"XLoQ2Nx", typeof (double)},
                    {"XLoQ3Nx", typeof (double)},
                    {"XLoQNx", typeof (double)},
                    {"XLoY1", typeof (double)},
                    {"XLoY2", typeof (double)},
                    {"XLoY3", typeof (double)},
                    {"XLoYNx", typeof (double)},
                    {"XM", typeof (double)},
                    {"XMM", typeof (double)},
                    {"XMMAct", typeof (double)},
                    {"XMMLaAct", typeof (double)},
                    {"XMn", typeof (double)},
                    {"XMNx", typeof (double)},
                    {"XMnYLa", typeof (double)},
                    {"XQ", typeof (double)},
                    {"XQ2", typeof (double)},
                    {"XQ2Nx", typeof (double)},
                    {"XQ3Nx", typeof (double)},
                    {"XQNx", typeof (double)},
                    {"XTk1", typeof (double)},
                    {"XTk2", typeof (double)},
                    {"XW", typeof (double)},
                    {"XY", typeof (double)},
                    {"XY1", typeof (double)},
                    {"XY2", typeof (double)},
                    {"XY3", typeof (double)},
                    {"XYLa", typeof (double)},
                    {"XYNx", typeof (double)},
                    {"XYY", typeof (double)},
                    {"XYYAct", typeof (double)},
                    {"XYYLaAct", typeof (double)},
                    {"Yld", typeof (double)},
                    {"YldHi", typeof (double)},
                    {"YldLo", typeof (double)},
                    {"ExpDt", typeof (DateTime)},
                    {"MatDt", typeof (DateTime)},
                    {"OpenTm", typeof (string)},
                    {"CloseTm", typeof (string)},
                    {"TrDt", typeof (DateTime)},
                    {"StartDt", typeof (DateTime)},
                    {"Date", typeof (DateTime)},
                    {"EndDt", typeof (DateTime)},
                    {"TrDtD", typeof (DateTime)},
                    {"RepDtLa", typeof (DateTime)},
                    {"DiviDt", typeof (DateTime)},
                    {"CpnDt", typeof (DateTime)},
                    {"ChEarnFcDt", typeof (DateTime)},
                    {"GICS", typeof (double)},
                    {"Abnorm15", typeof (double)},
                    {"ChEquiDt", typeof (DateTime)},
                    {"ChgPctM", typeof (double)},
                    {"ChgPctQ", typeof (double)},
                    {"ChgPctQ2", typeof (double)},
                    {"ChgPctW", typeof (double)},
                    {"ChgPctY", typeof (double)},
                    {"ChgPctYLa", typeof (double)},
                    {"DiviCntY", typeof (double)},
                    {"DiviXtrDt", typeof (DateTime)},
                    {"DiviFcDt", typeof (DateTime)},
                    {"DtHiAll", typeof (DateTime)},
                    {"DtLoAll", typeof (DateTime)},
                    {"DtPdHiY", typeof (DateTime)},
                    {"DtPdLoY", typeof (DateTime)},
                    {"JavaTm", typeof (long)},
                    {"JavaTmNav", typeof (long)},
                    {"JavaTrDtD", typeof (long)},
                    {"JavaDiviDt", typeof (long)},
                    {"JavaRepDtLa", typeof (long)},
                    {"JavaChEquiDt", typeof (long)},
                    {"JavaChEarnFcDt", typeof (long)},
                    {"JavaStartDt", typeof (long)},
                    {"JavaEndDt", typeof (long)},
                    {"JavaDiviXtrDt", typeof (long)},
                    {"JavaCpnDt", typeof (long)},
                    {"JavaChDiviFcDt", typeof (long)},
                    {"JavaDtHiAll", typeof (long)},
                    {"JavaDtLoAll", typeof (long)},
                    {"JavaDtPdHiY", typeof (long)},
                    {"JavaDtPdLoY", typeof (long)},
                    {"JavaTxnTm", typeof (long)}
                    };
        /// <summary>
        /// Hours a newly fetched ticket counts as valid, measured from the moment getTicket stores
        /// it. After that, getTicket fetches a new one and the timer drops the entry. The server
        /// can reject a ticket sooner, which Query handles through its 403 retry.
        /// </summary>
        const int TICKET_VALID_TIME = 8;        // Ticket väntetid i timmar.

		/// <summary>
		/// Besides being sent at login, the credentials form part of the ticket-dictionary key
		/// built in getTicket and invalidateTicket, so all instances with the same ticket URL,
		/// username and password share one ticket.
		/// </summary>
		private string m_username = null;
		private string m_password = null;
		/// <summary>
		/// Ticket endpoint; getTicket appends the get-ticket action and the encoded credentials as
		/// query parameters.
		/// </summary>
		private string m_ticketUrl;
		/// <summary>
		/// Query endpoint; Query appends /act and the query parameters to form both the request URL
		/// and the cache key.
		/// </summary>
		private string m_iqUrl;
		/// <summary>
		/// True when the last single-query call on this instance returned a stored DataSet instead
		/// of downloading one. The array overload reads it right after each call to decide whether
		/// to clone.
		/// </summary>
		private bool m_cached = false;

		/// <summary>
		/// Shared ticket store keyed "ticketUrl|username|password". Every access locks the
		/// dictionary itself, and getTicket holds that lock across the login download, so
		/// concurrent logins for any key wait on one another.
		/// </summary>
		static private readonly Dictionary<string,SIXIQTicket> m_tickets = new Dictionary<string, SIXIQTicket>();
		/// <summary>
		/// Shared result cache keyed by the query URL without the per-request &amp;q suffix; the
		/// values are the same DataSet objects handed to callers. Its lock also guards the two
		/// static hit counters.
		/// </summary>
		static private readonly Dictionary<string, SIXIQCacheEntry> m_cache = new Dictionary<string, SIXIQCacheEntry>();
		/// <summary>
		/// English field descriptions, filled once by the static constructor and only read
		/// afterwards.
		/// </summary>
		static private readonly Dictionary<string, string> m_fieldDescriptions = new Dictionary<string, string>();
		/// <summary>
		/// Held in a static field so the pruning timer stays referenced for as long as the type is
		/// loaded.
		/// </summary>
		static private Timer m_serviceTimer;

		/// <summary>
		/// Number of Query calls made with a positive cacheTime, and how many of them the cache
		/// answered. Both counters change only under the m_cache lock and feed CacheHitRatio.
		/// </summary>
		static private long m_cacheQueries;
		static private long m_cacheHits;

		/// <summary>
		/// State of the last call on this instance. These fields are not synchronized, so
		/// concurrent calls through one instance overwrite each other's values.
		/// </summary>
		private string m_lastQueryUrl;
		/// <summary>
		/// Raw bytes of the last HTTP reply. This is normally the query reply from xml2ds, but it
		/// holds the ticket reply when a login happened and no query download followed, as on a
		/// cache hit or a failed login.
		/// </summary>
		private byte[] m_xmlLastData;

		/// <summary>
		/// Sent as the User-Agent header only when non-empty; it stays null when init cannot read
		/// the assembly location.
		/// </summary>
		private string m_userAgent;

		/// <summary>
		/// Optional proxy set on every WebClient this instance creates; when null, WebClient keeps
		/// its default proxy.
		/// </summary>
		private WebProxy m_proxy;

		//Statisk konstruktor, för att läsa in infotype.xml när klassen laddas in.
		static SIXIQ() {
			// First pruning pass runs five seconds after the type is initialized, then every sixty
			// seconds, on a thread-pool thread.
			m_serviceTimer = new Timer(service, null, 5000, 60000);
            
            //Läs in standardbeskrivningar av fält från infotype.xml
			var doc = new XmlDocument();
			// Decompresses and parses the embedded gzipped field catalogue. An exception here
			// fails the type initializer, after which every use of the class throws
			// TypeInitializationException.
			using (var ms = new MemoryStream(Properties.Resources.infotypeGz))
				using (var gz = new GZipStream(ms, CompressionMode.Decompress)) {
					var xmlTextReader = XmlReader.Create(gz);
					doc.Load(xmlTextReader);
				}

			// The catalogue elements sit in a namespace, so the XPath below needs this prefix
			// binding; without it SelectNodes would match nothing.
			var nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("it", "x-schema:infotypeschema.xml");
			// For each field, the text of its name child becomes the key and the text of an
			// English descr child the value. When a field has several English descr elements, the
			// last one wins.
			foreach (XmlNode node in doc.SelectNodes("/it:infotype/it:fields/it:field", nsmgr)) {
				// A field without a name child throws NullReferenceException on InnerText; the
				// empty catch skips only that field and loading continues with the next.
				try {
				var id = node["name"].InnerText;
				foreach (XmlNode snode in node.SelectNodes("it:descr", nsmgr)) {
					// The attribute is looked up by its qualified name, and the null test skips
					// descr elements that carry no language.
					if (snode.Attributes["xml:lang"] != null && snode.Attributes["xml:lang"].InnerText == "en")
						m_fieldDescriptions[id] = snode.InnerText;
				}
				} catch {}
			}
		}

		/// <summary>
		/// Öppnar konto mot SIX IQ.
		/// </summary>
		/// <param name="username">Användarnamn.</param>
		/// <param name="password">Lösenord.</param>
		/// <param name="ticketUrl">Ex. http://services.six-galrenor.se/passport/passport</param>
		/// <param name="iqUrl">Ex. http://services.six-galrenor.se/IQ-search-5/sixiq</param>
		public SIXIQ(string username, string password, string ticketUrl, string iqUrl) {
			// Both public constructors only delegate to init; nothing contacts the service until
			// the first Query.
			init(username, password, ticketUrl, iqUrl);
		}

		/// <summary>
		/// Öppnar konto mot SIX IQ.
		/// </summary>
		/// <param name="username">Användarnamn.</param>
		/// <param name="password">Lösenord.</param>
		public SIXIQ(string username, string password) {
		    // Same as the four-argument constructor, but with the built-in default ticket and
		    // query endpoints.
		    init(username, password,
		         "https://services.six-galrenor.se/passport/passport",
		         "http://sixiq.solutions.six.se/sixiq");
		}

		/// <summary>
		/// Konstruktor.
		/// </summary>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="ticketUrl"></param>
		/// <param name="iqUrl"></param>
		private void init(string username, string password, string ticketUrl, string iqUrl){
			// Credentials are stored as given without checks; getTicket is the first place that
			// uses them.
			m_username = username;
			m_password = password;
			m_ticketUrl = ticketUrl;
			m_iqUrl = iqUrl;

            // Skapa user-agent sträng

		    if (GetType().Assembly != null && GetType().Assembly.Location != null) {
                // The user agent is the product name, a slash, the file version and the OS
                // description in parentheses, all read from the assembly file's version resource.
                var vi = FileVersionInfo.GetVersionInfo(GetType().Assembly.Location);
                m_userAgent = vi.ProductName + "/" + vi.FileVersion + " (" + Environment.OSVersion + ")";
		    }
		}

		/// <summary>
		/// Periodisk kontroll av cache och åtkomstnycklar.
		/// </summary>
		/// <param name="p">Ej i bruk.</param>
		private static void service(object p) {
			// Timer callback; the argument is unused. A single timestamp serves both passes, so
			// entries in both dictionaries are judged against the same instant.
			var now = DateTime.Now;
			lock (m_cache) {
                // Rensa ut utgångna värden ur cachen
			    foreach (var key in m_cache.Where(t => t.Value.validTo < now).Select(t => t.Key).ToList()) {
			        m_cache.Remove(key);
			    }
			}
            // The two locks are taken one after the other and never nested, as everywhere else in
            // the class: no path holds m_cache and m_tickets together.
            lock (m_tickets) {
                // Rensa ut utgångna åtkomstnycklar ur cachen.
                foreach (var key in m_tickets.Where(t => t.Value.validTime < now).Select(t => t.Key).ToList()) {
                    m_tickets.Remove(key);
                }
            }
		}

		/// <summary>
		/// Utför en fråga/query, och returnera svaret som ett DataSet.
		/// </summary>
		/// <param name="query">Söksträngen.</param>
		/// <param name="fields">Kommaseparerad lista på önskade fält.</param>
		/// <param name="limit">Returnera max angivet antal rader, ska normalt endast ange 0 eller 1.</param>
		/// <param name="sortField">Tom sträng om ingen sortering krävs.</param>
		/// <param name="sortOrder">Ej angiven om ingen sortering krävs.</param>
		/// <param name="cacheTime">Den maximala tiden, i sekunder, som resultatet ska kunna hämtas från cache.</param>
        /// <returns></returns>
		public DataSet Query(string query, string fields, int limit, string sortField, string sortOrder, int cacheTime = 0) {
			// Eventuell retry i fall ticket behöver förnyas.
			var retry = true;
		    // Cleared before any request, so an earlier call's reply never shows through;
		    // getTicket or xml2ds fill it again.
		    m_xmlLastData = null;
			// The loop body runs at most twice: once normally, and once more after a 403 has
			// dropped the ticket.
			while (true) {
				// Returns the shared ticket for this endpoint and credentials, logging in first
				// when none is stored or it has expired. Login errors come from outside the try,
				// so they leave Query without a retry.
				var ticket = getTicket();
				// Om "limit" inte anges, så returnerar svaret alla rader, vilket kan ta flera minuter att returnera.
				m_lastQueryUrl = string.Format("{0}/act?query={1}&ticket={2}&fields={3}",
				                               m_iqUrl, HttpUtility.UrlEncode(query), ticket.ticket, fields);
				// Only the query text is URL-encoded; fields, sortField and sortOrder go in as
				// given. Example: query "a b", fields "Nm,Ccy" and limit 1 give
				// {iqUrl}/act?query=a+b&ticket={ticket}&fields=Nm,Ccy&limit=1.
				if (limit != 0)
					m_lastQueryUrl += string.Format("&limit={0}", limit);
				// sortField and sortOrder are read through Length, so both must be non-null; pass
				// empty strings to leave them out.
				if (sortField.Length != 0)
					m_lastQueryUrl += string.Format("&sortfield={0}", sortField);
				if (sortOrder.Length != 0)
					m_lastQueryUrl += string.Format("&sortorder={0}", sortOrder);
				try {
					// A cacheTime of zero or less skips the cache entirely: there is no lookup, no
					// store, and the hit counters stay unchanged.
					if (cacheTime > 0) {
						// xml2ds downloads inside this lock. While one cached query is fetching,
						// every other cached query, CacheSize, CacheHitRatio, QueryCache and the
						// pruning timer wait for it.
						lock (m_cache) {
							m_cacheQueries++;
							var now = DateTime.Now;
							SIXIQCacheEntry ce;
						    // The key contains the ticket text but not the &q suffix xml2ds adds.
						    // An entry is therefore found again only while the same ticket string
						    // is in use; after a login returns a different ticket, the same query
						    // misses and is fetched anew.
						    if (cacheTime > 0 && m_cache.TryGetValue(m_lastQueryUrl, out ce)) {
						        // On a hit the stored DataSet itself is returned, not a copy, so a
						        // caller that modifies it changes what later hits receive.
						        if (ce.validTo > now) {
						            m_cacheHits++;
						            m_cached = true;
						            return ce.data;
						        }
						        // An expired entry is removed here instead of waiting for the
						        // timer, and the query falls through to a fresh download.
						        m_cache.Remove(m_lastQueryUrl);
						    }
                            m_cached = false;
                            // If xml2ds throws, nothing is stored and the exception leaves the
                            // lock; a 403 then reaches the retry below.
                            var ds = xml2ds(m_lastQueryUrl, ticket);
                            // Example: cacheTime 60 at 12:00:00 stores validTo 12:01:00. A repeat
                            // at 12:00:59 is a hit, but one at 12:01:00 is not, because the test
                            // is validTo > now.
                            if (cacheTime > 0)
                                m_cache[m_lastQueryUrl] = new SIXIQCacheEntry
                                                              {
                                                                  data = ds,
                                                                  validTo = now.AddSeconds(cacheTime),
                                                                  timeStamp = DateTime.Now
                                                              };
                            // The stored and returned objects are the same instance, which is why
                            // the array overload clones the first result whenever cacheTime is
                            // positive.
                            return ds;
						}
					}
					m_cached = false;
				    // Uncached path: the DataSet is new and nothing else holds it.
				    return xml2ds(m_lastQueryUrl, ticket);
				} catch (IQException ex) {
					// Om ticketets giltighetstid har löpt ut, så förnyas ticket och frågan skickas om.
					if (ex.Code == 403 && retry) {
						// Removes the shared entry, so the next getTicket in this loop logs in
						// again; other instances with the same credentials then pick up the new
						// ticket as well.
						invalidateTicket();  // Genererar en ny ticket vid nästa anrop.
						// Only one renewal per call; a second 403, like any other error code, is
						// rethrown to the caller.
						retry = false;
						continue;
					}
					// När felet inte beror på knas med ticket, så bara kastas felet vidare.
					throw;
				}
			}
		}

		/// <summary>
		/// Utför en fråga/query på flera sökord, och returnera svaret som ett DataSet.
		/// </summary>
		/// <param name="queries">Söksträngarna.</param>
		/// <param name="fields">Lista på önskade fält.</param>
		/// <param name="limit">Returnera max angivet antal rader, 0 för alla.</param>
		/// <param name="sortField">Tom sträng om ingen sortering krävs.</param>
		/// <param name="sortOrder">Ej angiven om ingen sortering krävs.</param>
		/// <param name="cacheTime">Max returtid för resultatet att hämtas från cache, i sekunder.</param>
		public DataSet Query(string[] queries, string fields, int limit, string sortField, string sortOrder, int cacheTime) {
			// Runs each query separately with no row limit and merges all results into one
			// DataSet, then sorts and trims the merged table locally. This is needed because a
			// sort or limit sent with separate requests would apply to each query's rows alone.
			var first = true;
			DataSet ret = null;
			// An empty array leaves ret null and the method returns null; a null array throws
			// NullReferenceException here.
			foreach (var query in queries) {
				// Passes limit 0 so every row of each query arrives; the requested limit is
				// applied only after merging.
				var ds = Query(query, fields, 0, sortField, sortOrder, cacheTime);
				// The first result becomes the merge target. It is cloned when it may be owned by
				// the cache (m_cached true, or cacheTime positive and the result just stored), so
				// merging into it cannot alter the cached copy. With no primary key, Merge appends
				// the later rows, and MissingSchemaAction.Add adds columns the first result
				// lacked, leaving DBNull in its rows.
				if (first)
					ret = (m_cached || cacheTime > 0) ? cloneDs(ds) : ds;
				else 
					ret.Merge(ds, true, MissingSchemaAction.Add);
				first = false;
			} 
			// ret can be null here only when queries was empty.
			if (ret == null)
				return null;
			
			// Om flera sökord angivits, så måste resultatet sorteras om.
			if (!string.IsNullOrEmpty(sortField)) {
				// Sorts by building a DataView over the merged table and swapping in its sorted
				// copy. The sort string is sortField, a space, then sortOrder, so sortOrder must
				// be a DataView direction such as ASC or DESC, and a sortField naming no column
				// makes DataView throw. Example: "Nm" and "DESC" give "Nm DESC".
				var dv = new DataView(ret.Tables[0]);
				dv.Sort = sortField + " " + sortOrder;
				// The unsorted table is removed before the sorted copy is added, so the result
				// still has exactly one table at index 0.
				ret.Tables.RemoveAt(0);
				ret.Tables.Add(dv.ToTable());
			}
			
			// Om för många rader finns i resultatet, så plockas överflödiga ut.
			if (limit != 0 && ret.Tables[0].Rows.Count > limit) {
				// Rows are collected first and removed afterwards; removing inside the index loop
				// would shift later rows down and skip every other one.
				var rem = new List<DataRow>();
				for (int i = limit; i < ret.Tables[0].Rows.Count; i++) {
					rem.Add(ret.Tables[0].Rows[i]);
				}
				foreach (var dr in rem) {
					ret.Tables[0].Rows.Remove(dr);
				}
			}
			
			return ret;
		}
		
		/// <summary>
		/// Klona resultatsetet.
		/// </summary>
		/// <param name="ds"></param>
		/// <returns></returns>
		private DataSet cloneDs(DataSet ds) {
			// Clone copies the schema and constraints of every table but no rows; only table 0 is
			// then refilled, which is the only table Query results contain.
			var ret = ds.Clone();
			// BeginLoadData suspends notifications, index upkeep and constraint checks while the
			// rows load.
			ret.Tables[0].BeginLoadData();
			foreach (DataRow dr in ds.Tables[0].Rows) {
				// acceptChanges true adds each row as Unchanged, and since no primary key is set,
				// each call appends a new row.
				ret.Tables[0].LoadDataRow(dr.ItemArray, true);
			}
			// Re-enables constraints and rebuilds indexes; this throws if a loaded row breaks a
			// constraint that Clone copied.
			ret.Tables[0].EndLoadData();
			return ret;
		}

		/// <summary>
		/// Hämtar ett ticket för automatisk autentisering mot SIX IQ.
		/// </summary>
		/// <returns></returns>
		private SIXIQTicket getTicket() {
			// The whole lookup-or-login runs under the ticket lock. When two callers need the same
			// expired ticket, only one login happens: the second caller finds the fresh ticket
			// once it gets the lock.
			lock (m_tickets) {
				// Must match the key built in invalidateTicket. Because the password is part of
				// the key, a different password for the same user gets its own entry.
				var key = m_ticketUrl + "|" + m_username + "|" + m_password;
				SIXIQTicket t;
				// A stored ticket is reused until its local validTime; an expired one keeps its
				// object and is refreshed in place below.
				if (m_tickets.TryGetValue(key, out t)) {
				    if (DateTime.Now < t.validTime)
				        return t;
				} else {
                    // The new entry is registered before the login request. If that request or its
                    // parsing throws, the entry stays registered, and the next call with this key
                    // reaches the login again only if the entry's validTime is already past.
                    t = new SIXIQTicket();
				    m_tickets[key] = t;
				    t.username = m_username;
				}
				// Hämta ett nytt ticket.
				var doc = new XmlDocument();
				// A new WebClient for each login, with caching bypassed so the reply comes from
				// the server and not from a local or intermediate cache.
				var wc = new WebClient();
			    if (m_proxy != null)
			        wc.Proxy = m_proxy;
                if (!string.IsNullOrEmpty(m_userAgent))
                    wc.Headers.Add("User-Agent", m_userAgent);
                wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
			    // Username and password are URL-encoded. q carries DateTime.Now.Ticks, so each
			    // login URL differs from the one before.
			    m_xmlLastData = wc.DownloadData(string.Format("{0}?action=get-ticket&username={1}&password={2}&service=*&q={3}",
			                                                  m_ticketUrl, HttpUtility.UrlEncode(m_username),
			                                                  HttpUtility.UrlEncode(m_password), DateTime.Now.Ticks));

                // The reply must be namespaced XML with status/code, status/description and ticket
                // elements. Each missing piece raises an IQException without a code, and a
                // non-numeric code makes Int32.Parse throw FormatException.
                doc.Load(XmlReader.Create(new MemoryStream(m_xmlLastData)));
				var nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("tkt", "http://services.six.se/schemas/passport/GetTicketHTTPResponse");
				var status = doc.SelectSingleNode("/tkt:GetTicketHTTPResponse/tkt:status", nsmgr);
				if (status == null)
					throw new IQException("Login: Unknown response format (status missing)");
				var code = status["code"];
				if (code == null)
					throw new IQException("Login: Unknown response format (code missing)");
				var message = status["description"];
				if (message == null)
					throw new IQException("Login: Unknown response format (description missing)");
				int intCode = Int32.Parse(code.InnerText);
				// Any code other than 200 becomes an IQException carrying that code; Query does
				// not retry login failures, a 403 included.
				if (intCode != 200)
					throw new IQException(intCode, "Login: " + message.InnerText);
				// The ticket text is stored verbatim and later inserted into query URLs as it is.
				var ticketNode = doc.SelectSingleNode("/tkt:GetTicketHTTPResponse/tkt:ticket", nsmgr);
				if (ticketNode == null)
					throw new IQException("Login: Unknown response format (ticket missing)");
				t.ticket = ticketNode.InnerText;
			    // validTime is now plus eight hours; for example, a login at 09:15 is reused until
			    // 17:15 the same day.
			    t.validTime = DateTime.Now.AddHours(TICKET_VALID_TIME); // Sätt ticketets giltighetstid.
				// loginTime is reported only through TicketCache.
				t.loginTime = DateTime.Now;
				return t;
			}
		}

		/// <summary>
		/// Returnerar ett sekvensnummer för det aktuella ticket:et.
		/// </summary>
		/// <returns></returns>
		private string getId(SIXIQTicket ticket) {
            // Interlocked keeps the counter consistent when several threads share one ticket
            // object.
            var i = Interlocked.Increment(ref ticket.requestId);
		    // Takes the absolute value, keeps the low 36 bits and formats them as uppercase
		    // hexadecimal, so the suffix carries no minus sign. Example: counter 1 gives "&q=1"
		    // and counter 255 gives "&q=FF".
		    return string.Format("&q={0:X}", (i < 0 ? -i : i) & 0xFFFFFFFFF);
		}

		/// <summary>
		/// I fall en ticket inte längre är giltig, så måste man generera en ny och använda den. Med detta görs detta.
		/// </summary>
		private void invalidateTicket() {
            // Rebuilds the key exactly as getTicket does; if the two drift apart, Query's renewal
            // would remove nothing and the retry would reuse the rejected ticket.
            var key = m_ticketUrl + "|" + m_username + "|" + m_password;
            SIXIQTicket t;
            // Removing the entry, instead of clearing its fields, makes getTicket create and log
            // in a new ticket object; callers still holding the old object keep its old string.
            lock (m_tickets)
                if (m_tickets.TryGetValue(key, out t))
                    m_tickets.Remove(key);
		}

		/// <summary>
		/// Läser in URL, returnerar dataset.
		/// </summary>
		/// <param name="url">URL att ladda.</param>
		/// <param name="ticket">Aktuellt ticketid.</param>
		/// <returns></returns>
		private DataSet xml2ds(string url, SIXIQTicket ticket) {
            // Downloads the reply for url plus a fresh sequence suffix, checks its status,
            // validates it against any schema it names, and copies every row element into one
            // table named xmldata. Columns appear in the order their names are first seen, with a
            // row's attributes before its child elements.
            m_xmlLastData = null;
			var ret = new DataSet();
			var table = new DataTable("xmldata");
			ret.Tables.Add(table);
			// Maps each column name to its index. cpos is the next free index and grows in step
			// with table.Columns, so the two stay aligned.
			var colNames = new Dictionary<string, int>();
			int cpos = 0;
			var doc = new XmlDocument();

            var wc = new WebClient();
            if (m_proxy != null)
                wc.Proxy = m_proxy;
            if (!string.IsNullOrEmpty(m_userAgent))
                wc.Headers.Add("User-Agent", m_userAgent);
            wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
			// getId advances the ticket's counter, so the URL actually sent differs from url and
			// from LastQueryUrl by its &q suffix.
			m_xmlLastData = wc.DownloadData(url + getId(ticket));
            
            // Loaded through a plain XmlReader, so no validation happens yet and SchemaInfo stays
            // empty until Validate below.
            doc.Load(XmlReader.Create(new MemoryStream(m_xmlLastData)));
			// Status is read without namespaces. A reply lacking this path, its code or its
			// message throws an IQException without a code.
			var status = doc.SelectSingleNode("/SixIqResult/table/status");
			if (status == null)
				throw new IQException("Unknown response format (status missing)");
			var code = status["code"];
			if (code == null)
				throw new IQException("Unknown response format (code missing)");
			var message = status["message"];
			if (message == null)
				throw new IQException("Unknown response format (message missing)");
			int intCode = Int32.Parse(code.InnerText);
			// A non-200 code becomes an IQException with that code and the server's message; Query
			// retries once when it is 403.
			if (intCode != 200)
				throw new IQException(intCode, message.InnerText);
			
			XmlNode node;
			// Scans the top-level elements, which in well-formed XML means the root only, for an
			// attribute whose name contains noNamespaceSchemaLocation. The schema at that location
			// is added for the empty namespace, which loads it and throws if it cannot be read.
			for (node = doc.FirstChild; node != null; node = node.NextSibling) {
				if (node.NodeType != XmlNodeType.Element)
					continue;
				foreach (XmlAttribute attr in node.Attributes) {
					if (attr.Name.Contains("noNamespaceSchemaLocation")) {
						doc.Schemas.Add("", attr.Value);
					}
				}
			}
			// With a null handler, Validate throws on the first validation error. On success it
			// fills SchemaInfo on the nodes, which the column typing below relies on.
			if (doc.Schemas.Count > 0)
				doc.Validate(null);
			// Suspends notifications, index upkeep and constraints until EndLoadData at the end.
			table.BeginLoadData();
			// A reply with no row elements yields a table with no columns and no rows.
			var rows = doc.SelectNodes("/SixIqResult/table/row");
			if (rows != null)
				foreach (XmlElement row in rows) {
					Type ctype;
					foreach (XmlAttribute attr in row.Attributes) {
						// A column is added the first time its name appears in any row, so later
						// rows can add columns; earlier rows then hold DBNull in those columns.
						if (!colNames.ContainsKey(attr.Name)) {
							colNames[attr.Name] = cpos++;
                            // Type choice: the schema type's CLR value type when validation
                            // supplied one, else the m_fieldDefinitions entry, else object.
                            // Example: without a schema, attribute Ccy becomes a string column,
                            // Val a double column, and an unknown name an object column holding
                            // raw text.
                            if (attr.SchemaInfo == null || attr.SchemaInfo.SchemaType == null)
                            {
                                if (!m_fieldDefinitions.TryGetValue(attr.Name, out ctype))
                                    ctype = typeof(object);
                            } else
							    ctype = attr.SchemaInfo.SchemaType.Datatype.ValueType;
							table.Columns.Add(attr.Name, ctype);
						}
					}
					// Child elements become columns too, named by the element name and valued by
					// the element's inner text.
					foreach (XmlElement elem in row.ChildNodes) {
						if (!colNames.ContainsKey(elem.Name)) {
							colNames[elem.Name] = cpos++;
                            if (elem.SchemaInfo == null || elem.SchemaInfo.SchemaType == null)
                            {
                                if (!m_fieldDefinitions.TryGetValue(elem.Name, out ctype))
                                    ctype = typeof (object);
                            } else 
							    ctype = elem.SchemaInfo.SchemaType.Datatype.ValueType;
							table.Columns.Add(elem.Name, ctype);
						}
					}
					// Sized from the column count after this row's new names were added, so every
					// index in colNames fits. Names absent from this row leave null slots, which
					// LoadDataRow fills with the column default, DBNull here.
					var values = new object[colNames.Count];
					// Text is converted to the column's type, which was fixed by the row that
					// first introduced the name; a value that fails to parse becomes DBNull and
					// raises no error.
					foreach (XmlAttribute attr in row.Attributes) {
						values[colNames[attr.Name]] = 
							convertXmlData(attr.Value, table.Columns[colNames[attr.Name]].DataType);
					}
					// When an attribute and a child element share a name, they share one column,
					// and the element's value, written second, wins.
					foreach (XmlElement elem in row.ChildNodes) {
						values[colNames[elem.Name]] = 
							convertXmlData(elem.InnerText, table.Columns[colNames[elem.Name]].DataType);
					}
					// Sätter arrayen på plats.
					table.LoadDataRow(values, true);
				}
			table.EndLoadData();
			return ret;
		}

        /// <summary>
        /// Konvertera data till typ.
        /// </summary>
        /// <param name="value">Värde.</param>
        /// <param name="type">Typ.</param>
        /// <returns></returns>
		private object convertXmlData(string value, Type type) {
			// Empty text becomes DBNull for every typed column. int and long parse with the
			// current culture's integer rules, float and double with the invariant culture,
			// DateTime with the current culture, and bool accepts true or false in any case. Every
			// parse exception is caught and turned into DBNull. Example: "3.25" for a double
			// column gives 3.25, and "abc" gives DBNull.
			try {
				if (type == typeof (int))
					return value.Length == 0 ? DBNull.Value : (object) Int32.Parse(value);
				if (type == typeof (long))
					return value.Length == 0 ? DBNull.Value : (object) Int64.Parse(value);
				if (type == typeof (float)) {
					// The infinity sign is checked before the empty test and maps to positive
					// infinity; only that exact one-character string is recognised.
					if (value == "∞")
						return float.PositiveInfinity;
					return value.Length == 0 ? DBNull.Value : 
						(object) Single.Parse(value, CultureInfo.InvariantCulture);
				}
				if (type == typeof (double)) {
					if (value == "∞")
						return double.PositiveInfinity;
					return value.Length == 0 ? DBNull.Value : 
						(object) Double.Parse(value, CultureInfo.InvariantCulture);
				}
				if (type == typeof (DateTime))
					return value.Length == 0 ? DBNull.Value : (object) DateTime.Parse(value);
				if (type == typeof (bool))
					return value.Length == 0 ? DBNull.Value : (object) Boolean.Parse(value);
			}catch{
				return DBNull.Value;
			}
			// Any other column type, such as string or object, gets the raw text unchanged, empty
			// text included.
			return value;
		}
		
		/// <summary>
		/// Gets the URL for the last query performed (as sent to SIX IQ).
		/// </summary>
		public string LastQueryUrl {
			// Includes the ticket text but not the &q suffix. It is set before the cache lookup,
			// so it is filled even when the result comes from the cache.
			get { return m_lastQueryUrl; }
		}
		
		/// <summary>
		/// Gets the XML document containing the result of the last query performed (as received from SIX IQ).
		/// </summary>
		public byte[] LastQueryXml
		{
            // Returns the internal array itself, so changes a caller makes are visible to later
            // reads until the next call replaces it.
            get { return m_xmlLastData; }
		}

		/// <summary>
		/// Lagra bort ticket-cachen genom att serialisera och komprimera denna.
		/// </summary>
		public static string TicketCacheBackup {
			get {
				// Serializes the whole ticket dictionary, expired entries and ticket strings
				// included, under the ticket lock so no login changes it mid-write.
				lock (m_tickets) {
					using (var ms = new MemoryStream())	{
						var bf = new BinaryFormatter();
						// The GZipStream is disposed before ms.ToArray so its final block is
						// flushed; ToArray still works after the gzip stream has closed the
						// MemoryStream.
						using (var gz = new GZipStream(ms, CompressionMode.Compress)) {
							// Simple assembly format writes assembly names without version
							// information, so a backup can be read back by a different build of
							// this assembly.
							bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
							bf.Serialize(gz, m_tickets);
						}
						return Convert.ToBase64String(ms.ToArray());
					}
				}
			}
			set {
				lock (m_tickets) {
					// null clears every stored ticket; any other value must be a string produced
					// by the getter.
					if (value == null) {
						m_tickets.Clear();
						return;
					}
					// Invalid Base64, corrupt gzip data or a rejected type throws before m_tickets
					// is touched, so the current tickets stay in place.
					using (var ms = new MemoryStream(Convert.FromBase64String(value)))	{
				  		var bf = new BinaryFormatter();
				  		// The binder is asked about each type named in the stream and makes
				  		// Deserialize throw for any type outside its allowed set.
				  		bf.Binder = new TicketCacheBinder();
				  		using (var gz = new GZipStream(ms, CompressionMode.Decompress)) {
				  			bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
				  			var tickets = (Dictionary<string, SIXIQTicket>)bf.Deserialize(gz);
							// The contents are replaced instead of the dictionary, because
							// m_tickets is readonly and is also the lock object.
							m_tickets.Clear();
							foreach (var t in tickets)
								m_tickets[t.Key] = t.Value;

							// Radera ut gamla ticket.
							foreach (var key in m_tickets.Where(t => DateTime.Now > t.Value.validTime).Select(t => t.Key).ToList()) {
								m_tickets.Remove(key);
							}
				  		}
					}
				}
			}
		}

		/// <summary>
		/// Datatable med aktuella ticket.
		/// </summary>
		public static DataSet TicketCache {
			get {
				// Builds a snapshot table with one row per stored ticket, under the ticket lock,
				// so later changes do not reach the returned DataSet. It can include expired
				// entries the timer has not yet pruned.
				var ds = new DataSet();
				var dt = new DataTable("cache");
				ds.Tables.Add(dt);
				dt.Columns.Add("Username", typeof(string));
				dt.Columns.Add("Ticket", typeof(string));
				dt.Columns.Add("ValidTo", typeof(DateTime));
				dt.Columns.Add("LoginTime", typeof(DateTime));
				lock (m_tickets) {
					foreach (SIXIQTicket ticket in m_tickets.Values) {
						var dr = dt.NewRow();
						dr["Username"] = ticket.username;
						dr["Ticket"] = ticket.ticket;
						dr["ValidTo"] = ticket.validTime;
						dr["LoginTime"] = ticket.loginTime;
						dt.Rows.Add(dr);
					}
				}
				return ds;
			}
		}

        /// <summary>
        /// DataSet med aktuella cache-poster.
        /// </summary>
		public static DataSet QueryCache {
			get {
				// Snapshot of the result cache with one row per entry and the row count of each
				// stored table; expired entries appear until a lookup or the timer removes them.
				var ds = new DataSet();
				var dt = new DataTable("cache");
				ds.Tables.Add(dt);
				dt.Columns.Add("TimeStamp", typeof (DateTime));
                dt.Columns.Add("ValidTo", typeof (DateTime));
				dt.Columns.Add("Records", typeof(int));
				dt.Columns.Add("Query", typeof(string));
				lock (m_cache) {
					foreach (var kvp in m_cache) {
						var dr = dt.NewRow();
                        dr["Query"] = kvp.Key;
                        dr["Records"] = kvp.Value.data.Tables[0].Rows.Count;
						dr["TimeStamp"] = kvp.Value.timeStamp;
						dr["ValidTo"] = kvp.Value.validTo;
						dt.Rows.Add(dr);
					}			
				}
				return ds;
			}
		}

		/// <summary>
		/// Klassens programversion.
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
		    // Product name and file version separated by a space, or an empty string when the
		    // assembly has no location or the version lookup throws.
		    try {
                if (GetType().Assembly != null && GetType().Assembly.Location != null) {
                    var vi = FileVersionInfo.GetVersionInfo(GetType().Assembly.Location);
                    return vi.ProductName + " " + vi.FileVersion;
				}
			} catch (Exception) {}
			return "";
		}

		/// <summary>
		/// Antalet poster i cachen.
		/// </summary>
		public int CacheSize {
			// Counts stored entries, including expired ones that wait up to a minute for the next
			// pruning pass.
			get { lock (m_cache) { return m_cache.Count; } }
		}

		/// <summary>
		/// Är resultatet från cache?
		/// </summary>
		public bool Cached {
			// Refers to this instance's last single-query call; after the array overload it
			// reflects only the last query of the array.
			get { return m_cached; }
		}
		
		/// <summary>
		/// Det procentuella antalet cache-hits.
		/// </summary>
		public int CacheHitRatio {
			get {
				lock (m_cache) {
					// With no cached queries yet, returns 0 instead of dividing by zero.
					if (m_cacheQueries == 0)
						return 0;
					// Integer percentage, truncated, over all instances, because the counters are
					// static. Example: 3 hits out of 7 cached queries gives 300 / 7 = 42.
					return (int)(m_cacheHits * 100 / m_cacheQueries);
				}
			}
		}

		/// <summary>
		/// Standardiserad beskrivning av SIX fält.
		/// </summary>
		public Dictionary<string, string> FieldDescriptions {
			get {
				// Returns the shared static dictionary itself, so a caller that modifies it
				// changes the descriptions every instance sees.
				return m_fieldDescriptions;
			}
		}

		/// <summary>
		/// Möjliggör att en åtkomst kan göras via en proxy.
		/// </summary>
		public WebProxy Proxy {
			get { return m_proxy; }
			// Read on each request, so a change applies to this instance's next login or query;
			// tickets stay shared across instances whatever their proxy.
			set { m_proxy = value; }
		}

		/// <summary>
		/// Begränsar vilka typer som får läsas in från en säkerhetskopia av ticket-cachen.
		/// </summary>
		private sealed class TicketCacheBinder : SerializationBinder {
			/// <summary>
			/// Returning null lets the formatter resolve the named type itself, so null means the
			/// type is allowed. The allowed types are those from this class's own assembly and
			/// mscorlib types whose full name starts with System.Collections.Generic.; any other
			/// type makes Deserialize throw SerializationException with the type name.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName) {
				// Only the simple assembly name is compared, so version, culture and public key
				// token are not checked.
				var asmName = new AssemblyName(assemblyName).Name;
				if (asmName == typeof(SIXIQ).Assembly.GetName().Name)
					return null;
				// Only the start of the full type name is checked, with an ordinal comparison.
				if (asmName == "mscorlib" && typeName.StartsWith("System.Collections.Generic.", StringComparison.Ordinal))
					return null;
				throw new SerializationException("Type not allowed in ticket cache: " + typeName);
			}
		}
	}
}
