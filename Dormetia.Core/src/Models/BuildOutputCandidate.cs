/*
 * Holds one candidate output file of a build with its selected metadata XML and root attributes;
 * only IsSelected raises change notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dormetia.Core.Models
{
    public class BuildOutputCandidate : INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to true, so each candidate starts selected; the setter notifies only on an
        /// actual change.
        /// </summary>
        private bool _isSelected = true;
        public string FileName { get; set; }
        public string SelectedMetadataXml { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
        }
        public IDictionary<string,string> RootAttributes { get; set; } = new Dictionary<string,string>();
        public event PropertyChangedEventHandler PropertyChanged;
    }

}
