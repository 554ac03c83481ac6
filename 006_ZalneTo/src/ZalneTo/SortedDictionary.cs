using System;

namespace ZalneTo
{	
	/**
		\brief Our implementation of the sorted dictionary
		
		.NET version of Dictionary supports very fast inserting and search but does not keep keys sorted.
		std::map in the C++ is a self-balanced binary tree and keeps everything sorted but is relatively slow.
		
		This C# implementation is a combination of 2 best worlds:
		* fast fixed-size dictionary supporting fast and O2(log2n) inserts and searches.
		* keeps elements sorted by key
	*/
	internal class SortedDictionary<TKey, TValue> where TKey: IComparable
	{
        /// <summary>
        /// Holder for one slot; slots are allocated once in the constructor and reused, so a
        /// returned pair can later hold a different key after shifts or overwrites.
        /// </summary>
        public class KeyValuePair
        {
            public TKey Key;
            public TValue Value;
        }
        /// <summary>
        /// Raised with the pair that falls off the low end when the table is full.
        /// </summary>
        public delegate void DlgPushOut(object sender, KeyValuePair pair);
        private event DlgPushOut OnPushOut;
		
		private readonly KeyValuePair[] _dictionary;
		int _dictionarySize = 0;  // current dictionary size
		/// <summary>
		/// Slots below this index are in use and kept sorted ascending by key; slots from here up
		/// are spare storage.
		/// </summary>
		int _dictionaryTop = 0; // current amount of added elements
		
		/// <summary>
		/// All slots are preallocated here; later inserts only rewrite Key and Value and rotate
		/// pair objects, so Add never allocates except for an entry rejected when full.
		/// </summary>
		public SortedDictionary(int fixedSize)
		{
			_dictionarySize = fixedSize;
			_dictionary = new KeyValuePair[fixedSize];
			for (int cnt=0; cnt<fixedSize; cnt++)
				_dictionary[cnt] = new KeyValuePair{};
			_dictionaryTop = 0;  // initial dictionary size is 0
		}

		/// <summary>
		/// Shift elements DOWN (elements will be pushed out)
		/// </summary>
		private void SlideDown(int position)
		{
			// Hands out the lowest entry, then rotates slots 0..position down by one and reuses
			// the evicted pair object at position. Example: keys 1,2,3 with position 2 become 2,3
			// and the old pair at index 2, ready to be overwritten.
			if (_dictionaryTop > 0)
			{
				OnPushOut?.Invoke(this, _dictionary[0]);
				if (position > 0)
				{
					var savedElement = _dictionary[0];
					Array.Copy(_dictionary, 1, _dictionary, 0, position);
					_dictionary[position] = savedElement;
				}
			}
		}

		/// <summary>
		/// Shift elements UP (array elements will be moved up, table top will remain unchanged)
		/// </summary>
		private void SlideUp(int position)
		{		
			if (_dictionaryTop > 0)
			{
				// Reuses the spare slot at the top as the new free slot at position, so the caller
				// must have checked that the table is not full.
				var savedElement = _dictionary[_dictionaryTop];
				Array.Copy(_dictionary, position, _dictionary, position + 1, _dictionaryTop - position);
				_dictionary[position] = savedElement;
			}
		}


