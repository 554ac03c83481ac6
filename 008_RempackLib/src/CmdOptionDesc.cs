/*
 * Describes one CmdParser option: name, help text, required flag, parameters and handler.
 */
using System;

namespace RempackLib {
	public class CmdOptionDesc {
		public String Name;
		public String Description;
		public Boolean Required;
		public Tuple<string, string>[] Parameters;
		public CmdParser.DlgOption HandleDelegate;
	}
}
