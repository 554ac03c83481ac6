/*
 * Keeps one file of per-stream minute bitmaps covering the current year, loaded and indexed on
 * construction and rewritten whole by SaveBitmap when changed. Each record is a 256-byte header (a
 * BitConverter Int32 byte length, then the UTF-8 stream uid) followed by BitmapSizeBytes of
 * bitmap, one bit per minute from 1 January of DateTime.Now.Year. _streamIndexes maps each uid to
 * its bitmap start, and new streams are appended by growing the array. Callers must serialize
 * access; BitmapStorage does this by locking the worker instance.
 */
using Netlib2.SyncPrimitives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DordaVio.ArchiveCrawler {
	internal class BitmapStorageWorker: IDisposable {
		public static int DaysInYear= 366;
		/// <summary>
		/// 1440 minutes times 366 days over 8 bits gives 65880 bytes per stream, so leap years fit
		/// too.
		/// </summary>
		public static int BitmapSizeBytes= 1440 * DaysInYear / 8;
		/// <summary>
		/// Header size reserved before each bitmap; the uid starts 4 bytes into it, after its
		/// length.
		/// </summary>
		public static int StreamUidLengthBytes= 256;

		private byte[]? FullBitmapChunk { get; set; }

		/// <summary>
		/// Returns a separate copy, empty when nothing is loaded, so the write does not hold the
		/// live array.
		/// </summary>
		public byte[] CloneBitmapChunk {
			get {
				byte[] copy= new byte[ this.FullBitmapChunk?.Length ?? 0 ];
				if ( copy.Length > 0 ) {
					Array.Copy( this.FullBitmapChunk!, copy, copy.Length );
				}
				return copy;
			}
		}
		public string StorageFileName { get; }

		/// <summary>
		/// Set by every mutation and cleared after a successful save; SaveBitmap skips writing
		/// while it is false.
		/// </summary>
		private readonly ThreadSafeBool _isChanged= new( false );
		public bool IsChanged { get { return _isChanged.IsTrue; } }
		
		/// <summary>
		/// Values point at the first bitmap byte, i.e. record start plus StreamUidLengthBytes.
		/// </summary>
		private readonly Dictionary<string, int> _streamIndexes= new();

		public BitmapStorageWorker( string storageFileName ) {
			StorageFileName= storageFileName;
			LoadBitmap();
			IndexBitmapChunk();
		}

		public void Dispose() {
			SaveBitmap();
		}

		/// <summary>
		/// A missing file gives an empty array, so the worker starts with no streams.
		/// </summary>
		private void LoadBitmap() {
			FullBitmapChunk= File.Exists( StorageFileName ) ? File.ReadAllBytes( StorageFileName ) : new byte[ 0 ];
		}

		public void SaveBitmap() {
			if ( !IsChanged ) {
				return;
			}
			File.WriteAllBytes( StorageFileName, CloneBitmapChunk );
			_isChanged.Reset();
		}

		private void IndexBitmapChunk() {
			if ( FullBitmapChunk == null ) {
				return;
			}
			int index= 0;
			// A trailing fragment shorter than one record is ignored. Duplicate uids in the file
			// make Add throw.
			while ( FullBitmapChunk.Length - index >= StreamUidLengthBytes + BitmapSizeBytes ) {
				int streamUidLength= BitConverter.ToInt32( FullBitmapChunk, index );
				string streamUid= Encoding.UTF8.GetString( FullBitmapChunk, index + 4, streamUidLength );
				// Stores the bitmap start, which lies past the whole 256-byte header.
				_streamIndexes.Add( streamUid, index + StreamUidLengthBytes );
				index+= StreamUidLengthBytes+ BitmapSizeBytes;
			}
		}

		private void EnsureStreamUid( string streamUid ) {
			if ( !_streamIndexes.ContainsKey( streamUid ) ) {
				// Appends the record at the current end; header bytes past the uid stay zero.
				int index= FullBitmapChunk!.Length;
				byte[] newCs= new byte[ FullBitmapChunk.Length + StreamUidLengthBytes + BitmapSizeBytes ];
				Array.Copy( FullBitmapChunk, newCs, FullBitmapChunk.Length );
				byte[] streamUidBytes= Encoding.UTF8.GetBytes( streamUid );
				Array.Copy( BitConverter.GetBytes( streamUidBytes.Length ), 0, newCs, index, 4 );
				Array.Copy( streamUidBytes, 0, newCs, index + 4, streamUidBytes.Length );
				_streamIndexes.Add( streamUid, index + StreamUidLengthBytes );
				this.FullBitmapChunk= newCs;
			}
		}

		/// <summary>
		/// Creates the stream if needed, then zeroes every minute of its bitmap.
		/// </summary>
		public void ResetChannel( string streamUid ) {
			EnsureStreamUid( streamUid );
			int bytesOffset= _streamIndexes[ streamUid ];
			Array.Clear( FullBitmapChunk!, bytesOffset, BitmapSizeBytes );
			_isChanged.Set();
		}

		/// <summary>
		/// From is inclusive and To exclusive: From 00:10 and To 00:13 on 1 January set bits 10, 11
		/// and 12; equal ends set nothing.
		/// </summary>
		public void SetPeriod( string streamUid, PeriodInfo periodInfo ) {
			DateTime yearEnter= new DateTime( DateTime.Now.Year, 1, 1 );
			DateTime yearExit= yearEnter + TimeSpan.FromDays( DaysInYear );
			// Both ends must lie in [1 January, 1 January + 366 days); otherwise the call does
			// nothing and no stream record is created.
			if ( periodInfo.From < yearEnter || periodInfo.To < yearEnter || periodInfo.From >= yearExit || periodInfo.To >= yearExit ) {
				return;
			}
			EnsureStreamUid( streamUid );
			int bitsFrom= (int)( periodInfo.From - yearEnter ).TotalMinutes;
			int bitsTo= (int)( periodInfo.To - yearEnter ).TotalMinutes;
			int bytesOffset= _streamIndexes[ streamUid ];
			SetBits( FullBitmapChunk!, bytesOffset, bitsFrom, bitsTo );
			_isChanged.Set();
		}

		private void SetBits( byte[] bitsChunk, int bytesOffset, int bitsFrom, int bitsTo ) {
			for ( int i= bitsFrom; i < bitsTo; i++ ) {
				// Bits fill LSB first: minute 1441 (2 January 00:01) is byte 180, bit 1.
				int offset= i / 8;
				int bitIndex= i % 8;
				bitsChunk[ bytesOffset + offset ] |= (byte)( 1 << bitIndex );
			}
		}

		public List< PeriodInfo > GetPeriods( string streamUid ) {
			return GetPeriods( streamUid, DateTime.MinValue, DateTime.MaxValue );
		}

		/// <summary>
		/// Reported To is the last set minute, so bits 10 to 12 give 00:10 to 00:12, one minute
		/// before the To given to SetPeriod.
		/// </summary>
		public List< PeriodInfo > GetPeriods( string streamUid, DateTime fromTimestamp, DateTime toTimestamp ) {
			var res= new List< PeriodInfo >();
			if ( !_streamIndexes.ContainsKey( streamUid ) ) {
				return res;
			}
			bool isOpenedPeriodFound= false;
			int periodFrom= 0;

			int bytesOffset= _streamIndexes[ streamUid ];

			DateTime yearEnter= new DateTime( DateTime.Now.Year, 1, 1 ); 

			int periodStartByte= bytesOffset;
			int periodEndByte= bytesOffset + BitmapSizeBytes;
			int loopFrom= (int)Math.Min( Math.Max( ( fromTimestamp - yearEnter ).TotalMinutes, 0 ), BitmapSizeBytes * 8 );
			int loopTo= (int)Math.Min( Math.Max( ( toTimestamp - yearEnter ).TotalMinutes, 0 ), BitmapSizeBytes * 8 );
			// Bounds are cut to the bitmap, so a range outside it scans nothing. The scan works on
			// whole bytes, so minutes near the bounds within those bytes are also reported.
			if ( loopFrom > 0 ) {
				periodStartByte+= loopFrom / 8;
			}
			if ( loopTo < BitmapSizeBytes * 8 ) {
				periodEndByte= bytesOffset + loopTo / 8;
			}
            for ( int i= periodStartByte; i < periodEndByte; i++ ) {
                byte b= FullBitmapChunk![i];
                // Whole empty bytes outside a period and whole full bytes inside one cannot change
                // state, so they are skipped.
                if ( isOpenedPeriodFound == false && b == 0x00 ) {
					continue;
                }
				if ( isOpenedPeriodFound == true && b == 0xFF ) {
					continue;
				}
				for ( int j= 0; j < 8; j++ ) {
					bool val= ( b & ( 1 << j ) ) != 0;
					if ( isOpenedPeriodFound == false ) {
						if ( val == true ) {
							isOpenedPeriodFound= true;
							periodFrom= ( i - bytesOffset )* 8 + j;
						}
					} else {
						if ( val == false ) {
							isOpenedPeriodFound= false;
							// The period ends at the bit just before the first clear bit.
							int periodTo= ( i - bytesOffset )* 8 + j - 1;
							res.Add( new PeriodInfo { From= yearEnter + TimeSpan.FromMinutes( periodFrom ), To= yearEnter+ TimeSpan.FromMinutes( periodTo ) } );
						}
					}	
				}
            }
			// A period still open at the scan end is closed at loopTo, the clamped upper bound.
			if ( isOpenedPeriodFound ) {
				int periodTo= loopTo;
				res.Add( new PeriodInfo { From= yearEnter + TimeSpan.FromMinutes( periodFrom ), To= yearEnter+ TimeSpan.FromMinutes( periodTo ) } );
			}
			return res;
		}

		/// <summary>
		/// Scans backward from the last byte and highest bit, so the first set bit found is the
		/// latest minute.
		/// </summary>
		public DateTime GetLatestStoredMinute( string streamUid) {
			DateTime minTime= DateTime.MinValue;
			if ( !_streamIndexes.ContainsKey( streamUid ) ) {
				return minTime;
			}
			int bytesOffset= _streamIndexes[ streamUid ];
			DateTime yearEnter= new DateTime( DateTime.Now.Year, 1, 1 ); 
			for ( int i= bytesOffset + BitmapSizeBytes - 1 ; i >= bytesOffset ; i-- ) {
                byte b= FullBitmapChunk![i];
                if ( b == 0x00 ) {
					continue;
                }
				for ( int j= 7; j >= 0; j-- ) {
					bool val= ( b & ( 1 << j ) ) != 0;
					if ( val == true ) {
						return yearEnter + TimeSpan.FromMinutes(  ( i - bytesOffset )* 8 + j );
					}
				}
            }
			return minTime;
		}

		public bool IsStoredAtTimestamp( string streamUid, DateTime timestamp ) {
			if ( !_streamIndexes.ContainsKey( streamUid ) ) {
				return false;
			}
			DateTime yearEnter= new DateTime( DateTime.Now.Year, 1, 1 ); 
			DateTime yearExit= yearEnter + TimeSpan.FromDays( DaysInYear );
			if ( timestamp < yearEnter || timestamp >= yearExit ) {
				return false;
			}
			// Range checks above keep the index within 0 to 527039 bits.
			int bitIndex= (int)( timestamp - yearEnter ).TotalMinutes;
			int offset= bitIndex / 8;
			int bitPos= bitIndex % 8;
			int bytesOffset= _streamIndexes[ streamUid ];
			return ( FullBitmapChunk![ bytesOffset + offset ] & ( 1 << bitPos ) ) != 0;
		}

		/// <summary>
		/// For 2 January the scan covers minutes 1440 to 2880, bytes 180 to 359, exactly that day.
		/// </summary>
		public bool IsStoredInDay( string streamUid, DateTime dayStamp ) {
			DateTime dayStartStamp= dayStamp.Date;
			DateTime dayEndStamp= dayStartStamp + TimeSpan.FromDays( 1 );
			return GetPeriods( streamUid, dayStartStamp, dayEndStamp ).Any();
		}

		/// <summary>
		/// Returns a new array, so callers may query the worker while iterating it.
		/// </summary>
		public string[] GetStreamUids() {
			return _streamIndexes.Keys.ToArray();
		}
	}

}
