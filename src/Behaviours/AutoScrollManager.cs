using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LaunchPortal.Behaviours {
    public static class AutoScrollManager 	{
		public class AutoScrollItem {
			public Point DragSpeed;
			public double DragFriction;
			public ScrollViewer Element;
		}

		/// <summary>
		/// 20 ms, which is 50 ticks per second.
		/// </summary>
		private static TimeSpan interval = new TimeSpan(0, 0, 0, 0, 20);
		#region fields
		/// <summary>
		/// Timer ticking 50 times per second
		/// </summary>
		private static DispatcherTimer Timer = null;
		/// <summary>
		/// List containing all the drag items
		/// </summary>
		private static List<AutoScrollItem> items = new List<AutoScrollItem>();
		#endregion

		#region public methods
		/// <summary>
		/// Adds auto-scroll behavior to the specified control with the specified drag speed and friction
		/// </summary>
		public static void AddAutoScroll(ScrollViewer sender, Point dragSpeed, double dragFriction) {
			// NaN speeds are rejected before starting the timer.
			if (Double.IsNaN(dragSpeed.X) || Double.IsNaN(dragSpeed.Y)) {
				return;
            }

            if (Timer == null) {
				Timer = new DispatcherTimer();
				Timer.Interval = interval;
				Timer.Tick += Timer_Tick;
				Timer.Start();
			}

			// At most one entry per ScrollViewer; a new flick replaces the old one.
			RemoveAutoScroll(sender);
			lock (items) {
				Timer.Interval = interval;
				AutoScrollItem newItem = new AutoScrollItem();
				newItem.DragFriction = dragFriction;
				newItem.DragSpeed = dragSpeed;
				newItem.Element = sender;
				items.Add(newItem);
			}
		}

		/// <summary>
		/// Clears every item, not just the one for sender.
		/// </summary>
		public static void ClearScrolling(ScrollViewer sender) {
			lock (items) {
				items.Clear();
			}
		}

		/// <summary>
		/// Removes auto-scroll behavior from the specified element
		/// </summary>
		public static void RemoveAutoScroll(ScrollViewer sender) {
			lock (items) {
				foreach (var item in items) {
					if (item.Element.Equals(sender)) {
						items.Remove(item);
						// Returns right after removing so the foreach never goes on over the
						// changed list.
						return;
					}
				}
			}
		}
		#endregion

		#region private methods
		/// <summary>
		/// Event handler for the DispatcherTimer's Tick event
		/// </summary>
		private static void Timer_Tick(object sender, EventArgs e) {
			lock (items) {
				List<AutoScrollItem> itemsToRemove = new List<AutoScrollItem>();

				//scroll all the items, remove those that don't need any more auto-scroll
				foreach (var item in items) {
					if (!Scroll(item)) {
						itemsToRemove.Add(item);
					}
				}

				// Removal happens after the loop because a List cannot change while it is
				// enumerated.
				foreach (var item in itemsToRemove) {
					items.Remove(item);
				}

				// if all the items have had their auto-scroll removed, stop the DispatcherTimer
				if (items.Count == 0) {
					Timer.Tick -= Timer_Tick;
					Timer.Stop();
					Timer = null;
				}
			}
		}

		/// <summary>
		/// Scrolls the ScrollViewer associated with the given item horizontally and/or vertically
		/// </summary>
		private static bool Scroll(AutoScrollItem item) {
			try {
				if (double.IsNaN(item.DragSpeed.X) || double.IsNaN(item.DragSpeed.Y)) {
					return false;
				}

				//item needs some decrements based on its friction
				item.DragSpeed.X = Math.Sign(item.DragSpeed.X) * (Math.Abs(item.DragSpeed.X) - Math.Abs(item.DragSpeed.X) * item.DragFriction);
				item.DragSpeed.Y = Math.Sign(item.DragSpeed.Y) * (Math.Abs(item.DragSpeed.Y) - Math.Abs(item.DragSpeed.Y) * item.DragFriction);
				if (double.IsNaN(item.DragSpeed.X) || double.IsNaN(item.DragSpeed.Y)) {
					return false;
				}

				//the amount of auto-scroll is based on:
				//- the drag-speed (inidicating the direction and strength of the auto-scroll)
				//- the timer interval (relative to a 50 times per second tick)
				double verticalAmount = item.DragSpeed.Y * interval.Milliseconds / 1000;
				item.Element.ScrollToVerticalOffset(item.Element.VerticalOffset + verticalAmount);

				double horizontalAmount = item.DragSpeed.X * interval.Milliseconds / 1000;
				item.Element.ScrollToHorizontalOffset(item.Element.HorizontalOffset + horizontalAmount);


				// Scrolling ends once both axes are under one unit per second.
				if (Math.Abs(item.DragSpeed.X) < 1 && Math.Abs(item.DragSpeed.Y) < 1) { 
					return false;
				}

				return true;
			} catch {
				return false;
			}
		}
		#endregion
	}
}
