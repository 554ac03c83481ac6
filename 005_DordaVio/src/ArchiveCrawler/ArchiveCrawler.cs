using ConfigLib;
using DordaVio.StreamsWrapper;
using LoggerLib;
using Netlib2.Basis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DordaVio.ArchiveCrawler {
	/// <summary>
	/// Asks the register's IP devices which spans they have stored, keeps them in the archive maps
	/// (one file per place) and answers from the maps in local time. A stopped crawler is replaced
	/// by a new one, loaded from the files, on the next Instance call.
	/// </summary>
	public class ArchiveCrawler: NetlibThread {
		private static readonly object InstanceLock= new object();
		private static ArchiveCrawler? _instance;
		private static readonly TimeSpan CrawlEvery= TimeSpan.FromSeconds( ConfigCorewrap._CfgGetInt( "CrawlEverySeconds", 300 ) );
		private static readonly TimeSpan SingleTickTimeout= TimeSpan.FromSeconds( 1 );

		private readonly BitmapStorage _bitmapStorage;
		private readonly Dictionary< string, CrawlTaskInfo > _crawlTasks= new Dictionary< string, CrawlTaskInfo >();

		private ArchiveCrawler() {
			_bitmapStorage= new BitmapStorage( ConfigCorewrap._CfgGet( "ArchiveMapsPath", "archive_maps" ) );
		}

		public static ArchiveCrawler Instance() {
			lock ( InstanceLock ) {
				if ( _instance == null || _instance.IsTerminated ) {
					_instance= new ArchiveCrawler();
					_instance.Start();
				}
				return _instance;
			}
		}

		protected override void Go() {
			while ( !IsTerminated ) {
				try {
					CrawlPlaces();
				} catch ( Exception e ) {
					LoggerCorewrap._LogDebug( "Archive crawler exception: {0}", e.Message );
				}
				TerminateEventHandle.WaitOne( SingleTickTimeout );
			}
			_bitmapStorage.SaveWorkers();
		}

		private void CrawlPlaces() {
			if ( !StreamsWrapper.StreamsWrapper.IsInstantiated ) {
				return;
			}
			var register= StreamsWrapper.StreamsWrapper.Instance();
			foreach ( string placeId in register.EnumerateFqdn() ) {
				var description= register.GetCameraDescriptionByFqdn( placeId );
				if ( description?.CameraType != CameraDescription.DeviceType.Ip ) {
					continue;
				}
				if ( !_crawlTasks.TryGetValue( placeId, out var task ) ) {
					_crawlTasks[ placeId ]= task= new CrawlTaskInfo { PlaceId= placeId, DeviceType= description.CameraType };
				}
				if ( DateTime.Now - task.LastRunning < CrawlEvery ) {
					continue;
				}
				task.StreamIds= register.EnumerateStreams( placeId );
				try {
					foreach ( string streamId in task.StreamIds ) {
						var intervals= description.Api2Client.GetStoredIntervalsAsync( streamId, CancellationToken.None ).Result;
						_bitmapStorage.ResetPeriods( placeId, streamId, intervals
							.Where( interval => interval.First != null && interval.Last != null )
							.Select( interval => new PeriodInfo { From= UnixToLocal( interval.First!.Value ), To= UnixToLocal( interval.Last!.Value ) } ) );
					}
					task.LastRunning= DateTime.Now;
				} catch ( Exception e ) {
					LoggerCorewrap._LogDebug( "Unable to crawl archive of {0}: {1}", placeId, e.InnerException?.Message ?? e.Message );
				}
			}
			_bitmapStorage.SaveWorkers();
		}

		private static DateTime UnixToLocal( double unixSeconds ) {
			return DateTimeOffset.FromUnixTimeMilliseconds( (long)( unixSeconds * 1000 ) ).LocalDateTime;
		}

		/// <summary>
		/// The latest stored minute of all places, local time; DateTime.MinValue when none.
		/// </summary>
		public DateTime GetLastArchiveTimestamp() {
			return _bitmapStorage.GetLatestStoredMinute();
		}

		/// <summary>
		/// The stored spans of a stream that meet [from, to], cut to it (local time).
		/// </summary>
		public List< PeriodInfo > FormatPeriodForStream( string placeId, string streamId, DateTime from, DateTime to ) {
			return _bitmapStorage.GetArchiveMap( placeId, streamId )
				.Where( period => period.From <= to && period.To.AddMinutes( 1 ) > from )
				.Select( period => new PeriodInfo { From= period.From < from ? from : period.From, To= period.To > to ? to : period.To } )
				.ToList();
		}

		public bool IsArchivePresentAtDate( DateTime date ) {
			return _bitmapStorage.IsStoredInDay( date );
		}

		public bool IsArchivePresentAtMoment( DateTime localTime, string placeId ) {
			return _bitmapStorage.IsStoredAtTimestamp( placeId, localTime );
		}
	}
}
