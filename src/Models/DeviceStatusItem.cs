/*
 * Represents one device's status for display. Assigning Status notifies both Status and the
 * derived StatusText, which maps Normal and Abnormal to their labels and every other value to the
 * unknown label. The two match-string lists start empty, so they are non-null until replaced.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace CyviRio.Models
{
    public class DeviceStatusItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property with no notification, so changing it after binding does not update
        /// the view.
        /// </summary>
        public string DisplayName { get; set; }

        public List<string> NormalMatchStrings { get; set; } = new List<string>();
        public List<string> AbnormalMatchStrings { get; set; } = new List<string>();

        private DeviceStatusEnum _status = DeviceStatusEnum.Unknown;
        public DeviceStatusEnum Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged("Status");
                // StatusText has no setter and no backing field of its own, so it must be
                // announced here or bound views keep showing the old label.
                OnPropertyChanged("StatusText");
            }
        }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case DeviceStatusEnum.Normal:
                        return "正常";
                    case DeviceStatusEnum.Abnormal:
                        return "异常";
                    // Covers Unknown, which is also the starting status, and any other enum value.
                    default:
                        return "未知";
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
