/*
 * Represents one help topic with a Markdown file path, its content and child topics in Items,
 * forming a tree. No setter raises PropertyChanged, and Items stays null until assigned.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dormetia.Core.Models
{
    public class HelpItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string Name { get; set; }
        public string MdFilePath { get; set; }
        public string Contant { get; set; }
        public bool Expanded { get; set; }

        private List<HelpItem> _items;
        public List<HelpItem> Items
        {
            get => _items;
            set
            {
                _items = value;
            }
        }
    }
}
