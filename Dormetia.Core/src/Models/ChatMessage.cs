/*
 * Chat message view model that raises PropertyChanged so bound views can follow edits, collapse
 * state, agent and subtitle labels, and text revealed one character at a time. Each setter
 * notifies only when the value actually changes. Setters whose property feeds a computed flag also
 * notify for that flag, because computed properties have no setter of their own to notify.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel; // Benötigt für INotifyPropertyChanged und PropertyChangedEventHandler
using System.Text; // Added for StringBuilder
using System.Threading.Tasks; // Added for Task and Task.Delay
using AdaptiveCards;

namespace Dormetia.Core.Models
{
    public class ChatMessage : INotifyPropertyChanged
    {
        private string _text;
        private bool _editing;
        private string _agentName; // Neu
        private bool _isToolCallIndicator; // Neu
        public int MessageId { get; set; }
        public MessageFrom MessageFrom { get; set; }

        public string Text
        {
            get { return _text; }
            set
            {
                // Skipping equal values avoids redundant notifications. IsLongMessage is raised
                // too because it is computed from _text.
                if (_text != value)
                {
                    _text = value;
                    OnPropertyChanged(nameof(Text));
                    // NEU: Benachrichtige, dass sich die Eigenschaft zur Längenprüfung geändert haben könnte.
                    OnPropertyChanged(nameof(IsLongMessage));
                }
            }
        }
        public string Alignment { get; set; }

        public bool Editing
        {
            get { return _editing; }
            set
            {
                if (_editing != value)
                {
                    _editing = value;
                    OnPropertyChanged(nameof(Editing));
                }
            }
        }

        /// <summary>
        /// Only messages from the user can be edited; all other senders give false.
        /// </summary>
        public bool Editable => MessageFrom == MessageFrom.User;

        public string AgentName
        {
            get { return _agentName; }
            set
            {
                if (_agentName != value)
                {
                    _agentName = value;
                    OnPropertyChanged(nameof(AgentName));
                    // HasAgentName is computed from _agentName, so it is notified here; otherwise
                    // bindings would keep a stale value.
                    OnPropertyChanged(nameof(HasAgentName));
                }
            }
        }

        public bool HasAgentName => !string.IsNullOrEmpty(_agentName);

        public bool IsToolCallIndicator
        {
            get { return _isToolCallIndicator; }
            set
            {
                if (_isToolCallIndicator != value)
                {
                    _isToolCallIndicator = value;
                    OnPropertyChanged(nameof(IsToolCallIndicator));
                }
            }
        }

        private string _subtitle;
        public string Subtitle
        {
            get { return _subtitle; }
            set
            {
                if (_subtitle != value)
                {
                    _subtitle = value;
                    OnPropertyChanged(nameof(Subtitle));
                    // HasSubtitle depends on _subtitle, so it is raised with Subtitle.
                    OnPropertyChanged(nameof(HasSubtitle));
                }
            }
        }

        public bool HasSubtitle => !string.IsNullOrEmpty(_subtitle);

        /// <summary>
        /// Formatted as day.month.year and 24-hour time. It is computed on each read, and changing
        /// SentAt raises no notification for it.
        /// </summary>
        public string TimestampText => SentAt.ToString("dd.MM.yyyy HH:mm");
        public DateTime SentAt { get; set; } = DateTime.Now;

        // NEU: Eigenschaft, um den Zustand der langen Nachricht zu verwalten
        private bool _isCollapsed = true;
        /// <summary>
        /// Starts collapsed (true), so a message longer than 800 characters is shown folded until a
        /// view sets this to false.
        /// </summary>
        public bool IsCollapsed
        {
            get { return _isCollapsed; }
            set
            {
                if (_isCollapsed != value)
                {
                    _isCollapsed = value;
                    OnPropertyChanged(nameof(IsCollapsed));
                }
            }
        }

        // NEU: Eigenschaft, um zu prüfen, ob eine Nachricht lang genug ist, um einklappbar zu sein
        public bool IsLongMessage => (_text?.Length ?? 0) > 800;

        // NEU: Eigenschaft, um anzuzeigen, ob die Nachricht einen Bezug zur Wissensdatenbank hat
        private bool _isKnowledgeRelevant;
        public bool IsKnowledgeRelevant
        {
            get { return _isKnowledgeRelevant; }
            set
            {
                if (_isKnowledgeRelevant != value)
                {
                    _isKnowledgeRelevant = value;
                    OnPropertyChanged(nameof(IsKnowledgeRelevant));
                }
            }
        }

        public IEnumerable<AdaptiveCard> Attachments { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no subscribers, PropertyChanged is null and the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // NEU: Methode für den Tippeffekt
        public async Task DisplayTextWithTypingEffect(string fullText)
        {
            // Each pass sets Text to the next longer prefix. For "Hi", Text becomes "H" and then
            // "Hi". The setter raises Text and IsLongMessage, and the explicit call raises Text a
            // second time. The text appears after at least one 5 ms delay per character, so 200
            // characters take at least about one second. An empty fullText leaves Text unchanged.
            // A null fullText makes the foreach throw.
            var tempText = new StringBuilder();
            foreach (char c in fullText)
            {
                tempText.Append(c);
                Text = tempText.ToString(); // Dies löst PropertyChanged aus
                OnPropertyChanged(nameof(Text));
                await Task.Delay(5); // Verzögerung zwischen den Zeichen, anpassbar für Geschwindigkeit
            }
        }
    }
}
