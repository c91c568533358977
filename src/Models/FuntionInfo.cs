/*
 * Pairs a GatewayFunc flag with a display name and a checked state. Only IsCheck raises
 * PropertyChanged, so changes to BitFlag or ShowName after binding are not pushed to views.
 */
namespace CyviRio.Models
{
    public class FuntionInfo : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isCheck;
        public GatewayFunc BitFlag { get; set; }
        public string ShowName { get; set; }
        public bool IsCheck
        {
            get { return _isCheck; }
            set
            {
                _isCheck = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsCheck"));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)   //避免未赋值时访问报错
            {
                PropertyChanged(this, e);
            }
        }

    }
}
