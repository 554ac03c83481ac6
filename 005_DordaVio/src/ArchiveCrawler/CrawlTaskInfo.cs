/*
 * Holds a place id with its stream ids, device type and last run time.
 */
using DordaVio.StreamsWrapper;
using System;

namespace DordaVio.ArchiveCrawler {
	internal class CrawlTaskInfo {
		public string PlaceId;
		public string[] StreamIds;
		public CameraDescription.DeviceType DeviceType;
		public DateTime LastRunning;
	}
}
