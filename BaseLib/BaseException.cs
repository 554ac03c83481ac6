using System;

namespace BaseLib
{
	/// <summary>
	/// The base of the project's own errors.
	/// </summary>
	public class BaseException : Exception
	{
		public BaseException(string message) : base(message)
		{
		}
	}
}
