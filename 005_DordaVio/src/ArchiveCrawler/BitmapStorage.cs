/*
 * Records, per place and per stream, which minutes of the current year are stored, keeping one
 * BitmapStorageWorker per place id, each backed by a "<placeId>.bin" file under StoragePath.
 * Locking has two levels: _lock guards only the dictionary lookup or insert, and it is released
 * before the chosen worker is locked for the actual read or write. Write methods create a worker
 * for an unknown place, while read methods return an empty or false or DateTime.MinValue result
 * instead. Changes stay in memory until SaveWorkers or Dispose writes them out.
 */
using DordaVio.StreamsWrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DordaVio.ArchiveCrawler {	
	internal class BitmapStorage: IDisposable {
		/// <summary>
		/// Guards _storageWorkers only; each worker is locked on its own instance while it is used.
		/// </summary>
		private readonly object _lock= new object();
		/// <summary>
		/// Keyed by place id; file names without the ".bin" extension become the keys at load time.
		/// </summary>
		private readonly Dictionary< string, BitmapStorageWorker > _storageWorkers= new Dictionary< string, BitmapStorageWorker >();
		
		public string StoragePath { get; }

		/// <summary>
		/// Reads and indexes every existing ".bin" file before returning, creating the directory if
		/// it is absent.
		/// </summary>
		public BitmapStorage( string storagePath ) {
			this.StoragePath= storagePath;
			LoadWorkers();
		}

		public void Dispose() {
			SaveWorkers();
		}

		/// <summary>
		/// A file named just ".bin" yields an empty place id; its worker is still constructed and
		/// its file read, but it is not registered.
		/// </summary>
		private void LoadWorkers() {
			if ( !Directory.Exists( this.StoragePath ) ) {
				Directory.CreateDirectory( this.StoragePath );
			}
			IEnumerable< string > stoageFilenames= Directory.EnumerateFiles( this.StoragePath, "*.bin" );
			lock ( _lock ) {
				foreach ( string storageFilename in stoageFilenames ) {
					string placeUid= Path.GetFileNameWithoutExtension( storageFilename );
					BitmapStorageWorker worker= new BitmapStorageWorker( storageFilename );
			
					if ( !string.IsNullOrEmpty( placeUid ) ) {
						_storageWorkers.Add( placeUid, worker );
					}
				}
			}
		}

		/// <summary>
		/// Holds _lock for the whole pass, so no worker can be added while saving; each worker
		/// writes only if it has changes.
		/// </summary>
		public void SaveWorkers() {
			lock ( _lock ) {
				foreach ( string placeUid in _storageWorkers.Keys ) {
					BitmapStorageWorker worker= _storageWorkers[ placeUid ];
                    lock ( worker ) {
						worker.SaveBitmap();
                    }
                }
			}
		}

		/// <summary>
		/// Periods outside the current year are dropped by the worker, but the worker and its empty
		/// file entry are still created for a new place.
		/// </summary>
		public void SetPeriod( string placeId,  string streamId, PeriodInfo periodInfo ) {
			BitmapStorageWorker worker;
			lock ( _lock ) {
                if ( _storageWorkers.ContainsKey( placeId ) ) {
                    worker= _storageWorkers[ placeId ];
                } else {
                    // A new place gets a fresh, empty worker; its file appears only on the next
                    // save that finds changes.
                    worker= new BitmapStorageWorker( this.StoragePath + "\\" + placeId + ".bin" );
					_storageWorkers.Add( placeId, worker );
                }
            }
            if ( worker != null ) {
                lock ( worker ) {
					worker.SetPeriod( streamId, periodInfo  );
                }
            }
		}

		/// <summary>
		/// Clears the stream's whole bitmap, then sets each period, all under one worker lock so
		/// readers never see the half-reset state.
		/// </summary>
		public void ResetPeriods( string placeId, string streamId, IEnumerable< PeriodInfo > periodsInfo ) {
			BitmapStorageWorker worker;
			lock ( _lock ) {
                if ( _storageWorkers.ContainsKey( placeId ) ) {
                    worker= _storageWorkers[ placeId ];
                } else {
                    worker= new BitmapStorageWorker( this.StoragePath + "\\" + placeId + ".bin" );
					_storageWorkers.Add( placeId, worker );
                }
            }
            if ( worker != null ) {
                lock ( worker ) {
					worker.ResetChannel( streamId );
					foreach ( PeriodInfo periodInfo in periodsInfo) {
						worker.SetPeriod( streamId, periodInfo  );
					}
                }
            }
		}

		/// <summary>
		/// Returns the stream's set minutes as ranges; an unknown place gives an empty list.
		/// </summary>
		public List< PeriodInfo > GetArchiveMap( string placeId, string streamId ) {
			BitmapStorageWorker? worker= null;
			lock ( _lock ) {
				if ( _storageWorkers.ContainsKey( placeId ) ) {
					worker= _storageWorkers[ placeId ];
				}
			}
			if ( worker == null ) {
				return new List< PeriodInfo >();
			}
			lock ( worker ) {
				return worker.GetPeriods( streamId );
			}
		}

		/// <summary>
		/// DateTime.MinValue means nothing stored, whether the place, the stream or every bit is
		/// missing.
		/// </summary>
		public DateTime GetLatestStoredMinute( string placeId, string streamId ) {
			BitmapStorageWorker? worker= null;
			lock ( _lock ) {
				if ( _storageWorkers.ContainsKey( placeId ) ) {
					worker= _storageWorkers[ placeId ];
				}
			}
			if ( worker == null ) {
				return DateTime.MinValue;
			}
			lock ( worker ) {
				return worker.GetLatestStoredMinute( streamId );
			}
		}

		/// <summary>
		/// Workers are copied out under _lock and then locked one at a time, so the result is not a
		/// single consistent snapshot across places.
		/// </summary>
		public DateTime GetLatestStoredMinute() {
			BitmapStorageWorker[] workers;
			lock ( _lock ) {
				workers= _storageWorkers.Values.ToArray();
			}
			DateTime lastStoredMinute= DateTime.MinValue;
            foreach ( BitmapStorageWorker? placeWorker in workers ) {
                if ( placeWorker != null ) {
					lock ( placeWorker ) {
						// DefaultIfEmpty keeps Max from throwing for a worker with no streams.
						DateTime maxStoredTime= placeWorker.GetStreamUids().Select( streamUid => placeWorker.GetLatestStoredMinute( streamUid ) ).DefaultIfEmpty( DateTime.MinValue ).Max();
						if ( maxStoredTime > lastStoredMinute ) {
							lastStoredMinute= maxStoredTime;
						}
					}
                }
            }
			return lastStoredMinute;
		}

		public bool IsStoredAtTimestamp( string placeId, string streamId, DateTime timestamp ) {
			BitmapStorageWorker? worker= null;
			lock ( _lock ) {
				if ( _storageWorkers.ContainsKey( placeId ) ) {
					worker= _storageWorkers[ placeId ];
				}
			}
			if ( worker == null ) {
				return false;
			}
			lock ( worker ) {
				return worker.IsStoredAtTimestamp( streamId, timestamp );
			}
		}

		/// <summary>
		/// True when any stream of the place has the minute containing timestamp set.
		/// </summary>
		public bool IsStoredAtTimestamp( string placeId, DateTime timestamp ) {
			BitmapStorageWorker? placeWorker= null;
			lock ( _lock ) {
				if ( _storageWorkers.ContainsKey( placeId ) ) {
					placeWorker= _storageWorkers[ placeId ];
				}
			}
			if ( placeWorker == null ) {
				return false;
			}
			lock ( placeWorker ) {
				return placeWorker.GetStreamUids().Any( streamUid => placeWorker.IsStoredAtTimestamp( streamUid, timestamp ) );
			}
		}

		/// <summary>
		/// True when any stream of the place has at least one set minute in the calendar day of
		/// dayStamp.
		/// </summary>
		public bool IsStoredInDay( string placeId, DateTime dayStamp ) {
			BitmapStorageWorker? placeWorker= null;
			lock ( _lock ) {
				if ( _storageWorkers.ContainsKey( placeId ) ) {
					placeWorker= _storageWorkers[ placeId ];
				}
			}
			if ( placeWorker == null ) {
				return false;
			}
			lock ( placeWorker ) {
				return placeWorker.GetStreamUids().Any( streamUid => placeWorker.IsStoredInDay( streamUid, dayStamp ) );
			}
		}

		/// <summary>
		/// Stops at the first place with data on that day; false when no place has any.
		/// </summary>
		public bool IsStoredInDay( DateTime dayStamp ) {
			BitmapStorageWorker?[] workers;
			lock ( _lock ) {
				workers= _storageWorkers.Values.ToArray();
			}
			foreach ( BitmapStorageWorker? placeWorker in workers ) {
				if ( placeWorker != null ) {
					lock ( placeWorker ) {
						if ( placeWorker.GetStreamUids().Any( streamUid => placeWorker.IsStoredInDay( streamUid, dayStamp ) ) ) {
							return true;
						}
					}
				}
			}
			return false;
		}
	}

}