		// fast O2(log2N) insert
		public void Add(TKey key, TValue value)  
		{
			// Full table with a key below the first entry pushes the new pair straight out instead
			// of evicting a larger key; the low end is the one that gets dropped.
			int position = FindNextOrEqualPosition(key);
			// A -1 also comes back from an empty table, which lands here and inserts at slot 0. A key
			// equal to the first one (position 0) is updated in place by the main case below.
			if (position == -1) // requested key LESS than 1st dictionary element
			{
				if (_dictionaryTop < _dictionarySize) // dictionary not full
				{
					SlideUp(0);
					_dictionary[0].Key = key;
					_dictionary[0].Value = value;
					_dictionaryTop++;
				}
				else
				{
					var pair = new KeyValuePair() { Key = key, Value = value };
					OnPushOut?.Invoke(this, pair);  // just push it out
				}
				return;
			}

			if (position == -2) // 3 - requested key GREATER than last dictionary element
			{
				if (_dictionaryTop < _dictionarySize)  // dictionary not full
				{
					_dictionary[_dictionaryTop].Key = key;
					_dictionary[_dictionaryTop].Value = value;
					_dictionaryTop++;
				} 
				else
				{  // dictionary is full
					// Full and the key is above everything: drop the lowest entry and place the
					// new key in the top slot, so the table acts as a sliding window over the
					// largest keys.
					SlideDown(_dictionaryTop - 1); // element 0 will be pushed out and top element will be replaced with a new one
					_dictionary[_dictionaryTop - 1].Key = key;
					_dictionary[_dictionaryTop - 1].Value = value;
				}
				return;
			}
			// main case
			if (_dictionary[position].Key.CompareTo(key) != 0) // if no direct exact match found, push element down or up
			{	
				if (_dictionaryTop < _dictionarySize)
				{	// dictionary not full, slide up is possible
					SlideUp(position);
					_dictionaryTop++; // increment top
				}
				else
				{  // dictionary is full, just slide down
					// With no free slot, everything below the insertion point moves down one, the
					// smallest is pushed out, and the new key takes the slot just below its
					// successor.
					position--; // slide down the rest elements
					SlideDown(position);
				}
			}

			_dictionary[position].Key = key;
			_dictionary[position].Value = value;
		}

		public int Count()
		{
			return _dictionaryTop;
		}

		public int Size()
		{
			return _dictionarySize;
		}

		public bool IsFull()
		{
			return _dictionaryTop == _dictionarySize;
		}
		
		public bool IsEmpty()
		{
			return _dictionaryTop == 0;
		}

		/// <summary>
		/// Purge content, but save allocated memory, so no need to preallocate
		/// </summary>
		public void Purge()
		{
			_dictionaryTop = 0;
		}

		/// <summary>
		/// Shrinks capacity to the current count, so the next insert above the top evicts;
		/// UpsizeOneFrame can grow it back only up to the allocated length.
		/// </summary>
		public void DownsizeToCurrent()
		{
			_dictionarySize = _dictionaryTop;
		}

		/// <summary>
		/// Pushes out the lowest entry and frees one slot; the capacity stays the same.
		/// </summary>
		public void DownsizeWithPushout()
		{
			if (_dictionaryTop > 0)
			{
				SlideDown(_dictionaryTop - 1);
				_dictionaryTop--;
			}
		}
		

		public void UpsizeOneFrame()
		{
			if (_dictionarySize < _dictionary.Length)
				_dictionarySize++;
		}

		public TKey GetFirstKey()
		{
			if (_dictionaryTop == 0)
				throw new IndexOutOfRangeException("I SRTD0042 dictionary is empty");
				
			return _dictionary[0].Key;
		}

		public TKey GetLastKey()
		{
			if (_dictionaryTop == 0)
				throw new IndexOutOfRangeException("I SRTD0043 dictionary is empty");
				
			return _dictionary[_dictionaryTop-1].Key;
		}

		public void Remove(TKey key)
		{
			if (_dictionaryTop == 0)
				return;
			// find position of the next or equal value first
			int position = FindNextOrEqualPosition(key);
			// An absent key throws, but an empty table returns silently.
			if (position < 0 || _dictionary[position].Key.CompareTo(key) != 0)
				throw new IndexOutOfRangeException("A SRTD0032 Unable to find item to remove with a provided key"); 
			RemoveAt(position);
		}

		public void RemoveAt(int position)
		{
			if (position < 0 || position >= _dictionaryTop)
				return;
			// Only the count drops here; the pair object stays in its slot and is reused by later
			// inserts.
			if (_dictionaryTop == 1 || position == _dictionaryTop - 1)
			{ // decrement array's size to remove last element
				_dictionaryTop--;
				return;
			}
			// remove an item and move tail up if needed; the removed pair object becomes the spare
			// slot at the top, so no two slots hold the same object
			var removedElement = _dictionary[position];
			Array.Copy(_dictionary, position + 1, _dictionary, position, _dictionaryTop - position - 1);
			_dictionaryTop--;	
			_dictionary[_dictionaryTop] = removedElement;
		}

