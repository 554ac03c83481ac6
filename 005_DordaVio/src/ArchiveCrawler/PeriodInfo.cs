/*
 * Public time range; nothing here checks that From precedes To.
 */
using System;

namespace DordaVio.ArchiveCrawler {
	public class PeriodInfo {
		public DateTime From, To;
	}
}
