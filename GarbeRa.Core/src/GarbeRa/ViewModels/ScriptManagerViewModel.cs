/*
 * Holds bindable state for a script list: the scripts, the search text and the active workspace
 * id, each setter raising PropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarbeRa.ViewModels
{
    public class ScriptManagerViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<ScriptItem> _scripts = new ObservableCollection<ScriptItem>();
        /// <summary>
        /// Replacing the collection notifies Scripts; items added or removed notify only through
        /// the collection's own events.
        /// </summary>
        public ObservableCollection<ScriptItem> Scripts { get => _scripts; set { _scripts = value; OnPropertyChanged(); } }

        private string _searchText;
        public string SearchText { get => _searchText; set { _searchText = value; OnPropertyChanged(); } }

        private string _activeWorkspaceId;
        public string ActiveWorkspaceId { get => _activeWorkspaceId; set { _activeWorkspaceId = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, and the event fires even if the
        /// value is unchanged.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
