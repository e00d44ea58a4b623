/*
 * Infers which edge of the primary screen holds the taskbar by comparing the working area with the
 * full screen bounds.
 */
using System.Windows.Forms;

namespace Meridian.Helpers
{
	public static class TaskbarHelper
	{
		/// <summary>
		/// Get task bar position
		/// </summary>
		/// <returns>Task bar position</returns>
		public static TaskbarPosition GetTaskBarLocation() {
			TaskbarPosition location = TaskbarPosition.Bottom;
			// Same widths mean a horizontal taskbar: Top if the working area starts below zero,
			// else Bottom, which also covers no taskbar.
			bool full = ( Screen.PrimaryScreen.WorkingArea.Width == Screen.PrimaryScreen.Bounds.Width );
			if( full ) {
				if( Screen.PrimaryScreen.WorkingArea.Top > 0 )
					location = TaskbarPosition.Top;
			}
			else {
				// A narrower working area means a vertical taskbar.
				if( Screen.PrimaryScreen.WorkingArea.Left > 0 )
					location = TaskbarPosition.Left;
				else
					location = TaskbarPosition.Right;
			}
			return location;
		}
	}
}
