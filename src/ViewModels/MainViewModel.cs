/*
 * Configures a device over the selected serial port in three modes chosen by tab: Modbus register
 * reads and writes on tab 0, a firmware upload port on tab 1 and a text debug console on tab 2.
 * ExecuteConnect closes all three port objects before opening the one for the current tab, and
 * RefreshConnectionState then derives IsConnected and IsWriteEnabled from that tab's port. Device
 * settings live in a ConfigModel that builds register blocks and parses read-backs, while this
 * class moves those blocks through the ModbusService singleton; several commands then write the
 * model's final block through SaveToFlash. Spreadsheet and HTML files fill CloudData, and the
 * selected entry is copied into the model. Debug-port text is cut into complete lines, matched
 * against DeviceStatusList to set each status and pushed to the view through NewAppendLog.
 */
using CyviRio.Codes;
using CyviRio.Common;
using CyviRio.Models;
using CyviRio.Tools;
using CyviRio.Views;
using Microsoft.Win32;
using NModbus;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace CyviRio.ViewModels
{
  public class MainViewModel : INotifyPropertyChanged, ILogViewModel
  {
    /// <summary>
    /// Holds all device settings; every Modbus command builds its register block from it,
    /// read-backs are parsed into it, and the view reaches it through Model.
    /// </summary>
    private readonly ConfigModel _model;

    /// <summary>
    /// Display names for the protocol selector; index 0, 1 and 2 match the cases in
    /// RefreshCurrentProtocolItems (realtime, alarm and status item lists).
    /// </summary>
    public List<string> ProtocolTypeNames { get; } = new List<string>
    {
        "实时数据协议",
        "报警协议",
        "状态协议"
    };



    // 属性
    private int _baudRate = 115200;
    /// <summary>
    /// Rate used when the debug port is opened; RefreshConnectionState resets it to 9600 on tab 0
    /// and 115200 elsewhere, and CloseMCU_DebugMode and ConnectModbus change it while connecting.
    /// </summary>
    public int BaudRate
    {
      get => _baudRate;
      set
      {
        _baudRate = value;
        OnPropertyChanged(nameof(BaudRate));
      }
    }

    /// <summary>
    /// Rows loaded from a spreadsheet, imported from HTML or read from the device;
    /// ExecuteCalibrationSelected copies the row whose Identifier matches the model's
    /// CurrentIdentifier into the model.
    /// </summary>
    public ObservableCollection<CalibrationInfo> CloudData { get; set; }

    /// <summary>
    /// Port names currently present, kept in step by the SerialPortMonitor events; ExecuteConnect
    /// refuses to connect when it is empty.
    /// </summary>
    public ObservableCollection<string> ComList { get; set; }
    /// <summary>
    /// Indicators changed only by debug-port text in DebugSerialPort_DataReceived and reset to
    /// Unknown by ExecuteRestart.
    /// </summary>
    public ObservableCollection<DeviceStatusItem> DeviceStatusList { get; set; }
    /// <summary>
    /// Static, so shared by every instance; this class writes only InputVol1 (in
    /// ExecuteFigureWindow) and reads only FactorVol and OffsetVol (in ExecuteFigure).
    /// </summary>
    public static int AdVol1;
    public static int AdVol2;
    public static double FactorVol;
    public static double InputVol1;
    public static double InputVol2;
    public static double OffsetVol;

    /// <summary>
    /// Watches for ports appearing and disappearing; created and started once by
    /// InitializeSerialMonitor.
    /// </summary>
    private SerialPortMonitor _portMonitor;

    private bool _isConnected;
    /// <summary>
    /// Mirrors whether the current tab's port is open; CanReadWrite returns it, so every command
    /// created with CanReadWrite is gated on it.
    /// </summary>
    public bool IsConnected
    {
      get => _isConnected;
      set
      {
        _isConnected = value;
        OnPropertyChanged(nameof(IsConnected));
      }
    }

    private bool _isFigureButtonEnabled;
    /// <summary>
    /// Set true once Window1 closes and false when tab 0 disconnects.
    /// </summary>
    public bool IsFigureButtonEnabled
    {
      get => _isFigureButtonEnabled;
      set
      {
        _isFigureButtonEnabled = value;
        OnPropertyChanged(nameof(IsFigureButtonEnabled));
      }
    }

    private bool _isFigureWindowEnabled;
    /// <summary>
    /// Set true by ConnectModbus and false when tab 0 disconnects.
    /// </summary>
    public bool IsFigureWindowEnabled
    {
      get => _isFigureWindowEnabled;
      set
      {
        _isFigureWindowEnabled = value;
        OnPropertyChanged(nameof(IsFigureWindowEnabled));
      }
    }

    private bool _isWriteEnabled;
    /// <summary>
    /// Copied from IsConnected by RefreshConnectionState and cleared by DisconnectSerialPort.
    /// </summary>
    public bool IsWriteEnabled
    {
      get => _isWriteEnabled;
      set
      {
        _isWriteEnabled = value;
        OnPropertyChanged(nameof(IsWriteEnabled));
      }
    }

    private double _operationProgress;
    /// <summary>
    /// Progress of the register write and static IP commands on a 0 to 100 scale; reset to 0 on
    /// failure.
    /// </summary>
    public double OperationProgress
    {
      get => _operationProgress;
      set
      {
        _operationProgress = value;
        OnPropertyChanged(nameof(OperationProgress));
      }
    }

    private double _readProgress;
    /// <summary>
    /// Progress of ExecuteRead on a 0 to 100 scale.
    /// </summary>
    public double ReadProgress
    {
      get => _readProgress;
      set
      {
        _readProgress = value;
        OnPropertyChanged(nameof(ReadProgress));
      }
    }

    private int _selectedTabIndex;
    /// <summary>
    /// A tab change matters because each tab drives the port in a different way and keeps its own
    /// connection state.
    /// </summary>
    public int SelectedTabIndex
    {
      get => _selectedTabIndex;
      set
      {
        // Leaving tab 0 while Modbus is open sends the restart block without a message box; if
        // that write succeeds RestartByModbus also closes the Modbus link, freeing the port for
        // the new tab.
        if (_selectedTabIndex == 0 && value != 0)
        {
          if (ModbusService.Instance().IsConnect)
          {
            RestartByModbus(false);

          }
        }
        _selectedTabIndex = value;
        OnPropertyChanged(nameof(SelectedTabIndex));
        // Runs after the new index is stored, so the baud rate and IsConnected reflect the newly
        // selected tab's port.
        RefreshConnectionState();

      }
    }

  


    private string _serialPort;
    /// <summary>
    /// Port name that all three connect methods open; InitializeSerialMonitor defaults it to the
    /// first listed port.
    /// </summary>
    public string SerialPort
    {
      get => _serialPort;
      set
      {
        _serialPort = value;
        OnPropertyChanged(nameof(SerialPort));
      }
    }

    private string _statusText;
    public string StatusText
    {
      get => _statusText;
      set
      {
        _statusText = value;
        OnPropertyChanged(nameof(StatusText));
      }
    }

    private string _updateFilePath = "";
    /// <summary>
    /// Path of the firmware package; empty means no file, which makes ExecuteWriteUpdateFile return
    /// at once.
    /// </summary>
    public string UpdateFilePath
    {
      get => _updateFilePath;
      set
      {
        _updateFilePath = value;
        OnPropertyChanged(nameof(UpdateFilePath));
      }
    }

    private int _selectedProtocolType;
    /// <summary>
    /// Each change swaps CurrentProtocolItems to the matching model list.
    /// </summary>
    public int SelectedProtocolType
    {
      get => _selectedProtocolType;
      set
      {
        _selectedProtocolType = value;
        OnPropertyChanged(nameof(SelectedProtocolType));
        RefreshCurrentProtocolItems();
      }
    }

    /// <summary>
    /// Holds a reference to one of the model's three protocol lists rather than a copy, so edits
    /// made through it are edits to the model's list.
    /// </summary>
    public ObservableCollection<ProtocolItem> CurrentProtocolItems { get; set; }
    /// <summary>
    /// Handed to Ymodem1KSender during an upload and cleared before each upload starts.
    /// </summary>
    public ObservableCollection<string> UpdateMessageList { get; set; }

    private double _protocolOperationProgress;
    /// <summary>
    /// Progress of protocol read and write on a 0 to 100 scale.
    /// </summary>
    public double ProtocolOperationProgress
    {
      get => _protocolOperationProgress;
      set
      {
        _protocolOperationProgress = value;
        OnPropertyChanged(nameof(ProtocolOperationProgress));
      }
    }



    /// <summary>
    /// The model and port monitor are created first so ComList and SerialPort are set before any
    /// command exists; then come the status matchers and the commands.
    /// </summary>
    public MainViewModel()
    {
      _model = new ConfigModel();
      InitializeSerialMonitor();

      CloudData = new ObservableCollection<CalibrationInfo>();
      UpdateMessageList = new ObservableCollection<string>();

      // Each item is matched by substring, ignoring case, against complete debug-log lines; a
      // normal match wins over an abnormal one in the same chunk, text matching neither leaves the
      // status unchanged, and an item with an empty abnormal list can only become Normal from log
      // text.
      DeviceStatusList = new()
      {
      new DeviceStatusItem
      {
        DisplayName = "4G",
        NormalMatchStrings =
        [
            "network interface device: sim1 (Default)"
        ],
        AbnormalMatchStrings =
        [
            "sim1 device network initialize failed",       // 4g初始化失败
            "execute command (AT+CPIN?) failed",           // 4g SIM卡检测失败
            "sim1 wait connect timeout",                   // 4g长时间无法接收到运营商信号
            "sim1 device SIM card detection failed",       // 4g SIM卡检测失败
            "sim1 device signal strength check failed",    // 4g 信号强度检测失败
            "sim1 device GPRS is register failed"          // 4g GPRS连接检测失败
        ]
      },
      new DeviceStatusItem
      {
        DisplayName = "4G信号",
        NormalMatchStrings =
        [
            "sim1 device signal strength: 31"             // 检测到4G信号强度
        ],
        AbnormalMatchStrings = []
      },
      new DeviceStatusItem
      {
        DisplayName = "以太网",
        NormalMatchStrings =
        [
            "network interface device: W5500"             // 以太网
        ],
        AbnormalMatchStrings =
        [
            "网络初始化失败",                             // 以太网网络初始化失败
            "W5500 chip not detected"                     // W5500芯片探测失败
        ]
      },
      new DeviceStatusItem
      {
        DisplayName = "MQTT连接",
        NormalMatchStrings =
        [
            "MQTT server connect success",                // mqtt连接成功
            "MQTT recieved"                               // mqtt正在接收信息
        ],
        AbnormalMatchStrings =
        [
            "MQTT connect fail"                           // mqtt连接异常
        ]
      },
      new DeviceStatusItem
      {
        DisplayName = "曲线检测",
        NormalMatchStrings =
        [
            "curve data read success, go to next!"        // 曲线数据检测通过
        ],
        AbnormalMatchStrings =
        [
            "curve data read failed, go to next!"         // 曲线数据检测失败
        ]
      }
      };






      // Commands that talk to the device take CanReadWrite as their can-execute check; file
      // dialog, exit and debug-console commands are created without one, and the console ones
      // check the port themselves.
      ConnectCommand = new RelayCommand(ExecuteConnect, CanConnect);
      ReadCommand = new RelayCommand(ExecuteRead, CanReadWrite);
      WriteCommand = new RelayCommand(ExecuteWrite, CanReadWrite);
      ReadProtocolCommand = new RelayCommand(ExecuteReadProtocol, CanReadWrite);
      WriteProtocolCommand = new RelayCommand(ExecuteWriteProtocol, CanReadWrite);
      RestartCommand = new RelayCommand(ExecuteRestart, CanReadWrite);
      ClearCalibrateCommand = new RelayCommand(ExecuteClearCalibrate, CanReadWrite);
      NetworkwayCommand = new RelayCommand(ExecuteNetworkway, CanReadWrite);
      StaticIPCommand = new RelayCommand(ExecuteStaticIP, CanReadWrite);
      ProductFunctionCommand = new RelayCommand(ExecuteProductFunction, CanReadWrite);
      MACCommand = new RelayCommand(ExecuteMAC, CanReadWrite);
      ModbusReadTimeCommand = new RelayCommand(ExecuteModbusReadTime, CanReadWrite);
      ModbusSlaveIdCommand = new RelayCommand(ExecuteModbusSlaveId, CanReadWrite);
      ModbusBaudRateCommand = new RelayCommand(ExecuteModbusBaudRate, CanReadWrite);
      CurveSwitchCommand = new RelayCommand(ExecuteCurveSwitch, CanReadWrite);
      OpenConfigFileCommand = new RelayCommand(ExecuteOpenConfigFile);
      SaveConfigFileCommand = new RelayCommand(ExecuteSaveConfigFile);
      ExportConfigCommand = new RelayCommand(ExecuteExportConfig);
      ImportConfigCommand = new RelayCommand(ExecuteImportConfig);
      OpenUpdateFileCommand = new RelayCommand(ExecuteOpenUpdateFile);
      WriteUpdateFileCommand = new RelayCommand(ExecuteWriteUpdateFile, CanReadWrite);
      CalibrationSelectedCommand = new RelayCommand(ExecuteCalibrationSelected);
      FigureCommand = new RelayCommand(ExecuteFigure, CanReadWrite);
      FigureWindowCommand = new RelayCommand(ExecuteFigureWindow, CanReadWrite);
      ExitCommand = new RelayCommand(ExecuteExit);
      DebugSendCommand = new RelayCommand(ExecuteDebugSend);

      DebugSaveLogCommand = new RelayCommand(ExecuteDebugSaveLog);
      DebugPauseScrollCommand = new RelayCommand(ExecuteDebugPauseScroll);
      DebugResumeScrollCommand = new RelayCommand(ExecuteDebugResumeScroll);
      DebugCloseDataLogCommand = new RelayCommand(ExecuteDebugCloseDataLog);
      DebugRestartCommand = new RelayCommand(ExecuteDebugRestart);
      DebugSendNewlineCommand = new RelayCommand(ExecuteDebugSendNewline);



      // Matches the default SelectedProtocolType of 0, set directly without raising a change
      // notification.
      CurrentProtocolItems = _model.RealtimeProtocolItems;

    }

    /// <summary>
    /// Add and remove handlers marshal onto the UI thread through the dispatcher, because an
    /// ObservableCollection bound by WPF may only be changed on the thread that owns the view.
    /// </summary>
    private void InitializeSerialMonitor()
    {
      _portMonitor = new SerialPortMonitor();

      // 订阅事件：在UI线程更新集合
      _portMonitor.SerialPortAdded += port =>
      {
        Application.Current.Dispatcher.Invoke(() => ComList.Add(port));
      };

      _portMonitor.SerialPortRemoved += port =>
      {
        Application.Current.Dispatcher.Invoke(() => ComList.Remove(port));
      };

      // 启动监控
      _portMonitor.StartMonitoring();

      // 初始化绑定集合
      ComList = new ObservableCollection<string>(_portMonitor.CurrentPorts);

      // 默认选择第一个串口（如果有）
      if (ComList.Count > 0) SerialPort = ComList[0];
    }



    /// <summary>
    /// Reads the first sheet of an .xls file with the binary reader or of any other file as .xlsx,
    /// replaces CloudData with one entry per data row, and shows a message box on any error instead
    /// of throwing.
    /// </summary>
    public void LoadConfigFromFile(string filePath)
    {
      try
      {
        IWorkbook workbook = null;
        string fileExt = Path.GetExtension(filePath);
        using var fs = File.OpenRead(filePath);
        // The comparison is exact and case-sensitive, so a file ending in .XLS is opened with the
        // xlsx reader.
        if (fileExt.Equals(".xls"))
        {
          workbook = new HSSFWorkbook(fs);
        }
        else
        {
          workbook = new XSSFWorkbook(fs);
        }
        fs.Close();

        ISheet sheet = workbook.GetSheetAt(0);

        // CloudData is cleared only after the workbook has been read, so a file that cannot be
        // opened leaves the old rows in place.
        CloudData.Clear();

        // Row 0 is the header and column 0 the sequence number, so data starts at row 1 and the
        // eight fields come from columns 1 to 8, the layout SaveConfigToFile writes; empty cells
        // hold DBNull, whose ToString gives an empty string.
        var dt = GetSheetDataTable(sheet, out string _);
        for (int i = 1; i < dt.Rows.Count; i++)
        {
          var info = new CalibrationInfo
          {
            Identifier = dt.Rows[i][1].ToString(),
            Topic = dt.Rows[i][2].ToString(),
            AccessKey = dt.Rows[i][3].ToString(),
            SecretKey = dt.Rows[i][4].ToString(),
            GroupId = dt.Rows[i][5].ToString(),
            UserName = dt.Rows[i][6].ToString(),
            Password = dt.Rows[i][7].ToString(),
            URL = dt.Rows[i][8].ToString()
          };

          CloudData.Add(info);
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Writes a header row and one data row from the current model values into a new xlsx with the
    /// column layout LoadConfigFromFile reads; on error it shows the message and returns false.
    /// </summary>
    public bool SaveConfigToFile(string filePath)
    {
      try
      {
        IWorkbook workbook = new XSSFWorkbook();
        // Sheet name is today's date in the current culture's long date pattern.
        ISheet sheet = workbook.CreateSheet(DateTime.Now.ToString("D"));
        // NPOI widths are counted in 1/256 of a character, so each of the nine columns is 30
        // characters wide.
        for (int i = 0; i < 9; i++) sheet.SetColumnWidth(i, 30 * 256);

        // 头部
        string[] columns = { "序号", "云猫标识号", "Topic", "AccessKey", "SecretKey", "GroupId", "UserName", "Password", "URL" };
        IRow header = sheet.CreateRow(0);
        for (int i = 0; i < columns.Length; i++)
        {
          ICell cell = header.CreateCell(i);
          cell.SetCellValue(columns[i]);
        }

        // 数据
        IRow dataRow = sheet.CreateRow(1);
        dataRow.CreateCell(0).SetCellValue(1);
        dataRow.CreateCell(1).SetCellValue(_model.CurrentIdentifier);
        dataRow.CreateCell(2).SetCellValue(_model.Topic);
        dataRow.CreateCell(3).SetCellValue(_model.AccessKey);
        dataRow.CreateCell(4).SetCellValue(_model.SecretKey);
        // TopicPub is saved whole as GroupId, and loading puts GroupId back into TopicPub.
        dataRow.CreateCell(5).SetCellValue(_model.TopicPub);
        dataRow.CreateCell(6).SetCellValue(_model.UserName);
        dataRow.CreateCell(7).SetCellValue(_model.Password);
        dataRow.CreateCell(8).SetCellValue(_model.URL);



        // FileMode.Create replaces an existing file of the same name.
        using (FileStream file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
        {
          workbook.Write(file);
        }
        return true;
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
        return false;
      }
    }

    // 命令
    public ICommand CalibrationSelectedCommand { get; }
    public ICommand ClearCalibrateCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand CurveSwitchCommand { get; }
    public ICommand DebugCloseDataLogCommand { get; }
    public ICommand DebugPauseScrollCommand { get; }
    public ICommand DebugRestartCommand { get; }
    public ICommand DebugResumeScrollCommand { get; }
    public ICommand DebugSaveLogCommand { get; }
    public ICommand DebugSendCommand { get; }
    public ICommand DebugSendNewlineCommand { get; }
    public ICommand EnterUpdateModeCommand { get; }
    public ICommand ExitCommand { get; }
    public ICommand ExportConfigCommand { get; }
    public ICommand FigureCommand { get; }
    public ICommand FigureWindowCommand { get; }
    public ICommand ImportConfigCommand { get; }
    public ICommand MACCommand { get; }
    public ICommand ModbusBaudRateCommand { get; }
    public ICommand ModbusReadTimeCommand { get; }
    public ICommand ModbusSlaveIdCommand { get; }
    public ICommand NetworkwayCommand { get; }
    public ICommand OpenConfigFileCommand { get; }
    public ICommand OpenUpdateFileCommand { get; }
    public ICommand ProductFunctionCommand { get; }
    public ICommand ReadCommand { get; }
    public ICommand ReadProtocolCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand SaveConfigFileCommand { get; }
    public ICommand StaticIPCommand { get; }
    public ICommand WriteCommand { get; }
    public ICommand WriteProtocolCommand { get; }
    public ICommand WriteUpdateFileCommand { get; }



    // 属性
    public ConfigModel Model => _model;

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool CanConnect() => true;
    /// <summary>
    /// Ties the device commands to the current tab's connection state.
    /// </summary>
    private bool CanReadWrite() => IsConnected;

    /// <summary>
    /// Opens the debug console on the selected port at BaudRate with 500 ms timeouts, attaching the
    /// receive handler before Open, and sends as its first text the same command
    /// ExecuteDebugCloseDataLog sends.
    /// </summary>
    private void ConnectDebugSerial()
    {
      if (string.IsNullOrEmpty(SerialPort))
      {
        MessageBox.Show("请先选择串口号！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      _debugSerialPort = new SerialPort(SerialPort, BaudRate, System.IO.Ports.Parity.None, 8, StopBits.One);
      _debugSerialPort.ReadTimeout = 500;
      _debugSerialPort.WriteTimeout = 500;

      _debugSerialPort.DataReceived += DebugSerialPort_DataReceived;

      _debugSerialPort.Open();
      StatusText = "调试串口已打开";
      SendDebugCommand("log_swich");
    }

    /// <summary>
    /// Opens the upgrade port at a fixed 115200 regardless of BaudRate and with no DataReceived
    /// handler, so Ymodem1KSender reads and writes it directly; the 2000 ms timeouts apply to those
    /// reads and writes.
    /// </summary>
    private void ConnectFirmwareSerial()
    {
      _firmwareSerialPort = new SerialPort(SerialPort, 115200, System.IO.Ports.Parity.None, 8, StopBits.One);
      _firmwareSerialPort.ReadTimeout = 2000;
      _firmwareSerialPort.WriteTimeout = 2000;
      _firmwareSerialPort.Open();


      StatusText = "升级串口已打开";
    }

    /// <summary>
    /// The command from CloseMCU_DebugMode goes out at 115200 on a temporary port that is closed
    /// before Modbus opens the same port at 9600.
    /// </summary>
    private void ConnectModbus()
    {
      CloseMCU_DebugMode(); //关闭mcu调试模式
      BaudRate = 9600;

      // If Connect throws, ExecuteConnect catches it and the figure window flag and status text
      // below are not set.
      ModbusService.Instance().Connect(SerialPort, BaudRate, System.IO.Ports.Parity.None, 8, StopBits.One);
       
      IsFigureWindowEnabled = true;
      StatusText = "连接成功";
    }

    /// <summary>
    /// Closes whatever is open on every tab, since all three share the one selected port name and
    /// only one can hold it at a time.
    /// </summary>
    private void DisconnectAllSerialPorts()
    {
      if (ModbusService.Instance().IsConnect)
        ModbusService.Instance().Close();

      CloseFirmwareSerialPort();
      CloseDebugSerialPort();

    }

    /// <summary>
    /// Compares the stored Identifier with the model's untrimmed CurrentIdentifier exactly; with no
    /// match the model is left unchanged.
    /// </summary>
    private void ExecuteCalibrationSelected()
    {
      var selectedItem = CloudData.FirstOrDefault(x => x.Identifier == _model.CurrentIdentifier);

      if (selectedItem != null)
      {
        _model.CurrentIdentifier = selectedItem.Identifier.Trim();
        _model.Topic = selectedItem.Topic.Trim();
        _model.TopicPub = selectedItem.GroupId.Trim();
        _model.AccessKey = selectedItem.AccessKey.Trim();
        _model.SecretKey = selectedItem.SecretKey.Trim();
        _model.UserName = selectedItem.UserName.Trim();
        _model.Password = selectedItem.Password.Trim();
        _model.URL = selectedItem.URL.Trim();
      }
    }

    /// <summary>
    /// Writes the clear block and reports the outcome; unlike the single-setting commands below, it
    /// writes no final block afterwards.
    /// </summary>
    private void ExecuteClearCalibrate()
    {
      var writeItem = _model.GetWriteConfig_Clear();
      MessageBox.Show(WriteWithRetry(writeItem) ? "操作成功！" : "操作失败！");
    }

    /// <summary>
    /// Works as a toggle: when the current tab is connected it disconnects, otherwise it closes
    /// every port and opens the one for the current tab.
    /// </summary>
    private void ExecuteConnect()
    {
      if (IsCurrentTabConnected())
      {
        switch (SelectedTabIndex)
        {
          // On tab 0 the restart block goes out first; when it succeeds RestartByModbus has
          // already closed Modbus, and DisconnectCurrentTab then only clears the figure flags.
          case 0:
            RestartByModbus(true);
            break;
        }
        DisconnectCurrentTab();
        StatusText = "已断开连接";
        RefreshConnectionState();
      }
      else
      {
        try
        {
          if (ComList.Count == 0)
          {
            System.Windows.MessageBox.Show("连接失败", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
          }

          // Every port is closed first so the new tab's port can claim the port name.
          DisconnectAllSerialPorts(); // 先断开所有串口

          switch (SelectedTabIndex)
          {
            case 0: ConnectModbus(); break;
            case 1: ConnectFirmwareSerial(); break;
            case 2: ConnectDebugSerial(); break;
          }
        }
        catch (Exception ex)
        {
          System.Windows.MessageBox.Show(ex.Message + "(请检查串口线是否已连接？)", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
          // Runs whether or not opening threw, so IsConnected reflects the port actually open.
          RefreshConnectionState();
        }
      }
    }

    /// <summary>
    /// Writes the curve setting and, only if that succeeds, the final block through SaveToFlash,
    /// which shows its own result; a failed first write shows its message and stops there.
    /// </summary>
    private void ExecuteCurveSwitch()
    {
      var writeItem = _model.GetWriteConfig_Curve(_model.CurveSwitch);
      if (!WriteWithRetry(writeItem)) return;

      SaveToFlash();
    }

    /// <summary>
    /// Any index outside 0 to 2 falls back to the realtime list; the explicit notification is
    /// needed because CurrentProtocolItems is a plain auto-property.
    /// </summary>
    private void RefreshCurrentProtocolItems()
    {
      switch (_selectedProtocolType)
      {
        case 0: CurrentProtocolItems = _model.RealtimeProtocolItems; break;
        case 1: CurrentProtocolItems = _model.AlarmProtocolItems; break;
        case 2: CurrentProtocolItems = _model.StatusProtocolItems; break;
        default: CurrentProtocolItems = _model.RealtimeProtocolItems; break;
      }
      OnPropertyChanged(nameof(CurrentProtocolItems));
    }

    /// <summary>
    /// Reads the protocol area in chunks of 100 on a worker thread, then parses it and refreshes
    /// the list on the UI thread through the dispatcher.
    /// </summary>
    private async void ExecuteReadProtocol()
    {
      try
      {
        if (!ModbusService.Instance().IsConnect)
        {
          MessageBox.Show("读取失败！请检查串口连接。", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }

        await System.Threading.Tasks.Task.Run(() =>
        {
          ushort[] protocolRegisters = ModbusService.Instance().ReadRegistersBatch(
              slaveAddress: 1,
              startAddress: 400,
              totalRegisters: 906,
              chunkSize: 100,
              progressCallback: p => Application.Current.Dispatcher.Invoke(() => ProtocolOperationProgress = p * 100));

          // The 906 registers read from address 400 are copied to offset 400 of a 1306-entry array
          // (400 + 906), so the parser can index by absolute register address; entries 0 to 399
          // stay zero.
          ushort[] fullRegisters = new ushort[1306];
          Array.Copy(protocolRegisters, 0, fullRegisters, 400, protocolRegisters.Length);

          Application.Current.Dispatcher.Invoke(() =>
          {
            _model.ParseProtocolFromRegisters(fullRegisters);
            RefreshCurrentProtocolItems();
            ProtocolOperationProgress = 100;
            StatusText = "协议数据读取完成";
          });
        });
      }
      catch (Exception ex)
      {
        MessageBox.Show("读取协议数据失败：" + ex.Message);
      }
    }

    /// <summary>
    /// Packs the whole register image on the UI thread, writes back only the protocol window in
    /// chunks of 100, then writes the final block.
    /// </summary>
    private async void ExecuteWriteProtocol()
    {
      try
      {
        if (!ModbusService.Instance().IsConnect)
        {
          MessageBox.Show("写入失败！请检查串口连接。", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }

        await System.Threading.Tasks.Task.Run(() =>
        {
          ushort[] fullRegisters = new ushort[1306];
          // PackProtocolToRegisters fills the array by absolute address, so the slice from 400 to
          // 1305 is the part sent.
          Application.Current.Dispatcher.Invoke(() => _model.PackProtocolToRegisters(fullRegisters));

          ushort[] protocolRegisters = new ushort[906];
          Array.Copy(fullRegisters, 400, protocolRegisters, 0, 906);

          // Chunk progress is scaled to 95 so the last step to 100 belongs to the final block
          // write below.
          ModbusService.Instance().WriteRegistersBatch(
              slaveAddress: 1,
              startAddress: 400,
              data: protocolRegisters,
              chunkSize: 100,
              progressCallback: p => Application.Current.Dispatcher.Invoke(() => ProtocolOperationProgress = p * 95));

          var finalItem = _model.GetWriteConfig_Final();
          ModbusService.Instance().WriteMultipleRegisters(finalItem.SlaveAddress, finalItem.StartAddress, finalItem.Data);

          Application.Current.Dispatcher.Invoke(() =>
          {
            ProtocolOperationProgress = 100;
            StatusText = "协议数据写入完成";
            MessageBox.Show("协议数据写入成功！");
          });
        });
      }
      catch (Exception ex)
      {
        MessageBox.Show("写入协议数据失败：" + ex.Message);
      }
    }

    /// <summary>
    /// Shuts the application down only after OK; Cancel does nothing.
    /// </summary>
    private void ExecuteExit()
    {
      if (MessageBox.Show("确定退出吗？", "提示", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
      {
        Application.Current.Shutdown();
      }
    }
    /// <summary>
    /// Exports CloudData and the model to an HTML file named with the current time, defaulting to
    /// the desktop; errors are shown rather than thrown.
    /// </summary>
    private void ExecuteExportConfig()
    {
      var saveFileDialog = new SaveFileDialog
      {
        Filter = "HTML文档 (*.html)|*.html",
        DefaultExt = ".html",
        FileName = "CyviRio配置_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"),
        Title = "导出配置",
        OverwritePrompt = true,
        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
      };

      if (saveFileDialog.ShowDialog() == true)
      {
        try
        {
          _model.ExportToHtml(saveFileDialog.FileName, CloudData);
          HandyControl.Controls.MessageBox.Success($"配置已导出到：{saveFileDialog.FileName}", "导出成功");
        }
        catch (Exception ex)
        {
          MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }

    /// <summary>
    /// Copies the shared voltage factor and offset into the model, then tries to compute FuelOffset
    /// from a register reading.
    /// </summary>
    private void ExecuteFigure()
    {
      _model.VoltageFactor = FactorVol;
      _model.VoltageOffset = OffsetVol;

      int calculated = 0;
      int failedReads = 0;
      // An exception anywhere in the attempt is swallowed without a message.
      try
      {
        List<CommunicateConfig> readList = new List<CommunicateConfig>();
        if (readList.Count > 0)
        {
          foreach (var item in readList)
          {
            if (item.ID == 30)
            {
              // Keeps reading until a reading gives a result or failedReads exceeds 3, pausing 200
              // ms after each read.
              while (calculated == 0 && failedReads <= 3)
              {
                var data = ReadData(item);
                Thread.Sleep(200);
                // A reading counts only when it returned at least item.Count registers; its first
                // register is the value used, and a value above 400 adds one to failedReads.
                if (data != null && data.Length >= item.Count)
                {
                  int adValue = data[0];
                  if (adValue <= 400)
                  {
                    // With adValue = 400, the result is 300 × 400 / 3695 ≈ 32.47. Readings above
                    // 400 count as a failed attempt.
                    _model.FuelOffset = Math.Round((300 * adValue * 1.0) / (4095 - adValue), 2);
                    MessageBox.Show("计算完成！");
                    calculated = 1;
                    return;
                  }
                  else
                  {
                    failedReads++;
                  }
                }
              }
            }
          }
        }

        if (calculated == 0)
        {
          MessageBox.Show("计算失败！");
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Passes the model's voltage factor to Window1 through the static InputVol1; the window is
    /// modal, so the figure button is enabled only after it closes.
    /// </summary>
    private void ExecuteFigureWindow()
    {
      InputVol1 = _model.VoltageFactor;
      Window1 window = new Window1();
      window.ShowDialog();
      IsFigureButtonEnabled = true;
    }

    /// <summary>
    /// Replaces CloudData with a single entry built from the model after ImportFromHtml fills it;
    /// since CloudData is cleared first, a failed import leaves it empty.
    /// </summary>
    private void ExecuteImportConfig()
    {
      var openFileDialog = new OpenFileDialog
      {
        Filter = "HTML文档 (*.html)|*.html",
        Title = "导入配置",
        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
      };

      if (openFileDialog.ShowDialog() == true)
      {
        try
        {
          CloudData.Clear();
          _model.ImportFromHtml(openFileDialog.FileName);
          CloudData.Add(new CalibrationInfo
          {
            Identifier = _model.CurrentIdentifier,
            Topic = _model.Topic,
            AccessKey = _model.AccessKey,
            SecretKey = _model.SecretKey,
            GroupId = _model.TopicPub,
            UserName = _model.UserName,
            Password = _model.Password,
            URL = _model.URL
          });
          HandyControl.Controls.MessageBox.Success("配置导入成功", "导入成功");
        }
        catch (Exception ex)
        {
          MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }
    /// <summary>
    /// Same write-then-final-block pattern as ExecuteCurveSwitch, followed by the model saving its
    /// MAC settings.
    /// </summary>
    private void ExecuteMAC()
    {
      var writeItem = _model.GetWriteConfig_EtMacAddress(_model.MacPart1, _model.MacPart2, _model.MacPart3, _model.MacPart4, _model.MacPart5, _model.MacPart6);
      if (!WriteWithRetry(writeItem)) return;

      SaveToFlash();
      SaveSettings();
    }

    /// <summary>
    /// The block comes from the model's BauRateConfig value; the open Modbus link keeps its own
    /// 9600 rate and is not reconnected here.
    /// </summary>
    private void ExecuteModbusBaudRate()
    {
      var writeItem = _model.GetWriteConfig_BauRateConfig(_model.BauRateConfig);
      if (!WriteWithRetry(writeItem)) return;

      SaveToFlash();
    }

    private void ExecuteModbusReadTime()
    {
      var writeItem = _model.GetWriteConfig_ModbusReadTime(_model.ModbusReadTime);
      if (!WriteWithRetry(writeItem)) return;

      SaveToFlash();
    }

    /// <summary>
    /// Changes the slave address stored on the device, while the batch read and write commands in
    /// this class keep addressing slave 1.
    /// </summary>
    private void ExecuteModbusSlaveId()
    {
      var writeItem = _model.GetWriteConfig_MachineAddress(_model.MachineAddress);
      if (!WriteWithRetry(writeItem)) return;

      SaveToFlash();
    }

    private void ExecuteNetworkway()
    {
      var writeItem = _model.GetWriteConfig_Networkway(_model.Networkway);
      if (!WriteWithRetry(writeItem)) return;

      SaveToFlash();
    }

    /// <summary>
    /// Loads the chosen xls or xlsx file into CloudData; cancelling leaves CloudData as it was.
    /// </summary>
    private void ExecuteOpenConfigFile()
    {
      var openFileDialog = new OpenFileDialog
      {
        Filter = "Excel文档 (*.xlsx;*.xls)|*.xlsx;*.xls",
        Title = "打开MQTT配置文件",
        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
      };

      if (openFileDialog.ShowDialog() == true)
      {
        LoadConfigFromFile(openFileDialog.FileName);
      }
    }

    /// <summary>
    /// Cancelling clears UpdateFilePath, so ExecuteWriteUpdateFile then does nothing.
    /// </summary>
    private void ExecuteOpenUpdateFile()
    {
      var openFileDialog = new OpenFileDialog
      {
        Filter = "固件升级包(*.rbl)|*.rbl",
        Title = "选择升级包"
      };

      if (openFileDialog.ShowDialog() == true)
      {
        UpdateFilePath = openFileDialog.FileName;
      }
      else
      {
        UpdateFilePath = "";
      }
    }

    private void ExecuteProductFunction()
    {
      var writeItem = _model.GetWriteConfig_ProductFunction(_model.ProductFuntion);
      if (!WriteWithRetry(writeItem)) return;

      SaveToFlash();
    }

    /// <summary>
    /// CloudData is cleared before the connection check, so a failed read leaves it empty;
    /// otherwise 400 registers from address 0 are read in chunks of 100 and parsed, and one entry
    /// is added only when the device returns a CurrentIdentifier.
    /// </summary>
    private async void ExecuteRead()
    {
      try
      {
        CloudData.Clear();

        if (!ModbusService.Instance().IsConnect)
        {
          MessageBox.Show("读取失败！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }

        // 在后台线程执行批量读取
        await System.Threading.Tasks.Task.Run(() =>
        {
          // 每次读取 100 个寄存器
          ushort[] data = ModbusService.Instance().ReadRegistersBatch(
              slaveAddress: 1,
              startAddress: 0,
              totalRegisters: 400,
              chunkSize: 100,
              progressCallback: p => Application.Current.Dispatcher.Invoke(() => ReadProgress = p * 100));

          _model.ParseFromRegisters(data);
          ReadProgress = 100;
        });

        if (string.IsNullOrEmpty(_model.CurrentIdentifier))
        {
          MessageBox.Show("此云猫未经过标定！");
          return;
        }

        CloudData.Add(new CalibrationInfo
        {
          Identifier = _model.CurrentIdentifier,
          Topic = _model.Topic,
          AccessKey = _model.AccessKey,
          SecretKey = _model.SecretKey,
          GroupId = _model.TopicPub,
          UserName = _model.UserName,
          Password = _model.Password,
          URL = _model.URL
        });
        StatusText = "读取完成";
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Statuses go back to Unknown so the matchers start fresh on the log the device prints after
    /// rebooting.
    /// </summary>
    private void ExecuteRestart()
    {
      foreach (var item in DeviceStatusList)
      {
        item.Status = DeviceStatusEnum.Unknown; // 重启时重置状态
      }

      switch (SelectedTabIndex)
      {
        // On tab 0 a successful restart also closes the Modbus link and clears IsConnected.
        case 0:
          RestartByModbus(true);
          break;

        case 1:
          // On the upgrade tab the command goes out on the upgrade port, the one that is open.
          _firmwareSerialPort.Write("reboot\r\n");
          break;

        case 2:
          SendDebugCommand("reboot");
          break;
      }
      // Scrolling is resumed so the boot log is shown, since while paused the receive handler
      // drops incoming text from the display.
      IsDebugScrollPaused = false;
    }

    /// <summary>
    /// Saves only the current model values, not every CloudData row; the success box appears only
    /// when the dialog was confirmed and the write returned true.
    /// </summary>
    private void ExecuteSaveConfigFile()
    {
      var saveFileDialog = new SaveFileDialog
      {
        Filter = "Excel文档 (*.xlsx)|*.xlsx",
        DefaultExt = ".xlsx",
        FileName = "CyviRio" + DateTime.Now.ToString("D"),
        Title = "保存文件",
        OverwritePrompt = true,
        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
      };

      if (saveFileDialog.ShowDialog() == true && SaveConfigToFile(saveFileDialog.FileName))
      {
        HandyControl.Controls.MessageBox.Success($"文件已保存到：{saveFileDialog.FileName}", "保存成功");
      }
    }

    /// <summary>
    /// Always writes the IP selection; the address, mask, gateway and DNS blocks are added only
    /// when EtIPSelect is true.
    /// </summary>
    private void ExecuteStaticIP()
    {
      try
      {
        List<WriteConfigItem> writeList = new List<WriteConfigItem>();

        // 写入IP选择
        writeList.Add(_model.GetWriteConfig_EtIPSelect(_model.EtIPSelect));

        if (_model.EtIPSelect)
        {
          writeList.Add(_model.GetWriteConfig_EtStaticIp(_model.EtStaticIp));
          writeList.Add(_model.GetWriteConfig_EtGateWayMask(_model.EtGateWayMask));
          writeList.Add(_model.GetWriteConfig_EtGateWayIP(_model.EtGateWayIp));
          writeList.Add(_model.GetWriteConfig_EtStaticDNS(_model.EtStaticDNS));
        }

        // Not awaited, so the command returns at once while the writes run on a worker thread.
        Task.Run(() =>
        {
          int progress = 0;
          foreach (var item in writeList)
          {
            try
            {
              // Items go out in list order with 200 ms between them; the first failure stops the
              // rest and resets progress to 0, so no final block is written.
              ModbusService.Instance().WriteMultipleRegisters(item.SlaveAddress, item.StartAddress, item.Data);
              Thread.Sleep(200);
            }
            catch (Exception)
            {
              MessageBox.Show("写入失败！");
              OperationProgress = 0;
              return;
            }
            progress++;
            // With all five items progress goes 20, 40, 60, 80, 100; with only the selection block
            // it jumps straight to 100.
            OperationProgress = (progress * 1.0 / writeList.Count) * 100;
          }
          SaveToFlash();
        });
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Checks that the identifier, the cloud fields and the last three MAC parts are filled, that
    /// all six MAC parts hold only hex digits and that Modbus is open, then writes the whole
    /// register image in the background.
    /// </summary>
    private void ExecuteWrite()
    {
      if (string.IsNullOrEmpty(_model.CurrentIdentifier))
      {
        MessageBox.Show("尚未打开阿里云MQTT配置文件，并进行检索，请检索完成后再试！");
        return;
      }

      bool isValid = !string.IsNullOrEmpty(_model.CurrentIdentifier) &&
                    !string.IsNullOrEmpty(_model.Topic) &&
                    !string.IsNullOrEmpty(_model.AccessKey) &&
                    !string.IsNullOrEmpty(_model.SecretKey) &&
                    !string.IsNullOrEmpty(_model.UserName) &&
                    !string.IsNullOrEmpty(_model.Password) &&
                    !string.IsNullOrEmpty(_model.URL) &&
                    !string.IsNullOrEmpty(_model.MacPart4) &&
                    !string.IsNullOrEmpty(_model.MacPart5) &&
                    !string.IsNullOrEmpty(_model.MacPart6);

      if (!isValid)
      {
        MessageBox.Show("有属性为空，请检查输入！");
        return;
      }

      // ContainsNonHexChars is true only when some character lies outside 0-9, A-F and a-f, so an
      // empty part passes this check.
      bool isHexValid = !ContainsNonHexChars(_model.MacPart1)
                       && !ContainsNonHexChars(_model.MacPart2)
                       && !ContainsNonHexChars(_model.MacPart3)
                       && !ContainsNonHexChars(_model.MacPart4)
                       && !ContainsNonHexChars(_model.MacPart5)
                       && !ContainsNonHexChars(_model.MacPart6);

      if (!isHexValid)
      {
        MessageBox.Show("MAC格式有误，请检查输入！");
        return;
      }

      try
      {
        if (!ModbusService.Instance().IsConnect)
        {
          MessageBox.Show("设备串口通信未连接，无法写入数据！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }

        // 在后台线程执行批量写入
        Task.Run(() =>
        {
          try
          {
            // 1. 先打包所有寄存器数据（在UI线程外执行，避免阻塞）
            ushort[] allRegisters = _model.PackToRegisters();

            // 2. 批量写入（每个批次100个寄存器）
            ModbusService.Instance().WriteRegistersBatch(
                slaveAddress: 1,
                startAddress: 0,
                data: allRegisters,
                chunkSize: 100,
                progressCallback: p => Application.Current.Dispatcher.Invoke(() => OperationProgress = p * 95));


            // 写入flash
            var item = _model.GetWriteConfig_Final();
            // Waits 200 ms after the batch before sending the final block.
            Thread.Sleep(200);
            ModbusService.Instance().WriteMultipleRegisters(item.SlaveAddress, item.StartAddress, item.Data);

            // 100%
            Application.Current.Dispatcher.Invoke(() => OperationProgress = 100);

            // 递增MAC
            int macValue = Convert.ToInt32(_model.MacPart6, 16);
            Application.Current.Dispatcher.Invoke(() =>
            {
              _model.MacPart6 = (macValue >= 255 ? 1 : macValue + 1).ToString("X2");
              MessageBox.Show("写入成功！");
            });
          }
          catch (Exception ex)
          {
            Application.Current.Dispatcher.Invoke(() =>
            {
              MessageBox.Show("写入失败！" + ex.Message);
              OperationProgress = 0;
            });
          }
        });
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Uploads the selected package over the open upgrade port on a worker thread; nothing happens
    /// without a path, and a closed port shows a warning.
    /// </summary>
    private async void ExecuteWriteUpdateFile()
    {
      if (string.IsNullOrEmpty(UpdateFilePath)) return;

      // 检查串口连接
      if (_firmwareSerialPort == null || !_firmwareSerialPort.IsOpen)
      {
        MessageBox.Show("升级串口未连接，请先连接串口！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      try
      {
        UpdateMessageList.Clear();
        // The sender uses the same SerialPort object as the connection, so disconnecting tab 1
        // during an upload closes the port under it.
        await Task.Run(() =>
        {
          // 使用现有的串口，而不是创建新的
          var sender = new Ymodem1KSender(_firmwareSerialPort, UpdateMessageList);
          sender.SendFile(UpdateFilePath);
        });
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Sends the restart block; only when that write succeeds is Modbus closed and IsConnected and
    /// IsWriteEnabled cleared, so a failed write keeps the link open; tab switches pass false to
    /// skip the message.
    /// </summary>
    private void RestartByModbus(bool showMessage = true)
    {
      var writeItem = _model.GetWriteConfig_Restart();
      if (!WriteWithRetry(writeItem)) return;
      DisconnectSerialPort();
      if (showMessage) MessageBox.Show("操作成功！");
    }

    public void SaveSettings()
    {
      _model.SaveMacSettings();
    }

    /// <summary>
    /// For example 1G returns true, 1f returns false, and an empty string returns false.
    /// </summary>
    private static bool ContainsNonHexChars(string str)
    {
      return System.Text.RegularExpressions.Regex.IsMatch(str, "[^0-9A-Fa-f]");
    }

    /// <summary>
    /// Converts a sheet into a DataTable whose columns are named A, B, C and so on, with one
    /// DataRow per sheet row including missing rows, so row indexes match sheet row numbers.
    /// </summary>
    private static DataTable GetSheetDataTable(ISheet sheet, out string strMsg)
    {
      strMsg = "";
      DataTable dt = new DataTable();
      int startRow = 0;
      int rowEnd = sheet.LastRowNum;
      int cellCount = 0;
      // The widest row sets the column count, so a data row longer than the header still fits.
      IRow headRow = sheet.GetRow(0);
      for (int i = startRow; i <= rowEnd; i++)
      {
        IRow row = sheet.GetRow(i);
        if (row != null)
        {
          if (cellCount < row.LastCellNum)
          {
            cellCount = row.LastCellNum;
            headRow = row;
          }
        }
      }
      // With no rows headRow stays null, the column loop throws, and the method returns null with
      // a message in strMsg.
      try
      {
        for (int j = 0; j < headRow.LastCellNum; j++)
          dt.Columns.Add(Convert.ToChar(65 + j).ToString());//65为字母A的ASCII码
      }
      catch
      {
        strMsg = "工作表中无数据";
        return null;
      }
      for (int i = startRow; i <= rowEnd; i++)
      {
        IRow row = sheet.GetRow(i);
        // A missing row still adds an empty DataRow, keeping indexes aligned with the sheet.
        DataRow dr = dt.NewRow();
        if (row != null)
        {
          // Cells from FirstCellNum up to LastCellNum go into the same column index; missing cells
          // stay DBNull.
          for (int j = row.FirstCellNum; j < row.LastCellNum; j++)
          {
            if (row.GetCell(j) != null)
            {
              ICell cell = row.GetCell(j);
              switch (cell.CellType)
              {
                case CellType.Blank:
                  dr[j] = "";
                  break;
                // Numbers are stored as double, so an identifier typed as the number 12345 reads
                // back through ToString as 12345.
                case CellType.Numeric:
                  dr[j] = cell.NumericCellValue;
                  break;
                case CellType.String:
                  dr[j] = cell.StringCellValue;
                  break;
                // A formula cell keeps its cached number if it has one, else its cached string; if
                // both reads throw the cell stays DBNull.
                case CellType.Formula:
                  try
                  {
                    dr[j] = cell.NumericCellValue;
                  }
                  catch
                  {
                    try
                    {
                      dr[j] = cell.StringCellValue;
                    }
                    catch { }
                  }
                  break;
                default:
                  dr[j] = cell.StringCellValue;
                  break;
              }
            }
          }
        }
        dt.Rows.Add(dr);
      }
      return dt;
    }

    /// <summary>
    /// Closes and disposes the upgrade port, ignoring errors, and clears the field in every case so
    /// IsCurrentTabConnected reports tab 1 as closed.
    /// </summary>
    private void CloseFirmwareSerialPort()
    {
      if (_firmwareSerialPort != null)
      {
        try
        {
          if (_firmwareSerialPort.IsOpen)
            _firmwareSerialPort.Close();

          _firmwareSerialPort.Dispose();
        }
        catch { }
        finally
        {
          _firmwareSerialPort = null;
        }
      }
    }

    /// <summary>
    /// Opens the selected port briefly at 115200, sends the bytes the model builds from the given
    /// text, waits 100 ms before closing, and ignores errors so the Modbus connect goes on;
    /// BaudRate stays at 115200 until ConnectModbus sets 9600.
    /// </summary>
    private void CloseMCU_DebugMode()
    {
      byte[] command = _model.GetSWriteConfig_CMD("mb_slave_samlpe");
      try
      {
        BaudRate = 115200;
        using (SerialPort tempPort = new SerialPort(SerialPort, BaudRate, System.IO.Ports.Parity.None, 8, StopBits.One))
        {
          tempPort.Open();
          tempPort.Write(command, 0, command.Length);
          Thread.Sleep(100);
        }
      }
      catch { }
    }

    /// <summary>
    /// Closes only the current tab's port; on tab 0 it also disables both figure controls.
    /// </summary>
    private void DisconnectCurrentTab()
    {
      switch (SelectedTabIndex)
      {
        case 0:
          if (ModbusService.Instance().IsConnect) ModbusService.Instance().Close();
          IsFigureWindowEnabled = false;
          IsFigureButtonEnabled = false;
          break;
        case 1:
          CloseFirmwareSerialPort();
          break;
        case 2:
          CloseDebugSerialPort();
          break;
      }
    }

    /// <summary>
    /// Used after a restart write; it closes Modbus and clears the flags directly instead of going
    /// through RefreshConnectionState.
    /// </summary>
    private void DisconnectSerialPort()
    {
      if (ModbusService.Instance().IsConnect)
        ModbusService.Instance().Close();
      IsConnected = false;
      IsWriteEnabled = false;
    }

    /// <summary>
    /// Each tab checks its own port: Modbus state on tab 0, the upgrade port on 1 and the debug
    /// port on 2; any other index counts as not connected.
    /// </summary>
    private bool IsCurrentTabConnected()
    {
      switch (SelectedTabIndex)
      {
        case 0: return ModbusService.Instance().IsConnect;
        case 1: return _firmwareSerialPort != null && _firmwareSerialPort.IsOpen;
        case 2: return _debugSerialPort != null && _debugSerialPort.IsOpen;
        default: return false;
      }
    }

    /// <summary>
    /// Reads holding registers from the model's ControllerAddress cast to a byte, and returns null
    /// on any failure so the caller treats it as a failed read.
    /// </summary>
    private ushort[] ReadData(CommunicateConfig config)
    {
      try
      {
        return ModbusService.Instance().ReadHoldingRegisters((byte)_model.ControllerAddress, config.Address, (ushort)config.Count);
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Sets the baud rate for the current tab before reading that tab's port state.
    /// </summary>
    private void RefreshConnectionState()
    {
      BaudRate = SelectedTabIndex == 0 ? 9600 : 115200;

      IsConnected = IsCurrentTabConnected();
      IsWriteEnabled = IsConnected;
    }

    /// <summary>
    /// Writes the model's final block and shows the outcome itself, so callers show nothing more.
    /// </summary>
    private void SaveToFlash()
    {
      try
      {
        WriteConfigItem finalCmd = this._model.GetWriteConfig_Final();
        ModbusService.Instance().WriteMultipleRegisters(finalCmd.SlaveAddress, finalCmd.StartAddress, finalCmd.Data);
        MessageBox.Show("操作成功！");
      }
      catch (Exception)
      {
        MessageBox.Show("操作失败！");
      }
    }

    /// <summary>
    /// Makes a single write attempt; on failure it shows its own message and returns false so the
    /// caller stops.
    /// </summary>
    private bool WriteWithRetry(WriteConfigItem writeItem)
    {
      try
      {
        ModbusService.Instance().WriteMultipleRegisters(
            writeItem.SlaveAddress,
            writeItem.StartAddress,
            writeItem.Data);
        return true;
      }
      catch (Exception)
      {
        MessageBox.Show("操作失败！");
        return false;
      }
    }

    // 调试界面属性
    private bool _debugAutoNewline = true;

    /// <summary>
    /// When true, sends use WriteLine, which appends SerialPort.NewLine (a bare \n unless changed)
    /// to the text.
    /// </summary>
    public bool DebugAutoNewline
    {
      get => _debugAutoNewline;
      set
      {
        _debugAutoNewline = value;
        OnPropertyChanged(nameof(DebugAutoNewline));
      }
    }

    /// <summary>
    /// Each assignment raises a change notification carrying one LogMsg, which is how console text
    /// reaches the view; it is set from the serial event thread as well as the UI thread.
    /// </summary>
    public object NewAppendLog
    {
      get => _newAppendLog;  // _newAppendLog 被其他方法赋值（文本及颜色）
      set
      {
        _newAppendLog = value;
        OnPropertyChanged(nameof(NewAppendLog));  // 触发属性变更事件
      }
    }
    /// <summary>
    /// Holds text received after the last line break until the rest of that line arrives.
    /// </summary>
    public string DebugLogText;
    private object _newAppendLog;
    private string _debugSendText = "";        // 发送框文本
    public string DebugSendText
    {
      get => _debugSendText;
      set
      {
        _debugSendText = value;
        OnPropertyChanged(nameof(DebugSendText));
      }
    }

    private bool _isDebugLogSaving;

    /// <summary>
    /// True while _debugLogWriter is open; the receive handler writes to the file only when it is
    /// set.
    /// </summary>
    public bool IsDebugLogSaving
    {
      get => _isDebugLogSaving;
      set
      {
        _isDebugLogSaving = value;
        OnPropertyChanged(nameof(IsDebugLogSaving));
      }
    }

    private bool _isDebugScrollPaused = false;   // 停止滚动状态

    /// <summary>
    /// While true, received text is still saved to the log file but is neither buffered nor
    /// displayed, so it never shows in the console.
    /// </summary>
    public bool IsDebugScrollPaused
    {
      get => _isDebugScrollPaused;
      set
      {
        _isDebugScrollPaused = value;
        OnPropertyChanged(nameof(IsDebugScrollPaused));
      }
    }



    // 调试界面字段
    private StreamWriter _debugLogWriter;  // 日志文件输出流
    /// <summary>
    /// Guards _debugLogWriter between the receive handler's thread and the UI commands that open
    /// and close it.
    /// </summary>
    private readonly object _debugLogLock = new object();

    // ==================== 调试界面方法 ====================

    /// <summary>
    /// 关闭调试串口
    /// </summary>
    private void CloseDebugSerialPort()
    {
      if (_debugSerialPort != null)
      {
        try
        {
          // The handler is detached before closing so it no longer runs against a closed or
          // disposed port.
          _debugSerialPort.DataReceived -= DebugSerialPort_DataReceived;
          if (_debugSerialPort.IsOpen)
            _debugSerialPort.Close();

          _debugSerialPort.Dispose();
        }
        catch { }
        finally
        {
          _debugSerialPort = null;
        }
      }
      // Closing the console also stops log saving, so the file is flushed and released.
      StopDebugLogSaving();
    }

    /// <summary>
    /// Runs on the thread SerialPort uses for DataReceived, not the UI thread, and handles whatever
    /// bytes are waiting at each call.
    /// </summary>
    private void DebugSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      try
      {
        if (_debugSerialPort == null || !_debugSerialPort.IsOpen) return;

        // 读取数据（避免 ReadExisting 可能出现的乱码截断）
        int bytesToRead = _debugSerialPort.BytesToRead;
        if (bytesToRead <= 0) return;

        byte[] buffer = new byte[bytesToRead];
        _debugSerialPort.Read(buffer, 0, bytesToRead);
        // The decoder keeps the first bytes of a character that is split across two reads.
        char[] chars = new char[_debugDecoder.GetCharCount(buffer, 0, bytesToRead)];
        _debugDecoder.GetChars(buffer, 0, bytesToRead, chars, 0);
        // Escape sequences are stripped next, so the log file, the status matching and the display
        // all see plain text: \x1b[32mOK\x1b[0m becomes OK.
        string text = new string(chars);

        // 先去掉 ANSI 转义码
        text = Regex.Replace(text, @"\x1b\[[0-9;]*[a-zA-Z]", "");

        // 保存日志（保存带换行的原始数据）
        if (IsDebugLogSaving)
        {
          lock (_debugLogLock)
          {
            try
            {
              _debugLogWriter?.Write(text);
              _debugLogWriter?.Flush();
            }
            catch { /* 避免写入时异常中断 */ }
          }
        }

        // 若暂停滚动，直接返回（但仍保存日志）
        if (IsDebugScrollPaused)
        {
          Thread.Sleep(15);
          return;
        }


        // 将当前接收数据追加到缓存
        DebugLogText += text;

        // 逐行提取
        const string newline = "\r\n";
        // Only text up to the last \r\n is handled now: with a buffer of abc\r\nde, completeLines
        // is abc and de waits for the next chunk; with no \r\n nothing is matched or shown yet.
        int lastNewlineIndex = DebugLogText.LastIndexOf(newline);
        if (lastNewlineIndex == -1) return;

        string completeLines = DebugLogText.Substring(0, lastNewlineIndex);
        DebugLogText = DebugLogText.Substring(lastNewlineIndex + newline.Length);          // 剩余未完整部分

        // 检测节点状态
        var lowerText = completeLines.ToLower();
        // Both sides are lowered so the match ignores case, and every item is checked against the
        // whole chunk, so one chunk can update several items.
        foreach (var item in DeviceStatusList)
        {
          // 先检测是否有完全匹配的正常状态
          if (item.NormalMatchStrings != null &&
              item.NormalMatchStrings.Any(k => !string.IsNullOrEmpty(k) && lowerText.Contains(k.ToLower())))
          {
            item.Status = DeviceStatusEnum.Normal;
          }
          // 如果没匹配到正常状态，再检测异常状态
          else if (item.AbnormalMatchStrings != null &&
                   item.AbnormalMatchStrings.Any(k => !string.IsNullOrEmpty(k) && lowerText.Contains(k.ToLower())))
          {
            item.Status = DeviceStatusEnum.Abnormal;
          }
        }


        // 输出
        NewAppendLog = new LogMsg
        {
            Text = completeLines,
            Color = System.Windows.Media.Brushes.LightGray
        };


        Thread.Sleep(15);
      }
      catch
      {
        // 避免单例异常导致程序崩溃
      }
    }
    /// <summary>
    /// Splits text into runs tagged with a brush: escape sequences ending in m change the current
    /// brush, and each text run is added with the brush in force at that point.
    /// </summary>
    public List<(string Text, SolidColorBrush Brush)> ParseAnsiColor(string ansiText, SolidColorBrush defaultBrush)
    {
      var result = new List<(string, SolidColorBrush)>();
      SolidColorBrush currentBrush = defaultBrush;
      string pattern = @"(\x1b\[[0-9;]*m)|([^\x1b]+)";
      var matches = Regex.Matches(ansiText, pattern);

      foreach (Match match in matches)
      {
        string seq = match.Value;
        if (seq.StartsWith("\x1b["))
        {
          // Only the first number in the sequence is read: 31 gives red, 0 resets to defaultBrush,
          // and any other number leaves the brush as it was.
          string number = Regex.Match(seq, @"\d+").Value;
          if (int.TryParse(number, out int code))
          {
            switch (code)
            {
              case 30: currentBrush = Brushes.Black; break;
              case 31: currentBrush = Brushes.Red; break;
              case 32: currentBrush = Brushes.Lime; break;
              case 33: currentBrush = Brushes.Yellow; break;
              case 34: currentBrush = Brushes.CornflowerBlue; break;
              case 35: currentBrush = Brushes.Magenta; break;
              case 36: currentBrush = Brushes.Cyan; break;
              case 37: currentBrush = Brushes.White; break;
              case 0: currentBrush = defaultBrush; break;
              default: break;
            }
          }
        }
        else
        {
          if (!string.IsNullOrEmpty(seq))
            result.Add((seq, currentBrush));
        }
      }
      return result;
    }

    /// <summary>
    /// 保存日志按钮命令
    /// </summary>
    private void ExecuteDebugSaveLog()
    {
      if (!IsDebugLogSaving)
      {
        // 开始保存日志
        var saveFile = new SaveFileDialog
        {
          Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
          FileName = $"调试日志_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };

        if (saveFile.ShowDialog() == true)
        {
          try
          {
            lock (_debugLogLock)
            {
              // Created inside the lock because the receive handler writes through the same field
              // under it.
              _debugLogWriter = new StreamWriter(saveFile.FileName, append: true, Encoding.UTF8);
            }
            IsDebugLogSaving = true;
            StatusText = $"正在保存日志：{saveFile.FileName}";
          }
          catch (Exception ex)
          {
            MessageBox.Show("打开日志文件失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            // Resets the writer and IsDebugLogSaving after a failed open.
            StopDebugLogSaving();
          }
        }
      }
      else
      {
        // 停止保存日志
        StopDebugLogSaving();
        StatusText = "已停止保存日志";
      }
    }

    /// <summary>
    /// 发送按钮命令
    /// </summary>
    private void ExecuteDebugSend()
    {
      if (_debugSerialPort == null || !_debugSerialPort.IsOpen)
      {
        MessageBox.Show("调试串口未打开，请先连接串口！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (string.IsNullOrEmpty(DebugSendText)) return;

      try
      {
        if (_debugAutoNewline)
          _debugSerialPort.WriteLine(DebugSendText);
        else
          _debugSerialPort.Write(DebugSendText);

        // 本地回显（可选，让用户看到发送的内容）
        NewAppendLog = new LogMsg
        {
            Text = "\r\n[发送] " + DebugSendText + "\r\n",
            Color = System.Windows.Media.Brushes.Lime
        };

      }
      catch (Exception ex)
      {
        MessageBox.Show("发送失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }


    /// <summary>
    /// 发送预定义命令（用于简化按钮）
    /// </summary>
    private void SendDebugCommand(string command)
    {
      if (_debugSerialPort == null || !_debugSerialPort.IsOpen)
      {
        MessageBox.Show("调试串口未打开，请先连接串口！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (string.IsNullOrEmpty(command)) return;

      try
      {
        if (_debugAutoNewline)
          _debugSerialPort.WriteLine(command);
        else
          _debugSerialPort.Write(command);

        NewAppendLog = new LogMsg
        {
            Text = "\r\n[发送] " + command + "\r\n",
            Color = System.Windows.Media.Brushes.Lime
        };
      }
      catch (Exception ex)
      {
        MessageBox.Show("发送失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }


    /// <summary>
    /// 停止保存日志文件
    /// </summary>
    private void StopDebugLogSaving()
    {
      lock (_debugLogLock)
      {
        try
        {
          _debugLogWriter?.Flush();
          _debugLogWriter?.Close();
          _debugLogWriter?.Dispose();
        }
        catch { }
        finally
        {
          _debugLogWriter = null;
          IsDebugLogSaving = false;
        }
      }
    }
    /// <summary>
    /// Opened by ConnectDebugSerial and set to null by CloseDebugSerialPort, which
    /// IsCurrentTabConnected relies on for tab 2.
    /// </summary>
    private SerialPort _debugSerialPort;
    /// <summary>
    /// One decoder for the lifetime of the view model, used only by the receive handler.
    /// </summary>
    private readonly Decoder _debugDecoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Sends the same command text that ConnectDebugSerial sends right after opening.
    /// </summary>
    private void ExecuteDebugCloseDataLog()
    {
      SendDebugCommand("log_swich");    // 发送控制命令
    }

    private void ExecuteDebugPauseScroll()
    {
      IsDebugScrollPaused = true;
    }

    /// <summary>
    /// Reboots through the console without resetting DeviceStatusList or resuming scroll, unlike
    /// ExecuteRestart on tab 2.
    /// </summary>
    private void ExecuteDebugRestart()
    {
      SendDebugCommand("reboot");
    }
    private void ExecuteDebugResumeScroll()
    {
      IsDebugScrollPaused = false;
    }
    /// <summary>
    /// Sends a bare \r\n regardless of DebugAutoNewline, does nothing when the console port is
    /// closed, and ignores write errors.
    /// </summary>
    private void ExecuteDebugSendNewline()
    {
      // 发送仅包含回车换行的数据
      if (_debugSerialPort == null || !_debugSerialPort.IsOpen) return;

      try
      {
        _debugSerialPort.Write("\r\n");
      }
      catch { }
    }



    // 升级用的串口
    private SerialPort _firmwareSerialPort;


  }
}
