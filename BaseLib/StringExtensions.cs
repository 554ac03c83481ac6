using System.Text;

namespace BaseLib
{
	public static class StringExtensions
	{
		private const string XorKey = "BaseLib";

		/// <summary>
		/// Masks a stored string; applied twice it gives the original back. Null stays null.
		/// </summary>
		public static string XorString(this string value)
		{
			if (value == null)
			{
				return null;
			}

			var result = new StringBuilder(value.Length);
			for (var i = 0; i < value.Length; i++)
			{
				result.Append((char)(value[i] ^ XorKey[i % XorKey.Length]));
			}
			return result.ToString();
		}
	}
}
