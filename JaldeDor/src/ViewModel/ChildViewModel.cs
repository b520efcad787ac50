/*
 * Wraps one XML node for display in a bound view and lets the view track whether that node is
 * selected, raising a change notification whenever the selection flag is set.
 */
using System.ComponentModel;
using System.Xml;

namespace JaldeDor.ViewModel
{
       
    public class ChildViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public XmlNode DataModel { get; private set; }

        public ChildViewModel(XmlNode childNode)
        {
            this.DataModel = childNode;
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                // Every assignment raises the notification, even when the value is unchanged.
                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }
    }
}
