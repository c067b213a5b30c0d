/*
 * Turns pointer drags into scrolling on elements with UseDragToScroll set. While the left button
 * is held, each move scrolls every ScrollViewer under the pointer by the step between the last two
 * recorded points. A quick mouse flick on release hands a velocity to AutoScrollManager. Touch
 * events only set a flag that suppresses that flick. A touch press and a held-button move pass the
 * first ScrollViewer found near the element's top-left corner to AutoScrollManager. The press
 * time, press position and hit-test results are static and shared by every attached element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LaunchPortal.Behaviours
{
    public static class DragBehavior
    {

        /// <summary>
        /// Set by any touch event and cleared at the end of each left-button release, so only a
        /// release in a gesture where touch was seen skips the flick.
        /// </summary>
        private static bool touchCapabilityDetected = false;
        public static readonly DependencyProperty UseDragToScrollProperty = DependencyProperty.RegisterAttached
            (
              "UseDragToScroll",
              typeof(bool),
              typeof(DragBehavior),
              new UIPropertyMetadata(false, OnUseDragToScrollPropertyChanged)
            );

        public static void SetUseDragToScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(UseDragToScrollProperty, value);
        }

        /// <summary>
        /// Holds the points recorded since the last press. Moves scroll only while this track is
        /// non-empty.
        /// </summary>
        public static readonly DependencyProperty DragTrackProperty = DependencyProperty.RegisterAttached
            (
              "DragTrack",
              typeof(List<Point>),
              typeof(DragBehavior),
              new UIPropertyMetadata(new List<Point>())
            );

        private static List<Point> GetDragTrack(DependencyObject obj)
        {
            return (List<Point>)obj.GetValue(DragTrackProperty);
        }

        /// <summary>
        /// Multiplies the flick velocity per axis. The default (1,1) keeps the raw pointer speed.
        /// </summary>
        public static readonly DependencyProperty DragSpeedProperty = DependencyProperty.RegisterAttached
            (
              "DragSpeed",
              typeof(Point),
              typeof(DragBehavior),
              new UIPropertyMetadata(new Point(1, 1))
            );

        private static Point GetDragSpeed(DependencyObject obj)
        {
            return (Point)obj.GetValue(DragSpeedProperty);
        }

        public static readonly DependencyProperty DragFrictionProperty = DependencyProperty.RegisterAttached
          (
              "DragFriction",
              typeof(double),
              typeof(DragBehavior),
              new UIPropertyMetadata(0.1)
          );

        private static double GetDragFriction(DependencyObject obj)
        {
            return (double)obj.GetValue(DragFrictionProperty);
        }


        /// <summary>
        /// Shared across elements, so a flick is always measured from the most recent press
        /// anywhere.
        /// </summary>
        static DateTime mouseDownTime = DateTime.MinValue;
        static Point mouseDownPosition = new Point();

        static void OnUseDragToScrollPropertyChanged
            (
            DependencyObject dpo,
            DependencyPropertyChangedEventArgs args
            )
        {
            var element = dpo as FrameworkElement;
            if (element != null)
            {
                // Both branches touch the same eight handlers, so switching the property off
                // undoes switching it on.
                if ((bool)args.NewValue)
                {
                    // Each element gets its own track; the metadata's default list is shared.
                    element.SetValue(DragTrackProperty, new List<Point>());
                    element.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
                    element.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
                    element.PreviewMouseMove += OnPreviewMouseMove;

                    element.MouseEnter += OnMouseEnter;
                    element.MouseLeave += OnMouseLeave;

                    element.PreviewTouchDown += OnPreviewTouchDown;
                    element.PreviewTouchUp += OnPreviewTouchUp;
                    element.PreviewTouchMove += OnPreviewTouchMove;

                }
                else
                {
                    element.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                    element.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
                    element.PreviewMouseMove -= OnPreviewMouseMove;

                    element.MouseEnter -= OnMouseEnter;
                    element.MouseLeave -= OnMouseLeave;

                    element.PreviewTouchDown -= OnPreviewTouchDown;
                    element.PreviewTouchUp -= OnPreviewTouchUp;
                    element.PreviewTouchMove -= OnPreviewTouchMove;
                }
            }
        }

        private static void OnPreviewTouchMove(object sender, TouchEventArgs e)
        {
            touchCapabilityDetected = true;
        }

        private static void OnPreviewTouchUp(object sender, TouchEventArgs e)
        {
            touchCapabilityDetected = true;
        }

        private static void OnPreviewTouchDown(object sender, TouchEventArgs e)
        {
            touchCapabilityDetected = true;

            _scrollViewers.Clear();

            // Hit-tests at (1,1) in the sender's coordinates and passes the first ScrollViewer
            // found to ClearScrolling.
            VisualTreeHelper.HitTest(
                (Visual)sender,
                null,
                new HitTestResultCallback(FindScrollViewers),
                new PointHitTestParameters(new Point(1, 1))
            );

            if (_scrollViewers.Count > 0)
            {
                AutoScrollManager.ClearScrolling(_scrollViewers[0] as ScrollViewer);
            }
        }

        static void OnMouseEnter
            (
            object sender,
            MouseEventArgs e
            )
        {
            var track = GetDragTrack(sender as DependencyObject);

            // Re-entering with the button up empties the track, so a drag that was released
            // outside the element does not resume on the next move.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                track.Clear();
            }
        }

        static void OnMouseLeave
            (
            object sender,
            MouseEventArgs e
            )
        {
        }

        static void OnPreviewMouseMove
            (
            object sender,
            MouseEventArgs e
            )
        {
            var pt = e.GetPosition(sender as UIElement);

            OnPreviewMove(sender, pt);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _scrollViewers.Clear();

                VisualTreeHelper.HitTest(
                    (Visual)sender,
                    null,
                    new HitTestResultCallback(FindScrollViewers),
                    new PointHitTestParameters(new Point(1, 1))
                );

                if (_scrollViewers.Count > 0)
                {
                    AutoScrollManager.RemoveAutoScroll(_scrollViewers[0] as ScrollViewer);
                }
            }
        }

        static void OnPreviewMouseLeftButtonUp
            (
            object sender,
            MouseButtonEventArgs e
            )
        {
            var track = GetDragTrack(sender as DependencyObject);
            // Emptying the track stops further moves from scrolling until the next press.
            track.Clear();

            if (!touchCapabilityDetected)
            {
                _scrollViewers.Clear();

                VisualTreeHelper.HitTest(
                    (Visual)sender,
                    null,
                    new HitTestResultCallback(FindScrollViewers),
                    new PointHitTestParameters(new Point(1, 1))
                );

                if (_scrollViewers.Count > 0)
                {
                    var endPt = e.GetPosition(sender as UIElement);
                    var elapsed = DateTime.Now - mouseDownTime;
                    var distance = Math.Abs(endPt.X - mouseDownPosition.X) + Math.Abs(endPt.Y - mouseDownPosition.Y);

                    // A flick needs less than 250 ms since the press and more than 10 units of
                    // summed X and Y movement. For example, a press at (100,200), a release at
                    // (40,200) after 100 ms and a speed of (1,1) give distance 60 and velocity
                    // (600, 0). The sign is flipped relative to the pointer's movement.
                    if ((elapsed.TotalMilliseconds < 250) &&
                        (distance > 10))
                    {
                        Point dragSpeed = GetDragSpeed(sender as DependencyObject);

                        AutoScrollManager.AddAutoScroll(
                              _scrollViewers[0] as ScrollViewer,
                              new Point(
                                  -(endPt.X - mouseDownPosition.X) * dragSpeed.X * 1000 / elapsed.TotalMilliseconds,
                                  -(endPt.Y - mouseDownPosition.Y) * dragSpeed.Y * 1000 / elapsed.TotalMilliseconds),
                              GetDragFriction(sender as DependencyObject)
                              );
                    }
                }
            }

            touchCapabilityDetected = false;
        }

        static void OnPreviewMouseLeftButtonDown
            (
            object sender,
            MouseButtonEventArgs e
            )
        {
            var track = GetDragTrack(sender as DependencyObject);
            track.Clear();
            // The press point seeds the track, so only drags that began on this element scroll it.
            track.Add(e.GetPosition(sender as UIElement));

            mouseDownPosition = e.GetPosition(sender as UIElement);
            mouseDownTime = DateTime.Now;
        }

        /// <summary>
        /// Appends the point, then scrolls each ScrollViewer under it by the previous point minus
        /// the current one. For example, moving from (50,100) to (50,80) raises the vertical offset
        /// by 20.
        /// </summary>
        static void OnPreviewMove(
            object sender,
            Point pt
            )
        {
            var track = GetDragTrack(sender as DependencyObject);
            if (track.Count > 0)
            {
                track.Add(pt);

                _scrollViewers.Clear();

                VisualTreeHelper.HitTest(
                    (Visual)sender,
                    null,
                    new HitTestResultCallback(FindScrollViewers),
                    new PointHitTestParameters(pt)
                );

                for (int i = 0; i < _scrollViewers.Count; ++i)
                {
                    var sv = _scrollViewers[i] as ScrollViewer;
                    if (track.Count > 1)
                    {
                        var ptLast = track[track.Count - 2];
                        var ptNow = track[track.Count - 1];

                        sv.ScrollToVerticalOffset(sv.VerticalOffset + ptLast.Y - ptNow.Y);
                        sv.ScrollToHorizontalOffset(sv.HorizontalOffset + ptLast.X - ptNow.X);
                    }
                }
            }
        }

        /// <summary>
        /// Reused by every handler. Each hit test clears it first, and only FindScrollViewers fills
        /// it.
        /// </summary>
        static List<DependencyObject> _scrollViewers = new List<DependencyObject>();

        /// <summary>
        /// Matches only the exact ScrollViewer type, so subclasses are skipped. It continues after
        /// a match, so every nested viewer under the point is collected.
        /// </summary>
        public static HitTestResultBehavior FindScrollViewers(HitTestResult result)
        {
            if (result.VisualHit.GetType() == typeof(ScrollViewer))
            {
                _scrollViewers.Add(result.VisualHit);
            }
            return HitTestResultBehavior.Continue;
        }
    }
}
