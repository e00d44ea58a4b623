using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Input;
using Meridian.Enums;

namespace Meridian
{
	/// <summary>
	/// The user's settings, kept in settings.xml in App.Root.
	/// </summary>
	public class Settings : XmlSerializable
	{
		#region Window

		/// <summary>
		/// -100 means no position has been saved yet.
		/// </summary>
		public double Left { get; set; } = -100;

		public double Top { get; set; } = -100;

		public double Width { get; set; } = 1000;

		public double Height { get; set; } = 650;

		public bool AutoMinimode { get; set; }

		public bool ShowBio { get; set; } = true;

		public bool AddTrayIcon { get; set; }

		#endregion

		#region Playback

		public bool SingleClickPlay { get; set; }

		public bool Shuffle { get; set; }

		public bool Repeat { get; set; }

		/// <summary>
		/// MediaElement volume, 0..1.
		/// </summary>
		public double Volume { get; set; } = 0.5;

		public int FirstLoadItemsCount { get; set; } = 50;

		public int DynamicLoadItemsCount { get; set; } = 25;

		public List<string> SearchHistory { get; set; } = new List<string>();

		public List<string> PinnedGroups { get; set; } = new List<string>();

		#endregion

		#region Hotkeys

		public ModifierKeys NextHotKeyModifier { get; set; } = ModifierKeys.Control | ModifierKeys.Alt;

		public Keys NextHotKey { get; set; } = Keys.Right;

		public ModifierKeys PrevHotKeyModifier { get; set; } = ModifierKeys.Control | ModifierKeys.Alt;

		public Keys PrevHotKey { get; set; } = Keys.Left;

		public ModifierKeys PlayPauseHotKeyModifier { get; set; } = ModifierKeys.Control | ModifierKeys.Alt;

		public Keys PlayPauseHotKey { get; set; } = Keys.Space;

		public ModifierKeys ShowHideHotKeyModifier { get; set; } = ModifierKeys.Control | ModifierKeys.Alt;

		public Keys ShowHideHotKey { get; set; } = Keys.Up;

		#endregion

		#region Account

		public string AccessToken { get; set; }

		public DateTime ExpirationDate { get; set; } = DateTime.MinValue;

		/// <summary>
		/// The VK user id the saved token belongs to.
		/// </summary>
		public string UserId { get; set; }

		#endregion

		#region Services

		public bool CheckUpdates { get; set; } = true;

		/// <summary>
		/// Who may see the now playing track (sent with MeridianApi.SetPlayNow).
		/// </summary>
		public Privacy Privacy { get; set; } = Privacy.Allow;

		public bool SendStats { get; set; } = true;

		/// <summary>
		/// Identifies this installation in the statistics.
		/// </summary>
		public string Guid { get; set; } = System.Guid.NewGuid().ToString();

		public DateTime StatsLastSend { get; set; } = DateTime.MinValue;

		public int TrackCount { get; set; }

		public int ArtistCount { get; set; }

		#endregion
	}
}
