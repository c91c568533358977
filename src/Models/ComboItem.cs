/*
 * A text and value pair for list controls that notifies listeners whenever Text or Value is
 * assigned, even when the new value equals the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CyviRio.Models
{
    public class ComboItem : INotifyPropertyChanged
    {
        private string _text;
        private object _value;

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                OnPropertyChanged("Text");
            }
        }

        public object Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        /// <summary>
        /// Controls that display an item's string form show Text here, and a null Text makes this
        /// return null.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
