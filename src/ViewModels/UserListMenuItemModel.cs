/*
 * A bindable menu entry for one user, holding a name, an id and whether its delete button is
 * shown. Each property setter stores the new value and raises PropertyChanged with that property's
 * name, so bound controls refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LaunchPortal.ViewModels
{
    public class UserListMenuItemModel : INotifyPropertyChanged
    {
        private bool _deleteUserVisibility;
        public bool DeleteUserVisibility
        {
            get { return _deleteUserVisibility; }
            set
            {
                _deleteUserVisibility = value;
                this.OnPropertyChanged("DeleteUserVisibility");
            }
        }

        private string _userName = "";
        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                this.OnPropertyChanged("UserName");
            }
        }

        public string _UserId = "";
        public string UserId
        {
            get { return _UserId; }
            set
            {
                _UserId = value;
                this.OnPropertyChanged("UserId");
            }
        }

        /// <summary>
        /// Name and id are written straight to their backing fields. DeleteUserVisibility goes
        /// through its setter, but no handler can be attached yet, so its change event reaches no
        /// one.
        /// </summary>
        public UserListMenuItemModel(bool deleteButtonVisibility, string _userId, string _userName = "")
        {
            this._userName = _userName;
            _UserId = _userId;
            this.DeleteUserVisibility = deleteButtonVisibility;

        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When no handler is attached, this does nothing. The name passed in must match a property
        /// name exactly, or bindings will not refresh.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
