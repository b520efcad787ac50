using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaldeDor.ViewModel
{
    /// <summary>
    /// The XML node selected in the XML editor's tree, with the editor's callback that creates new
    /// nodes.
    /// </summary>
    public class SelectedElementViewModel : ObservableObject
    {
        public SelectedElementViewModel(XmlNode? dataModel)
        {
            DataModel = dataModel;
        }

        public XmlNode? DataModel { get; }

        public Func<XmlNodeType, XmlNode>? AddXmlNode { get; set; }
    }
}
