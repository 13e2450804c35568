/*
 * Defines two field-only data holders: one pairs a time with a grid cell, the other groups a
 * session with a use count, flags and strings.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Imaging;

using Six.Utils;
using Six.Renlefen;
using Six.Renlefen.Client;

namespace BraroNex{
	public class BlippInfo{
		public DateTime time;
		public EvteRio.Windows.iGridLib.iGCell cell;
	}
	
	internal class Session2{
		public ISession session;
		public int uses;
		public bool loggedOn;
		public string key;
		public string server;
		public string username;
		public bool ok;
	}
}
