/*
 * Opens a button's context menu to the button's left when the button is clicked, and tracks
 * whether the menu is open. The click handler also receives clicks already marked handled. While
 * the menu is open, further clicks do nothing. A Closed handler, added each time the menu opens,
 * clears the flag and removes itself.
 */
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;

namespace LaunchPortal.Behaviours
{
    public class SwitchUserButtonBehavior : Behavior<Button>
    {
        /// <summary>
        /// Counts the Closed handlers added by clicks and not yet removed by a close.
        /// </summary>
        long attachedCount;
        private bool isContextMenuOpen;
        
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.AddHandler(ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(AssociatedObject_Click), true);
        }

        private void AssociatedObject_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.ContextMenu != null &&
                !isContextMenuOpen)
            {
                // The open flag keeps a second Closed handler from being added while the menu is
                // still open.
                button.ContextMenu.AddHandler(ContextMenu.ClosedEvent, new System.Windows.RoutedEventHandler(ContextMenu_Closed), true);
                //Thread-safe alternative to attachedCount += 1;
                Interlocked.Increment(ref attachedCount);
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Left;
                button.ContextMenu.IsOpen = true;
                isContextMenuOpen = true;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            AssociatedObject.RemoveHandler(ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(AssociatedObject_Click));
        }

        private void ContextMenu_Closed(object sender, System.Windows.RoutedEventArgs e)
        {
            isContextMenuOpen = false;
            if (sender is ContextMenu menu)
            {
                menu.RemoveHandler(ContextMenu.ClosedEvent, new System.Windows.RoutedEventHandler(ContextMenu_Closed));
                //Thread-safe alternative to attachedCount -= 1
                Interlocked.Decrement(ref attachedCount);
            }
        }
    }
}
