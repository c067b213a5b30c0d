/*
 * A launcher node that opens a modal editor window on click, with its view model either passed in
 * or found by reflection. If none is passed in, the constructor searches the calling assembly for
 * a type named after the node's type data plus "_ViewModel", creates it and initialises it with
 * the handler and the node image. Click then builds a new window around that view model and shows
 * it as a dialog.
 */
using System;
using LaunchPortal.ViewModels;
using System.Windows;
using LaunchPortal.Views;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace LaunchPortal.Nodes
{
    public class EditorNode : ApplicationNode
    {
        protected Window EditorWindow;
        protected object ViewModel;
        protected IApplicationHandler _handler;

        public EditorNode(NodeData nd, IApplicationHandler handler, LleapEventHubHandlerService lleapEventHubHandlerService, Editor_ViewModel viewModel = null) : base(nd, handler, lleapEventHubHandlerService)
        {
            _handler = handler;
            if (viewModel != null)
            {
                ViewModel = viewModel;
            }
            else
            {
                // The first type whose name matches exactly is used; for example, type data
                // "Video" looks for a type named "Video_ViewModel".
                foreach (var type in System.Reflection.Assembly.GetCallingAssembly().GetTypes())
                {
                    try
                    {
                        if (type.Name.Equals(NodeData.ApplicationNodeTypeData + "_ViewModel"))
                        {
                            ViewModel = Activator.CreateInstance(type);
                            (ViewModel as Editor_ViewModel).Init(handler, nd.Image);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure to create or initialise a candidate is logged and the search
                        // goes on. If no view model is ever set, ViewModel stays null and Click
                        // returns at once.
                        Log.Error(ex, "EditorNode : " + ex.Message);
                    }
                }
            }
        }

        public object GetViewModel()
        {
            return ViewModel;
        }
        public override void Click(object data)
        {
            // In edit mode only the node editor opens. Other editors ignore the click, as does a
            // node whose editor view model was not found.
            if (!(ViewModel is Editor_ViewModel) || EditMode && !(ViewModel is NodeEditor_ViewModel))
                return;
            // The "+" form is built on each click, on the category's current name and the current
            // categories.
            if (ViewModel is NodeEditor_ViewModel addForm && addForm.TargetNode == null && Parent != null)
                ViewModel = new NodeEditor_ViewModel(_handler, Parent.Parent == null, null) { Category = Parent.DisplayName };

            // A new window is built on every click, so its size follows the view model's current
            // Width and Height. Setting Owner to the main window keeps the editor above it.
            EditorWindow = new EditorWindow(_lleapEventHubHandlerService)
            {
                DataContext = ViewModel,
                Width = (ViewModel as Editor_ViewModel).Width,
                Height = (ViewModel as Editor_ViewModel).Height,
                Owner = Application.Current.MainWindow,
                WindowStyle = WindowStyle.ToolWindow

            };
            (ViewModel as Editor_ViewModel).Window = EditorWindow;
            (ViewModel as Editor_ViewModel).OnShow();
            // The window and OnShow are handed to the view model before ShowDialog, because
            // ShowDialog blocks until the editor closes.
            EditorWindow.ShowDialog();
        }
    }
}
