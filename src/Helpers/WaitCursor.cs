/*
 * Shows the wait cursor app-wide for the life of a using block, then restores whatever override
 * cursor was set before.
 */
using System;
using System.Windows.Input;

namespace LaunchPortal.Helpers {
    public class WaitCursor : IDisposable 	{
		private Cursor _previousCursor;

		public WaitCursor() {
			try {
				_previousCursor = Mouse.OverrideCursor;
				Mouse.OverrideCursor = Cursors.Wait;
			} catch (Exception) {
			}
		}

		public void Dispose() {
			try {
				Mouse.OverrideCursor = _previousCursor;
			} catch (Exception) {
			}
		}
}
}
