/*
 * Reports accumulated track and artist counts through App.MeridianApi: an hourly timer started in
 * the constructor sends them when settings allow it and an hour has passed since the last send,
 * then resets the counters.
 */
using System;
using System.Windows.Threading;

namespace Meridian.Helpers
{
	public class StatsHelper {
		private readonly DispatcherTimer timer;
		public bool NowPlayingEnabled { get; set; }

		public bool NeedSend {
			get {
				if ((DateTime.Now - App.Settings.StatsLastSend).TotalHours >= 1)
					return true;
				return false;
			}
		}
 
		public StatsHelper()
		{
			timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromHours(1);
			timer.Tick += TimerTick;
			timer.Start();
		}
 
		void TimerTick(object sender, EventArgs e)
		{
			if (App.Settings.SendStats && NeedSend) { SendStats(); }
		}

		public void SendStats()
		{
			// With no tracks counted nothing is sent and StatsLastSend stays unchanged.
			if (App.Settings.TrackCount==0) return;
			ThreadHelper.InvokeAsync(() =>
			{
				App.MeridianApi.SendStats(App.Settings.Guid, App.Settings.TrackCount, App.Settings.ArtistCount, NowPlayingEnabled);
				// Stamped only after the API call returns, within the same delegate.
				App.Settings.StatsLastSend = DateTime.Now;
				App.Settings.TrackCount = 0;
				App.Settings.ArtistCount = 0;
			});
		}
	}
}
