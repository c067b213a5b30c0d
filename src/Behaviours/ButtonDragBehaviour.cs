/*
 * Remembers where the left button went down on an element. If the button is still held over a
 * Button and the pointer has moved more than 5 units from that point on either axis, the Button's
 * mouse capture is released, so the drag continues without the button holding the pointer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LaunchPortal.Behaviours
{
    public static class ButtonDragBehaviour
    {
        /// <summary>
        /// Stores the press point in the element's own coordinates, per element. The default is
        /// (0,0).
        /// </summary>
        public static readonly DependencyProperty StartPtProperty = DependencyProperty.RegisterAttached(
            "StartPt",
            typeof(Point),
            typeof (ButtonDragBehaviour),
            new UIPropertyMetadata(new Point())
            );

        public static Point GetStartPt(DependencyObject obj)
        {
            return (Point)obj.GetValue(StartPtProperty);
        }

        public static void SetStartPt(DependencyObject obj, Point value)
        {
            obj.SetValue(StartPtProperty, value);
        }


        static void OnMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
        }


        static void OnPreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            var pt = e.GetPosition(sender as UIElement);
            SetStartPt(sender as DependencyObject, pt);
        }

        static void OnPreviewMouseMove(
            object sender,
            MouseEventArgs e)
        {
            var startPt = GetStartPt(sender as DependencyObject);
            var pt = e.GetPosition(sender as UIElement);

            if (e.LeftButton == MouseButtonState.Pressed && sender is Button)
            {
                var b = sender as Button;
                if (b==null)
                    return;

                // For example, a press at (10,10) and a current point of (12,17) release capture
                // because the Y change of 7 exceeds 5. A current point of (14,14) stays under the
                // threshold on both axes.
                if ((Math.Abs(startPt.X - pt.X) > 5) || (Math.Abs(startPt.Y - pt.Y) > 5))
                {
                    if (b.IsMouseCaptured)  
                    {
                        b.ReleaseMouseCapture();
                    }
                }
            }
        }
        static void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
