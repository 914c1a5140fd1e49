/*
 * Holds bindable workspace state: a list of workspace ids and the current user's role, where only
 * the role raises PropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarbeRa.ViewModels
{
    public class WorkspaceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigning a new collection raises no notification, so bound views see only in-place
        /// changes to the current instance.
        /// </summary>
        public ObservableCollection<string> WorkspaceIds { get; set; } = new ObservableCollection<string>();
        private string _currentUserRole;

        public string CurrentUserRole
        {
            get => _currentUserRole;
            set { _currentUserRole = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
