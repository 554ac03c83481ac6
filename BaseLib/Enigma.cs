using System;
using System.Linq;
using System.Text;

namespace BaseLib
{
	/// <summary>
	/// A rotor cipher machine after the Enigma: each character runs through the rotors from right to
	/// left, is turned back by the reflector and runs back through the rotors, which step before every
	/// character like an odometer (the rightmost rotor on every character, the next one when its
	/// right neighbour completes a turn). With the same start positions, scrambling the output again
	/// gives back the input. Characters outside the alphabet pass through unchanged.
	/// </summary>
	public class Enigma
	{
		public static readonly string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		public static readonly string Rotor1 = "Y76LM8WB2OCF5SXPQH0DAUJZ3KI41VE9RGTN";
		public static readonly string Rotor2 = "HS3LJWY28NZVD54TQK6X7FIBCEMOU91AGRP0";
		public static readonly string Rotor3 = "GPVXA0IKY78E2S1T4M3ORCW6NQJBFHZ59LDU";
		public static readonly string Reflector = "GDCQN8ZP5HEI21AO09BSLKX4F73UJYRWVMT6";

		private readonly string _alphabet;
		private readonly int[][] _forward;
		private readonly int[][] _backward;
		private readonly int[] _reflector;
		private readonly bool _doubleStepping;

		/// <param name="alphabet">The characters the machine works on.</param>
		/// <param name="rotors">Rotor wirings, leftmost first; each is a permutation of the alphabet.</param>
		/// <param name="reflector">Reflector wiring: a permutation of the alphabet made of swapped pairs.</param>
		/// <param name="doubleStepping">The historical anomaly: a rotor standing at its turnover
		/// position steps again together with its left neighbour.</param>
		public Enigma(string alphabet, string[] rotors, string reflector, bool doubleStepping)
		{
			if (string.IsNullOrEmpty(alphabet) || alphabet.Distinct().Count() != alphabet.Length)
				throw new BaseException("Enigma alphabet must be a non-empty set of distinct characters");
			_alphabet = alphabet;
			_forward = rotors.Select(ToWiring).ToArray();
			_backward = _forward.Select(wiring =>
			{
				var inverse = new int[wiring.Length];
				for (var i = 0; i < wiring.Length; i++)
					inverse[wiring[i]] = i;
				return inverse;
			}).ToArray();
			_reflector = ToWiring(reflector);
			if (_reflector.Where((to, from) => to == from || _reflector[to] != from).Any())
				throw new BaseException("Enigma reflector must swap characters in pairs");
			_doubleStepping = doubleStepping;
		}

		private int[] ToWiring(string wiring)
		{
			if (wiring == null || wiring.Length != _alphabet.Length || wiring.Any(c => _alphabet.IndexOf(c) < 0) ||
				wiring.Distinct().Count() != wiring.Length)
				throw new BaseException("Enigma wiring must be a permutation of the alphabet");
			return wiring.Select(c => _alphabet.IndexOf(c)).ToArray();
		}

		/// <param name="text">The text to scramble.</param>
		/// <param name="positions">Start position of each rotor, leftmost first; the array is not changed.</param>
		public string Scramble(string text, int[] positions)
		{
			var n = _alphabet.Length;
			var pos = new int[_forward.Length];
			for (var i = 0; i < pos.Length && i < positions.Length; i++)
				pos[i] = ((positions[i] % n) + n) % n;

			var result = new StringBuilder(text.Length);
			foreach (var c in text)
			{
				var index = _alphabet.IndexOf(c);
				if (index < 0)
				{
					result.Append(c);
					continue;
				}

				Step(pos);
				for (var r = _forward.Length - 1; r >= 0; r--)
					index = (_forward[r][(index + pos[r]) % n] - pos[r] + n) % n;
				index = _reflector[index];
				for (var r = 0; r < _forward.Length; r++)
					index = (_backward[r][(index + pos[r]) % n] - pos[r] + n) % n;
				result.Append(_alphabet[index]);
			}

			return result.ToString();
		}

		private void Step(int[] pos)
		{
			var n = _alphabet.Length;
			var last = pos.Length - 1;
			if (last < 0)
				return;
			var turns = new bool[pos.Length];
			turns[last] = true;
			// Turnover happens when a rotor steps from its last position back to 0.
			for (var r = last; r > 0; r--)
			{
				if (pos[r] == n - 1 && (turns[r] || (_doubleStepping && r < last)))
				{
					turns[r] = true;
					turns[r - 1] = true;
				}
			}

			for (var r = 0; r <= last; r++)
				if (turns[r])
					pos[r] = (pos[r] + 1) % n;
		}
	}
}
