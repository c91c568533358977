/*
 * Keeps one device's configuration as bindable properties and converts it to and from a flat array
 * of 16-bit Modbus holding registers, and to and from an HTML page that can be edited in a
 * browser. ParseFromRegisters and ParseProtocolFromRegisters fill the properties and protocol
 * lists from an array that was read. PackToRegisters, PackProtocolToRegisters and the
 * GetWriteConfig_ methods go the other way, and each write item names a start register and its
 * data. Strings take two bytes per register, fractions a whole part plus hundredths, and signed
 * values a leading sign register. The product-function mask lives in the static FuncItems list
 * that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using CyviRio.Codes;
using CyviRio.ViewModels;

namespace CyviRio.Models
{
    #region 1. 前台UI显示模型 ConfigModel
    /// <summary>
    /// Every property setter stores its value and then raises PropertyChanged through
    /// OnPropertyChanged, so ParseFromRegisters and ImportFromHtml update bound controls field by
    /// field as they assign. Register offsets used below are positions in the 400-register
    /// configuration block or, for the upload protocol tables, in the 1306-register block.
    /// </summary>
    public class ConfigModel : INotifyPropertyChanged
    {
        #region 出厂设置默认值构造
        /// <summary>
        /// The defaults are assigned through the public setters, so each one already raises
        /// PropertyChanged and passes through any clamp. Setting ProductFuntion to 0 runs
        /// MaskToCheck on the shared FuncItems. Constructing any new model therefore resets the
        /// checkbox state seen by every instance to Gateway checked and the other three unchecked.
        /// </summary>
        public ConfigModel()
        {
            //加载本地保存的MAC地址
            CurrentIdentifier = ""; //当前标识
            IP = "127.0.0.1";
            Port = 502;
            APN = "";
            RealtimeInvertal = 10000;
            StateInvertal = 10000;
            GPSInvertal = 100;
            BeatInvertal = 30000;
            BauRateConfig = 9600;
            MachineAddress = 1;
            // Both values lie inside the caps their setters apply (5 read attempts, 9999 for the
            // delay), so they are stored unchanged.
            ModbusReadTime = 2;
            ModbusReadDelay = 1000;
            CurveSwitch = 1;
            EtIPSelect = false; // 默认DHCP
            MacPart1 = "00";
            MacPart2 = "E0";
            MacPart3 = "80";
            MacPart4 = "DC";
            MacPart5 = "AB";
            MacPart6 = "A5";
            EtMacAddress = MacPart1 + ":" + MacPart2 + ":" + MacPart3 + ":" + MacPart4 + ":" + MacPart5 + ":" + MacPart6;
            EtStaticIp = "192.168.1.11";
            EtGateWayMask = "255.255.255.0";
            EtGateWayIp = "192.168.1.251";
            EtStaticDNS = "";
            PortConfig = 0;
            SensorConfig = 350;
            ModbusReadDelayTime = 100;
            ModbusPollWaitTime = 100;
            BatteryInvertal = 30;
            Topic = "";
            AccessKey = "";
            SecretKey = "";
            TopicPub = "";
            URL = "";
            ADVoltage = 0;
            VoltageFactor = 1;
            VoltageOffset = 1;
            ADFuel = 0;
            FuelFactor = 0.0;
            FuelOffset = 0.0;
            UserName = "";
            Password = "";
            Networkway = 0;
            Poweronway = 0;
            ProductFuntion = 0;

            // settings.txt is resolved against the process's current directory. Its whole content,
            // including any trailing newline, becomes MacPart6 and replaces the default just set.
            // SaveMacSettings writes this same file. An error reading the file propagates out of
            // the constructor.
            if(File.Exists("settings.txt"))
            {
                MacPart6 = File.ReadAllText("settings.txt");
            }
            // The three lists are created once here. ParseProtocolFromRegisters only clears and
            // refills them in place, so bindings to these instances keep working. The
            // auto-property setters raise no notification if a list is replaced from outside.
            RealtimeProtocolItems = new ObservableCollection<ProtocolItem>();
            AlarmProtocolItems = new ObservableCollection<ProtocolItem>();
            StatusProtocolItems = new ObservableCollection<ProtocolItem>();
        }
        #endregion

        /// <summary>
        /// Entries of the realtime, alarm and status upload tables. PackProtocolToRegisters writes
        /// at most 400, 30 and 20 of them respectively.
        /// </summary>
        public ObservableCollection<ProtocolItem> RealtimeProtocolItems { get; set; }
        public ObservableCollection<ProtocolItem> AlarmProtocolItems { get; set; }
        public ObservableCollection<ProtocolItem> StatusProtocolItems { get; set; }

        private Version versionInfo;
        /// <summary>
        /// Set only by ParseFromRegisters from registers 331 to 333. Nothing here packs it back.
        /// ExportToHtml shows it as plain text without an input, so ImportFromHtml leaves it alone.
        /// </summary>
        public Version VersionInfo
        {
            get { return versionInfo; }
            set
            {
                versionInfo = value;
                OnPropertyChanged(new PropertyChangedEventArgs("VersionInfo"));
            }
        }
        /// <summary>
        /// Keeps the last value assigned, but the getter never returns it. Reads always come from
        /// GetFinalMask over the shared FuncItems.
        /// </summary>
        private int productFuntion;
        /// <summary>
        /// 产品功能
        /// </summary>
        public int ProductFuntion
        {
            // Because the value is rebuilt from FuncItems, toggling a checkbox in the UI changes
            // what this getter returns without any setter call or notification from this class.
            get 
            {
                return GetFinalMask();
            }
            set
            {
                // The field is stored before MaskToCheck runs, and the notification is raised
                // last. A listener that reads ProductFuntion in its handler therefore sees the
                // checkbox state that matches the new mask.
                productFuntion = value;
                MaskToCheck();
                OnPropertyChanged(new PropertyChangedEventArgs("ProductFuntion"));
            }
        }

        //注意下这个是逆向的
        void MaskToCheck()
        {
            // Each item is updated in place. The Gateway item is checked when its bit is clear;
            // every other item is checked when its bit is set. A mask of 0 checks only Gateway.
            // The value Gateway | CanBus unchecks Gateway and checks CanBus.
            GatewayFunc finalMask = (GatewayFunc)productFuntion;
            foreach (var item in FuncItems)
            {
                if (item.BitFlag == GatewayFunc.Gateway)
                    item.IsCheck = (finalMask & item.BitFlag) == 0;
                else
                    item.IsCheck = (finalMask & item.BitFlag) != 0;
            }
         
        }
        /// <summary>
        /// 获取最终功能掩码
        /// </summary>
        public int GetFinalMask()
        {
            // Rebuilds the mask purely from the checkboxes. Every checked item except Gateway
            // contributes its flag, and Gateway contributes its flag only when unchecked. Right
            // after construction, with only Gateway checked, the result is 0. Unchecking Gateway
            // and checking CanBus yields Gateway | CanBus, the inverse of MaskToCheck.
            GatewayFunc finalMask = 0;

            foreach (var item in FuncItems.Where(p => p.IsCheck))
            {
                // Gateway 反向处理
                if (item.BitFlag == GatewayFunc.Gateway)
                    continue;

                finalMask |= item.BitFlag;
            }

            // 单独处理 Gateway
            var gateway = FuncItems.FirstOrDefault(x => x.BitFlag == GatewayFunc.Gateway);
            if (gateway != null && !gateway.IsCheck)
            {
                finalMask |= GatewayFunc.Gateway;
            }

            return (int)finalMask;
        }
        #region 以太网IP选择取反
         /// <summary>
         /// Kept as the inverse of EtIPSelect only by ParseFromRegisters. The constructor and
         /// ImportFromHtml set EtIPSelect without touching this property.
         /// </summary>
         private bool notetIPSelect;
        public bool NotEtIPSelect
        {
            get { return notetIPSelect; }
            set
            {
                notetIPSelect = value;
                OnPropertyChanged(new PropertyChangedEventArgs("notetIPSelect"));
            }
        }
        #endregion
        #region 控制器地址
        /// <summary>
        /// None of the register, write-item or HTML methods in this class read or write this value.
        /// It is only held here for binding.
        /// </summary>
        private int controllerAddress;
        /// <summary>
        /// 控制器地址 0:ECU1 250:ECU2 251:ECU3 252:ECU4 253:ECU5 254:ECU6
        /// </summary>
        public int ControllerAddress
        {
            get { return controllerAddress; }
            set
            {
                controllerAddress = value;
                OnPropertyChanged(new PropertyChangedEventArgs("controllerAddress"));
            }
        }
        #endregion
        #region 云猫标识号（唯一标识）
        /// <summary>
        /// Occupies registers 0 to 9, which is twenty bytes of text. PackToRegisters and
        /// ParseFromRegisters also use it to build and strip the suffix on TopicPub, so it must
        /// hold the device's value before TopicPub is packed or parsed. ParseFromRegisters assigns
        /// it first, which that step needs.
        /// </summary>
        private string currentIdentifier;
        /// <summary>
        /// 云猫标识号（唯一标识registers0-9）
        /// </summary>
        public string CurrentIdentifier
        {
            get { return currentIdentifier; }
            set
            {
                currentIdentifier = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentIdentifier"));
            }
        }

        #endregion 云猫标识号（唯一标识）

        //基础配置
        #region  服务器域名
        private string ip;

        /// <summary>
        /// 服务器域名10-25
        /// </summary>
        public string IP
        {
            // Packed into eight registers at offset 10, so at most 16 bytes of trimmed text reach
            // the device, and a longer host name is cut. ExportToHtml labels this field ECU Modbus
            // Tcp IP.
            get { return ip; }
            set
            {
                ip = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ip"));
            }
        }
        #endregion

        #region 端口
        private int port;
        /// <summary>
        /// 端口号25
        /// </summary>
        public int Port
        {
            // Stored as a single register at 25. PackToRegisters casts it to ushort, so values
            // above 65535 wrap; for example, 65536 is sent as 0.
            get { return port; }
            set
            {
                port = value;
                OnPropertyChanged(new PropertyChangedEventArgs("port"));
            }
        }
        #endregion

        #region APP名称
        private string apn;
        /// <summary>
        /// APN26-35
        /// </summary>
        public string APN
        {
            // Ten registers from 26, giving twenty bytes after trimming.
            get { return apn; }
            set
            {
                apn = value;
                OnPropertyChanged(new PropertyChangedEventArgs("apn"));
            }
        }
        #endregion

        #region 以太网IP选择
        private bool etIPSelect;
        /// <summary>
        /// 以太网IP选择43 0：DHCP 1：静态IP
        /// </summary>
        public bool EtIPSelect
        {
            // True means a static address and is written as 1 to register 43. It also decides
            // whether the four static-network strings take part in the register block. When it is
            // false, PackToRegisters leaves registers 55 to 94 at zero and ParseFromRegisters
            // keeps the strings the model already holds.
            get { return etIPSelect; }
            set
            {
                etIPSelect = value;
                OnPropertyChanged(new PropertyChangedEventArgs("etIPSelect"));
            }
        }
        #endregion

        #region 实时数据间隔
        private int realtimeInvertal;
        /// <summary>
        /// 实时数据间隔36
        /// </summary>
        public int RealtimeInvertal
        {
            // Register 36 holds one 16-bit value. The default 10000 fits, but anything above 65535
            // wraps when packed.
            get { return realtimeInvertal; }
            set
            {
                realtimeInvertal = value;
                OnPropertyChanged(new PropertyChangedEventArgs("realtimeInvertal"));
            }
        }
        #endregion

        #region 报警数据间隔
        private int stateInvertal;
        /// <summary>
        /// 报警数据间隔37
        /// </summary>
        public int StateInvertal
        {
            // Packed as one register at 37, shown in the export as the alarm/status interval.
            get { return stateInvertal; }
            set
            {
                stateInvertal = value;
                OnPropertyChanged(new PropertyChangedEventArgs("stateInvertal"));
            }
        }
        #endregion

        #region GPS位置上报距离间隔
        private int gPSInvertal;
        /// <summary>
        /// GPS位置上报距离间隔，单位m 98
        /// </summary>
        public int GPSInvertal
        {
            // Register 98. Unlike its neighbours in the 36–38 range, it sits after the Modbus
            // timing registers 96 and 97.
            get { return gPSInvertal; }
            set
            {
                gPSInvertal = value;
                OnPropertyChanged(new PropertyChangedEventArgs("gPSInvertal"));
            }
        }
        #endregion

        #region  波特率
        private int bauRateConfig;
        /// <summary>
        /// 波特率39
        /// </summary>
        public int BauRateConfig
        {
            // Holds the real rate, such as 115200. Register 39 cannot hold 115200 because it
            // exceeds 65535, so that one rate is stored as 11520 and mapped back on read. Every
            // other rate is written as it is.
            get { return bauRateConfig; }
            set
            {
                bauRateConfig = value;
                OnPropertyChanged(new PropertyChangedEventArgs("bauRateConfig"));
            }
        }
        #endregion

        #region 心跳包
        private int beatInvertal;
        /// <summary>
        /// 心跳包38
        /// </summary>
        public int BeatInvertal
        {
            // Register 38. The default 30000 still fits in one unsigned register.
            get { return beatInvertal; }
            set
            {
                beatInvertal = value;
                OnPropertyChanged(new PropertyChangedEventArgs("beatInvertal"));
            }
        }
        #endregion

        #region 传感器类型配置
         private int sensorConfig;
        /// <summary>
        /// 192传感器类型配置    0:350mm JKS05164  1:400mm JKS05165 PRS-Z190
        /// </summary>
        public int SensorConfig
        {
            // Holds the sensor length value itself, 350 or 400 as offered by SensorConfigSource,
            // and that number goes directly into register 192 without translation.
            get { return sensorConfig; }
            set
            {
                sensorConfig = value;
                OnPropertyChanged(new PropertyChangedEventArgs("sensorConfig"));
            }
        }
        #endregion

        #region 联网方式
        private int networkway;
        /// <summary>
        /// 联网方式0:4G 1:Ethernet
        /// </summary>
        public int Networkway
        {
            // Register 327. The numbers match NetworkwaySource: 0 for 4G, 1 for Ethernet. On
            // import, ParseNetworkwayFromText turns the option text back into this number.
            get { return networkway; }
            set
            {
                networkway = value;
                OnPropertyChanged(new PropertyChangedEventArgs("networkway"));
            }
        }
        #endregion

        #region 曲线开关

        private int curveSwitch;
        /// <summary>
        /// 0:Disable Curve #1:Enable Curve
        /// </summary>
        public int CurveSwitch
        {
            // Register 347, placed after the version and function registers rather than next to
            // the other mode settings.
            get { return curveSwitch; }
            set
            {
                curveSwitch = value;
                OnPropertyChanged(new PropertyChangedEventArgs("curveSwitch"));
            }
        }
        #endregion

        #region 供电模式
        private int poweronway;
        /// <summary>
        /// 供电模式 ,如果是135,说明是0,如果是136,说明是1
        /// </summary>
        public int Poweronway
        {
            // Register 328. Value 0 and value 1 correspond to the China and Overseas options of
            // PoweronwaySource and of the exported select.
            get { return poweronway; }
            set
            {
                poweronway = value;
                OnPropertyChanged(new PropertyChangedEventArgs("poweronway"));
            }
        }

        #endregion



        #region 以太网MAC
        private string etMacAddress;
        /// <summary>
        /// 以太网MAC45-54
        /// </summary>
        public string EtMacAddress
        {
            // Always rebuilt from the six parts joined with '-', so the etMacAddress field is
            // never returned. Parts AA, BB, CC, DD, EE and FF yield AA-BB-CC-DD-EE-FF, which is
            // seventeen characters.
            get
            {
                return MacPart1 + "-" + MacPart2 + "-" + MacPart3 + "-" + MacPart4 + "-" + MacPart5 + "-" + MacPart6;
            }
            set
            {
                // Only the first 17 characters are split, the length of six two-character parts
                // and five dashes. Text that splits on '-' into six or more pieces replaces every
                // part. Any other text, such as a colon-separated or empty string, leaves the
                // parts unchanged but still raises the notification. A null value throws at
                // Substring.
                etMacAddress = value;
                // 拆分MAC为6个独立部分
                string[] macStr = etMacAddress.Substring(0, Math.Min(17, etMacAddress.Length))
                                              .Split('-');
                if (macStr.Length >= 6)
                {
                    MacPart1 = macStr[0];
                    MacPart2 = macStr[1];
                    MacPart3 = macStr[2];
                    MacPart4 = macStr[3];
                    MacPart5 = macStr[4];
                    MacPart6 = macStr[5];
                }
                OnPropertyChanged(new PropertyChangedEventArgs("EtMacAddress"));
            }
        }
        /// <summary>
        /// Each part is free text, and nothing here checks that it is two hex digits. The parts are
        /// the source for both the EtMacAddress getter and the text passed to
        /// GetWriteConfig_EtMacAddress.
        /// </summary>
        private string _macPart1;
        public string MacPart1 
        {
            get => _macPart1;
            set
            {
                _macPart1 = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MacPart1"));
            }
        }
        private string _macPart2;
        public string MacPart2
        {
            get => _macPart2;
            set
            {
                _macPart2 = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MacPart2"));
            }
        }
        private string _macPart3;
        public string MacPart3
        {
            get => _macPart3;
            set
            {
                _macPart3 = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MacPart3"));
            }
        }
        private string _macPart4;
        public string MacPart4
        {
            get => _macPart4;
            set
            {
                _macPart4 = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MacPart4"));
            }
        }
        private string _macPart5;
        public string MacPart5
        {
            get => _macPart5;
            set
            {
                _macPart5 = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MacPart5"));
            }
        }
        private string _macPart6;
        public string MacPart6
        {
            get => _macPart6;
            set
            {
                _macPart6 = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MacPart6"));
            }
        }

        public void SaveMacSettings()
        {
            // Persists only MacPart6 and overwrites settings.txt in the current directory. The
            // constructor reads it back, so the other five parts always start from their defaults.
            File.WriteAllText("settings.txt", MacPart6);
        }

        #endregion


        #region 以太网静态IP地址

        private string etStaticIp;

        /// <summary>
        /// 以太网静态IP地址55-64
        /// </summary>
        public string EtStaticIp
        {
            // Ten registers from 55. It is packed and parsed only when EtIPSelect is true.
            get { return etStaticIp; }
            set
            {
                etStaticIp = value;
                OnPropertyChanged(new PropertyChangedEventArgs("etStaticIp"));
            }
        }
        #endregion

        #region 以太网网关掩码
        private string etGateWayMask;
        /// <summary>
        /// 以太网网关掩码65-74
        /// </summary>
        public string EtGateWayMask
        {
            // Ten registers from 65, under the same EtIPSelect condition as the static IP.
            get { return etGateWayMask; }
            set
            {
                etGateWayMask = value;
                OnPropertyChanged(new
                PropertyChangedEventArgs("etGateWayMask"));
            }
        }
        #endregion

        #region 以太网网关IP地址
        private string etGateWayIp;
        /// <summary>
        /// 以太网网关IP地址75-84
        /// </summary>
        public string EtGateWayIp
        {
            // Ten registers from 75, under the same EtIPSelect condition.
            get { return etGateWayIp; }
            set
            {
                etGateWayIp = value;
                OnPropertyChanged(new PropertyChangedEventArgs("etGateWayIp"));
            }
        }

        #endregion

        #region 以太网静态DNS
        private string etStaticDNS;
        /// <summary>
        /// 以太网静态DNS85-94
        /// </summary>
        public string EtStaticDNS
        {
            // Ten registers from 85, ending at 94 just before the port configuration register.
            get { return etStaticDNS; }
            set
            {
                etStaticDNS = value;
                OnPropertyChanged(new PropertyChangedEventArgs("etStaticDNS"));
            }
        }
        #endregion

        #region 端口配置

        private int portConfig;
        /// <summary>
        /// 端口配置 来自95（ values = [(Parity.None, 8, StopBits.One),(Parity.Even, 8, StopBits.One),(Parity.Odd, 8, StopBits.One)]）
        /// </summary>
        public int PortConfig
        {
            // Register 95. PortConfigSource and the exported select both offer only the value 0.
            get { return portConfig; }
            set
            {
                portConfig = value;
                OnPropertyChanged(new PropertyChangedEventArgs("portConfig"));
            }
        }
        #endregion

        #region Modbus读次数
        private int modbusReadTime;
        /// <summary>
        /// Modbus读次数 来自41
        /// </summary>
        public int ModbusReadTime
        {
            get { return modbusReadTime; }
            set
            {
                // This is only an upper cap: 7 becomes 5, while zero or negative values pass
                // unchanged. ParseFromRegisters and ImportFromHtml both go through this setter, so
                // a device value above 5 is shown as 5.
                modbusReadTime = Math.Min(value, 5);
                OnPropertyChanged(new PropertyChangedEventArgs("modbusReadTime"));
            }
        }
        #endregion

        #region Modbus读延时
        private int modbusReadDelay;
        /// <summary>
        /// Modbus读延时42
        /// </summary>
        public int ModbusReadDelay
        {
            get { return modbusReadDelay; }
            set
            {
                // Capped at 9999 from above only; 12000 is stored as 9999. Values read from the
                // device and from HTML are capped the same way.
                modbusReadDelay = Math.Min(value, 9999);
                OnPropertyChanged(new PropertyChangedEventArgs("modbusReadDelay"));
            }
        }
        #endregion
        #region 40-从机Modbus地址
        private int machineAddress;
        /// <summary>
        /// 从机Modbus地址40
        /// </summary>
        public int MachineAddress
        {
            get { return machineAddress; }
            set
            {
                // Register 40, one unsigned 16-bit value.
                machineAddress = value;
                OnPropertyChanged(new PropertyChangedEventArgs("machineAddress"));
            }
        }
        #endregion

        #region 96-modbus发送命令延时时间
        private int modbusReadDelayTime;
        /// <summary>
        /// modbus发送命令延时时间96
        /// </summary>
        public int ModbusReadDelayTime
        {
            get { return modbusReadDelayTime; }
            set
            {
                // Register 96, packed directly with no range check.
                modbusReadDelayTime = value;
                OnPropertyChanged(new PropertyChangedEventArgs("modbusReadDelayTime"));
            }
        }
        #endregion

        #region 97-modbus接受poll等待时间
        private int modbusPollWaitTime;
        /// <summary>
        /// modbus接受poll等待时间
        /// </summary>
        public int ModbusPollWaitTime
        {
            get { return modbusPollWaitTime; }
            set
            {
                modbusPollWaitTime = value;
                OnPropertyChanged(new PropertyChangedEventArgs("modbusPollWaitTime"));
            }
        }
        #endregion

        #region Battery Invertal
        private int batteryInvertal;

        /// <summary>
        /// 备用电池上报时间间隔
        /// </summary>
        public int BatteryInvertal
        {
            // Register 99, the last single-value register before the MQTT strings begin at 100.
            get { return batteryInvertal; }
            set
            {
                batteryInvertal = value;
                OnPropertyChanged(new PropertyChangedEventArgs("batteryInvertal"));
            }
        }
        #endregion

        #region MQTT配置Topic
        private string topic;
        /// <summary>
        /// 100-114
        /// </summary>
        public string Topic
        {
            // Fifteen registers from 100, giving thirty bytes of trimmed text.
            get { return topic; }
            set
            {
                topic = value;
                OnPropertyChanged(new PropertyChangedEventArgs("topic"));
            }
        }
        #endregion

        #region 阿里云计费有关
        private string accessKey;
        /// <summary>
        /// 阿里云计费有关115-124
        /// </summary>
        public string AccessKey
        {
            // Ten registers from 115.
            get { return accessKey; }
            set
            {
                accessKey = value;
                OnPropertyChanged(new PropertyChangedEventArgs("accessKey"));
            }
        }
        #endregion

        #region MQTT配置SecretKey
        private string secretKey;
        /// <summary>
        /// 125-144
        /// </summary>
        public string SecretKey
        {
            // Twenty registers from 125, giving forty bytes.
            get { return secretKey; }
            set
            {
                secretKey = value;
                OnPropertyChanged(new PropertyChangedEventArgs("secretKey"));
            }
        }
        #endregion

        #region MQTT配置TopicPub
        private string topicPub;
        /// <summary>
        /// 145-184
        /// </summary>
        public string TopicPub
        {
            // Holds the topic without the identifier suffix. PackToRegisters adds the suffix and
            // ParseFromRegisters removes it. The forty registers from 145 give 80 bytes for topic
            // and suffix together.
            get { return topicPub; }
            set
            {
                topicPub = value;
                OnPropertyChanged(new PropertyChangedEventArgs("topicPub"));
            }
        }
        #endregion

        #region 阿里云计费有关UserName
        private string userName;
        /// <summary>
        /// 阿里云计费有关 197-236
        /// </summary>
        public string UserName
        {
            // Forty registers from 197.
            get { return userName; }
            set
            {
                userName = value;
                OnPropertyChanged(new PropertyChangedEventArgs("userName"));
            }
        }
        #endregion

        #region 阿里云计费有关Password
        private string password;
        /// <summary>
        /// 237-251
        /// </summary>
        public string Password
        {
            // Fifteen registers from 237.
            get { return password; }
            set
            {
                password = value;
                OnPropertyChanged(new PropertyChangedEventArgs("password"));
            }
        }
        #endregion

        #region 阿里云计费URL
        private string uRL;
        /// <summary>
        /// 252-326
        /// </summary>
        public string URL
        {
            // Seventy-five registers from 252, which is 150 bytes ending at 326, just before
            // Networkway at 327.
            get { return uRL; }
            set
            {
                uRL = value;
                OnPropertyChanged(new PropertyChangedEventArgs("uRL"));
            }
        }
        #endregion


        #region 电瓶电压校验因数

        private double voltageFactor;

        /// <summary>
        /// 186 整数部分187小数部分
        /// </summary>
        public double VoltageFactor
        {
            // DoubleToRegisters packs it into 186 and 187 as whole part and hundredths. For
            // example, 1.5 goes out as [1, 50] and comes back as 1 + 50 / 100.0 = 1.5. Unlike the
            // two offsets, it has no sign register.
            get { return voltageFactor; }
            set
            {
                voltageFactor = value;
                OnPropertyChanged(new PropertyChangedEventArgs("voltageFactor"));
            }
        }
        #endregion

        #region 电瓶电压偏移量
        private double voltageOffset;

        /// <summary>
        /// 188-190
        /// </summary>
        public double VoltageOffset
        {
            // SignedDoubleToRegisters packs it into 188 to 190 as sign flag, whole part and
            // hundredths; -0.25 becomes [1, 0, 25].
            get { return voltageOffset; }
            set
            {
                voltageOffset = value;
                OnPropertyChanged(new PropertyChangedEventArgs("voltageOffset"));
            }
        }
        #endregion

        #region 电瓶电压AD值
        private int aDVoltage;
        /// <summary>
        /// 电瓶电压AD值无用
        /// </summary>
        public int ADVoltage
        {
            // Not part of the register mapping, the write items or the HTML export in this class.
            // Only the constructor assigns it.
            get { return aDVoltage; }
            set
            {
                aDVoltage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("aDVoltage"));
            }
        }
        #endregion

        #region 油量
        private int aDFuel;
        /// <summary>
        /// 油量传感器AD值
        /// </summary>
        public int ADFuel
        {
            // Like ADVoltage, it is set only by the constructor and takes no part in packing,
            // parsing or HTML.
            get { return aDFuel; }
            set
            {
                aDFuel = value;
                OnPropertyChanged(new PropertyChangedEventArgs("aDFuel"));
            }
        }
        #endregion

        #region 电量因数
        private double fuelFactor;

        /// <summary>
        /// 默认0
        /// </summary>
        public double FuelFactor
        {
            // Also outside every register, write-item and HTML path here. It keeps the constructor
            // value unless outside code sets it.
            get { return fuelFactor; }
            set
            {
                fuelFactor = value;
                OnPropertyChanged(new PropertyChangedEventArgs("fuelFactor"));
            }
        }
        #endregion

        #region  油量偏移量

        private double fuelOffset;

        /// <summary>
        /// 194 符号 195 整数部分 196小数部分
        /// </summary>
        public double FuelOffset
        {
            // Uses the same three-register signed layout as VoltageOffset, at 194 to 196; 3.07 is
            // packed as [0, 3, 7].
            get { return fuelOffset; }
            set
            {
                fuelOffset = value;
                OnPropertyChanged(new PropertyChangedEventArgs("fuelOffset"));
            }
        }

        #endregion

        #region 单位转换
        /// <summary>
        /// Created on first access to FuncItems and kept for the life of the process. All
        /// ConfigModel instances, and any UI bound to FuncItems, share the same four items.
        /// </summary>
        private static ObservableCollection<FuntionInfo> _funcItemsCache;
        /// <summary>
        /// 产品功能列表
        /// </summary>
        public static ObservableCollection<FuntionInfo> FuncItems
        {
            get
            {
                // The IsCheck values given here last only until a constructor or the
                // ProductFuntion setter runs MaskToCheck, which overwrites all four. The first
                // constructor call creates this list through that path.
                if (_funcItemsCache == null)
                {
                    _funcItemsCache = new ObservableCollection<FuntionInfo>()
                    {
                        new FuntionInfo()
                        {
                            BitFlag = GatewayFunc.Gateway, ShowName = "Gateway With 485", IsCheck = true
                        },
                        new FuntionInfo()
                        {
                            BitFlag = GatewayFunc.CanBus, ShowName = "Gateway With CAN", IsCheck = false
                        },
                        new FuntionInfo()
                        {
                            BitFlag = GatewayFunc.ModbusTcpMaster, ShowName = "Modbus tcp master", IsCheck = false
                        },
                        new FuntionInfo()
                        {
                            BitFlag = GatewayFunc.ModbusTcpRs485Server, ShowName = "Modbus TCP-RS485", IsCheck = false
                        },
                    };
                }
                return _funcItemsCache;
            }
        }

        /// <summary>
        /// 波特率显示
        /// </summary>
        public static ObservableCollection<ComboItem> BaudRateSource2
        {
            get
            {
                // Each read builds a new list, so two bindings never share item objects. The rate
                // itself is converted only when packed or written.
                return new ObservableCollection<ComboItem>()
                {
                    new ComboItem()
                    {
                        // Value is the baud rate itself; PackToRegisters and GetWriteConfig_BauRateConfig
                        // turn 115200 into 11520 for register 39.
                        Text="9600 ",Value="9600"
                    },
                    new ComboItem()
                    {
                        Text="14400",Value="14400"
                    },
                    new ComboItem()
                    {
                        Text="19200",Value="19200"
                    },
                    new ComboItem()
                    {
                        Text="28800",Value="28800"
                    },
                    new ComboItem()
                    {
                        Text="38400",Value="38400"
                    },
                    new ComboItem()
                    {
                        Text="57600",Value="57600"
                    },
                     new ComboItem()
                {
                    Text="115200",Value="115200"
                },
                };
            }

        }
        /// <summary>
        /// 端口配置显示
        /// </summary>
        public static ObservableCollection<ComboItem> PortConfigSource
        {
            get
            {
                // Offers only the value 0, which is also the constructor default and the only
                // option ExportToHtml writes.
                return new ObservableCollection<ComboItem>()
                {
                   new ComboItem()
                    {
                        Text="Parity.None, 8, StopBits.One",Value="0"
                    },
                };
            }

        }


        /// <summary>
        /// 传感器类型配置信息 0:350mm JKS05164  1:400mm JKS05165 PRS-Z190
        /// </summary>
        public static ObservableCollection<ComboItem> SensorConfigSource
        {
            get
            {
                // Values are the lengths 350 and 400 as strings; they match what ExportToHtml
                // selects and what ImportFromHtml sets.
                return new ObservableCollection<ComboItem>()
                {
                   new ComboItem()
                    {
                        Text="JKS05164(350mm)",Value="350"
                    },
                    new ComboItem()
                    {
                        Text="JKS05165(400mm)",Value="400"
                    }
                 
                };
            }

        }


        /// <summary>
        /// 联网方式信息
        /// </summary>
        public static ObservableCollection<ComboItem> NetworkwaySource
        {
            get
            {
                // Values are the numbers stored in register 327; the texts match the options of
                // the exported select.
                return new ObservableCollection<ComboItem>()
                {
                   new ComboItem()
                    {
                        Text="4G",Value="0"
                    },
                    new ComboItem()
                    {
                        Text="Ethernet",Value="1"
                    },

                };
            }
        }
        /// <summary>
        /// 供电模式信息
        /// </summary>
        public static ObservableCollection<ComboItem> PoweronwaySource
        {
            get
            {
                // Values 0 and 1 go to register 328; the same two texts are used by ExportToHtml
                // and recognised by ImportFromHtml.
                return new ObservableCollection<ComboItem>()
                {
                   new ComboItem()
                    {
                        Text="China",Value="0"
                    },
                    new ComboItem()
                    {
                        Text="Overseas",Value="1"
                    },

                };
            }
        }
        /// <summary>
        /// 曲线开关
        /// </summary>
        public static ObservableCollection<ComboItem> CurveSource
        {
            get
            {
                // Values 0 and 1 go to register 347. The export labels the options Close (0) and
                // Open (1) so that import can read the number back.
                return new ObservableCollection<ComboItem>()
                {
                   new ComboItem()
                    {
                        Text="Close",Value="0"
                    },
                    new ComboItem()
                    {
                        Text="Open",Value="1"
                    },

                };
            }
        }
        #endregion







        #region 重写

        //属性变化通知
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with this model as sender and the given arguments unchanged. With
        /// no subscriber it does nothing.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion

        #region 工具方法：

        #region  修改字符串为40长度16进制

        /// <summary>
        /// 将字符串按ASCII转换为16进制字符串
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string GetHexFromChs(string s)
        {
            // Characters outside ASCII become '?' under Encoding.ASCII before formatting. Each
            // byte is written as uppercase hex without padding, so "AB" becomes "4142".
            var bts = Encoding.ASCII.GetBytes(s);   //用 ASCII 编码
            string str = "";
            for (int i = 0; i < bts.Length; i++)
            {
                // The {0:X} format gives one digit for bytes below 0x10 and two digits otherwise.
                str += string.Format("{0:X}", bts[i]);
            }
            return str;
        }

        /// <summary>
        /// 对发送的数据进行打包，转换为寄存器数组（存储的数据结构均是ushort）
        /// </summary>
        /// <param name="text"></param>
        /// <param name="totalRegisters"></param>
        /// <returns></returns>
        private ushort[] StringToRegisters(string text, int totalRegisters)
        {
            // 获取字符的字节数组（GB2312编码每个汉字占2字节）
            Encoding encoding = Encoding.GetEncoding("GB2312");
            // Leading and trailing spaces are dropped before encoding. GB2312 gives one byte per
            // ASCII character and two per Chinese character, so the register count limits bytes,
            // not characters. A null text throws here.
            byte[] bytes = encoding.GetBytes(text.Trim());

            // 计算需要的总字节数（每个寄存器2字节）
            int totalBytes = totalRegisters * 2;
            // The buffer is zero-filled, so shorter text is padded with zero bytes and longer text
            // is cut at totalBytes. A cut can fall between the two bytes of one character.
            byte[] paddedBytes = new byte[totalBytes];

            // 复制原有字节到填充数组（不足补0）
            Array.Copy(bytes, paddedBytes, Math.Min(bytes.Length, totalBytes));

            // 转换为寄存器数组（每两个字节转为1个ushort）
            ushort[] registers = new ushort[totalRegisters];
            for (int i = 0; i < totalRegisters; i++)
            {
                // Each register is big-endian: the earlier byte goes in the high half. With text
                // "AB" and two registers the result is [0x4142, 0x0000].
                registers[i] = (ushort)((paddedBytes[i * 2] << 8) | paddedBytes[i * 2 + 1]);
            }
            return registers;
        }


        /// <summary>
        /// 将整数转换为寄存器数组（用于端口、APN等）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private ushort[] IntToRegisters(int value)
        {
            // Returns a single register. The cast keeps the low 16 bits, so -1 becomes 65535 and
            // 70000 becomes 4464.
            return new ushort[] { (ushort)value };
        }

        /// <summary>
        /// 将电压的浮点数转换为寄存器数组（带偏移量）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private ushort[] DoubleToRegisters(double value)
        {
            int intValue = (int)value;//电瓶电压=寄存器[00]+(寄存器[01]/100.0)
            // Only two decimals are kept, truncated rather than rounded. For example 12.345 gives
            // [12, 34], which reads back as 12.34. The cut is made in decimal, so 1.15 keeps 15.
            int decimalValue = (int)(((decimal)value % 1) * 100); //将小数部分转换为整数2位保留
            return new ushort[] { (ushort)intValue, (ushort)decimalValue };
        }

        /// <summary>
        /// 将电压偏移量的浮点数转换为寄存器数组（带偏移量）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private ushort[] SignedDoubleToRegisters(double value)
        {
            // The sign goes in its own register, 1 for negative and 0 otherwise, and both
            // magnitudes come from the absolute value. So -2.5 becomes [1, 2, 50], and
            // ParseFromRegisters rebuilds 2 + 50 / 100.0 and negates it. Hundredths are truncated
            // as in DoubleToRegisters.
            int isNegative = value >= 0 ? 0 : 1;
            double absValue = Math.Abs(value);
            int intValue = (int)absValue;//电瓶电压=寄存器[00]+(寄存器[01]/100.0)
            int decimalValue = (int)(((decimal)absValue % 1) * 100); //将小数部分转换为整数2位保留
            return new ushort[] { (ushort)isNegative, (ushort)intValue, (ushort)decimalValue };
        }

        #endregion
        #endregion

        #region 方法实现
        /// <summary>
        /// 1. 云猫标识号
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_SerialNo(string Data)
        {
            // Each GetWriteConfig_ method builds a WriteConfigItem for one field. It holds the
            // start register, the packed data in the layout ParseFromRegisters reads back, and a
            // display name. The identifier takes registers 0 to 9, twenty bytes.
            return new WriteConfigItem()
            {
                StartAddress = 0,
                Data = StringToRegisters(Data, 10),
                Name = "云猫标识号"
            };

        }
        /// <summary>
        /// 2. IP域名服务器域名
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_IP(string Data)
        {
            // Eight registers at 10, the same span PackToRegisters and ParseFromRegisters use, so
            // registers 18 to 24 are not part of this item.
            return new WriteConfigItem()
            {
                StartAddress = 10,
                Data = StringToRegisters(Data, 8),
                Name = "服务器域名"
            }; //域名修改可能需要重置GPRS
        }
        /// <summary>
        /// 3. 端口
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Port(int Data)
        {
            // A single register at 25, with the same wrap above 65535 as PackToRegisters.
            return new WriteConfigItem()
            {
                StartAddress = 25,
                Data = IntToRegisters(Data),
                Name = "端口"
            }; //端口修改可能需要重置GPRS
        }
        /// <summary>
        /// 3. 旧版本---写命令转换（启动命令：延时5s数据上报/停止上报数据）
        /// </summary>
        /// <returns></returns>
        public byte[] GetSWriteConfig_CMD(string Data)
        {
            // Returns raw bytes rather than a register item. The text is turned into a hex string
            // and then back into bytes.
            string s = GetHexFromChs(Data); //手工转为16进制->字符串ASCII
            List<byte> byteArray = new List<byte>();
            // Splitting into two-digit pairs gives back the original bytes only when every byte
            // was formatted with two digits, which means 0x10 or above. An odd-length hex string
            // throws in Substring.
            for (int i = 0; i < s.Length; i += 2)
            {
                // 取两个字符（一个字节）
                string hexByte = s.Substring(i, 2);
                // 将十六进制字符串转换为字节
                byteArray.Add(Convert.ToByte(hexByte, 16));
            }
            byteArray.Add(13);//软件传送过来的不知道为什么没有回车换行，老设备需要这个回车换行
            byteArray.Add(10);

            return byteArray.ToArray();
        }

        /// <summary>
        /// 4.APN
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_APN(string Data)
        {
            // Ten registers from 26, matching the APN span used when packing the whole block.
            return new WriteConfigItem()
            {
                StartAddress = 26,
                Data = StringToRegisters(Data, 10),
                Name = "APN"
            };
        }
        /// <summary>
        /// 5.实时数据间隔
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_RealtimeInvertal(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 36,
                Data = IntToRegisters(Data),
                Name = "实时数据上报间隔"
            };
        }
        /// <summary>
        /// 6.报警(状态)上报间隔
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_StateInvertal(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 37,
                Data = IntToRegisters(Data),
                Name = "报警/状态数据上报间隔"
            };
        }
        /// <summary>
        /// 7.心跳包上报间隔
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_BeatInvertal(int Data)
        {
            // Register 38 holds the heartbeat interval, between the alarm interval at 37 and the
            // baud rate at 39.
            return new WriteConfigItem()
            {
                StartAddress = 38,
                Data = IntToRegisters(Data),
                Name = "心跳包数据上报间隔"
            }; //心跳包依赖TRUE_INVTL 
        }
        /// <summary>
        /// 8.波特率
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_BauRateConfig(int Data)
        {
            // Same mapping as PackToRegisters: 115200 does not fit in a register, so 11520 is
            // sent, and ParseFromRegisters maps it back.
            if (Data == 115200)
            {
                Data = 11520;
            }
            return new WriteConfigItem()
            {
                StartAddress = 39,
                Data = IntToRegisters(Data),
                Name = "波特率设置"
            };
        }
        /// <summary>
        /// 9.Modbus从机地址
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_MachineAddress(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 40,
                Data = IntToRegisters(Data),
                Name = "从机地址"
            };
        }
        /// <summary>
        /// 10.Modbus读次数
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_ModbusReadTime(int Data)
        {
            // Data is written as given; the property setter's cap of 5 does not apply on this
            // path.
            return new WriteConfigItem()
            {
                StartAddress = 41,
                Data = IntToRegisters(Data),
                Name = "modbus读次数"
            };
        }
        /// <summary>
        /// 11.Modbus读延时
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_ModbusReadDelay(int Data)
        {
            // Likewise, the 9999 cap from the ModbusReadDelay setter is not applied here.
            return new WriteConfigItem()
            {
                StartAddress = 42,
                Data = IntToRegisters(Data),
                Name = "modbus读延迟"
            };
        }
        /// <summary>
        /// 12.以太网IP选择0：DHCP 1：静态IP
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_EtIPSelect(bool Data)
        {
            // True is written as 1 (static) and false as 0 (DHCP) to register 43. The next
            // register, 44, is the one GetWriteConfig_Final writes.
            return new WriteConfigItem()
            {
                StartAddress = 43,
                Data = IntToRegisters(Data ? 1 : 0),
                Name = "以太网IP选择"
            };
        }
        /// <summary>
        /// 13.指定MAC地址
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_EtMacAddress(string Data1, string Data2, string Data3, string Data4, string Data5, string Data6)
        {
            // Joins the six parts with '-' and packs them into ten registers from 45.
            // Two-character parts give 17 bytes and leave the last three bytes zero. Unlike
            // PackToRegisters, it takes the parts as arguments instead of reading EtMacAddress.
            var wc = new WriteConfigItem();
            wc.StartAddress = 45;
            wc.Data = StringToRegisters(Data1 + "-" + Data2 + "-" + Data3 + "-" + Data4 + "-" + Data5 + "-" + Data6, 10);
            wc.Name = "以太网MAC地址";
            return wc;
        }
        /// <summary>
        /// 14.以太网静态IP地址
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_EtStaticIp(string Data)
        {
            // This item and the next three are built whatever EtIPSelect holds, while
            // PackToRegisters fills registers 55 to 94 only for a static address.
            return new WriteConfigItem()
            {
                StartAddress = 55,
                Data = StringToRegisters(Data, 10),
                Name = "以太网静态IP"
            };
        }
        /// <summary>
        /// 15.以太网网关掩码
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_EtGateWayMask(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 65,
                Data = StringToRegisters(Data, 10),
                Name = "以太网网关掩码"
            };
        }
        /// <summary>
        /// 16.以太网网关IP
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_EtGateWayIP(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 75,
                Data = StringToRegisters(Data, 10),
                Name = "以太网网关IP"
            };
        }
        /// <summary>
        /// 17.以太网静态DNS
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_EtStaticDNS(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 85,
                Data = StringToRegisters(Data, 10),
                Name = "以太网静态DNS"
            };
        }
        /// <summary>
        /// 18.端口配置
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_PortConfig(int Data)
        {
            // Register 95; 0 is the only value PortConfigSource offers.
            return new WriteConfigItem()
            {
                StartAddress = 95,
                Data = IntToRegisters(Data),
                Name = "串口配置"
            }; //端口配置只能初始化配置一次
        }
        /// <summary>
        /// 19.modbus读命令延时时间
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_ModbusReadDelayTime(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 96,
                Data = IntToRegisters(Data),
                Name = "modbus读命令延时时间"
            };
        }
        /// <summary>
        /// 20.modbus接受poll等待时间
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_ModbusPollWaitTime(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 97,
                Data = IntToRegisters(Data),
                Name = "modbus接受poll等待时间"
            };
        }
        /// <summary>
        /// 21.GPS位置上报距离间隔
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_GPSInvertal(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 98,
                Data = IntToRegisters(Data),
                Name = "GPS位置上报距离间隔"
            };
        }
        /// <summary>
        /// 22.备用电池上报时间间隔
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_BatteryInvertal(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 99,
                Data = IntToRegisters(Data),
                Name = "备用电池上报时间间隔"
            };
        }
        /// <summary>
        /// 23.MQTT配置TOPIC
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Topic(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 100,
                Data = StringToRegisters(Data, 15),
                Name = "MQTT配置TOPIC"
            };
        }
        /// <summary>
        /// 24.MQTT配置AccessKey
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_AccessKey(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 115,
                Data = StringToRegisters(Data, 10),
                Name = "MQTT配置AccessKey"
            };
        }
        /// <summary>
        /// 25.MQTT配置SecretKey
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_SecretKey(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 125,
                Data = StringToRegisters(Data, 20),
                Name = "MQTT配置SecretKey"
            };
        }
        /// <summary>
        /// 26.MQTT配置TopicPub
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_TopicPub(string Data)
        {
            // Writes Data exactly as given into 40 registers from 145. It does not append the
            // slash-identifier-slash suffix that PackToRegisters adds, so ParseFromRegisters
            // strips a suffix from the read-back value only if the caller included it.
            return new WriteConfigItem()
            {
                StartAddress = 145,
                Data = StringToRegisters(Data, 40),
                Name = "MQTT配置TopicPub"
            };
        }

        /// <summary>
        /// 27.电瓶电压校验因数
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_VoltageFactor(double Data)
        {
            // Two registers, 186 and 187, holding whole part and hundredths; no sign register is
            // written.
            return new WriteConfigItem()
            {
                StartAddress = 186,
                Data = DoubleToRegisters(Data),
                Name = "电瓶电压校验因数"
            };
        }

        /// <summary>
        /// 28.电瓶电压偏移量
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_VoltageOffset(double Data)
        {
            // Three registers, 188 to 190, holding sign, whole part and hundredths.
            return new WriteConfigItem()
            {
                StartAddress = 188,
                Data = SignedDoubleToRegisters(Data),
                Name = "电瓶电压偏移量"
            };
        }


        /// <summary>
        /// 29.燃油位传感器类型
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_SensorConfig(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 192,
                Data = IntToRegisters(Data),
                Name = "燃油位传感器类型"
            };
        }

        /// <summary>
        /// 30.燃油位偏移量
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_FuelOffset(double Data)
        {
            // Three registers, 194 to 196. Registers 191 and 193 are written by no method in this
            // class.
            return new WriteConfigItem()
            {
                StartAddress = 194,
                Data = SignedDoubleToRegisters(Data),
                Name = "燃油位偏移量"
            };
        }

        /// <summary>
        /// 31.阿里云登录username
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_UserName(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 197,
                Data = StringToRegisters(Data, 40),
                Name = "阿里云登录username"
            };
        }

        /// <summary>
        /// 32.阿里云登录password
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Password(string Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 237,
                Data = StringToRegisters(Data, 15),
                Name = "阿里云登录password"
            };
        }

        /// <summary>
        /// 33.阿里云登录URL
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_URL(string Data)
        {
            // Seventy-five registers from 252, ending at 326.
            return new WriteConfigItem()
            {
                StartAddress = 252,
                Data = StringToRegisters(Data, 75),
                Name = "阿里云登录URL"
            };
        }

        /// <summary>
        /// 34.联网方式
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Networkway(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 327,
                Data = IntToRegisters(Data),
                Name = "联网方式"
            };
        }

        /// <summary>
        /// 35.曲线开关
        /// </summary>
        public WriteConfigItem GetWriteConfig_Curve(int Data)
        {
            // Register 347 lies after the version (331 to 333) and function (334) registers.
            // Registers 335 to 346 are not written by this class.
            return new WriteConfigItem()
            {
                StartAddress = 347,
                Data = IntToRegisters(Data),
                Name = "曲线开关"
            };
        }
        /// <summary>
        /// 36.供电模式
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Poweronway(int Data)
        {
            return new WriteConfigItem()
            {
                StartAddress = 328,
                Data = IntToRegisters(Data),
                Name = "模块上电模式"
            };
        }

        public WriteConfigItem GetWriteConfig_ProductFunction(int Data)
        {
            // Data is expected in the form ProductFuntion returns, with the Gateway bit set when
            // that checkbox is unchecked.
            return new WriteConfigItem()
            {
                StartAddress = 334,
                Data = IntToRegisters(Data),
                Name = "云猫功能列表"
            };
        }
        #region 保存配置
        /// <summary>
        /// 37.保存配置
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Final()
        {
            // Writes the value 2 to register 44, the single register between the Ethernet select
            // at 43 and the MAC at 45. PackToRegisters leaves 44 at zero, so a full block write
            // never sets it.
            var wc = new WriteConfigItem();
            wc.StartAddress = 44;
            wc.Data = new ushort[] { 0x0002 };
            wc.Name = "保存到Flash";
            return wc;
        }

        /// <summary>
        /// 38.重启
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Restart()
        {
            var wc = new WriteConfigItem();
            // Writes 1 to register 329, between the power mode at 328 and the version at 331.
            // PackToRegisters never sets it.
            wc.StartAddress = 329;
            wc.Data = new ushort[] { 0X0001 };
            wc.Name = "重启";
            return wc;
        }
        /// <summary>
        /// 39.清除标定
        /// </summary>
        /// <returns></returns>
        public WriteConfigItem GetWriteConfig_Clear()
        {
            var wc = new WriteConfigItem();
            // Writes 1 to register 330. As with 44 and 329, only this dedicated item writes that
            // register.
            wc.StartAddress = 330;
            wc.Data = new ushort[] { 0x0001 };
            wc.Name = "清除标定";
            return wc;
        }
        #endregion 保存配置
        #endregion 方法实现


        #region 寄存器转换
        /// <summary>
        /// 从寄存器数组解析配置参数（读取后填充模型）
        /// </summary>
        /// <param name="registers">设备返回的寄存器数组</param>
        public void ParseFromRegisters(ushort[] registers)
        {
            // Null or arrays shorter than 400 registers are ignored, and the model keeps every
            // current value; nothing is parsed partially.
            if (registers == null || registers.Length < 400) return;

            // 从寄存器解析各字段（与PackToRegisters中的写入映射对应）
            string currIdenfier = ModbusService.GetStringFromRegisters(registers, 0, 10);
            // The identifier is assigned first because the TopicPub suffix check further down is
            // built from it.
            CurrentIdentifier = string.IsNullOrEmpty(currIdenfier) ? "" : currIdenfier;

            IP = ModbusService.GetStringFromRegisters(registers, 10, 8);
            Port = registers[25];
            APN = ModbusService.GetStringFromRegisters(registers, 26, 10);
            RealtimeInvertal = registers[36];
            StateInvertal = registers[37];
            BeatInvertal = registers[38];
            
            // The raw register value is assigned first and then replaced, so a stored 11520 raises
            // two notifications and ends as 115200.
            BauRateConfig = registers[39];
            if(BauRateConfig == 11520)
            {
                BauRateConfig = 115200;
            }
                MachineAddress = registers[40];
            // These pass through the setters' caps, so a device value of 8 read attempts shows as
            // 5 and a delay of 20000 shows as 9999.
            ModbusReadTime = registers[41];
            ModbusReadDelay = registers[42];
            EtIPSelect = registers[43] != 0;
            // The only place NotEtIPSelect is refreshed from EtIPSelect.
            NotEtIPSelect = !EtIPSelect ;
            // The MAC arrives as text from ten registers and goes through the EtMacAddress setter.
            // That setter splits it on '-' into the six parts; text that does not give six pieces
            // leaves the parts as they were.
            EtMacAddress = ModbusService.GetStringFromRegisters(registers, 45, 10);
            // The four static-network strings are read only when the device reports a static
            // address. Under DHCP the model keeps what it held, such as the constructor defaults.
            if (EtIPSelect)  EtStaticIp = ModbusService.GetStringFromRegisters(registers, 55, 10);
            if (EtIPSelect) EtGateWayMask = ModbusService.GetStringFromRegisters(registers, 65, 10);
            if (EtIPSelect) EtGateWayIp = ModbusService.GetStringFromRegisters(registers, 75, 10);
            if (EtIPSelect) EtStaticDNS = ModbusService.GetStringFromRegisters(registers, 85, 10);
            PortConfig = registers[95];
            ModbusReadDelayTime = registers[96];
            ModbusPollWaitTime = registers[97];
            GPSInvertal = registers[98];
            BatteryInvertal = registers[99];
            Topic = ModbusService.GetStringFromRegisters(registers, 100, 15);
            AccessKey = ModbusService.GetStringFromRegisters(registers, 115, 10);
            SecretKey = ModbusService.GetStringFromRegisters(registers, 125, 20);
            string tempTopicPub = ModbusService.GetStringFromRegisters(registers, 145, 40);
            // The "/identifier/" suffix that PackToRegisters adds is cut off, so a topic that
            // itself holds '/' survives whole. Text without that suffix is kept as it is.
            string topicPubSuffix = "/" + CurrentIdentifier.Trim() + "/";
            TopicPub = tempTopicPub.EndsWith(topicPubSuffix) ? tempTopicPub.Substring(0, tempTopicPub.Length - topicPubSuffix.Length) : tempTopicPub;
            // Inverse of DoubleToRegisters: registers 186 = 12 and 187 = 34 give 12.34.
            VoltageFactor = registers[186] + registers[187] / 100.0; //因数计算
            int isVoltageOffsetNegative = registers[188];
            double voltageoffset = registers[189] + registers[190] / 100.0; //存储计算
            // A nonzero sign register makes the value negative; 188 = 1, 189 = 0 and 190 = 25 give
            // -0.25.
            VoltageOffset = isVoltageOffsetNegative == 0 ? voltageoffset : (voltageoffset * (-1));

            SensorConfig = registers[192];

            int isFuelOffsetNegative = registers[194];
            double fuealoffset = registers[195] + registers[196] / 100.0; //存储计算
            FuelOffset = isFuelOffsetNegative == 0 ? fuealoffset : (fuealoffset * (-1));
            UserName = ModbusService.GetStringFromRegisters(registers, 197, 40);
            Password = ModbusService.GetStringFromRegisters(registers, 237, 15);
            URL = ModbusService.GetStringFromRegisters(registers, 252, 75);

            Networkway = registers[327];
            Poweronway = registers[328];
            // Registers 331 to 333 become major, minor and build. They are unsigned, so the
            // Version constructor's non-negative rule always holds.
            VersionInfo = new Version(registers[331], registers[332], registers[333]);
            // Goes through the ProductFuntion setter, which refreshes the shared FuncItems
            // checkboxes from this mask.
            ProductFuntion = registers[334];
            CurveSwitch = registers[347];
        }

        /// <summary>
        /// 将配置模型打包为寄存器数组（用于写入设置）
        /// 寄存器地址范围：0-347，总长度400
        /// </summary>
        public ushort[] PackToRegisters()
        {
            // Starts all-zero, so any register not assigned below is sent as 0. That covers the
            // command registers 44, 329 and 330, the version at 331 to 333, and the static-network
            // block 55 to 94 under DHCP.
            ushort[] registers = new ushort[400];

            CopyToRegisters(registers, 0, StringToRegisters(CurrentIdentifier, 10));

            CopyToRegisters(registers, 10, StringToRegisters(IP, 8));
            registers[25] = (ushort)Port;
            CopyToRegisters(registers, 26, StringToRegisters(APN, 10));
            registers[36] = (ushort)RealtimeInvertal;
            registers[37] = (ushort)StateInvertal;
            registers[38] = (ushort)BeatInvertal;
            if (BauRateConfig == 115200)
            {
                registers[39] = 11520;
            }
            else
            {
                registers[39] = (ushort)BauRateConfig;
            }
            registers[40] = (ushort)MachineAddress;
            registers[41] = (ushort)ModbusReadTime;
            registers[42] = (ushort)ModbusReadDelay;
            registers[43] = EtIPSelect ? (ushort)1 : (ushort)0;
            // EtMacAddress is read through its getter, so the packed text is the six parts joined
            // with '-', not the last string assigned.
            CopyToRegisters(registers, 45, StringToRegisters(EtMacAddress, 10));
            if (EtIPSelect)
            {
                CopyToRegisters(registers, 55, StringToRegisters(EtStaticIp, 10));
                CopyToRegisters(registers, 65, StringToRegisters(EtGateWayMask, 10));
                CopyToRegisters(registers, 75, StringToRegisters(EtGateWayIp, 10));
                CopyToRegisters(registers, 85, StringToRegisters(EtStaticDNS, 10));
            }
            registers[95] = (ushort)PortConfig;
            registers[96] = (ushort)ModbusReadDelayTime;
            registers[97] = (ushort)ModbusPollWaitTime;
            registers[98] = (ushort)GPSInvertal;
            registers[99] = (ushort)BatteryInvertal;
            CopyToRegisters(registers, 100, StringToRegisters(Topic, 15));
            CopyToRegisters(registers, 115, StringToRegisters(AccessKey, 10));
            CopyToRegisters(registers, 125, StringToRegisters(SecretKey, 20));
            // The device gets the publish topic with the identifier appended, for example TopicPub
            // "pub" and identifier "A1" give "pub/A1/". ParseFromRegisters cuts that suffix off
            // so the model keeps "pub".
            CopyToRegisters(registers, 145, StringToRegisters(TopicPub.Trim() + "/" + CurrentIdentifier.Trim() + "/", 40));
            CopyToRegisters(registers, 186, DoubleToRegisters(VoltageFactor));
            CopyToRegisters(registers, 188, SignedDoubleToRegisters(VoltageOffset));
            registers[192] = (ushort)SensorConfig;
            CopyToRegisters(registers, 194, SignedDoubleToRegisters(FuelOffset));
            CopyToRegisters(registers, 197, StringToRegisters(UserName, 40));
            CopyToRegisters(registers, 237, StringToRegisters(Password, 15));
            CopyToRegisters(registers, 252, StringToRegisters(URL, 75));
            registers[327] = (ushort)Networkway;
            registers[328] = (ushort)Poweronway;
            // The getter recomputes the mask from FuncItems at this moment, so the packed value
            // follows the current checkbox state.
            registers[334] = (ushort)ProductFuntion;
            registers[347] = (ushort)CurveSwitch;
            return registers;
        }

        /// <summary>
        /// Copies as much of source as fits from offset to the end of target, so a block that would
        /// run past the last register is cut rather than throwing. An offset at or past the end
        /// gives a non-positive length and copies nothing.
        /// </summary>
        private void CopyToRegisters(ushort[] target, int offset, ushort[] source)
        {
            if (source == null) return;
            int copyLength = Math.Min(source.Length, target.Length - offset);
            if (copyLength > 0)
                Array.Copy(source, 0, target, offset, copyLength);
        }

        #region 上报协议解析和打包
        /// <summary>
        /// 从寄存器数组解析上报协议配置（读取后填充模型）
        /// </summary>
        public void ParseProtocolFromRegisters(ushort[] registers)
        {
            // Needs the full 1306-register block that PackProtocolToRegisters lays out. For a null
            // or shorter array it returns before clearing, so the lists keep their entries.
            if (registers == null || registers.Length < 1306) return;

            // All three lists are cleared before parsing, so a table whose header fails its check
            // ends up empty.
            RealtimeProtocolItems.Clear();
            AlarmProtocolItems.Clear();
            StatusProtocolItems.Clear();

            // The header at 400 to 405 holds a count and a start register for each table, in the
            // order realtime, alarm, status.
            ushort realtimeCount = registers[400];
            ushort realtimeStart = registers[401];

            // The table needs a nonzero count and start, and its count pairs must fit in the
            // array. For start 406 and count 400 the end is 406 + 800 = 1206, within 1306.
            if (realtimeCount > 0 && realtimeStart > 0 && realtimeStart + realtimeCount * 2 <= registers.Length)
            {
                for (int i = 0; i < realtimeCount; i++)
                {
                    ushort addr = registers[realtimeStart + i * 2];
                    ushort len = registers[realtimeStart + i * 2 + 1];
                    // Realtime entries with length 0 are skipped and reading continues. Index
                    // keeps the table position, so lengths 5, 0, 2 give realtime items with Index
                    // 1 and 3.
                    if (len == 0) continue;
                    RealtimeProtocolItems.Add(new ProtocolItem { Index = i + 1, Address = addr, Length = len });
                }
            }

            ushort alarmCount = registers[402];
            ushort alarmStart = registers[403];

            if (alarmCount > 0 && alarmStart > 0 && alarmStart + alarmCount * 2 <= registers.Length)
            {
                for (int i = 0; i < alarmCount; i++)
                {
                    ushort addr = registers[alarmStart + i * 2];
                    ushort len = registers[alarmStart + i * 2 + 1];
                    // Here a zero length ends the alarm table, so the lengths 5, 0, 2 yield a
                    // single item; the status table below behaves the same way.
                    if (len == 0) break;
                    AlarmProtocolItems.Add(new ProtocolItem { Index = i + 1, Address = addr, Length = len });
                }
            }

            ushort statusCount = registers[404];
            ushort statusStart = registers[405];

            if (statusCount > 0 && statusStart > 0 && statusStart + statusCount * 2 <= registers.Length)
            {
                for (int i = 0; i < statusCount; i++)
                {
                    ushort addr = registers[statusStart + i * 2];
                    ushort len = registers[statusStart + i * 2 + 1];
                    if (len == 0) break;
                    StatusProtocolItems.Add(new ProtocolItem { Index = i + 1, Address = addr, Length = len });
                }
            }
        }

        /// <summary>
        /// 将上报协议配置打包为寄存器数组
        /// </summary>
        public void PackProtocolToRegisters(ushort[] registers)
        {
            // Writes only registers 400 to 1305 of the given array and leaves the rest as the
            // caller set it. A null or short array is ignored.
            if (registers == null || registers.Length < 1306) return;

            // The tables have fixed places. Realtime pairs start at 406 for up to 400 entries (800
            // registers, to 1205). Alarm pairs start at 1206 for up to 30 (60 registers, to 1265).
            // Status pairs start at 1266 for up to 20 (40 registers, to 1305). Items beyond those
            // counts are dropped.
            int realtimeCount = Math.Min(RealtimeProtocolItems.Count, 400);
            registers[400] = (ushort)realtimeCount;
            registers[401] = 406;
            // Each table area is cleared first, so pairs from a longer earlier table do not remain
            // behind the new entries.
            Array.Clear(registers, 406, 800);
            for (int i = 0; i < realtimeCount; i++)
            {
                var item = RealtimeProtocolItems[i];
                registers[406 + i * 2] = item.Address;
                registers[406 + i * 2 + 1] = item.Length;
            }

            int alarmCount = Math.Min(AlarmProtocolItems.Count, 30);
            registers[402] = (ushort)alarmCount;
            registers[403] = 1206;
            Array.Clear(registers, 1206, 60);
            for (int i = 0; i < alarmCount; i++)
            {
                var item = AlarmProtocolItems[i];
                registers[1206 + i * 2] = item.Address;
                registers[1206 + i * 2 + 1] = item.Length;
            }

            int statusCount = Math.Min(StatusProtocolItems.Count, 20);
            registers[404] = (ushort)statusCount;
            registers[405] = 1266;
            Array.Clear(registers, 1266, 40);
            for (int i = 0; i < statusCount; i++)
            {
                var item = StatusProtocolItems[i];
                registers[1266 + i * 2] = item.Address;
                registers[1266 + i * 2 + 1] = item.Length;
            }
        }
        #endregion

        #region 导出HTML
        /// <summary>
        /// Builds one self-contained HTML page and writes it to filePath as UTF-8. Each editable
        /// value sits in a table row whose first cell is the label and whose second cell holds a
        /// text input, select or checkboxes. ImportFromHtml finds values by those exact labels and
        /// that row shape, so the two methods must change together.
        /// </summary>
        public void ExportToHtml(string filePath, ObservableCollection<CalibrationInfo> cloudData)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang='zh-CN'>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset='UTF-8'>");
            sb.AppendLine("<meta name='viewport' content='width=device-width, initial-scale=1.0'>");
            sb.AppendLine("<title>CyviRio 配置报告</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: 'Microsoft YaHei', Arial, sans-serif; margin: 20px; background: #f5f5f5; }");
            sb.AppendLine("h1 { color: #333; border-bottom: 2px solid #4CAF50; padding-bottom: 10px; }");
            sb.AppendLine("h2 { color: #4CAF50; margin-top: 30px; border-left: 4px solid #4CAF50; padding-left: 10px; }");
            sb.AppendLine("table { border-collapse: collapse; width: 100%; margin: 10px 0; background: white; box-shadow: 0 1px 3px rgba(0,0,0,0.1); }");
            sb.AppendLine("th { background: #4CAF50; color: white; padding: 10px 15px; text-align: left; }");
            sb.AppendLine("td { padding: 8px 15px; border-bottom: 1px solid #ddd; }");
            sb.AppendLine("tr:hover td { background: #f0f0f0; }");
            sb.AppendLine(".section { margin: 20px 0; }");
            sb.AppendLine(".timestamp { color: #999; font-size: 12px; }");
            sb.AppendLine("input[type='text'], select { width: 100%; box-sizing: border-box; padding: 4px 8px; border: 1px solid #ccc; border-radius: 4px; font-size: 14px; font-family: inherit; }");
            sb.AppendLine("input[type='text']:focus, select:focus { border-color: #4CAF50; outline: none; }");
            sb.AppendLine("input[type='checkbox'] { width: auto; margin-right: 4px; }");
            sb.AppendLine("label { display: inline-block; margin-right: 12px; font-size: 14px; }");
            sb.AppendLine("#saveSection { position: fixed; top: 20px; right: 20px; z-index: 999; }");
            sb.AppendLine("#saveBtn { padding: 10px 30px; background: #4CAF50; color: white; border: none; border-radius: 6px; font-size: 16px; cursor: pointer; box-shadow: 0 2px 6px rgba(0,0,0,0.2); }");
            sb.AppendLine("#saveBtn:hover { background: #45a049; }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            sb.AppendLine("<div id='saveSection'><button id='saveBtn' onclick='saveConfig()'>保存修改</button></div>");

            sb.AppendLine("<h1>CyviRio 配置报告</h1>");
            // Uses local time. ImportFromHtml does not read this line back.
            sb.AppendLine($"<p class='timestamp'>导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
            // The cloud table is written only for a non-empty list. Its rows start with a row
            // number rather than a label, so ImportFromHtml's label search matches the model's
            // rows further down instead.
            if (cloudData != null && cloudData.Count > 0)
            {
                sb.AppendLine("<div class='section'>");
                sb.AppendLine("<h2>MQTT标定数据</h2>");
                sb.AppendLine("<table><tr><th>序号</th><th>标识号</th><th>Topic</th><th>AccessKey</th><th>SecretKey</th><th>GroupId</th><th>UserName</th><th>Password</th><th>URL</th></tr>");
                for (int i = 0; i < cloudData.Count; i++)
                {
                    var item = cloudData[i];
                    sb.AppendLine($"<tr><td>{i + 1}</td><td>{InputHtml(item.Identifier)}</td><td>{InputHtml(item.Topic)}</td><td>{InputHtml(item.AccessKey)}</td><td>{InputHtml(item.SecretKey)}</td><td>{InputHtml(item.GroupId)}</td><td>{InputHtml(item.UserName)}</td><td>{InputHtml(item.Password)}</td><td>{InputHtml(item.URL)}</td></tr>");
                }
                sb.AppendLine("</table></div>");
            }
            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h2>当前云猫标定数据</h2>");
            sb.AppendLine("<table><tr><th>参数</th><th>值</th></tr>");
            // The version row is plain text with no input and is not imported.
            if(VersionInfo != null)
                sb.AppendLine("<tr><td>版本号</td><td>" + VersionInfo.ToString() + "</td></tr>");
            sb.AppendLine("<tr><td>标识号</td><td>" + InputHtml(CurrentIdentifier) + "</td></tr>");
            sb.AppendLine("<tr><td>Topic</td><td>" + InputHtml(Topic) + "</td></tr>");
            sb.AppendLine("<tr><td>TopicPub</td><td>" + InputHtml(TopicPub) + "</td></tr>");
            sb.AppendLine("<tr><td>AccessKey</td><td>" + InputHtml(AccessKey) + "</td></tr>");
            sb.AppendLine("<tr><td>SecretKey</td><td>" + InputHtml(SecretKey) + "</td></tr>");
            sb.AppendLine("<tr><td>UserName</td><td>" + InputHtml(UserName) + "</td></tr>");
            sb.AppendLine("<tr><td>Password</td><td>" + InputHtml(Password) + "</td></tr>");
            sb.AppendLine("<tr><td>URL</td><td>" + InputHtml(URL) + "</td></tr>");
            sb.AppendLine("</table></div>");
            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h2>云猫信息设置</h2>");
            sb.AppendLine("<table><tr><th>参数</th><th>值</th></tr>");

            // Checkbox bits follow MaskToCheck: the 485 box is checked when bit 1 is clear, the
            // others when their bit is set. For ProductFuntion 0 only the 485 box is checked. For
            // 3 the 485 box is clear and CAN is checked.
            sb.Append("<tr><td>产品功能</td><td>");
            sb.Append("<label><input type='checkbox' data-bit='1' " + ((ProductFuntion & 0x01) != 0 ? "" : "checked") + ">Gateway With 485</label> ");
            sb.Append("<label><input type='checkbox' data-bit='2' " + ((ProductFuntion & 0x02) != 0 ? "checked" : "") + ">Gateway With CAN</label> ");
            sb.Append("<label><input type='checkbox' data-bit='4' " + ((ProductFuntion & 0x04) != 0 ? "checked" : "") + ">Modbus tcp master</label> ");
            sb.Append("<label><input type='checkbox' data-bit='8' " + ((ProductFuntion & 0x08) != 0 ? "checked" : "") + ">Modbus TCP-RS485</label>");
            sb.AppendLine("</td></tr>");

            // Options carry no value attribute; ImportFromHtml reads back the selected option's
            // text, China or Overseas.
            sb.Append("<tr><td>模组</td><td><select>");
            sb.Append("<option " + (Poweronway == 0 ? "selected" : "") + ">China</option>");
            sb.Append("<option " + (Poweronway == 1 ? "selected" : "") + ">Overseas</option>");
            sb.AppendLine("</select></td></tr>");

            sb.Append("<tr><td>485-1串口配置</td><td><select>");
            sb.Append("<option " + (PortConfig == 0 ? "selected" : "") + ">Parity.None, 8, StopBits.One</option>");
            sb.AppendLine("</select></td></tr>");

            // Shown as the real rate, 115200 rather than the register form 11520.
            sb.AppendLine("<tr><td>485-1波特率</td><td>" + InputHtml(BauRateConfig.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>ECU Modbus Tcp IP</td><td>" + InputHtml(IP) + "</td></tr>");
            sb.AppendLine("<tr><td>Port</td><td>" + InputHtml(Port.ToString()) + "</td></tr>");
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h2>联网设置</h2>");
            sb.AppendLine("<table><tr><th>参数</th><th>值</th></tr>");
            sb.Append("<tr><td>联网方式</td><td><select>");
            sb.Append("<option " + (Networkway == 0 ? "selected" : "") + ">4G</option>");
            sb.Append("<option " + (Networkway == 1 ? "selected" : "") + ">Ethernet</option>");
            sb.AppendLine("</select></td></tr>");
            sb.AppendLine("<tr><td>APN</td><td>" + InputHtml(APN) + "</td></tr>");
            sb.AppendLine("<tr><td>MAC</td><td>" + InputHtml(EtMacAddress) + "</td></tr>");
            // The row label is also the text of the first option. On import, EtIPSelect becomes
            // true exactly when the selected option's text equals that label.
            sb.AppendLine("<tr><td>静态方式</td><td><select>");
            sb.AppendLine("<option " + (EtIPSelect == true ? "selected" : "") + ">静态方式</option>");
            sb.AppendLine("<option " + (EtIPSelect != true ? "selected" : "") + ">DHCP</option>");
            sb.AppendLine("</select></td></tr>");
            // These four rows are written whatever EtIPSelect holds, and ImportFromHtml sets them
            // whatever the select says.
            sb.AppendLine("<tr><td>静态IP</td><td>" + InputHtml(EtStaticIp) + "</td></tr>");
            sb.AppendLine("<tr><td>网关掩码</td><td>" + InputHtml(EtGateWayMask) + "</td></tr>");
            sb.AppendLine("<tr><td>网关IP</td><td>" + InputHtml(EtGateWayIp) + "</td></tr>");
            sb.AppendLine("<tr><td>DNS地址</td><td>" + InputHtml(EtStaticDNS) + "</td></tr>");
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h2>协议设置</h2>");
            sb.AppendLine("<table><tr><th>参数</th><th>值</th></tr>");
            sb.AppendLine("<tr><td>曲线开关</td><td><select>");
            // The number in parentheses is what ImportFromHtml extracts to set CurveSwitch.
            sb.AppendLine("<option " + (CurveSwitch == 0 ? "selected" : "") + ">Close (0)</option>");
            sb.AppendLine("<option " + (CurveSwitch == 1 ? "selected" : "") + ">Open (1)</option>");
            sb.AppendLine("</select></td></tr>");
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h2>云猫Modbus设置</h2>");
            sb.AppendLine("<table><tr><th>参数</th><th>值</th></tr>");
            sb.AppendLine("<tr><td>Modbus读次数</td><td>" + InputHtml(ModbusReadTime.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>Modbus读延迟</td><td>" + InputHtml(ModbusReadDelay.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>从机地址</td><td>" + InputHtml(MachineAddress.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>modbus读命令延时时间</td><td>" + InputHtml(ModbusReadDelayTime.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>modbus接受poll等待时间</td><td>" + InputHtml(ModbusPollWaitTime.ToString()) + "</td></tr>");
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h2>杂项设置</h2>");
            sb.AppendLine("<table><tr><th>参数</th><th>值</th></tr>");
            sb.AppendLine("<tr><td>实时数据上报间隔</td><td>" + InputHtml(RealtimeInvertal.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>报警/状态数据上报间隔</td><td>" + InputHtml(StateInvertal.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>心跳包数据上报间隔</td><td>" + InputHtml(BeatInvertal.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>GPS位置上报距离间隔</td><td>" + InputHtml(GPSInvertal.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>备用电池上报时间间隔</td><td>" + InputHtml(BatteryInvertal.ToString()) + "</td></tr>");
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h2>校验</h2>");
            sb.AppendLine("<table><tr><th>参数</th><th>值</th></tr>");
            // Doubles are written with the current culture's ToString and read back with
            // double.Parse, which also uses the current culture. A value only round-trips when
            // both sides use the same decimal separator.
            sb.AppendLine("<tr><td>电瓶电压校验因数</td><td>" + InputHtml(VoltageFactor.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>电瓶电压偏移量</td><td>" + InputHtml(VoltageOffset.ToString()) + "</td></tr>");
            sb.AppendLine("<tr><td>燃油位偏移量</td><td>" + InputHtml(FuelOffset.ToString()) + "</td></tr>");
            sb.Append("<tr><td>燃油位传感器类型</td><td><select>");
            // An option is selected only for exactly 350 or 400. With any other SensorConfig
            // neither is marked, and the browser shows the first.
            sb.Append("<option " + (SensorConfig == 350 ? "selected" : "") + ">JKS05164(350mm)</option>");
            sb.Append("<option " + (SensorConfig == 400 ? "selected" : "") + ">JKS05165(400mm)</option>");
            sb.AppendLine("</select></td></tr>");
            sb.AppendLine("</table></div>");

            // The save script copies each control's live state into its value, selected and
            // checked attributes. outerHTML serialises attributes rather than the current input
            // state, so the saved page then carries the edits that ImportFromHtml reads.
            sb.AppendLine("<script>");
            sb.AppendLine("function saveConfig(){");
            sb.AppendLine("  var inputs=document.querySelectorAll('input[type=\"text\"]');");
            sb.AppendLine("  for(var i=0;i<inputs.length;i++){inputs[i].setAttribute('value',inputs[i].value);}");
            sb.AppendLine("  var sels=document.querySelectorAll('select');");
            sb.AppendLine("  for(var i=0;i<sels.length;i++){var opts=sels[i].options;for(var j=0;j<opts.length;j++){if(j==sels[i].selectedIndex)opts[j].setAttribute('selected','selected');else opts[j].removeAttribute('selected');}}");
            sb.AppendLine("  var cbs=document.querySelectorAll('input[type=\"checkbox\"]');");
            sb.AppendLine("  for(var i=0;i<cbs.length;i++){if(cbs[i].checked)cbs[i].setAttribute('checked','checked');else cbs[i].removeAttribute('checked');}");
            sb.AppendLine("  var html='<!DOCTYPE html>\\n'+document.documentElement.outerHTML;");
            sb.AppendLine("  var blob=new Blob([html],{type:'text/html;charset=utf-8'});");
            // Uses the browser's save-file picker when available and otherwise falls back to a
            // download link. Errors from the picker, including a cancelled dialog, are caught and
            // ignored.
            sb.AppendLine("  if(window.showSaveFilePicker){window.showSaveFilePicker({suggestedName:'CyviRio_config.html',types:[{description:'HTML',accept:{'text/html':['.html','.htm']}}]}).then(function(h){return h.createWritable();}).then(function(w){w.write(blob);return w.close();}).catch(function(e){});}");
            sb.AppendLine("  else{var a=document.createElement('a');a.href=URL.createObjectURL(blob);a.download='CyviRio_config.html';document.body.appendChild(a);a.click();document.body.removeChild(a);}");
            sb.AppendLine("}");
            sb.AppendLine("</script>");

            sb.AppendLine("</body></html>");
            // An existing file at filePath is overwritten.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        private static string InputHtml(string value)
        {
            // Encodes the value for the single-quoted attribute. WebUtility.HtmlEncode escapes the
            // apostrophe, so an apostrophe in the value cannot close the attribute. Null is
            // written as an empty value.
            return "<input type='text' value='" + WebUtility.HtmlEncode(value ?? "") + "'>";
        }
        #endregion

        #region 从HTML导入
        /// <summary>
        /// Each labelled row is looked up and assigned through its setter, so every change raises
        /// notifications and passes through any clamp. Rows that are missing or fail to parse are
        /// skipped, and the property keeps its value.
        /// </summary>
        public void ImportFromHtml(string filePath)
        {
            string html = File.ReadAllText(filePath, Encoding.UTF8);

            // Only the first row with a given label counts. The label must fill the whole first
            // cell, so Topic and TopicPub, or 静态IP and 静态方式, never match each other's rows.
            ImportValueFromHtml(html, "标识号", v => CurrentIdentifier = v);
            ImportValueFromHtml(html, "Topic", v => Topic = v);
            ImportValueFromHtml(html, "TopicPub", v => TopicPub = v);
            ImportValueFromHtml(html, "AccessKey", v => AccessKey = v);
            ImportValueFromHtml(html, "SecretKey", v => SecretKey = v);
            ImportValueFromHtml(html, "UserName", v => UserName = v);
            ImportValueFromHtml(html, "Password", v => Password = v);
            ImportValueFromHtml(html, "URL", v => URL = v);
            ImportValueFromHtml(html, "产品功能", v =>
            {
                // Checkbox cells have no value attribute, so ImportValueFromHtml passes on the
                // decoded cell markup itself. The presence of data-bit marks the exported checkbox
                // form; otherwise the cell text must be a plain number.
                if (v.Contains("data-bit"))
                {
                    int mask = 0;
                    var matches = Regex.Matches(v, @"<input[^>]*data-bit=[\x27\x22](\d+)[\x27\x22][^>]*>");
                    foreach (System.Text.RegularExpressions.Match m in matches)
                    {
                        int bit = int.Parse(m.Groups[1].Value);
                        // Any occurrence of the word checked inside the input tag counts as
                        // checked.
                        bool isChecked = m.Value.Contains("checked");
                        // Bit 1 is inverted as in the export, so an unchecked 485 box sets it.
                        // With 485 unchecked and CAN checked the mask is 1 | 2 = 3. With only 485
                        // checked it is 0.
                        if (bit == 1)
                        {
                            if (!isChecked) mask |= bit;
                        }
                        else
                        {
                            if (isChecked) mask |= bit;
                        }
                    }
                    ProductFuntion = mask;
                }
                else
                {
                    ProductFuntion = int.Parse(v);
                }
            });
            // Matches the option text China or Overseas and otherwise falls back to a number. Text
            // that is neither throws inside the lambda, and ImportValueFromHtml discards the
            // error.
            ImportValueFromHtml(html, "模组", v => { if (v.Contains("China")) Poweronway = 0; else if (v.Contains("Overseas")) Poweronway = 1; else Poweronway = int.Parse(v); });
            ImportValueFromHtml(html, "485-1串口配置", v => { if (v.Contains("Parity.None")) PortConfig = 0; else PortConfig = int.Parse(v); });
            // Takes the real rate; 115200 is converted to 11520 only when packed or written.
            ImportValueFromHtml(html, "485-1波特率", v => BauRateConfig = int.Parse(v));
            ImportValueFromHtml(html, "ECU Modbus Tcp IP", v => IP = v);
            ImportValueFromHtml(html, "Port", v => Port = int.Parse(v));
            ImportValueFromHtml(html, "联网方式", v => Networkway = ParseNetworkwayFromText(v));
            ImportValueFromHtml(html, "APN", v => APN = v);
            // Goes through the EtMacAddress setter, which updates the six parts only for
            // dash-separated text.
            ImportValueFromHtml(html, "MAC", v => EtMacAddress = v);
            // The selected option's text decides the mode; DHCP or any other text gives false.
            ImportValueFromHtml(html, "静态方式", v => EtIPSelect = (v == "静态方式"));
            ImportValueFromHtml(html, "静态IP", v => EtStaticIp = v);
            ImportValueFromHtml(html, "网关掩码", v => EtGateWayMask = v);
            ImportValueFromHtml(html, "网关IP", v => EtGateWayIp = v);
            ImportValueFromHtml(html, "DNS地址", v => EtStaticDNS = v);
            // Pulls the digits from the parentheses, so Open (1) gives 1. Without parentheses the
            // whole text must be a number.
            ImportValueFromHtml(html, "曲线开关", v => { var m = System.Text.RegularExpressions.Regex.Match(v, @"\((\d+)\)"); CurveSwitch = m.Success ? int.Parse(m.Groups[1].Value) : int.Parse(v); });
            // The setters' caps apply here too, so an edited value of 9 read attempts is stored as
            // 5.
            ImportValueFromHtml(html, "Modbus读次数", v => ModbusReadTime = int.Parse(v));
            ImportValueFromHtml(html, "Modbus读延迟", v => ModbusReadDelay = int.Parse(v));
            ImportValueFromHtml(html, "从机地址", v => MachineAddress = int.Parse(v));
            ImportValueFromHtml(html, "modbus读命令延时时间", v => ModbusReadDelayTime = int.Parse(v));
            ImportValueFromHtml(html, "modbus接受poll等待时间", v => ModbusPollWaitTime = int.Parse(v));
            ImportValueFromHtml(html, "实时数据上报间隔", v => RealtimeInvertal = int.Parse(v));
            ImportValueFromHtml(html, "报警/状态数据上报间隔", v => StateInvertal = int.Parse(v));
            ImportValueFromHtml(html, "心跳包数据上报间隔", v => BeatInvertal = int.Parse(v));
            ImportValueFromHtml(html, "GPS位置上报距离间隔", v => GPSInvertal = int.Parse(v));
            ImportValueFromHtml(html, "备用电池上报时间间隔", v => BatteryInvertal = int.Parse(v));
            ImportValueFromHtml(html, "电瓶电压校验因数", v => VoltageFactor = double.Parse(v));
            ImportValueFromHtml(html, "电瓶电压偏移量", v => VoltageOffset = double.Parse(v));
            ImportValueFromHtml(html, "燃油位偏移量", v => FuelOffset = double.Parse(v));
            // Checks the option text for 350 before 400 and otherwise parses a plain number.
            ImportValueFromHtml(html, "燃油位传感器类型", v => { if (v.Contains("350")) SensorConfig = 350; else if (v.Contains("400")) SensorConfig = 400; else SensorConfig = int.Parse(v); });
        }

        /// <summary>
        /// Finds the first row whose first cell is exactly paramName. Regex.Escape makes characters
        /// such as / or . match literally. The second cell is taken lazily up to the first row end.
        /// Singleline mode lets that cell span the line breaks that AppendLine puts inside select
        /// rows.
        /// </summary>
        private void ImportValueFromHtml(string html, string paramName, Action<string> setter)
        {
            string pattern = @"(?s)<tr><td>" + Regex.Escape(paramName) + @"</td><td>(.*?)</td></tr>";
            Match match = Regex.Match(html, pattern);
            if (match.Success)
            {
                string value = match.Groups[1].Value;
                // An input's value attribute takes priority. Otherwise the selected option's text
                // is used, and a plain cell's text is the fallback. Entities are decoded only
                // after the value is cut out, so an encoded quote cannot end the attribute early.
                Match inputMatch = Regex.Match(value, @"(?s)value=[\x27\x22](.*?)[\x27\x22]");
                if (inputMatch.Success) value = inputMatch.Groups[1].Value;
                Match selectMatch = Regex.Match(value, @"(?s)<option[^>]*selected[^>]*>(.*?)</option>");
                if (selectMatch.Success) value = selectMatch.Groups[1].Value;
                value = WebUtility.HtmlDecode(value);
                try
                {
                    // Any exception from the setter, usually a parse failure, is discarded. The
                    // property stays unchanged and the caller gets no sign of it.
                    setter(value);
                }
                catch { }
            }
        }
        #endregion

        #region 辅助方法
        /// <summary>
        /// Maps 0 and 1 to Close and Open and returns any other value as its digits.
        /// </summary>
        private static string GetCurveSwitchText(int value)
        {
            switch (value)
            {
                case 0: return "Close";
                case 1: return "Open";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Maps 0, 1 and 2 to display text and returns any other value as its digits.
        /// </summary>
        private static string GetNetworkwayText(int way)
        {
            switch (way)
            {
                case 0: return "4G";
                case 1: return "以太网";
                case 2: return "WIFI";
                default: return way.ToString();
            }
        }

        /// <summary>
        /// Accepts the exported option texts and the Chinese Ethernet label, then any integer.
        /// Anything else, including an empty string, gives 0 rather than throwing. Once the row is
        /// found, Networkway is therefore always assigned.
        /// </summary>
        private static int ParseNetworkwayFromText(string text)
        {
            if (text == "4G") return 0;
            if (text == "Ethernet" || text == "以太网") return 1;
            int v;
            return int.TryParse(text, out v) ? v : 0;
        }
        #endregion
        #endregion
    }
    #endregion
}
