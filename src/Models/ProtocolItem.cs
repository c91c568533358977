/*
 * Holds an indexed address and length pair whose Address and Length setters raise PropertyChanged
 * only when the new value differs, while Index is a plain property with no notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CyviRio.Models
{
    /// <summary>
    /// 协议项实体
    /// </summary>
    public class ProtocolItem : INotifyPropertyChanged
    {
        /// <summary>
        /// 序号
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Modbus 地址
        /// </summary>
        private ushort _address;
        public ushort Address
        {
            get => _address;
            set
            {
                // Comparing first avoids redundant notifications; for example, setting Address to
                // 40 twice raises only one event.
                if (_address != value)
                {
                    _address = value;
                    OnPropertyChanged("Address");
                }
            }
        }

        /// <summary>
        /// 长度
        /// </summary>
        private ushort _length;
        /// <summary>
        /// Stored as ushort like Address, so both values range from 0 to 65535 and a larger value
        /// cannot be assigned without an explicit conversion.
        /// </summary>
        public ushort Length
        {
            get => _length;
            set
            {
                if (_length != value)
                {
                    _length = value;
                    OnPropertyChanged("Length");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
