/*
 * Binds an option to a property: Handler, a CmdParser.DlgOption, writes the first parameter string
 * into the named property by reflection, returning false on failure.
 */
using System;

namespace RempackLib {
	public class CmdParamToPropertyMapper {
		private readonly object _targetClass;
		private readonly string _targetPropertyName;

		public CmdParamToPropertyMapper ( object targetClass, string targetPropertyName ) {
			_targetClass = targetClass;
			_targetPropertyName = targetPropertyName;
		}

		public Boolean Handler ( string option, string[] parameters ) {
			try {
				_targetClass.GetType().GetProperty ( _targetPropertyName ).SetValue ( _targetClass, parameters [ 0 ], null );
			}
			catch ( Exception ) {
				return false;
			}
			return true;
		}
	}
}
