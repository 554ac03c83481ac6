/*
 * Parses a command line against a list of option descriptions, calling each matched option's
 * handler with the words that follow it. Assign sets the list, Parse walks the arguments and
 * DisplayUsage prints help. Errors and usage go to a console that HandleError and DisplayUsage
 * first attach or create.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RempackLib {
	public class CmdParser {
		public delegate bool DlgOption ( string option, string[] parameters );

		private CmdOptionDesc[] _optionsList = new CmdOptionDesc[0];

		public CmdParser () { }

		public CmdParser ( CmdOptionDesc[] paramList ) {
			Assign ( paramList );
		}

		public void Assign ( CmdOptionDesc[] paramList ) {
			_optionsList = paramList;
		}

		/// <returns>success (true) or failed (false)</returns>
		public bool Parse ( string[] commandLine ) {
			if ( _optionsList == null || _optionsList.Length == 0 ) {
				return false;
			}
			// Required options are counted per description, and later compared with the distinct
			// required option names seen.
			int reqOptsCount = _optionsList.Count ( option => option.Required );
			// A --help as first word, or an empty command line when something is required, prints
			// usage and counts as failure.
			if ( commandLine.Length == 0 && reqOptsCount > 0 || commandLine.Length > 0 && commandLine [ 0 ].ToLower () == "--help" ) {
				DisplayUsage ();
				return false;
			}

			var reqOptsSeen = new HashSet<string> ();
			for ( int i = 0; i < commandLine.Length; i++ ) {
				string currentOption = commandLine [ i ].ToLower ();
				CmdOptionDesc[] foundOptions =
					_optionsList.Where ( option => "--" + option.Name.ToLower () == currentOption ).ToArray ();
				if ( !foundOptions.Any () ) {
					HandleError ( String.Format ( "Invalid parameter found in the command line: '{0}'", commandLine [ i ] ) );
					return false;
				}
				bool requiredSeen = false;
				int paramsCount = 0;
				foreach ( var opt in foundOptions ) {
					if ( opt.Required ) {
						requiredSeen = true;
					}
					if ( opt.Parameters != null ) {
						paramsCount = opt.Parameters.Length;
					}

					// Example: for --host with one parameter at i = 0, a one-word command line
					// gives 0 + 1 >= 1 and fails, while two words pass.
					if ( i + paramsCount >= commandLine.Length ) {
						// unexpected end of commandLine
						HandleError ( String.Format ( "Invalid parameters count for '{0}' command line option", commandLine [ i ] ) );
						return false;
					}

					var parameters = new string[paramsCount];
					for ( int offset = 0; offset < paramsCount; offset++ ) {
						parameters [ offset ] = commandLine [ i + 1 + offset ];
					}

					if ( !opt.HandleDelegate ( currentOption, parameters ) ) {
						HandleError ( String.Format ( "\nError while handling option '{0}'", currentOption ) );
						return false;
					}
				}
				if ( requiredSeen ) {
					// Counts each required option once, so repeating one cannot make up for another
					// that is missing.
					reqOptsSeen.Add ( currentOption );
				}

				i += paramsCount;
			}
			if ( reqOptsSeen.Count < reqOptsCount ) {
				HandleError ( "\nNot all required options was declared in command line" );
				return false;
			}
			return true;
		}

		private void HandleError ( string message ) {
			CmdConsole.InitConsole ();
			Console.WriteLine ( message );
		}

		private void DisplayUsage () {
			CmdConsole.InitConsole ();
			string optionsUsage = "[--help] ";
			foreach ( CmdOptionDesc option in _optionsList ) {
				optionsUsage += option.Required ? "" : "[";
				optionsUsage += "--" + option.Name;
				if ( option.Parameters != null ) {
					optionsUsage = option.Parameters.Aggregate ( optionsUsage,
					                                             ( current, param ) =>
					                                             current + " <" + param.Item1 + ">" );
				}
				optionsUsage += option.Required ? " " : "] ";
			}
			Console.WriteLine ( "Usage: {0} {1}\n",
			                    Process.GetCurrentProcess ().ProcessName,
			                    optionsUsage );
			Console.WriteLine ( "Options:\n" );
			foreach ( CmdOptionDesc option in _optionsList ) {
				// Pads names to 25 characters after the two-space indent, and parameter lines
				// match it: "    <ip>" is 8 characters plus 19 spaces, so both descriptions start
				// at column 27.
				Console.WriteLine ( @"  {0}{1}{2}", option.Name, new String ( ' ', 25 - option.Name.Length ),
				                    option.Description );
				if ( option.Parameters != null ) {
					foreach ( var param in option.Parameters ) {
						Console.WriteLine ( @"    <{0}>{1}{2}",
						                    param.Item1,
						                    new String ( ' ', 25 - param.Item1.Length - 4 ),
						                    param.Item2 );
					}
				}
				Console.WriteLine ();
			}
		}
	}
}
