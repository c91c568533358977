/*
 * Tracks which serial ports Windows lists in the registry and raises added and removed events when
 * that list changes. StartMonitoring takes a snapshot of the list, then starts a WMI watcher on
 * device change events. On each event the watcher rescans the registry, compares the result with
 * the snapshot, and replaces the snapshot. Any device change triggers a rescan, but events fire
 * only for port names that differ.
 */
using System;
using System.Collections.Generic;
using System.Management; // 引用 WMI 命名空间
using Microsoft.Win32;

namespace CyviRio.Common
{
    /// <summary>
    /// 串口监控类
    /// </summary>
    public class SerialPortMonitor
    {

        // 声明一个扩展列表来接收COM口数据
        public List<string> CurrentPorts = new List<string>();
        private ManagementEventWatcher _watcher;


        /// <summary>
        /// 从注册表读取实际 COM 口
        /// </summary>
        public List<string> GetRegistryComList()
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Hardware\DeviceMap\SerialComm");
            List<string> comPorts = new List<string>();
            if (key != null)
            {
                string[] valueNames = key.GetValueNames();
                foreach (var valueName in valueNames)
                {
                    // Each value under the SERIALCOMM device map holds a port name such as COM3,
                    // so the value names themselves are ignored.
                    string port = (string)key.GetValue(valueName);
                    comPorts.Add(port);
                }
            }
            return comPorts;
        }

        // 事件：串口插入
        public event Action<string> SerialPortAdded;

        // 事件：串口拔出
        public event Action<string> SerialPortRemoved;

        public void StartMonitoring()
        {
            // 初始化当前串口列表
            CurrentPorts = GetRegistryComList();

            // 创建 WMI 查询：监听 USB 设备变化
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");
            _watcher = new ManagementEventWatcher(query);
            // CurrentPorts is filled before the watcher starts because the first event compares
            // against it.
            _watcher.EventArrived += OnDeviceChanged;
            _watcher.Start();
        }

        public void StopMonitoring()
        {
            _watcher?.Stop();
            _watcher?.Dispose();
        }
/// <summary>
/// 扫描串口状态
/// </summary>
/// <param name="sender"></param>
/// <param name="e"></param>
        private void OnDeviceChanged(object sender, EventArrivedEventArgs e)
        {
            List<string> newPorts = GetRegistryComList();
            // 检测新增串口
            foreach (var port in newPorts)
            {
                if (!CurrentPorts.Contains(port))
                {
                    SerialPortAdded?.Invoke(port);
                }
            }

            // 检测移除串口
            foreach (var port in CurrentPorts)
            {
                if (!newPorts.Contains(port))
                {
                    SerialPortRemoved?.Invoke(port);
                }
            }

            // The snapshot is replaced only after both passes, so a port present in both lists
            // raises nothing, and a port that disappeared and returned between two events is never
            // reported.
            CurrentPorts = newPorts;
        }

    }
}
