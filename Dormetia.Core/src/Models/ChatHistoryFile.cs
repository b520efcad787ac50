/*
 * Describes a saved chat history file and its solution; Name notifies on change, while IsSelected
 * notifies only through SetIsSelected.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Dormetia.Core.Models
{
    public class ChatHistoryFile : INotifyPropertyChanged
    {
        private string _name;
        public string FileName { get; set; }
        public string FullFileName { get; set; }
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        public string MainSolutionPath { get; set; }
        public string MainSolutionName { get; set; }
        public bool IsSelected { get; set; }
        public DateTime LastModified { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Raises the IsSelected notification even when the value is unchanged, and has no await,
        /// so it completes synchronously. Assigning IsSelected directly raises nothing.
        /// </summary>
        public async Task SetIsSelected(bool selected)
        {
            IsSelected = selected;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
