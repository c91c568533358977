/*
 * Holds input and result values for two voltage readings and two fuel readings as bindable
 * properties. Each setter stores its value and then raises PropertyChanged through
 * OnPropertyChanged. The constructor zeroes all eight values through their setters.
 * GetCuverDataConfig does not use that state: it builds a fresh one-entry list of
 * CommunicateConfig on each call.
 */
using System.Collections.Generic;

namespace CyviRio.Models
{
    class Classfigure : System.ComponentModel.INotifyPropertyChanged
    {
        #region 传感器 1
        private double volInput_1st;
        public double VolInput_1st
        {
            get { return volInput_1st; }
            // Setters in this class store the value and raise a notification on every assignment,
            // even when the value is unchanged, so listeners can receive repeated notifications
            // carrying the same value.
            set
            {
                volInput_1st = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("volInput_1st"));
            }
        }
        /// <summary>
        /// Results are held as int while inputs are double, so a caller assigning a fractional
        /// result needs an explicit conversion, which drops the fraction.
        /// </summary>
        private int volResult_1st;
        public int VolResult_1st
        {
            get { return volResult_1st; }
            set
            {
                volResult_1st = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("volResult_1st"));

            }
        }
        #endregion

        #region 传感器 2
        private double volInput_2nd;
        public double VolInput_2nd
        {
            get { return volInput_2nd; }
            set
            {
                volInput_2nd = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("volInput_2nd"));
            }
        }
        private int volResult_2nd;
        public int VolResult_2nd
        {
            get { return volResult_2nd; }
            set
            {
                volResult_2nd = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("volResult_2nd"));
            }
        }
        #endregion
        #region 传感器 1
        private double fuelInput_1st;
        public double FuelInput_1st
        {
            get { return fuelInput_1st; }
            set
            {
                fuelInput_1st = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("fuelInput_1st"));
            }
        }

        private int fuelResult_1st;
        public int FuelResult_1st
        {
            get { return fuelResult_1st; }
            set
            {
                fuelResult_1st = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("fuelResult_1st"));
            }
        }
        #endregion

        #region 传感器 2
        private double fuelInput_2nd;

        public double FuelInput_2nd
        {
            get { return fuelInput_2nd; }
            set
            {
                fuelInput_2nd = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("fuelInput_2nd"));
            }
        }

        private int fuelResult_2nd;
        public int FuelResult_2nd
        {
            get { return fuelResult_2nd; }
            set
            {
                fuelResult_2nd = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("fuelResult_2nd"));
            }
        }
        #endregion
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This method is public, so outside code can raise a notification with any name. The null
        /// check skips raising when nobody has subscribed, and that is always the case while the
        /// constructor runs.
        /// </summary>
        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)   //避免未赋值时访问报错
            {
                PropertyChanged(this, e);
            }
        }
        /// <summary>
        /// Assigns through the properties rather than the fields, so each assignment passes through
        /// OnPropertyChanged. Since no subscriber can exist yet, the net effect is only to set
        /// values that are already zero by default.
        /// </summary>
        public Classfigure()
        {
            VolInput_1st = 0;
            VolResult_1st = 0;

            VolInput_2nd = 0;
            VolResult_2nd = 0;

            FuelInput_1st = 0;
            FuelResult_1st = 0;

            FuelInput_2nd = 0;
            FuelResult_2nd = 0;
        }

        /// <summary>
        /// Returns a new list on every call, so a caller may modify it without affecting later
        /// calls. The single entry asks for Count 1 starting at Address 185, tagged with ID 1 and
        /// DataType "int".
        /// </summary>
        public List<CommunicateConfig> GetCuverDataConfig()
        {
            List<CommunicateConfig> configs = new List<CommunicateConfig>()
            {
                new CommunicateConfig() { Address = 185, Count = 1, Name = "电瓶电压ad采样值", ID = 1,DataType="int" },
            };
            return configs;
        }
    }

}
