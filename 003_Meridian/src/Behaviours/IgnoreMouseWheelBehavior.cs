/*
 * Swallows mouse wheel input meant for the attached element and re-raises it as a bubbling
 * MouseWheel event from that element. This lets ancestors, such as an enclosing scroll viewer,
 * still scroll.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Meridian.Behaviours
{
	public sealed class IgnoreMouseWheelBehavior : Behavior<UIElement>
	{
		protected override void OnAttached() {
			base.OnAttached();
			AssociatedObject.PreviewMouseWheel += AssociatedObjectPreviewMouseWheel;
		}
		
		protected override void OnDetaching() {
			AssociatedObject.PreviewMouseWheel -= AssociatedObjectPreviewMouseWheel;
			base.OnDetaching();
		}

		private void AssociatedObjectPreviewMouseWheel( object sender, MouseWheelEventArgs e ) {
			e.Handled = true;

			// A fresh args object is needed because the original is already marked handled and
			// belongs to the preview event.
			var mouseWheelEventArgs = new MouseWheelEventArgs( e.MouseDevice, e.Timestamp, e.Delta ) {
				RoutedEvent = UIElement.MouseWheelEvent
			};
			AssociatedObject.RaiseEvent( mouseWheelEventArgs );
		}
	}
}