		public bool IsContains(TKey key)
		{
			try
			{
				var position = FindNextOrEqualPosition(key);
				if (position < 0) // empty or not found
					return false;
					
				if (_dictionary[position].Key.CompareTo(key) != 0)
					return false;
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		///<summary>
		/// Find a pair to match given exactly or a closest "next" pair
        ///</summary>
		public KeyValuePair FindNextOrEqual(TKey key)
		{	
			if (_dictionaryTop == 0)
				return null;
			var position = FindNextOrEqualPosition(key);
			// A key below the first entry gives the first entry; a key above the last gives null.
			if (position == -1)
				return _dictionary[0];
			if (position == -2)
				return null;
			return _dictionary[position];
		}

		// fast O2(log2n) search
		public int FindNextOrEqualPosition(TKey key)
		{		
			if (_dictionaryTop < 1)
				return -1;
			
			TKey fkey = _dictionary[0].Key;
			TKey lkey = _dictionary[_dictionaryTop - 1].Key;

			if (key.CompareTo(fkey) < 0)
			{
				return -1;  // return 1st element
			}
			if (key.CompareTo(lkey) > 0)
			{
				return -2;  // return last element
			}

			// main search loop using "binary search" method
			int left = 0;
			int right = _dictionaryTop - 1;

			// The loop keeps key[left] <= key <= key[right], so on exit the answer is either left
			// or right.
			while (right - 1 > left)
			{
				int middle = (right + left) / 2;  // continue splitting search zone on 2 parts
				TKey value = _dictionary[middle].Key;
				if (key.CompareTo(value) == 0)
					return middle;
				if (key.CompareTo(value) > 0)
					left = middle;
				else
					right = middle;
			}

			// return the prev or the same pos, but not greater than dictionaryTop
			if (_dictionary[left].Key.CompareTo(key) >= 0)
				return left;
			return right;
		}
		
		///<summary>
		/// Get value by the key provided. No direct-hash, so lookup method is used that runs in O2(ln2N)
        ///</summary>
		public TValue Get(TKey key)
		{
			KeyValuePair pair = FindNextOrEqual(key);
			if (pair == null)
				throw new IndexOutOfRangeException("A SRTD1014 Key value is out of dictionary range");
			if (pair.Key.CompareTo(key) == 0)
				return pair.Value;
			throw new IndexOutOfRangeException("A SRTD1016 Equal key value not found in dictionary: " + key);
		}

		/// <summary>
		/// Returns -1 or -2 as the search does, or -4 when the key is inside the range but absent.
		/// </summary>
		public int GetKeyIndex(TKey key)
		{
			var index = FindNextOrEqualPosition(key);
			if (index < 0)
				return index;
			if (_dictionary[index].Key.CompareTo(key) != 0)
				return -4;
			return index;
		}

		public TKey GetKeyAt(int position)
		{
			if (position < 0 || position >= _dictionaryTop)
				throw new IndexOutOfRangeException("A SRTD1010 Key position index is out of range");
			return _dictionary[position].Key;
		}

		public TValue GetValueAt(int position)
		{
			if (position < 0 || position >= _dictionaryTop)
				throw new IndexOutOfRangeException("A SRTD1018 Value position index is out of range");
			return _dictionary[position].Value;
		}

		/// <summary>
		/// DO NOT USE, Warning: utility function, slow O2(n) - measure how many records are lower than supplied key (inclusive)
		/// </summary>
		public int GetLowerEqualKeysCount(TKey topKey)
		{
			int keysCount = 0;
			for (int i = 0; i < _dictionaryTop; i++)
			{
				if (_dictionary[i].Key.CompareTo(topKey) <= 0)
					keysCount++;
			}
			return keysCount;
		}
	}
}
