/*
 * Wraps a NodeData for binding and sets IsPMType when the node's display name equals one of four
 * monitor display-name keys.
 */
using LaunchPortal.Nodes;
using LaunchPortal.Views;

namespace LaunchPortal.ViewModels
{
	public class Node_ViewModel : ViewModelBase
    {
		public NodeData NodeData { get; }

		private bool isPMType=false;

		public bool IsPMType
		{
			get { return isPMType; }
			set { 
				isPMType = value;
				OnPropertyChanged();
			}
		}

        #region Construction functions.
        public Node_ViewModel(NodeData data)
		{
			NodeData = data;

			if (NodeData.DisplayName == "DisplayName_PatientMonitor" || NodeData.DisplayName == "DisplayName_DefibMonitor" || NodeData.DisplayName == "DisplayName_EFMMonitor" || NodeData.DisplayName == "DisplayName_AEDMonitor")
			{
				// Goes through the property so OnPropertyChanged fires; the constructor only ever
				// sets true, and otherwise the field stays false.
				IsPMType = true;
			}			
		}
		#endregion
	}
}
